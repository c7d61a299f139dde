/*
 * Two response shapes for chunked uploads: the progress of an upload session, and the file record
 * returned once it completes. Every numeric or flag value is a string, so callers must parse
 * UploadedBytes, FileSize, ChunkSize, IsCompleted, Id and Size themselves.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 分片上传响应
    /// </summary>
    public sealed class ChunkUploadResponseModel
    {
        [JsonProperty("UploadId")]
        public string UploadId { get; set; } = "";

        /// <summary>
        /// The "0" defaults remain when the JSON omits a field, so an absent field parses as zero.
        /// </summary>
        [JsonProperty("UploadedBytes")]
        public string UploadedBytes { get; set; } = "0";

        [JsonProperty("FileSize")]
        public string FileSize { get; set; } = "0";

        [JsonProperty("ChunkSize")]
        public string ChunkSize { get; set; } = "0";

        [JsonProperty("IsCompleted")]
        public string IsCompleted { get; set; } = "0";
    }

    /// <summary>
    /// 分片上传完成后的结构化结果（从 File 表读取）
    /// </summary>
    public sealed class ChunkUploadCompleteResponseModel
    {
        [JsonProperty("Id")]
        public string Id { get; set; } = "0";

        [JsonProperty("FilesName")]
        public string FilesName { get; set; } = "";

        [JsonProperty("Route")]
        public string Route { get; set; } = "/";

        [JsonProperty("Type")]
        public string Type { get; set; } = "";

        [JsonProperty("Size")]
        public string Size { get; set; } = "0";
    }
}
