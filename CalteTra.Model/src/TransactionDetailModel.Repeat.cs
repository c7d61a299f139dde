/*
 * Maps a transaction detail record to and from JSON with Newtonsoft, renaming td_-prefixed members
 * to short keys, and declares three status constants. Members mix properties and public fields,
 * which Newtonsoft treats alike once they are public and tagged. Most keys use
 * NullValueHandling.Ignore: null strings are left out when writing, and a JSON null is skipped
 * when reading, so numeric members keep their initializer.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class TransactionDetailModel : TransactionTypeModel
    {
        /// <summary>
        /// The member initializers still run before this empty body, so a new instance starts with
        /// zeros in the numeric members and an empty td_beizhu.
        /// </summary>
        public TransactionDetailModel()
        {

        }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]

        public int td_id { get; set; } = 0;

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]

        public int td_user_id { get; set; } = 0;

        /// <summary>
        /// A public field rather than a property; with the attribute it is still serialized under
        /// "type_id".
        /// </summary>
        [JsonProperty("type_id", NullValueHandling = NullValueHandling.Ignore)]

        public int td_type_id = 0;

        [JsonProperty("num", NullValueHandling = NullValueHandling.Ignore)]

        public string td_num { get; set; }

        [JsonProperty("relation_num", NullValueHandling = NullValueHandling.Ignore)]

        public string td_relation_num { get; set; }

        [JsonProperty("wx_transaction_id", NullValueHandling = NullValueHandling.Ignore)]

        public string td_wx_transaction_id { get; set; }

        /// <summary>
        /// Because decimal can never be null, Ignore only matters when reading, where a JSON null
        /// leaves the amount at 0.
        /// </summary>
        [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)]

        public decimal td_money { get; set; } = 0;

        [JsonProperty("left_money", NullValueHandling = NullValueHandling.Ignore)]

        public decimal td_left_money { get; set; } = 0;

        [JsonProperty("is_order_grabbing", NullValueHandling = NullValueHandling.Ignore)]

        public int td_is_order_grabbing = 0;

        [JsonProperty("order_grabed", NullValueHandling = NullValueHandling.Ignore)]

        public int td_order_grabed { get; set; } = 0;

        /// <summary>
        /// Starts at 0, the same value as TransactionDetailStatus.Status_Wait_Do.
        /// </summary>
        [JsonProperty("status", NullValueHandling =NullValueHandling.Ignore)]

        public int td_status = 0;

        [JsonProperty("cash_success_time", NullValueHandling = NullValueHandling.Ignore)]

        public string td_cash_success_time { get; set; }

        [JsonProperty("cash_wx_openid", NullValueHandling = NullValueHandling.Ignore)]

        public string td_cash_wx_openid { get; set; }

        [JsonProperty("cash_wx_appid", NullValueHandling = NullValueHandling.Ignore)]

        public string td_cash_wx_appid { get; set; }

        [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)]

        public string td_lat { get; set; }

        [JsonProperty("lng", NullValueHandling = NullValueHandling.Ignore)]

        public string td_lng { get; set; }

        [JsonProperty("umc_id", NullValueHandling = NullValueHandling.Ignore)]

        public int td_umc_id = 0;

        [JsonProperty("cash_fail_times", NullValueHandling = NullValueHandling.Ignore)]

        public string td_cash_fail_times { get; set; }

        [JsonProperty("cash_fail_res", NullValueHandling = NullValueHandling.Ignore)]

        public string td_cash_fail_res { get; set; }

        [JsonProperty("pay_type_id", NullValueHandling = NullValueHandling.Ignore)]

        public int td_pay_type_id { get; set; } = 0;

        [JsonProperty("refund_type_id", NullValueHandling = NullValueHandling.Ignore)]

        public int td_refund_type_id { get; set; } = 0;

        [JsonProperty("income_order_num", NullValueHandling = NullValueHandling.Ignore)]

        public string td_income_order_num { get; set; }

        [JsonProperty("is_cash_to_wx_blance", NullValueHandling = NullValueHandling.Ignore)]

        public string td_is_cash_to_wx_blance { get; set; }

        /// <summary>
        /// This key has no NullValueHandling setting, so a JSON null here is not skipped and
        /// Newtonsoft fails to convert it to int; a missing key still leaves 0.
        /// </summary>
        [JsonProperty("pay_method_id")]

        public int td_pay_method_id { get; set; }

        [JsonProperty("pay_time", NullValueHandling = NullValueHandling.Ignore)]

        public string td_pay_time { get; set; }

        [JsonProperty("refund_time", NullValueHandling = NullValueHandling.Ignore)]

        public string td_refund_time { get; set; }

        /// <summary>
        /// Starts as an empty string, so it is written as "beizhu": "" unless set to null, while
        /// the uninitialized strings start null and are left out.
        /// </summary>
        [JsonProperty("beizhu", NullValueHandling = NullValueHandling.Ignore)]

        public string td_beizhu = "";

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]

        public string td_addtime { get; set; }

    }

    /// <summary>
    /// Get-only static properties, so the codes 0, 1 and -1 cannot be reassigned at runtime.
    /// </summary>
    public static class TransactionDetailStatus
    {
        public static int Status_Wait_Do { get; } = 0;

        public static int Status_Success { get; } = 1;

        public static int Status_Fail { get; } = -1;
    }
}
