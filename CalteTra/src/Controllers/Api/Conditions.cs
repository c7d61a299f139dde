namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 是/否标志（IsAdmin、si_forbidden_reg）："1" 为是，"0" 为否。
    /// </summary>
    public static class Conditions
    {
        public const string Yes = "1";
        public const string No = "0";
    }
}
