namespace CalteTra.Model
{
    /// <summary>
    /// Api/DownloadTask 的请求体；Act 见 BaseRequest。
    /// </summary>
    public class DownloadTaskRequest : BaseRequest
    {
        /// <summary>
        /// 下载地址（http/https/ftp 或 magnet）
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// 客户端生成的请求号（32 位 GUID），重复提交时返回同一任务
        /// </summary>
        public string RequestId { get; set; }
        /// <summary>
        /// 任务号（32 位 GUID）
        /// </summary>
        public string TaskId { get; set; }
    }
}
