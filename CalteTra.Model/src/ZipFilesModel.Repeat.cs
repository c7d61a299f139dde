/*
 * Maps a stored archive file record to and from JSON with Newtonsoft.Json. Each zf_-prefixed
 * property is bound to a shorter wire key, and any property that is null is left out of the
 * output.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// All seven values are strings, including the size and the is_delete flag, whose doc comment
    /// gives 0 for not deleted and 1 for deleted, so callers compare or parse text. The folder key
    /// is spelled "floder_name", and incoming JSON must use that spelling to fill zf_floder_name.
    /// </summary>
    public class ZipFilesModel
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_id { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_name { get; set; }

        /// <summary>
        /// 文件夹名称
        /// </summary>
        [JsonProperty("floder_name", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_floder_name { get; set; }

        /// <summary>
        /// 广播类型ID
        /// </summary>
        [JsonProperty("broadcast_type_id", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_broadcast_type_id { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_size { get; set; }

        /// <summary>
        /// 是否删除 0否 1是
        /// </summary>
        [JsonProperty("is_delete", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_is_delete { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string zf_addtime { get; set; }
    }
}
