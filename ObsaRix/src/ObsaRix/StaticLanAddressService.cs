using System;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace ObsaRix.Utils
{
    /// <summary>
    /// 内网 IPv4 地址的获取方式：读出地址所在网卡是否用 DHCP，以及把它固定为静态地址或改回 DHCP
    /// （netsh，需要管理员授权）。NAS 网站应运行在固定的内网地址上，手机才能一直访问到。
    /// </summary>
    public static class StaticLanAddressService
    {
        /// <summary>地址所在网卡的当前设置；找不到网卡时 AdapterName 为空、DhcpEnabled 为 true。</summary>
        public sealed class AddressInfo
        {
            public string Address { get; init; } = "";
            public string AdapterName { get; init; } = "";
            public string Description { get; init; } = "";
            public bool DhcpEnabled { get; init; } = true;
            public string SubnetMask { get; init; } = "";
            public string Gateway { get; init; } = "";
            public string[] DnsServers { get; init; } = Array.Empty<string>();
        }

        public static AddressInfo Inspect(string address)
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Index, Description, DHCPEnabled, IPAddress, IPSubnet, DefaultIPGateway, DNSServerSearchOrder FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
            foreach (ManagementObject config in searcher.Get())
            {
                using (config)
                {
                    string[] addresses = config["IPAddress"] as string[] ?? Array.Empty<string>();
                    int position = Array.IndexOf(addresses, address);
                    if (position < 0)
                    {
                        continue;
                    }
                    string[] subnets = config["IPSubnet"] as string[] ?? Array.Empty<string>();
                    string[] gateways = config["DefaultIPGateway"] as string[] ?? Array.Empty<string>();
                    return new AddressInfo
                    {
                        Address = address,
                        AdapterName = ReadConnectionName(Convert.ToUInt32(config["Index"])),
                        Description = Convert.ToString(config["Description"]) ?? "",
                        DhcpEnabled = config["DHCPEnabled"] is bool dhcp && dhcp,
                        SubnetMask = position < subnets.Length ? subnets[position] : "",
                        Gateway = gateways.FirstOrDefault(item => item.Contains('.')) ?? "",
                        DnsServers = (config["DNSServerSearchOrder"] as string[] ?? Array.Empty<string>()).Where(item => item.Contains('.')).ToArray()
                    };
                }
            }
            return new AddressInfo { Address = address };
        }

        /// <summary>
        /// 把网卡固定为 info 中的当前地址、掩码、网关与 DNS。弹出管理员授权，拒绝授权或命令失败时返回错误说明，成功返回空字符串。
        /// </summary>
        public static string ApplyStatic(AddressInfo info)
        {
            string commands = $"netsh interface ipv4 set address name=\"{info.AdapterName}\" static {info.Address} {info.SubnetMask} {info.Gateway}";
            for (int i = 0; i < info.DnsServers.Length; i++)
            {
                commands += i == 0
                    ? $" && netsh interface ipv4 set dnsservers name=\"{info.AdapterName}\" static {info.DnsServers[i]} primary validate=no"
                    : $" && netsh interface ipv4 add dnsservers name=\"{info.AdapterName}\" {info.DnsServers[i]} index={i + 1} validate=no";
            }
            return RunElevated(commands);
        }

        /// <summary>把网卡改回自动获取地址与 DNS（DHCP）。返回值同 ApplyStatic。</summary>
        public static string ApplyDhcp(AddressInfo info)
        {
            return RunElevated($"netsh interface ipv4 set address name=\"{info.AdapterName}\" source=dhcp && " +
                               $"netsh interface ipv4 set dnsservers name=\"{info.AdapterName}\" source=dhcp");
        }

        private static string ReadConnectionName(uint index)
        {
            using var searcher = new ManagementObjectSearcher("SELECT NetConnectionID FROM Win32_NetworkAdapter WHERE Index = " + index);
            foreach (ManagementObject adapter in searcher.Get())
            {
                using (adapter)
                {
                    return Convert.ToString(adapter["NetConnectionID"]) ?? "";
                }
            }
            return "";
        }

        private static string RunElevated(string commands)
        {
            try
            {
                using Process process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + commands)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                process.WaitForExit();
                return process.ExitCode == 0 ? "" : "网络设置命令执行失败（退出码 " + process.ExitCode + "），请检查网卡后重试。";
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return "未获得管理员授权，网络设置未修改。";
            }
        }
    }
}
