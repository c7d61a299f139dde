/*
 * Carries one user profile as exchanged in JSON, mapping the wire keys onto C# properties prefixed
 * ui_. Almost every property uses NullValueHandling.Ignore, so a null property is left out when
 * serializing and a JSON null is skipped when deserializing, keeping whatever value the object
 * already had. Most values are typed string, including ones whose keys read as counts, amounts,
 * dates or coordinates, so any parsing happens wherever they are consumed. A few members near the
 * end have no JSON attribute and travel under their C# names.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class ObsaRixUserInfoModel
    {
        /// <summary>
        /// The wire key comes from the attribute, not the property name: renaming ui_id changes
        /// nothing on the wire, while editing "userid" breaks matching with existing JSON.
        /// </summary>
        [JsonProperty("userid", NullValueHandling = NullValueHandling.Ignore)] public string? ui_id { get; set; }
        
        [JsonProperty("phone", NullValueHandling = NullValueHandling.Ignore)] public string? ui_phone { get; set; }
        
        /// <summary>
        /// The only int among the attributed members; with Ignore a JSON null is skipped instead of
        /// failing the int conversion, and a missing key leaves 0.
        /// </summary>
        [JsonProperty("can_recomand", NullValueHandling = NullValueHandling.Ignore)] public int ui_can_recomand { get; set; }
        
        [JsonProperty("cancellation_phone", NullValueHandling = NullValueHandling.Ignore)] public string? ui_cancellation_phone { get; set; }
        
        [JsonProperty("wx_unionId", NullValueHandling = NullValueHandling.Ignore)] public string? ui_wx_unionId { get; set; }
        
        [JsonProperty("wx_appid", NullValueHandling = NullValueHandling.Ignore)] public string? ui_wx_appid { get; set; }
        
        [JsonProperty("contact_phone", NullValueHandling = NullValueHandling.Ignore)] public string? ui_contact_phone { get; set; }
        
        /// <summary>
        /// Like the other strings, pwd is written out whenever it is non-null, so anything
        /// serializing this object sends whatever value it currently holds.
        /// </summary>
        [JsonProperty("pwd", NullValueHandling = NullValueHandling.Ignore)] public string? ui_pwd { get; set; }
        
        [JsonProperty("pay_pwd", NullValueHandling = NullValueHandling.Ignore)] public string? ui_pay_pwd { get; set; }
        
        /// <summary>
        /// Typed string although the key reads as a count: a value such as "7" needs parsing before
        /// arithmetic, and a non-numeric value is only noticed there.
        /// </summary>
        [JsonProperty("signin_days", NullValueHandling = NullValueHandling.Ignore)] public string? ui_signin_days { get; set; }
        
        [JsonProperty("signin_date", NullValueHandling = NullValueHandling.Ignore)] public string? ui_signin_date { get; set; }
        
        /// <summary>
        /// The key is capitalised "Token" while most keys are lower case; the attribute fixes the
        /// exact spelling used when serializing.
        /// </summary>
        [JsonProperty("Token", NullValueHandling = NullValueHandling.Ignore)] public string? ui_Token { get; set; }
        
        [JsonProperty("sub_orchard_mes_end_time", NullValueHandling = NullValueHandling.Ignore)] public string? ui_sub_orchard_mes_end_time { get; set; }
        
        [JsonProperty("qrcode", NullValueHandling = NullValueHandling.Ignore)] public string? ui_qrcode { get; set; }
        
        [JsonProperty("qrcode_invalid_time", NullValueHandling = NullValueHandling.Ignore)] public string? ui_qrcode_invalid_time { get; set; }
        
        /// <summary>
        /// TokenPassTime pairs with Token by name only; nothing in this class relates the two
        /// values.
        /// </summary>
        [JsonProperty("TokenPassTime", NullValueHandling = NullValueHandling.Ignore)] public string? ui_TokenPassTime { get; set; }
        
        [JsonProperty("LoginCode", NullValueHandling = NullValueHandling.Ignore)] public string? ui_LoginCode { get; set; }
        
        /// <summary>
        /// lat and lng stay text, so the sender's digits are kept exactly as received and any
        /// numeric conversion is left to the consumer.
        /// </summary>
        [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)] public string? ui_lat { get; set; }
        
        [JsonProperty("lng", NullValueHandling = NullValueHandling.Ignore)] public string? ui_lng { get; set; }
        
        [JsonProperty("used_pic_space", NullValueHandling = NullValueHandling.Ignore)] public string? ui_used_pic_space { get; set; }
        
        [JsonProperty("free_space", NullValueHandling = NullValueHandling.Ignore)] public string? ui_free_space { get; set; }
        
        /// <summary>
        /// money is text as well; a culture-sensitive parse can read "1,5" and "1.5" differently,
        /// so the format used when parsing matters.
        /// </summary>
        [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)] public string? ui_money { get; set; }
        
        [JsonProperty("jifen", NullValueHandling = NullValueHandling.Ignore)] public string? ui_jifen { get; set; }
        
        [JsonProperty("bus_jifen", NullValueHandling = NullValueHandling.Ignore)] public string? ui_bus_jifen { get; set; }
        
        [JsonProperty("frozenMoney", NullValueHandling = NullValueHandling.Ignore)] public string? ui_frozenMoney { get; set; }
        
        [JsonProperty("RideBusFreeTimes", NullValueHandling = NullValueHandling.Ignore)] public string? ui_RideBusFreeTimes { get; set; }
        
        [JsonProperty("coupon_num", NullValueHandling = NullValueHandling.Ignore)] public string? ui_coupon_num { get; set; }
        
        [JsonProperty("online", NullValueHandling = NullValueHandling.Ignore)] public string? ui_online { get; set; }
        
        [JsonProperty("phone_os", NullValueHandling = NullValueHandling.Ignore)] public string? ui_phone_os { get; set; }
        
        [JsonProperty("phone_brand", NullValueHandling = NullValueHandling.Ignore)] public string? ui_phone_brand { get; set; }
        
        [JsonProperty("device_token", NullValueHandling = NullValueHandling.Ignore)] public string? ui_device_token { get; set; }
        
        /// <summary>
        /// login_stime and login_etime are a separate pair from loginTime and preloginTime further
        /// down; each key maps to its own property.
        /// </summary>
        [JsonProperty("login_stime", NullValueHandling = NullValueHandling.Ignore)] public string? ui_login_stime { get; set; }
        
        [JsonProperty("login_etime", NullValueHandling = NullValueHandling.Ignore)] public string? ui_login_etime { get; set; }
        
        /// <summary>
        /// Start and end of the VIP period as strings; comparing them as text orders them correctly
        /// only if both use the same fixed-width format.
        /// </summary>
        [JsonProperty("vip_start_time", NullValueHandling = NullValueHandling.Ignore)] public string? ui_vip_start_time { get; set; }
        
        [JsonProperty("vip_end_time", NullValueHandling = NullValueHandling.Ignore)] public string? ui_vip_end_time { get; set; }
        
        [JsonProperty("ThisMonthUsedCouponNum", NullValueHandling = NullValueHandling.Ignore)] public string? ui_ThisMonthUsedCouponNum { get; set; }
        
        [JsonProperty("ThisMonthUsedCouponMoney", NullValueHandling = NullValueHandling.Ignore)] public string? ui_ThisMonthUsedCouponMoney { get; set; }
        
        [JsonProperty("NoReadMessageNum", NullValueHandling = NullValueHandling.Ignore)] public string? ui_NoReadMessageNum { get; set; }
        
        [JsonProperty("cityId", NullValueHandling = NullValueHandling.Ignore)] public string? ui_cityId { get; set; }
        
        [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)] public string? ui_city { get; set; }
        
        [JsonProperty("Frozen", NullValueHandling = NullValueHandling.Ignore)] public string? ui_Frozen { get; set; }
        
        [JsonProperty("permission_id", NullValueHandling = NullValueHandling.Ignore)] public string? ui_permission_id { get; set; }
        
        [JsonProperty("merchant_check_status", NullValueHandling = NullValueHandling.Ignore)] public string? ui_merchant_check_status { get; set; }
        
        [JsonProperty("bind_bank_num", NullValueHandling = NullValueHandling.Ignore)] public string? ui_bind_bank_num { get; set; }
        
        [JsonProperty("free_order_coin", NullValueHandling = NullValueHandling.Ignore)] public string? ui_free_order_coin { get; set; }
        
        [JsonProperty("order_count", NullValueHandling = NullValueHandling.Ignore)] public string? ui_order_count { get; set; }
        
        [JsonProperty("transation_count", NullValueHandling = NullValueHandling.Ignore)] public string? ui_transation_count { get; set; }
        
        [JsonProperty("quanXian", NullValueHandling = NullValueHandling.Ignore)] public string? ui_quanXian { get; set; }
        
        [JsonProperty("technician_id", NullValueHandling = NullValueHandling.Ignore)] public string? ui_technician_id { get; set; }
        
        [JsonProperty("merchant_id", NullValueHandling = NullValueHandling.Ignore)] public string? ui_merchant_id { get; set; }
        
        [JsonProperty("is_broadcast_count", NullValueHandling = NullValueHandling.Ignore)] public string? ui_is_broadcast_count { get; set; }
        
        [JsonProperty("broadcast_channel_id", NullValueHandling = NullValueHandling.Ignore)] public string? ui_broadcast_channel_id { get; set; }
        
        [JsonProperty("reg_by_mer_user_id", NullValueHandling = NullValueHandling.Ignore)] public string? ui_reg_by_mer_user_id { get; set; }
        
        /// <summary>
        /// name and nickname are separate keys, so one can be present while the other is omitted.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? ui_name { get; set; }
        
        [JsonProperty("wx_openid", NullValueHandling = NullValueHandling.Ignore)] public string? ui_wx_openid { get; set; }
        
        [JsonProperty("wx_session_key", NullValueHandling = NullValueHandling.Ignore)] public string? ui_wx_session_key { get; set; }
        
        [JsonProperty("pointUp", NullValueHandling = NullValueHandling.Ignore)] public string? ui_pointUp { get; set; }
        
        [JsonProperty("phoneModel", NullValueHandling = NullValueHandling.Ignore)] public string? ui_phoneModel { get; set; }
        
        [JsonProperty("nickname", NullValueHandling = NullValueHandling.Ignore)] public string? ui_nickname { get; set; }
        
        [JsonProperty("img_id", NullValueHandling = NullValueHandling.Ignore)] public string? ui_img_id { get; set; }

        [JsonProperty("img", NullValueHandling = NullValueHandling.Ignore)] public string? ui_img { get; set; }

        [JsonProperty("sex", NullValueHandling = NullValueHandling.Ignore)] public string? ui_sex { get; set; }

        /// <summary>
        /// loginIp/loginTime and preLoginIp/preloginTime form current and previous pairs; the
        /// differing capitalisation of preLoginIp and preloginTime is exactly what is written when
        /// serializing.
        /// </summary>
        [JsonProperty("loginIp", NullValueHandling = NullValueHandling.Ignore)] public string? ui_loginIp { get; set; }

        [JsonProperty("loginTime", NullValueHandling = NullValueHandling.Ignore)] public string? ui_loginTime { get; set; }

        [JsonProperty("preLoginIp", NullValueHandling = NullValueHandling.Ignore)] public string? ui_preLoginIp { get; set; }

        [JsonProperty("preloginTime", NullValueHandling = NullValueHandling.Ignore)] public string? ui_preloginTime { get; set; }

        [JsonProperty("reg_time", NullValueHandling = NullValueHandling.Ignore)] public string? ui_reg_time { get; set; }
        
        /// <summary>
        /// No JsonProperty here, so this decimal is read and written under its own name
        /// "wpf_vip_money", and 0 is kept when the key is absent.
        /// </summary>
        public decimal wpf_vip_money { get; set; } 
        
        /// <summary>
        /// Also unattributed: serialized as "wx_pay_code_url", and under default serializer
        /// settings written even when null.
        /// </summary>
        public string? wx_pay_code_url { get; set; } 
        
        /// <summary>
        /// Nested object serialized under the key "bct_model"; its shape is defined by
        /// BroadcastChannelTypeModel.
        /// </summary>
        public BroadcastChannelTypeModel? bct_model { get; set; }

        /// <summary>
        /// These last two keep the wire key as the property name, without the ui_ prefix used
        /// above.
        /// </summary>
        [JsonProperty("can_get_orchard_mes", NullValueHandling = NullValueHandling.Ignore)]
        public string? can_get_orchard_mes { get; set; }

        [JsonProperty("sign_in_this_day", NullValueHandling = NullValueHandling.Ignore)]
        public string? sign_in_this_day { get; set; }
    }
}
