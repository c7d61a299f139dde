/*
 * Hex color strings in #rrggbb form, exposed as read-only static properties for UI code.
 */
namespace ObsaRix.Utils;

public static class ColorManager
{
    //蓝
    public static string ColorBasic { get; } = "#00a0e9";  //线条色
    public static string ColorBorder { get; } = "#dfe1e6";  //边框色
    public static string ColorFolder { get; } = "#fff000";  //文件夹背景色
    public static string ColorFolderBorder { get; } = "#ffa000";  //文件夹边框背景

    public static string ColorWhite { get; } = "#ffffff";   //白色
    public static string ColorBlack { get; } = "#000000";
    /// <summary>
    /// ColorRED and ColorRed below hold the same value.
    /// </summary>
    public static string ColorRED { get; } = "#cc0000";   //红

    // 文字颜色
    public static string Color666 { get; } = "#666666"; //深灰
    public static string Color999 { get; } = "#999999";   //中灰色

    public static string ColorF2 { get; } = "#f2f2f2";
    public static string ColorRed { get; } = "#cc0000";
    public static string ColorCCC { get; } = "#cccccc";
}
