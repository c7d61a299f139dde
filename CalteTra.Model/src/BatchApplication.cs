using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// const values are copied into calling assemblies at compile time, so changing one means those
    /// assemblies must be rebuilt.
    /// </summary>
    public static class PackageDownloadTaskStatus
    {
        public const int Pending = 0;
        public const int Processing = 1;
        public const int Completed = 2;
        public const int Failed = 3;
    }

    /// <summary>
    /// 自动化操作类型枚举
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Every value is explicit, so reordering lines changes nothing, and a new member takes the
        /// next number, 41. Newtonsoft writes enums as numbers by default, so renumbering changes
        /// serialized steps.
        /// </summary>
        MouseMove = 0,              // 鼠标移动
        MouseMoveRelative = 1,      // 相对鼠标移动
        MouseClick = 2,             // 鼠标单击
        MouseDoubleClick = 3,       // 鼠标双击
        MousePress = 4,             // 鼠标按下
        MouseRelease = 5,           // 鼠标释放
        KeyPress = 6,               // 按键操作
        KeyCombo = 7,               // 组合键操作
        /// <summary>
        /// FileCopy (8) and CopyFile (20) are separate values, not aliases.
        /// </summary>
        FileCopy = 8,               // 文件复制操作
        Comment = 9,                // 注释操作
        Delay = 10,                 // 延迟操作
        Condition = 11,             // 条件操作
        LoopStart = 12,             // 循环开始操作
        LoopBreak = 13,             // 循环中断操作
        OpenApp = 14,               // 打开应用程序
        OpenFolder = 15,            // 打开文件夹
        OpenWebpage = 16,           // 打开网页
        ActiveWindow = 17,          // 活动窗口
        OcrMouseMove = 18,          // OCR鼠标移动
        MouseMoveActiveWindow = 19, // 鼠标移动活动窗口
        CopyFile = 20,              // 复制文件
        PasteFile = 21,             // 粘贴文件
        PasteText = 22,             // 粘贴文本
        OcrMouseMoveActiveWindow = 23, // OCR鼠标移动活动窗口
        WaitForKeyword = 24,        // 等待关键词
        WaitForConfirmation = 25,   // 等待确认
        PlayAudio = 26,             // 播放音频
        PlayImage = 27,             // 播放图片
        PlayVideo = 28,             // 播放视频
        OcrMouseMoveRegion = 29,    // OCR鼠标移动区域
        IfActiveWindowStart = 30,   // 如果活动窗口
        BlockEnd = 31,              // 块结束
        IfImeModeStart = 32,        // 如果输入法模式
        IfOperatingSystemStart = 33,// 如果操作系统
        IfVoiceContainsStart = 34,  // 如果语音包含
        IfAdministratorStart = 35,  // 如果管理员
        IfScreenContainsStart = 36, // 如果屏幕包含
        MouseMoveWindowElement = 37, // 鼠标移动窗口元素
        SelectInputMethod = 38,     // 选择输入法
        WaitForWindowElementDisappear = 39, // 等待窗口元素消失
        WaitForColorChange = 40,    // 等待颜色变化
    }
}
