/*
 * Declares the journal entry that is sent as JSON and a small holder for three counts.
 * JournalModel keeps ids, times and the view count as strings, with user_id as the only exception.
 * It starts attachments as an empty list, so a new instance always includes the attachments key.
 */
using Newtonsoft.Json;
namespace CalteTra.Model
{
    public class JournalModel
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_id { get; set; }

        [JsonProperty(PropertyName = "imgs", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_imgs { get; set; }

        [JsonProperty(PropertyName = "thumbnail", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_thumbnail_path { get; set; }

        [JsonProperty(PropertyName = "tt", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_tt { get; set; }

        [JsonProperty(PropertyName = "view_times", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_view_times { get; set; }

        [JsonProperty(PropertyName = "ct", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_ct { get; set; }

        [JsonProperty(PropertyName = "jt_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_jt_id { get; set; }

        /// <summary>
        /// This is the only int field; as a value type it is always serialized, so Ignore never
        /// drops it.
        /// </summary>
        [JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int j_user_id { get; set; }

        [JsonProperty(PropertyName = "addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string? j_addtime { get; set; }

        [JsonProperty(PropertyName = "attachments", NullValueHandling = NullValueHandling.Ignore)]
        public List<BusinessAttachmentModel> j_attachments { get; set; } = new();
    }

    /// <summary>
    /// This class has no JsonProperty attributes, so the three counts serialize under their own
    /// property names as strings, and as null when unset.
    /// </summary>
    public class JournalSumModel
    {
        public string? all_num    { get; set; }

        public string? month_num  { get; set; }

        public string? day_num    { get; set; }
    }
}
