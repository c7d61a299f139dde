using System;
using System.IO;
using System.Threading;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// 定时读取程序所在磁盘（网站文件也存放在这里）的已用与剩余空间，单位 GB。回调在线程池线程上
    /// 执行，更新界面须自行切回界面线程。构造后立即读一次，之后每分钟一次，直到 StopMonitor。
    /// </summary>
    public class DiskSpaceMonitor
    {
        private const double BytesPerGB = 1024d * 1024d * 1024d;
        private readonly Action<double, double> _onSizeChanged;
        private readonly Timer _timer;

        public DiskSpaceMonitor(Action<double, double> onSizeChanged)
        {
            _onSizeChanged = onSizeChanged;
            _timer = new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        private void Check()
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
                if (!drive.IsReady)
                {
                    return;
                }
                double freeGB = drive.AvailableFreeSpace / BytesPerGB;
                double usedGB = (drive.TotalSize - drive.TotalFreeSpace) / BytesPerGB;
                _onSizeChanged?.Invoke(usedGB, freeGB);
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("读取磁盘空间失败：" + ex.Message, LogType.LogErr);
            }
        }

        public void StopMonitor()
        {
            _timer.Dispose();
        }
    }
}
