/*
 * Holds one accounting object record and maps its prefixed C# property names to short snake_case
 * JSON keys through Newtonsoft.Json attributes. The string members start empty rather than null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class AccountingObjectModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_id { get; set; } = "";

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_name { get; set; } = "";

        [JsonProperty("create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_create_time { get; set; } = "";

        [JsonProperty("update_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_update_time { get; set; } = "";

        /// <summary>
        /// Being an int, this value is never null, so it is always written, 0 included.
        /// </summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ao_user_id { get; set; }

        [JsonProperty("deleted", NullValueHandling = NullValueHandling.Ignore)]
        public int ao_deleted { get; set; }
    }
}
