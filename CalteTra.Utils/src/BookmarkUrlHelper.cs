/*
 * Checks that a bookmark address is an absolute http or https URL with a host and no user info,
 * and rewrites it in one fixed form. The host is put in its ASCII (IDN) form, loses any trailing
 * dot and is lowercased. On any rejection both outputs are empty and the result is false.
 */
using System;

namespace CalteTra.Utils
{
    /// <summary>
    /// 把书签地址保存成去重和恢复都一致的格式。
    /// 这里不请求网页本身。
    /// </summary>
    public static class BookmarkUrlHelper
    {
        public static bool TryNormalize(string value, out string normalized, out string host)
        {
            normalized = "";
            host = "";
            if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            try
            {
                // For example, "Example.COM." becomes "example.com", so addresses that differ only
                // in host case or a trailing dot end up with the same text.
                host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
                normalized = new UriBuilder(uri) { Host = host }.Uri.AbsoluteUri;
                return true;
            }
            catch (UriFormatException)
            {
                normalized = "";
                host = "";
                return false;
            }
        }
    }
}
