/*
 * Describes a deletion record by mapping short JSON keys such as id, path and delete_time onto
 * dr_-prefixed properties. Every field is a string, and null fields are dropped when serializing.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class DeleteRecordModel
    {
        /// <summary>
        /// The JSON key is id, not dr_id, so payloads must use the attribute names rather than the
        /// property names.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_id { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_name { get; set; }
        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_path { get; set; }
        [JsonProperty("files_img", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_files_img { get; set; }
        [JsonProperty("md5_name", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_md5_name { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_type { get; set; }
        [JsonProperty("delete_time", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_delete_time { get; set; }
        [JsonProperty("pur_id", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_pur_id { get; set; }
        [JsonProperty("delete_user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_delete_user_id { get; set; }
        /// <summary>
        /// Kept as one string even though the key names a list, so any splitting is left to the
        /// caller.
        /// </summary>
        [JsonProperty("sub_path_list", NullValueHandling = NullValueHandling.Ignore)]
        public string dr_sub_path_list { get; set; }
    }
}
