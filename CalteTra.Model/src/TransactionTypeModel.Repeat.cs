/*
 * Maps a transaction type's id and name to JSON. The id uses the key "ttid", unlike the plain "id"
 * used elsewhere.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 事务类型
    /// </summary>
    public class TransactionTypeModel
    {
        [JsonProperty("ttid", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// ID
        /// </summary>
        public string tt_id { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 名称
        /// </summary>
        public string tt_name { get; set; }
    }
}
