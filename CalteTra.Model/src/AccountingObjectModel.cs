/*
 * Accounting object record that Newtonsoft.Json reads and writes under short names such as "id",
 * "user_id" and "deleted", while the C# properties carry an ao_ prefix.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class AccountingObjectModel
    {
        /// <summary>
        /// NullValueHandling.Ignore omits a property only when it is null. The strings start empty
        /// and the ints can never be null, so all of them are written unless a string is set to
        /// null.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_id { get; set; } = "";
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ao_user_id { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_name { get; set; } = "";
        [JsonProperty("create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_create_time { get; set; } = "";
        [JsonProperty("update_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ao_update_time { get; set; } = "";
        [JsonProperty("deleted", NullValueHandling = NullValueHandling.Ignore)]
        public int ao_deleted { get; set; }
    }
}
