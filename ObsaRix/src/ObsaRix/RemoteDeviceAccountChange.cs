namespace ObsaRix
{
    /// <summary>
    /// 远程设备账号状态的约定值。_mInt32RemoteDeviceAccountHttpStatus 平时记录最近一次云端心跳的
    /// HTTP 状态码（0 为正常或无状态码），NoCloudResponse 表示尚无云端应答（未登记或已停止）。
    /// </summary>
    internal static class RemoteDeviceAccountChange
    {
        internal const int NoCloudResponse = -1;

        internal const string AccountUnavailableMessage = "当前云端账号尚未确认或已变化，请稍后重试。";
    }
}
