/*
 * Login result codes are kept as strings in static properties that can be set.
 */
namespace CalteTra.Model
{
    public static class LoginStatus
    {
        public static string LoginSuccess { get; set; } = "200";//登录成功
        public static string LoginFail { get; set; } = "-1";//登录失败
        public static string NoReg { get; set; } = "0";//该账号未注册
    }
}
