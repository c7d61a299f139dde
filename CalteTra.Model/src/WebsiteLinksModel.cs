/*
 * Maps a website link record to JSON, renaming wl_-prefixed members to short keys and leaving out
 * null strings. It also defines a request for link data, which uses its member names as keys and
 * adds a SortArr list of SortModel entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalteTra.Model
{
    public class WebsiteLinksModel
    {
        /// <summary>
        /// A string here but an int in WebsiteLinksRequest, so a value moved between the two has to
        /// be converted.
        /// </summary>
        [JsonProperty("category_id", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_category_id { get; set; }

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_user_id { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_name { get; set; }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_url { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_id { get; set; }

        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_icon { get; set; }

        [JsonProperty("descr", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_descr { get; set; }

        /// <summary>
        /// The int members index, deleted, click_times and first_letters are always written, since
        /// Ignore never applies to a value that cannot be null; a JSON null leaves them at 0.
        /// </summary>
        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)]

        public int wl_index { get; set; }

        [JsonProperty("deleted", NullValueHandling = NullValueHandling.Ignore)]

        public int wl_deleted { get; set; }

        [JsonProperty("click_times", NullValueHandling = NullValueHandling.Ignore)]

        public int wl_click_times { get; set; }

        [JsonProperty("first_letters", NullValueHandling = NullValueHandling.Ignore)]

        public int wl_first_letters { get; set; }

        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]

        public string wl_show { get; set; }
    }

    public class WebsiteLinksRequest:BaseRequest
    {
        /// <summary>
        /// An int, so a request without category_id reads as 0.
        /// </summary>
        public int category_id { get; set; }

        public string user_id { get; set; }

        public string name { get; set; }

        public string url { get; set; }

        public string icon { get; set; }

        public string descr { get; set; }

        public List<SortModel> SortArr { get; set; }
    }
}
