using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// Maps one income category row to the same JSON key set as the expense category model, with an
    /// ic_ prefix in place of ec_. Strings default to empty, and members with
    /// NullValueHandling.Ignore keep their defaults when the JSON holds null.
    /// </summary>
    public class IncomeCategoryModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_id { get; set; } = "";

        [JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ic_parent_id { get; set; }

        /// <summary>
        /// This member has no NullValueHandling.Ignore, so a JSON null here makes Newtonsoft.Json
        /// fail to convert null to int rather than leave 0.
        /// </summary>
        [JsonProperty("user_id")]
        public int ic_user_id { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_code { get; set; } = "";

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_name { get; set; } = "";

        [JsonProperty("icon_key", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_icon_key { get; set; } = "";

        /// <summary>
        /// The same holds for the deletion flag: JSON null fails here, while a null sort or
        /// parent_id is skipped and stays 0.
        /// </summary>
        [JsonProperty("is_deleted")]
        public int ic_is_deleted { get; set; }

        [JsonProperty("sort", NullValueHandling = NullValueHandling.Ignore)]
        public int ic_sort { get; set; }

        [JsonProperty("create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_create_time { get; set; } = "";

        [JsonProperty("update_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_update_time { get; set; } = "";
    }
}
