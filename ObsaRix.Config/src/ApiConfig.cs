/*
 * Builds API endpoint URLs by appending fixed paths to one shared host, so changing the host moves
 * every endpoint.
 */
namespace ObsaRix.Config
{
    public static class ApiConfig
    {
        /// <summary>
        /// Has no trailing slash because each appended path already starts with one.
        /// </summary>
        public static string HostUrl { get; } = "https://www.service-host.example";

        /// <summary>
        /// 购买专业版-内测版
        /// </summary>
        public static string Api_BuyWPFVip()
        {
            return HostUrl + "/Api/BuyWPFVip";
        }

        /// <summary>
        /// 查询单子当前状态-内测版
        /// </summary>
        public static string Api_TransactionDetailManage()
        {
            return HostUrl + "/Api/TransactionDetailManage";
        }
    }
}
