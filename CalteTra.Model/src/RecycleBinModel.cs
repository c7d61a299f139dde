/*
 * Describes one recycle-bin entry, mapping string properties with the rb_ prefix to JSON keys
 * without it, for example rb_delete_time to "delete_time". Null properties are left out when
 * written, and JSON nulls are skipped when read.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class RecycleBinModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_id { get; set; }

        /// <summary>
        /// File and folder id fields both exist on every entry, and all ids are strings rather than
        /// numbers.
        /// </summary>
        [JsonProperty("file_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_file_id { get; set; }

        [JsonProperty("folder_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_folder_id { get; set; }

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_user_id { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_name { get; set; }

        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_path { get; set; }

        [JsonProperty("delete_time", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_delete_time { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_type { get; set; }

        [JsonProperty("delete_user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_delete_user_id { get; set; }
    }
}
