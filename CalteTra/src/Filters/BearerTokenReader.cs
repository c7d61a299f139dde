using Microsoft.AspNetCore.Http;

namespace CalteTra.Filters
{
    /// <summary>
    /// 读取请求头 "Authorization: Bearer &lt;token&gt;" 中的登录 Token；没有或格式不符时返回空字符串。
    /// </summary>
    public static class BearerTokenReader
    {
        private const string Scheme = "Bearer ";

        public static string GetToken(HttpRequest request)
        {
            string header = request?.Headers.Authorization.ToString() ?? string.Empty;
            if (!header.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return header.Substring(Scheme.Length).Trim();
        }
    }
}
