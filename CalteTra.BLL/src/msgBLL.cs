namespace CalteTra.BLL
{
    /// <summary>
    /// 接口返回的公共提示信息
    /// </summary>
    public static class msgBLL
    {
        /// <summary>
        /// 登录信息无效时的提示
        /// </summary>
        public const string Msg_request_error = "请求错误，请重新登录";
    }
}
