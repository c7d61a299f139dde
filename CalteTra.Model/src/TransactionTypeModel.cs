/*
 * Base type for transaction records: an id under the key ttid and a name. Both are omitted while
 * null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class TransactionTypeModel
    {
        /// <summary>
        /// 交易单ID
        /// </summary>
        [JsonProperty("ttid", NullValueHandling = NullValueHandling.Ignore)]
        public string tt_id { get; set; }

        /// <summary>
        /// 交易名称
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string tt_name { get; set; }
    }
}
