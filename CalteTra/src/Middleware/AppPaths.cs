namespace CalteTra.Middleware
{
    /// <summary>
    /// 公网 IPv6 访问守卫（Ipv6RemoteAccessMiddleware）使用的路径、日志标记、响应头和提示文字。
    /// </summary>
    public static class AppPaths
    {
        public const string Ipv6ProbePath = "/api/ipv6/probe";
        public const string Ipv6LogTag = "IPV6";
        public const string Ipv6NoStoreHeader = "no-store";
        public const string Ipv6InteropHeader = "X-ObsaRix-IPv6-Probe";
        public const string Ipv6ProbeSupportValue = "1";
        public const string Ipv6KnownLargeBodyPrefix = "ObsaRixIpv6Probe:";
        public const string Ipv6ProbeRejectedEvent = "probe_rejected";
        public const string Ipv6RejectedEvent = "request_rejected";
        /// <summary>
        /// 桌面端以 Guid "D" 格式保存公开设备 ID（SystemInfo.si_remote_device_id）。
        /// </summary>
        public const string PublicIpv6ConfigIdFormat = "D";
        public const string DatabaseErrorMessage = "读取设备配置失败，请稍后重试";
        public const string PublicIpNotUsedMessage = "本设备未开启公网IPv6访问";
        public const string JsonContentType = "application/json; charset=utf-8";
    }
}
