/*
 * Maps an attachment row to JSON. The user, module, business_id, original and thumbnail paths and
 * media type travel under short names. The ownership flag, status and timestamps are ignored by
 * Newtonsoft and exist only in this object.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 业务关联图片模型（与服务器表结构同步）
    /// </summary>
    public class BusinessAttachmentModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string ba_id { get; set; } = "";
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ba_user_id { get; set; }
        [JsonProperty("module", NullValueHandling = NullValueHandling.Ignore)]
        public string ba_module { get; set; } = "";
        [JsonProperty("business_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ba_business_id { get; set; }
        [JsonProperty("original_path", NullValueHandling = NullValueHandling.Ignore)]
        public string ba_original_path { get; set; } = "";
        [JsonProperty("thumbnail_path", NullValueHandling = NullValueHandling.Ignore)]
        public string ba_thumbnail_path { get; set; } = "";
        [JsonProperty("media_type", NullValueHandling = NullValueHandling.Ignore)]
        public string ba_media_type { get; set; } = "image";  // image | video
        /// <summary>
        /// This JsonIgnore is Newtonsoft's, so this flag and the fields below are neither written
        /// to nor read from the JSON. They start from their defaults after deserializing.
        /// </summary>
        [JsonIgnore]
        public int ba_owns_file { get; set; } = 1;  // 1=本地文件，0=引用
        [JsonIgnore]
        public int ba_status { get; set; }
        [JsonIgnore]
        public string ba_create_time { get; set; } = "";
        [JsonIgnore]
        public string ba_update_time { get; set; } = "";
    }
}
