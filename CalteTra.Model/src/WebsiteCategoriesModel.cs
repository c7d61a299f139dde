/*
 * Maps a website category record to JSON, renaming wc_-prefixed members to short keys and leaving
 * out null strings. It also defines a request whose members are written under their own snake_case
 * names, plus a SortArr list of SortModel entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalteTra.Model
{
    public class WebsiteCategoriesModel
    {
        [JsonProperty("job_id", NullValueHandling = NullValueHandling.Ignore)]
        
        public string wc_job_id { get; set; }

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]

        public string wc_user_id { get; set; }

        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]

        public string wc_title { get; set; }

        /// <summary>
        /// A string, not a bool, so whatever text arrives is kept unchanged.
        /// </summary>
        [JsonProperty("is_top_menu", NullValueHandling = NullValueHandling.Ignore)]

        public string wc_is_top_menu { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]

        public string wc_id { get; set; }

        [JsonProperty("sub_title", NullValueHandling = NullValueHandling.Ignore)]

        public string wc_sub_title { get; set; }

        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]

        public string wc_show { get; set; }

        /// <summary>
        /// A non-nullable int, so it is always written, and a JSON null leaves it at 0.
        /// </summary>
        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)]

        public int wc_index { get; set; }
    }

    public class WebsiteCategoriesRequest:BaseRequest
    {
        public string job_id { get; set; }

        public string user_id { get; set; }

        public string title { get; set; }

        public string sub_title { get; set; }

        public string is_top_menu { get; set; }

        public List<SortModel> SortArr { get; set; }
    }
}
