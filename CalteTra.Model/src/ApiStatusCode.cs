namespace CalteTra.Model
{
    /// <summary>
    /// Codes are strings, so compare them as text, for example "200" and not 200.
    /// </summary>
    public static class ApiStatusCode
    {
        /// <summary>
        /// Success is "200". Negative values, single digits and five-digit values are all distinct
        /// failure codes.
        /// </summary>
        public static string Status_No_Money { get; } = "-1";

    /// <summary>
    /// 维护中
    /// </summary>
    public static string Status_Maa_Late { get; } = "-2";
    /// <summary>
    /// 验证失败
    /// </summary>
    public static string Status_Maa_Fail { get; } = "-3";
    /// <summary>
    /// Separate from Status_Maa_Fail; callers must check "-4" on its own.
    /// </summary>
    public static string Status_WxDecodeFail { get; } = "-4";
    /// <summary>
    /// 错误
    /// </summary>
    public static string Status_Err { get; } = "0";
        /// <summary>
        /// Token失效
        /// </summary>
        public static string Status_Token_Err { get; } = "1";
        /// <summary>
        /// 无数据
        /// </summary>
        public static string Status_NoData { get; } = "2";
        /// <summary>
        /// 无权限
        /// </summary>
        public static string Status_NoPermission { get; } = "3";
        /// <summary>
        /// 逻辑错误
        /// </summary>
        public static string Status_Err_Status { get; } = "4";
        /// <summary>
        /// 过期
        /// </summary>
        public static string Status_Time_Err { get; } = "5";

        /// <summary>
        /// 系统返回需要重新设置用户IP需要实名开启会员
        /// </summary>
        public static string Status_Ipv6_Member_Required { get; } = "40302";

        /// <summary>
        /// 系统返回登录错误（可能被封禁）
        /// </summary>
        public static string Status_NoThisDevice { get; } = "40303";

        /// <summary>
        /// 请求参数异常，已被系统拒绝
        /// </summary>
        public static string Status_Bad { get; } = "400";

        /// <summary>
        /// 成功
        /// </summary>
        public static string Status_Success { get; } = "200";
    }


}
