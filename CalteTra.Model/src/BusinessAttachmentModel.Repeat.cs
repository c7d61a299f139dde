/*
 * Describes one attachment record: its owner, a module string and business id, paths to an
 * original and a thumbnail file, and a media type. Only members with JsonProperty take part in
 * JSON. The status, file-ownership flag and timestamps are JsonIgnore, so Newtonsoft.Json neither
 * writes nor reads them.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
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

        /// <summary>
        /// NullValueHandling.Ignore also skips a JSON null on reading, so an incoming null or a
        /// missing media_type leaves "image" in place.
        /// </summary>
        [JsonProperty("media_type", NullValueHandling = NullValueHandling.Ignore)]
        public string ba_media_type { get; set; } = "image";

        [JsonIgnore]
        public int ba_status { get; set; }

        /// <summary>
        /// Starts at 1 for each new instance, and because JsonIgnore also skips it when reading, an
        /// object built from JSON keeps 1 here.
        /// </summary>
        [JsonIgnore]
        public int ba_owns_file { get; set; } = 1;

        [JsonIgnore]
        public string ba_create_time { get; set; } = "";

        [JsonIgnore]
        public string ba_update_time { get; set; } = "";
    }
}
