using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 分片上传状态
    /// 用于向客户端返回当前上传进度、文件信息和上传状态
    /// </summary>
    public sealed class ChunkUploadResponseModel
    {
        /// <summary>
        /// 上传任务唯一标识
        /// 用于标识当前文件的一次上传会话
        /// </summary>
        [JsonProperty("UploadId")]
        public string UploadId { get; set; } = "";

        /// <summary>
        /// 已上传字节数
        /// 表示当前已经成功保存到服务器的字节总数
        /// 该值是分片上传断点续传的核心依据
        /// </summary>
        [JsonProperty("UploadedBytes")]
        public string UploadedBytes { get; set; } = "0";

        /// <summary>
        /// 文件总大小，单位：字节
        /// 用于客户端计算上传进度
        /// 一般以字符串形式返回，便于客户端统一解析
        /// </summary>
        [JsonProperty("FileSize")]
        public string FileSize { get; set; } = "0";

        /// <summary>
        /// 每一个分片的大小，单位：字节
        /// 客户端每次上传的数据块大小应与该值一致
        /// 最后一个分片可以小于该值
        /// </summary>
        [JsonProperty("ChunkSize")]
        public string ChunkSize { get; set; } = "0";

        /// <summary>
        /// 是否已完成整个文件上传
        /// true 表示服务端已经合并所有分片并完成文件处理
        /// false 表示文件仍处于分片上传阶段
        /// </summary>
        [JsonProperty("IsCompleted")]
        public string IsCompleted { get; set; } = "0";
    }
}
