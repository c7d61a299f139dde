/*
 * Stores one key/value string pair. Null values are omitted on write and skipped on read.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class SysGuardModel
    {
        [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
        public string sg_key { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public string sg_value { get; set; }
    }
}
