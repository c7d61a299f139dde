/*
 * Maps a user account record to and from JSON through Newtonsoft.Json. Most properties carry a
 * JsonProperty attribute that binds a ui_-prefixed C# name to a shorter wire key. The attribute
 * also tells the serializer to leave a null property out of the output and to skip null tokens
 * when reading. Almost every value, including amounts, counts, flags and times, is held as a
 * string, so callers must parse it before doing arithmetic or comparisons. Three members near the
 * end have no attribute and are written under their own C# names by the serializer's general
 * settings, and one of them nests a BroadcastChannelTypeModel object.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// Because ui_can_recomand is a non-nullable int, the ignore-null rule never drops it: it is
    /// always written, as 0 when unset, and a JSON null under the "can_recomand" key is skipped,
    /// leaving 0 rather than failing the read. Every attributed string property that is null is
    /// left out of the output, so a serialized object carries only the keys that were assigned, and
    /// keys absent on reading leave their properties null. Wire keys must match in spelling, for
    /// example "can_recomand", "transation_count" and "Token"; Newtonsoft matches them
    /// case-insensitively when reading, but a key with different spelling leaves its property null.
    /// </summary>
    public class ObsaRixUserInfoModel
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        [JsonProperty("userid", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_id { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        [JsonProperty("phone", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_phone { get; set; }

        /// <summary>
        /// 是否有推荐成为商家的权限(1有，0无)
        /// </summary>
        [JsonProperty("can_recomand", NullValueHandling = NullValueHandling.Ignore)]
        public int ui_can_recomand { get; set; }

        /// <summary>
        /// 注销手机号
        /// </summary>
        [JsonProperty("cancellation_phone", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_cancellation_phone { get; set; }

        /// <summary>
        /// 微信UnionId
        /// </summary>
        [JsonProperty("wx_unionId", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_wx_unionId { get; set; }

        /// <summary>
        /// 微信AppId
        /// </summary>
        [JsonProperty("wx_appid", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_wx_appid { get; set; }

        /// <summary>
        /// 紧急联系人手机号
        /// </summary>
        [JsonProperty("contact_phone", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_contact_phone { get; set; }

        /// <summary>
        /// 登录密码（md5加密）
        /// </summary>
        [JsonProperty("pwd", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_pwd { get; set; }

        /// <summary>
        /// 支付密码（md5加密）
        /// </summary>
        [JsonProperty("pay_pwd", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_pay_pwd { get; set; }

        /// <summary>
        /// 连续签到天数
        /// </summary>
        [JsonProperty("signin_days", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_signin_days { get; set; }

        /// <summary>
        /// 上次签到时间
        /// </summary>
        [JsonProperty("signin_date", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_signin_date { get; set; }

        /// <summary>
        /// 登录Token
        /// </summary>
        [JsonProperty("Token", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_Token { get; set; }

        /// <summary>
        /// 领取下线佣金截止日期
        /// </summary>
        [JsonProperty("sub_orchard_mes_end_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_sub_orchard_mes_end_time { get; set; }

        /// <summary>
        /// 二维码图片
        /// </summary>
        [JsonProperty("qrcode", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_qrcode { get; set; }

        /// <summary>
        /// 二维码过期时间
        /// </summary>
        [JsonProperty("qrcode_invalid_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_qrcode_invalid_time { get; set; }

        /// <summary>
        /// Token有效期
        /// </summary>
        [JsonProperty("TokenPassTime", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_TokenPassTime { get; set; }

        /// <summary>
        /// 登录验证码
        /// </summary>
        [JsonProperty("LoginCode", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_LoginCode { get; set; }

        /// <summary>
        /// 纬度
        /// </summary>
        [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_lat { get; set; }

        /// <summary>
        /// 经度
        /// </summary>
        [JsonProperty("lng", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_lng { get; set; }

        /// <summary>
        /// 已占用的图片空间（M）
        /// </summary>
        [JsonProperty("used_pic_space", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_used_pic_space { get; set; }

        /// <summary>
        /// 免费空间
        /// </summary>
        [JsonProperty("free_space", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_free_space { get; set; }

        /// <summary>
        /// 账户余额
        /// </summary>
        [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_money { get; set; }

        /// <summary>
        /// 账户积分
        /// </summary>
        [JsonProperty("jifen", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_jifen { get; set; }

        /// <summary>
        /// 所属商家账户积分
        /// </summary>
        [JsonProperty("bus_jifen", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_bus_jifen { get; set; }

        /// <summary>
        /// 冻结余额（未结算）
        /// </summary>
        [JsonProperty("frozenMoney", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_frozenMoney { get; set; }

        /// <summary>
        /// 每月坐公交免费次数
        /// </summary>
        [JsonProperty("RideBusFreeTimes", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_RideBusFreeTimes { get; set; }

        /// <summary>
        /// 优惠券数量
        /// </summary>
        [JsonProperty("coupon_num", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_coupon_num { get; set; }

        /// <summary>
        /// 是否在线（1是）
        /// </summary>
        [JsonProperty("online", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_online { get; set; }

        /// <summary>
        /// OS
        /// </summary>
        [JsonProperty("phone_os", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_phone_os { get; set; }

        /// <summary>
        /// 手机品牌
        /// </summary>
        [JsonProperty("phone_brand", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_phone_brand { get; set; }

        /// <summary>
        /// 设备Token
        /// </summary>
        [JsonProperty("device_token", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_device_token { get; set; }

        /// <summary>
        /// 每月坐公交开始时间
        /// </summary>
        [JsonProperty("login_stime", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_login_stime { get; set; }

        /// <summary>
        /// 每月坐公交截止日期
        /// </summary>
        [JsonProperty("login_etime", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_login_etime { get; set; }

        /// <summary>
        /// VIP开始时间
        /// </summary>
        [JsonProperty("vip_start_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_vip_start_time { get; set; }

        /// <summary>
        /// VIP截止时间
        /// </summary>
        [JsonProperty("vip_end_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_vip_end_time { get; set; }

        /// <summary>
        /// 本月优惠券使用次数
        /// </summary>
        [JsonProperty("ThisMonthUsedCouponNum", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_ThisMonthUsedCouponNum { get; set; }

        /// <summary>
        /// 本月优惠券抵扣金额
        /// </summary>
        [JsonProperty("ThisMonthUsedCouponMoney", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_ThisMonthUsedCouponMoney { get; set; }

        /// <summary>
        /// 未读消息数量
        /// </summary>
        [JsonProperty("NoReadMessageNum", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_NoReadMessageNum { get; set; }

        /// <summary>
        /// 城市ID
        /// </summary>
        [JsonProperty("cityId", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_cityId { get; set; }

        /// <summary>
        /// 城市名
        /// </summary>
        [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_city { get; set; }

        /// <summary>
        /// 冻结余额
        /// </summary>
        [JsonProperty("Frozen", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_Frozen { get; set; }

        /// <summary>
        /// 权限等级ID
        /// </summary>
        [JsonProperty("permission_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_permission_id { get; set; }

        /// <summary>
        /// 商家审核状态
        /// </summary>
        [JsonProperty("merchant_check_status", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_merchant_check_status { get; set; }

        /// <summary>
        /// 绑定卡号张数
        /// </summary>
        [JsonProperty("bind_bank_num", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_bind_bank_num { get; set; }

        /// <summary>
        /// 本月免费单量
        /// </summary>
        [JsonProperty("free_order_coin", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_free_order_coin { get; set; }

        /// <summary>
        /// 订单数量
        /// </summary>
        [JsonProperty("order_count", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_order_count { get; set; }

        /// <summary>
        /// 交易数量
        /// </summary>
        [JsonProperty("transation_count", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_transation_count { get; set; }

        /// <summary>
        /// 权限ID
        /// </summary>
        [JsonProperty("quanXian", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_quanXian { get; set; }

        /// <summary>
        /// 技师ID
        /// </summary>
        [JsonProperty("technician_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_technician_id { get; set; }

        /// <summary>
        /// 商家ID
        /// </summary>
        [JsonProperty("merchant_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_merchant_id { get; set; }

        /// <summary>
        /// 是否有广播数量
        /// </summary>
        [JsonProperty("is_broadcast_count", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_is_broadcast_count { get; set; }

        /// <summary>
        /// 广播端ID
        /// </summary>
        [JsonProperty("broadcast_channel_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_broadcast_channel_id { get; set; }

        /// <summary>
        /// 注册人商户端ID
        /// </summary>
        [JsonProperty("reg_by_mer_user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_reg_by_mer_user_id { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_name { get; set; }

        /// <summary>
        /// 微信openid
        /// </summary>
        [JsonProperty("wx_openid", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_wx_openid { get; set; }

        /// <summary>
        /// 微信SessionKey
        /// </summary>
        [JsonProperty("wx_session_key", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_wx_session_key { get; set; }

        /// <summary>
        /// 可提现金额
        /// </summary>
        [JsonProperty("pointUp", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_pointUp { get; set; }

        /// <summary>
        /// 手机型号
        /// </summary>
        [JsonProperty("phoneModel", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_phoneModel { get; set; }

        /// <summary>
        /// 昵称
        /// </summary>
        [JsonProperty("nickname", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_nickname { get; set; }

        /// <summary>
        /// 头像图片ID
        /// </summary>
        [JsonProperty("img_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_img_id { get; set; }

        /// <summary>
        /// 头像
        /// </summary>
        [JsonProperty("img", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_img { get; set; }

        /// <summary>
        /// 性别（0女 1男）
        /// </summary>
        [JsonProperty("sex", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_sex { get; set; }

        /// <summary>
        /// 最后登录IP
        /// </summary>
        [JsonProperty("loginIp", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_loginIp { get; set; }

        /// <summary>
        /// 最后登录时间
        /// </summary>
        [JsonProperty("loginTime", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_loginTime { get; set; }

        /// <summary>
        /// 上次登录IP
        /// </summary>
        [JsonProperty("preLoginIp", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_preLoginIp { get; set; }

        /// <summary>
        /// 上次登录时间
        /// </summary>
        [JsonProperty("preloginTime", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_preloginTime { get; set; }

        /// <summary>
        /// 注册时间
        /// </summary>
        [JsonProperty("reg_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_reg_time { get; set; }

        /// <summary>
        /// VIP余额
        /// </summary>
        public decimal wpf_vip_money { get; set; }

        /// <summary>
        /// Without a JsonProperty attribute, this property, like wpf_vip_money before it and
        /// bct_model after it, is keyed by its own C# name and follows the serializer's general
        /// null handling, which by default writes null instead of dropping it. With default
        /// settings, an instance whose only assigned value is ui_id = "42" serializes to
        /// {"userid":"42","can_recomand":0,"wpf_vip_money":0.0,"wx_pay_code_url":null,"bct_model":null}.
        /// The attributed null strings drop out, while the int, the decimal and the two
        /// unattributed references remain.
        /// </summary>
        public string wx_pay_code_url { get; set; }

        /// <summary>
        /// 广播端地区编码
        /// </summary>
        public BroadcastChannelTypeModel bct_model { get; set; }

        /// <summary>
        /// 静止领取下线佣金
        /// </summary>
        [JsonProperty("can_get_orchard_mes", NullValueHandling = NullValueHandling.Ignore)]
        public string can_get_orchard_mes { get; set; }

        /// <summary>
        /// 是否已签到
        /// </summary>
        [JsonProperty("sign_in_this_day", NullValueHandling = NullValueHandling.Ignore)]
        public string sign_in_this_day { get; set; }



    }
}
