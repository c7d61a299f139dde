namespace CalteTra.Model
{
    /// <summary>
    /// Result codes are strings rather than ints, so callers compare them as text. The setters are
    /// public, so any code can change a value at runtime.
    /// </summary>
    public static class RegStatus
    {
        /// <summary>
        /// 注册成功
        /// </summary>
        public static string RegSuccess { get; set; }  =  "200";

        /// <summary>
        /// 注册失败
        /// </summary>
        public static string RegFail { get; set; } = "-1";

        /// <summary>
        /// 密码错误
        /// </summary>
        public static string PwdErr { get; set; } = "-2";

        /// <summary>
        /// 账号错误
        /// </summary>
        public static string AccountErr { get; set; } = "-2";

        /// <summary>
        /// 软件停止注册
        /// </summary>
        public static string ForbiddenReg { get; set; } = "-3";
    }
}
