using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

namespace CalteTra.Services;

/// <summary>
/// 生成桌面宿主浏览器标记 Cookie（ObsaRixDesktopHostSession）的值。
/// </summary>
public sealed class DesktopHostBrowserMarker
{
    /// <summary>
    /// 32 个随机字节的 URL 安全 Base64 文本。
    /// </summary>
    public string CreateCookieValue()
    {
        return WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
    }
}
