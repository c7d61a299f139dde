using System;

namespace ObsaRix
{
    /// <summary>
    /// 局域网 mDNS 广播（让手机按名称找到本机 NAS）的生命周期对象。程序中没有开始广播的调用，
    /// 所以它不持有套接字；退出时照常释放，Dispose 可重复调用。
    /// </summary>
    internal sealed class NasMdnsAdvertiser : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
