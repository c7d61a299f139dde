/*
 * Defines a category row read from JSON, with wire keys mapped to wc_-prefixed properties, and the
 * request used to send category fields plus an optional ordering list.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class WebsiteCategoriesModel
    {
        [JsonProperty("job_id", NullValueHandling = NullValueHandling.Ignore)] public string? wc_job_id { get; set; }
        
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)] public string? wc_user_id { get; set; }
        
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)] public string? wc_title { get; set; }
        
        [JsonProperty("is_top_menu", NullValueHandling = NullValueHandling.Ignore)] public string? wc_is_top_menu { get; set; }
        
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string? wc_id { get; set; }
        
        [JsonProperty("sub_title", NullValueHandling = NullValueHandling.Ignore)] public string? wc_sub_title { get; set; }
        
        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)] public string? wc_show { get; set; }
        
        /// <summary>
        /// The only int member; Ignore lets a JSON null pass without a conversion error, leaving 0,
        /// while flags such as is_top_menu and show stay text.
        /// </summary>
        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)] public int wc_index { get; set; }
    }

    public class WebsiteCategoriesRequest : BaseRequest
    {
        public string? job_id { get; set; }
        public string? user_id { get; set; }
        public string? title { get; set; }
        public string? sub_title { get; set; }
        public string? is_top_menu { get; set; }
        /// <summary>
        /// No initializer, so it is null unless the caller assigns a list.
        /// </summary>
        public List<SortModel>? SortArr { get; set; }
    }
}
