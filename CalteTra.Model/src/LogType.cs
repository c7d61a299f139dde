/*
 * Supplies a fixed set of log category names as static read-only strings, one per property, for
 * callers that need a log type string. Each value is spelled exactly like its property name, so
 * LogType.HeartBeat yields "HeartBeat".
 */
namespace CalteTra.Model
{
    public static class LogType
    {
        /// <summary>
        /// Each property is get-only with an initializer, so its value is set once when the class
        /// is first used and no caller can reassign it. All 24 entries keep the string equal to the
        /// property name.
        /// </summary>
        public static string Path { get; } = "Path";
        public static string HeartBeat { get; } = "HeartBeat";
        public static string ConvertVideo { get; } = "ConvertVideo";
        public static string GetPicTags { get; } = "GetPicTags";
        public static string GetFilmPoster { get; } = "GetFilmPoster";
        public static string ShutDown { get; } = "ShutDown";
        public static string GetThumbnail { get; } = "GetThumbnail";
        public static string ClickTuoPan { get; } = "ClickTuoPan";
        public static string ReadScreen { get; } = "ReadScreen";
        public static string Traking { get; } = "Traking";
        public static string LogErr { get; } = "LogErr";
        public static string PosterErr { get; } = "PosterErr";
        public static string LoginErr { get; } = "LoginErr";
        public static string SingalInstance { get; } = "SingalInstance";
        public static string ApiDebug { get; } = "ApiDebug";
        public static string Debug { get; } = "Debug";
        public static string VoiceRecord { get; } = "VoiceRecord";
        public static string UpdateInfo { get; } = "UpdateInfo";
        public static string AppRunCheck { get; } = "AppRunCheck";
        public static string AutoStart { get; } = "AutoStart";
        public static string JsonData { get; } = "JsonData";
        public static string StartWebsitePosition { get; } = "StartWebsitePosition";
        public static string CrashReport { get; } = "CrashReport";
        public static string WatcherFileService { get; } = "WatcherFileService";
    }
}
