/*
 * Defines a website link row as read from JSON, mapping keys to wl_-prefixed properties, and the
 * request that sends a link's fields with an optional ordering list. The row keeps ids as strings
 * while the request sends category_id as an int, so callers convert between them.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class WebsiteLinksModel
    {
        [JsonProperty("category_id", NullValueHandling = NullValueHandling.Ignore)] public string? wl_category_id { get; set; }
        
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)] public string? wl_user_id { get; set; }
        
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? wl_name { get; set; }
        
        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)] public string? wl_url { get; set; }
        
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string? wl_id { get; set; }
        
        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)] public string? wl_icon { get; set; }
        
        [JsonProperty("descr", NullValueHandling = NullValueHandling.Ignore)] public string? wl_descr { get; set; }
        
        /// <summary>
        /// index, deleted, click_times and first_letters are ints; Ignore skips a JSON null for
        /// them, so each stays 0 instead of failing conversion.
        /// </summary>
        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)] public int wl_index { get; set; }
        
        [JsonProperty("deleted", NullValueHandling = NullValueHandling.Ignore)] public int wl_deleted { get; set; }
        
        [JsonProperty("click_times", NullValueHandling = NullValueHandling.Ignore)] public int wl_click_times { get; set; }
        
        [JsonProperty("first_letters", NullValueHandling = NullValueHandling.Ignore)] public int wl_first_letters { get; set; }
        
        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)] public string? wl_show { get; set; }
        
        /// <summary>
        /// password_hint and account are optional strings, left out of serialized output when null.
        /// </summary>
        [JsonProperty("password_hint", NullValueHandling = NullValueHandling.Ignore)] public string? wl_password_hint { get; set; }
        
        [JsonProperty("account", NullValueHandling = NullValueHandling.Ignore)] public string? wl_account { get; set; }
    }
    
    public class WebsiteLinksRequest : BaseRequest
    {
        /// <summary>
        /// Not nullable: an unset category_id reads as 0.
        /// </summary>
        public int category_id { get; set; }
        public string? user_id { get; set; }
        public string? name { get; set; }
        public string? url { get; set; }
        public string? icon { get; set; }
        public string? descr { get; set; }
        public string? account { get; set; }
        public string? password_hint { get; set; }
        /// <summary>
        /// Null unless assigned, as in the category request.
        /// </summary>
        public List<SortModel>? SortArr { get; set; }
    }
}
