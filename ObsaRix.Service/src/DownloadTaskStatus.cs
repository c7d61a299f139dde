namespace ObsaRix.Service
{
    /// <summary>
    /// 下载任务状态：Aria2 自己的状态词，也是 DownloadTask.dt_status 存的词。
    /// </summary>
    public static class DownloadTaskStatus
    {
        public const string Active = "active";
        public const string Waiting = "waiting";
        public const string Paused = "paused";
        public const string Error = "error";
        public const string Completed = "complete";
        public const string Deleted = "removed";
    }

    /// <summary>
    /// 网页或桌面要求的任务状态：DownloadTask.dt_desired 只接受这三个词。
    /// </summary>
    public static class DownloadDesiredState
    {
        public const string Resume = "run";
        public const string Pause = "pause";
        public const string Delete = "remove";
    }
}
