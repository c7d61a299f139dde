using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class ExpenseCategoryModel
    {
        /// <summary>
        /// Maps one expense category row to snake_case JSON keys: string id, int parent id and
        /// owner, code, name, icon key, deletion flag, sort value and timestamps. Most members
        /// carry NullValueHandling.Ignore, so a JSON null is skipped and the default stays.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string ec_id { get; set; } = "";

        [JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ec_parent_id { get; set; }

        /// <summary>
        /// Without NullValueHandling.Ignore, a JSON null here makes Newtonsoft.Json fail to convert
        /// null to int, whereas ec_parent_id would just keep 0.
        /// </summary>
        [JsonProperty("user_id")]
        public int ec_user_id { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string ec_code { get; set; } = "";

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string ec_name { get; set; } = "";

        [JsonProperty("icon_key", NullValueHandling = NullValueHandling.Ignore)]
        public string ec_icon_key { get; set; } = "";

        /// <summary>
        /// Same as ec_user_id: a JSON null here fails conversion to int instead of being skipped.
        /// </summary>
        [JsonProperty("is_deleted")]
        public int ec_is_deleted { get; set; }

        [JsonProperty("sort", NullValueHandling = NullValueHandling.Ignore)]
        public int ec_sort { get; set; }

        [JsonProperty("create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ec_create_time { get; set; } = "";

        [JsonProperty("update_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ec_update_time { get; set; } = "";
    }
}
