namespace CalteTra.Model
{
    /// <summary>
    /// Log category names. Each value equals its property name, so the strings can be compared or
    /// used as file names directly.
    /// </summary>
    public static class LogType
    {
        //Path 访问路径
        public static string Path { get; } = "Path";

        //HeartBeat 心跳包记录
        public static string HeartBeat { get; } = "HeartBeat";


        //ConvertVideo 视频转换
        public static string ConvertVideo { get; } = "ConvertVideo";

        //获取视频标签
        public static string GetPicTags { get; } = "GetPicTags";

        //GetFilmPoster 爬取电影海报
        public static string GetFilmPoster { get; } = "GetFilmPoster";

        //ShutDown 关机
        public static string ShutDown { get; } = "ShutDown";

        //GetThumbnail 获取缩略图记录
        public static string GetThumbnail { get; } = "GetThumbnail";

        //ClickTuoPan 点击托盘
        public static string ClickTuoPan { get; } = "ClickTuoPan";

        //ReadScreen 阅读屏幕
        public static string ReadScreen { get; } = "ReadScreen";
        //Traking 程序运行跟踪
        public static string Traking { get; } = "Traking";

        //LogErr 错误
        public static string LogErr { get; } = "LogErr";

        //LoginErr 登录错误
        public static string LoginErr { get; } = "LoginErr";

        //SingalInstance 单实例
        public static string SingalInstance { get; } = "SingalInstance";


        //ApiDebug 接口调试
        public static string ApiDebug { get; } = "ApiDebug";

        //Debug 调试
        public static string Debug { get; } = "Debug";

        //VoiceRecord 录音记录
        public static string VoiceRecord { get; } = "VoiceRecord";

        //UpdateInfo 程序更新
        public static string UpdateInfo { get; } = "UpdateInfo";

        //AppRunCheck 程序运行状态检查
        public static string AppRunCheck { get; } = "AppRunCheck";

        //AutoStart 程序自动启动
        public static string AutoStart { get; } = "AutoStart";

        //JsonData 数据记录
        public static string JsonData { get; } = "JsonData";
        //StartWebsitePosition 启动网页位置
        public static string StartWebsitePosition { get; } = "StartWebsitePosition";
        //异常退出报告
        public static string CrashReport { get; } = "CrashReport";
        //文件监控
        public static string WatcherFileService { get; } = "WatcherFileService";
    }
}
