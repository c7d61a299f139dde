using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObsaRix.Utils;

/// <summary>
/// 读取本机网卡地址：IPv6公网候选（远程访问、二维码）与IPv4内网地址（局域网访问）。
/// Only interfaces that are up and not loopback count.
/// </summary>
public static class NetworkHelper
{
    /// <summary>
    /// 本机IPv6公网候选，每个地址只出现一次。Only addresses whose duplicate-address check has
    /// settled (Preferred) are listed, so a tentative or deprecated address is left out.
    /// </summary>
    public static List<string> GetIPv6Addresses()
    {
        return GetUnicastAddresses()
            .Where(item => item.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred &&
                           IsGlobalIPv6Candidate(item.Address))
            .Select(item => item.Address.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>本机IPv4地址（内网），每个地址只出现一次。</summary>
    public static List<string> GetIPv4Addresses()
    {
        return GetUnicastAddresses()
            .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(item => item.Address.ToString())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Global unicast means the top three bits are 001 (2000::/3): 2408:: passes, while fe80::
    /// (link-local), fd00:: (unique local), ::1 and IPv4-mapped addresses do not.
    /// </summary>
    public static bool IsGlobalIPv6Candidate(IPAddress address)
    {
        return address.AddressFamily == AddressFamily.InterNetworkV6 &&
               !address.IsIPv4MappedToIPv6 &&
               (address.GetAddressBytes()[0] & 0b11100000) == 0b00100000;
    }

    private static IEnumerable<UnicastIPAddressInformation> GetUnicastAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up &&
                                       networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses);
    }

    /// <summary>本地站点检测结果。A new result, made with no arguments, means "not checked yet".</summary>
    public sealed class LocalWebsiteCheckResult
    {
        public LocalWebsiteCheckStatus Status { get; init; }
    }

    public enum LocalWebsiteCheckStatus
    {
        NotChecked,
        Success,
        Failed
    }
}
