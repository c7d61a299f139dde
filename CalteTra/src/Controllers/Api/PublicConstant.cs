namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 状态标志（IsAdmin、fl_deleted、fl_show 等）："1" 为是，"0" 为否。
    /// </summary>
    public static class PublicConstant
    {
        public const string Status_Yes = "1";
        public const string Status_No = "0";
    }
}
