/*
 * Login result codes held as mutable static strings, defaulting to "200", "-1" and "0".
 */
namespace CalteTra.Model
{
    public static class LoginStatus
    {
        public static string LoginSuccess { get; set; } = "200";

        public static string LoginFail { get; set; } = "-1";

        public static string NoReg { get; set; } = "0";
    }
}
