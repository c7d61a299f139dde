namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 用户接口（Api/UserInfo）的 Act 取值。
    /// </summary>
    public static class Act
    {
        public const string Get = "GetUserInfo";
        public const string GetList = "GetList";
        public const string Add = "Add";
        public const string ResetPwd = "ResetPwd";
        public const string ChangePwd = "ChangePwd";
        public const string Login = "Login";
        public const string LoginOut = "LoginOut";
        public const string Reg = "Reg";
        public const string SetPermission = "SetPermission";
        public const string Delete = "Delete";
        public const string ResetBg = "ResetBg";
    }
}
