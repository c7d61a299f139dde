/*
 * One journal category for JSON exchange, serialized by Newtonsoft.Json as "id", "name" and
 * "user_id". All three are strings, and any that is null is left out.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class JournalTypeModel
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string jt_id { get; set; }


        /// <summary>
        /// 类型名称
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string jt_name { get; set; }


        /// <summary>
        /// 用户id
        /// </summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string jt_user_id { get; set; }
    }
}
