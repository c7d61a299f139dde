namespace CalteTra.Model
{
    /// <summary>
    /// Codes run from -1 to 2. These are settable statics, so reassigning one changes it for the
    /// whole process.
    /// </summary>
    public static class TrackingRecordStatus
    {
        /// <summary>
        /// 任务取消
        /// </summary>
        public static int Status_Cancel { get; set; } = -1;

        /// <summary>
        /// 任务待采集
        /// </summary>
        public static int Status_WaitTrack { get; set; } = 0;

        /// <summary>
        /// 任务采集中
        /// </summary>
        public static int Status_Tracking { get; set; } = 1;

        /// <summary>
        /// 任务下载完成
        /// </summary>
        public static int Status_Finish { get; set; } = 2;
    }
}
