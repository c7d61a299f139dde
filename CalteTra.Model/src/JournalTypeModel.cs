/*
 * Journal category whose four fields are all nullable strings, including user_id and the journal
 * count. The count serializes as "count" and is omitted when null.
 */
using Newtonsoft.Json;
namespace CalteTra.Model
{
    public class JournalTypeModel
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string? jt_id { get; set; }

        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string? jt_name { get; set; }

        [JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? jt_user_id { get; set; }

        [JsonProperty(PropertyName = "count", NullValueHandling = NullValueHandling.Ignore)]
        public string? jt_journal_count { get; set; }
    }
}
