using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// 子进程作业组：把本程序拉起的网站、aria2c 等进程放进一个 Windows 作业对象
    /// （JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE），本程序退出或崩溃时系统随作业句柄一并结束它们。
    /// 这些进程由别处启动，所以这里按可执行文件路径定时扫描，发现后加入作业。
    /// </summary>
    internal static class ChildProcessJob
    {
        private const int JobObjectExtendedLimitInformation = 9;
        private const uint JobObjectLimitKillOnJobClose = 0x2000;
        private static readonly object _lock = new object();
        private static IntPtr _jobHandle = IntPtr.Zero;
        private static Timer _scanTimer;
        private static string[] _exePaths = Array.Empty<string>();
        // 已加入作业的进程 id，避免重复 AssignProcessToJobObject
        private static readonly HashSet<int> _assigned = new HashSet<int>();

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

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObject(IntPtr lpJobAttributes, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr hJob, int infoClass, ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION lpJobObjectInfo, uint cbJobObjectInfoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// 创建作业对象并开始每 2 秒扫描一次 exePaths 对应的进程。失败时返回 false 并给出原因，
        /// 程序照常启动，只是子进程不受看管。
        /// </summary>
        public static bool StartMonitoring(string[] exePaths, out string error)
        {
            error = "";
            lock (_lock)
            {
                if (_jobHandle != IntPtr.Zero)
                {
                    return true;
                }
                IntPtr job = CreateJobObject(IntPtr.Zero, null);
                if (job == IntPtr.Zero)
                {
                    error = "CreateJobObject 失败，错误码 " + Marshal.GetLastWin32Error();
                    return false;
                }
                var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
                info.BasicLimitInformation.LimitFlags = JobObjectLimitKillOnJobClose;
                if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref info, (uint)Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
                {
                    error = "SetInformationJobObject 失败，错误码 " + Marshal.GetLastWin32Error();
                    CloseHandle(job);
                    return false;
                }
                _jobHandle = job;
                _exePaths = exePaths ?? Array.Empty<string>();
                _scanTimer = new Timer(_ => ScanProcesses(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
                return true;
            }
        }

        private static void ScanProcesses()
        {
            lock (_lock)
            {
                if (_jobHandle == IntPtr.Zero)
                {
                    return;
                }
                foreach (string exePath in _exePaths)
                {
                    string fullPath = Path.GetFullPath(exePath);
                    foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
                    {
                        using (process)
                        {
                            try
                            {
                                // 只收同路径的可执行文件，同名的其他程序不动
                                if (_assigned.Contains(process.Id) || process.HasExited ||
                                    !string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                if (AssignProcessToJobObject(_jobHandle, process.Handle))
                                {
                                    _assigned.Add(process.Id);
                                }
                            }
                            catch (Exception ex)
                            {
                                // 无权访问的进程（如其他用户启动的）跳过
                                LogUtils.LogInfo("子进程加入作业组失败：" + ex.Message, LogType.LogErr);
                                _assigned.Add(process.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 停止扫描并关闭作业句柄，作业中的子进程随之结束。未开始监视时什么也不做，可重复调用。
        /// </summary>
        public static void Close()
        {
            lock (_lock)
            {
                _scanTimer?.Dispose();
                _scanTimer = null;
                if (_jobHandle != IntPtr.Zero)
                {
                    CloseHandle(_jobHandle);
                    _jobHandle = IntPtr.Zero;
                }
                _assigned.Clear();
            }
        }
    }
}
