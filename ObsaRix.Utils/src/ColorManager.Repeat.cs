/*
 * Supplies fixed colour values as "#rrggbb" hex strings through read-only static properties, so
 * code can share colours by name.
 */
namespace ObsaRix.Utils
{
    /// <summary>
    /// 颜色管理
    /// </summary>
    public static class ColorManager
    {
        /// <summary>
        /// Each value is set once at type initialization; the properties return strings, not colour
        /// or brush objects.
        /// </summary>
        public static string ColorBasic { get; } = "#00a0e9";

        public static string ColorBorder { get; } = "#dfe1e6";

        public static string ColorFolder { get; } = "#ffca28";

        public static string ColorFolderBorder { get; } = "#ffa000";

        public static string ColorWhite { get; } = "#ffffff";
        public static string ColorBlack { get; } = "#000000";

        public static string ColorRED { get; } = "#cc0000";

        public static string Color666 { get; } = "#666666";

        public static string Color999 { get; } = "#999999";

        public static string ColorF2 { get; } = "#f2f2f2";

        public static string ColorRed { get; } = "#cc0000";

        public static string ColorCCC { get; } = "#cccccc";
    }
}
