/*
 * Job entry that serializes with short JSON names. The int fields user_id, index and id are always
 * written despite Ignore, because ints cannot be null; show is a string rather than a bool.
 */
using Newtonsoft.Json;
namespace CalteTra.Model
{
    public class JobsModel
    {
        [JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int j_user_id { get; set; }

        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_name { get; set; }

        [JsonProperty(PropertyName = "index", NullValueHandling = NullValueHandling.Ignore)]
        public int j_index { get; set; }

        [JsonProperty(PropertyName = "show", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_show { get; set; }

        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public int j_id { get; set; }
    }
}
