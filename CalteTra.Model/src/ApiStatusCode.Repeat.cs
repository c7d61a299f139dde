namespace CalteTra.Model
{
   /// <summary>
   /// Codes are strings, not numbers, so callers must compare text; "200" marks success and
   /// everything else is a failure or a state.
   /// </summary>
   public static class ApiStatusCode
    {
        /// <summary>
        /// 钱不够
        /// </summary>
        public static string Status_No_Money => "-1";
        /// <summary>
        /// 需要更新音效播放器
        /// </summary>
        public static string Status_Maa_Late => "-2";
        /// <summary>
        /// 播放器启动失败
        /// </summary>
        public static string Status_Maa_Fail => "-3";
        /// <summary>
        /// 微信解密失败
        /// </summary>
        public static string Status_WxDecodeFail => "-4";
        /// <summary>
        /// 操作失败
        /// </summary>
        public static string Status_Err => "0";
        /// <summary>
        /// Token 失效
        /// </summary>
        public static string Status_Token_Err => "1";
        /// <summary>
        /// 无数据
        /// </summary>
        public static string Status_NoData => "2";
        /// <summary>
        /// 无权操作
        /// </summary>
        public static string Status_NoPermission => "3";
        /// <summary>
        /// 数据状态错误
        /// </summary>
        public static string Status_Err_Status => "4";
        /// <summary>
        /// 时间错误
        /// </summary>
        public static string Status_Time_Err => "5";
        /// <summary>
        /// 操作成功
        /// </summary>
        public static string Status_Success => "200";
    }
}
