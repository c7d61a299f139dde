using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace ObsaRix.Utils
{
    /// <summary>
    /// 读取本机系统信息（WMI 与网卡）：登录、启动时随系统参数上报，网卡 MAC 记入 NAS 地址历史。
    /// WMI 读取失败时抛出异常，由调用方记录日志。
    /// </summary>
    public static class SystemInfoUtil
    {
        /// <summary>操作系统名称与版本号，如“Microsoft Windows 11 专业版 10.0.22631”。</summary>
        public static string GetOsInfo()
        {
            foreach (ManagementObject os in Query("SELECT Caption, Version FROM Win32_OperatingSystem"))
            {
                return (os["Caption"] + " " + os["Version"]).Trim();
            }
            return Environment.OSVersion.VersionString;
        }

        /// <summary>物理内存总量，单位 GB，保留两位小数。</summary>
        public static double GetMemoryInfo()
        {
            foreach (ManagementObject computer in Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
            {
                return Math.Round(Convert.ToDouble(computer["TotalPhysicalMemory"]) / (1024d * 1024d * 1024d), 2);
            }
            return 0;
        }

        /// <summary>第一颗处理器的名称，如“Intel(R) Core(TM) i5-12400”。</summary>
        public static string GetCpuInfo()
        {
            foreach (ManagementObject cpu in Query("SELECT Name FROM Win32_Processor"))
            {
                return Convert.ToString(cpu["Name"])?.Trim() ?? "";
            }
            return "";
        }

        /// <summary>第一块在用物理网卡的 MAC（12 位大写十六进制），没有时返回空字符串。</summary>
        public static string GetMacAddress()
        {
            return GetNasMacAddresses().FirstOrDefault() ?? "";
        }

        /// <summary>
        /// 本机物理网卡（以太网、无线）的 MAC，12 位大写十六进制，在用的排在前面，每个只出现一次。
        /// </summary>
        public static IEnumerable<string> GetNasMacAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                               item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                               item.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                .OrderBy(item => item.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                .Select(item => item.GetPhysicalAddress().ToString())
                .Where(address => address.Length == 12)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private static IEnumerable<ManagementObject> Query(string wql)
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                using (item)
                {
                    yield return item;
                }
            }
        }
    }
}
