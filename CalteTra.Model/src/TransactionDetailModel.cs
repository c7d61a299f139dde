/*
 * One transaction record as exchanged in JSON. Because it derives from TransactionTypeModel, an
 * instance also carries the ttid and name keys. Several members are public fields rather than
 * properties; Newtonsoft still honours their attributes. NullValueHandling.Ignore has no effect on
 * writing int and decimal members, since those can never be null; on reading, it lets a JSON null
 * pass without being assigned.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class TransactionDetailModel : TransactionTypeModel
    {
        /// <summary>
        /// 交易单ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int td_id { get; set; }

        /// <summary>
        /// This is a field, not a property, as are is_order_grabbing, status, umc_id and beizhu
        /// below.
        /// </summary>
        [JsonProperty("type_id", NullValueHandling = NullValueHandling.Ignore)]
        public int td_type_id;

        [JsonProperty("is_order_grabbing", NullValueHandling = NullValueHandling.Ignore)]
        public int td_is_order_grabbing;

        /// <summary>
        /// TransactionDetailStatus defines the int codes 0, 1 and -1 for transaction details.
        /// </summary>
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public int td_status;

        [JsonProperty("umc_id", NullValueHandling = NullValueHandling.Ignore)]
        public int td_umc_id;

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int td_user_id { get; set; }

        /// <summary>
        /// 普通商品为1，抢单商品为加油充值1单号
        /// </summary>
        [JsonProperty("num", NullValueHandling = NullValueHandling.Ignore)]
        public string td_num { get; set; }

        /// <summary>
        /// 普通商品为空，抢单商品为加油充值2单号
        /// </summary>
        [JsonProperty("relation_num", NullValueHandling = NullValueHandling.Ignore)]
        public string td_relation_num { get; set; }

        [JsonProperty("wx_transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string td_wx_transaction_id { get; set; }

        /// <summary>
        /// Amounts are decimal. Counters such as cash_fail_times further down are strings.
        /// </summary>
        [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)]
        public decimal td_money { get; set; }

        [JsonProperty("left_money", NullValueHandling = NullValueHandling.Ignore)]
        public decimal td_left_money { get; set; }

        [JsonProperty("order_grabed", NullValueHandling = NullValueHandling.Ignore)]
        public int td_order_grabed { get; set; }

        [JsonProperty("cash_success_time", NullValueHandling = NullValueHandling.Ignore)]
        public string td_cash_success_time { get; set; }

        /// <summary>
        /// Starts as "", so it appears in the output unless it is set to null.
        /// </summary>
        [JsonProperty("beizhu", NullValueHandling = NullValueHandling.Ignore)]
        public string td_beizhu = "";

        [JsonProperty("cash_wx_openid", NullValueHandling = NullValueHandling.Ignore)]
        public string td_cash_wx_openid { get; set; }

        [JsonProperty("cash_wx_appid", NullValueHandling = NullValueHandling.Ignore)]
        public string td_cash_wx_appid { get; set; }

        [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)]
        public string td_lat { get; set; }

        [JsonProperty("lng", NullValueHandling = NullValueHandling.Ignore)]
        public string td_lng { get; set; }

        [JsonProperty("cash_fail_times", NullValueHandling = NullValueHandling.Ignore)]
        public string td_cash_fail_times { get; set; }

        [JsonProperty("cash_fail_res", NullValueHandling = NullValueHandling.Ignore)]
        public string td_cash_fail_res { get; set; }

        [JsonProperty("pay_type_id", NullValueHandling = NullValueHandling.Ignore)]
        public int td_pay_type_id { get; set; }

        [JsonProperty("refund_type_id", NullValueHandling = NullValueHandling.Ignore)]
        public int td_refund_type_id { get; set; }

        [JsonProperty("income_order_num", NullValueHandling = NullValueHandling.Ignore)]
        public string td_income_order_num { get; set; }

        [JsonProperty("is_cash_to_wx_blance", NullValueHandling = NullValueHandling.Ignore)]
        public string td_is_cash_to_wx_blance { get; set; }

        /// <summary>
        /// With no NullValueHandling, a JSON null for this int makes Newtonsoft raise a conversion
        /// error during deserialization instead of skipping it.
        /// </summary>
        [JsonProperty("pay_method_id")]
        public int td_pay_method_id { get; set; }

        [JsonProperty("pay_time", NullValueHandling = NullValueHandling.Ignore)]
        public string td_pay_time { get; set; }

        [JsonProperty("refund_time", NullValueHandling = NullValueHandling.Ignore)]
        public string td_refund_time { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string td_addtime { get; set; }
    }
}
