using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using CalteTra.Model;

namespace CalteTra.Services;

/// <summary>
/// 解析访客 IP。直连地址是本机或内网（反向代理）时才采信 X-Forwarded-For 的第一个地址。
/// </summary>
public sealed class ClientIpResolver
{
    public string Resolve(HttpContext http, out VisitorIpSource source)
    {
        source = VisitorIpSource.Direct;
        var remote = http.Connection.RemoteIpAddress;
        if (remote != null && remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        var remoteText = remote?.ToString() ?? string.Empty;

        var forwarded = http.Request.Headers["X-Forwarded-For"].ToString();
        if (!string.IsNullOrWhiteSpace(forwarded) && IsPrivateOrLoopback(remoteText)
            && IPAddress.TryParse(forwarded.Split(',')[0].Trim(), out var forwardedIp))
        {
            source = VisitorIpSource.TrustedProxy;
            return (forwardedIp.IsIPv4MappedToIPv6 ? forwardedIp.MapToIPv4() : forwardedIp).ToString();
        }
        return remoteText;
    }

    /// <summary>
    /// 本机回环、IPv4 私有网段（10/8、172.16/12、192.168/16）、链路本地地址和 IPv6 唯一本地地址（fc00::/7）返回 true。
    /// </summary>
    public static bool IsPrivateOrLoopback(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address)) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }
        return address.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC;
    }
}
