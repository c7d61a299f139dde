using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    /// <summary>
    /// 程序级 Windows Job Object：挂入的子进程在宿主退出（包括异常退出）时由系统一并结束。
    /// The job is created on the first Attach or StartMonitoring and its handle is held until
    /// Close or the process end, which is what closes it.
    /// </summary>
    public static class ChildProcessJob
    {
        private const int JobObjectExtendedLimitInformation = 9;
        private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

        private static readonly object SyncRoot = new object();
        private static IntPtr mJobHandle;
        private static Timer? mScanTimer;
        private static string[] mExePaths = Array.Empty<string>();
        // 已加入作业的进程 id，避免重复 AssignProcessToJobObject
        private static readonly HashSet<int> mAssigned = new HashSet<int>();

        /// <summary>
        /// 创建作业对象并开始每 2 秒扫描一次 exePaths 对应的进程（网站、aria2c 由别处启动），
        /// 发现后加入作业。失败时返回 false 并给出原因，程序照常启动，只是子进程不受看管。
        /// </summary>
        public static bool StartMonitoring(string[] exePaths, out string errorMessage)
        {
            lock (SyncRoot)
            {
                if (!EnsureJob(out errorMessage))
                {
                    return false;
                }
                mExePaths = exePaths ?? Array.Empty<string>();
                mScanTimer ??= new Timer(_ => ScanProcesses(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
                return true;
            }
        }

        private static void ScanProcesses()
        {
            lock (SyncRoot)
            {
                if (mJobHandle == IntPtr.Zero)
                {
                    return;
                }
                foreach (string exePath in mExePaths)
                {
                    string fullPath = Path.GetFullPath(exePath);
                    foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
                    {
                        using (process)
                        {
                            try
                            {
                                // 只收同路径的可执行文件，同名的其他程序不动
                                if (mAssigned.Contains(process.Id) || process.HasExited ||
                                    !string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                if (AssignProcessToJobObject(mJobHandle, process.Handle))
                                {
                                    mAssigned.Add(process.Id);
                                }
                            }
                            catch (Exception ex)
                            {
                                // 无权访问的进程（如其他用户启动的）跳过
                                LogUtils.LogInfo("子进程加入作业组失败：" + ex.Message, LogType.LogErr);
                                mAssigned.Add(process.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 停止扫描并关闭作业句柄，作业中的子进程随之结束。未开始时什么也不做，可重复调用。
        /// </summary>
        public static void Close()
        {
            lock (SyncRoot)
            {
                mScanTimer?.Dispose();
                mScanTimer = null;
                if (mJobHandle != IntPtr.Zero)
                {
                    CloseHandle(mJobHandle);
                    mJobHandle = IntPtr.Zero;
                }
                mAssigned.Clear();
            }
        }

        private static bool EnsureJob(out string errorMessage)
        {
            errorMessage = string.Empty;
            if (mJobHandle != IntPtr.Zero)
            {
                return true;
            }
            IntPtr handle = CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero)
            {
                errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }

            var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
            info.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
            if (!SetInformationJobObject(handle, JobObjectExtendedLimitInformation, ref info, (uint)Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
            {
                errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                CloseHandle(handle);
                return false;
            }
            mJobHandle = handle;
            return true;
        }

        /// <summary>
        /// Returns false with the Win32 error text when the job cannot be made or the process cannot
        /// join it; the process keeps running either way.
        /// </summary>
        public static bool Attach(Process process, out string errorMessage)
        {
            lock (SyncRoot)
            {
                try
                {
                    if (!EnsureJob(out errorMessage))
                    {
                        return false;
                    }

                    if (!AssignProcessToJobObject(mJobHandle, process.Handle))
                    {
                        errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return false;
                    }

                    errorMessage = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    // process.Handle throws for a process that has already exited.
                    errorMessage = ex.Message;
                    return false;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_BASIC_LIMIT_INFORMATION
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
        {
            public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
            public IO_COUNTERS IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr lpJobAttributes, string? lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr hJob, int JobObjectInfoClass, ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION lpJobObjectInfo, uint cbJobObjectInfoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
