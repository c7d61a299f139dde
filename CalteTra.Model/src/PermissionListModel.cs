/*
 * Maps a permission's name and id to JSON. A null id in the input is skipped, which leaves pl_id
 * at 0.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class PermissionListModel
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string pl_name { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int pl_id { get; set; }
    }
}
