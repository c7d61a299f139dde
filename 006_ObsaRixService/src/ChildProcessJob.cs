using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ObsaRix.Service
{
    /// <summary>
    /// 程序级 Windows Job Object：挂入的子进程在宿主退出（包括异常退出）时由系统一并结束。
    /// The job is created on the first Attach and its handle is held until the process ends, which
    /// is what closes it.
    /// </summary>
    public static class ChildProcessJob
    {
        private const int JobObjectExtendedLimitInformation = 9;
        private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

        private static readonly object SyncRoot = new object();
        private static IntPtr mJobHandle;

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
                    if (mJobHandle == IntPtr.Zero)
                    {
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
