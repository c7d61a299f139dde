/*
 * Names registration result codes as strings.
 */
namespace CalteTra.Model
{
    public static class RegStatus
    {
        /// <summary>
        /// Each value has a public setter, so any code can change it for the whole process, and
        /// every later comparison sees the new value.
        /// </summary>
        public static string RegSuccess { get; set; } = "200";
        public static string RegFail { get; set; } = "-1";
        public static string PwdErr { get; set; } = "-2";
        public static string AccountErr { get; set; } = "-2";
        public static string ForbiddenReg { get; set; } = "-3";
    }
}
