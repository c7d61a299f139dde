using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// Every value, including Id and Size, is sent as a string; defaults mean an empty reply still
    /// reads as id "0" in the root path "/".
    /// </summary>
    public sealed class ChunkUploadCompleteResponseModel
    {
        /// <summary>
        /// 文件记录 ID
        /// </summary>
        [JsonProperty("Id")]
        public string Id { get; set; } = "0";

        /// <summary>
        /// 文件名称
        /// </summary>
        [JsonProperty("FilesName")]
        public string FilesName { get; set; } = "";

        /// <summary>
        /// 文件所在路径
        /// </summary>
        [JsonProperty("Route")]
        public string Route { get; set; } = "/";

        /// <summary>
        /// 扩展名
        /// </summary>
        [JsonProperty("Type")]
        public string Type { get; set; } = "";

        /// <summary>
        /// 文件大小，单位：字节
        /// </summary>
        [JsonProperty("Size")]
        public string Size { get; set; } = "0";
    }
}
