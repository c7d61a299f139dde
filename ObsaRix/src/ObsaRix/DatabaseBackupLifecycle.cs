using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    /// <summary>
    /// 桌面端启动时的数据库还原环节。网站端把还原任务排入 DatabaseBackupManager，真正覆盖数据库
    /// 只能在本程序启动、尚未打开数据库时进行。
    /// </summary>
    public static class DatabaseBackupLifecycle
    {
        // 等待旧进程退出的最长时间
        private static readonly TimeSpan PreviousHostTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// 有待执行的还原时，等本程序的其他进程（正在退出的旧实例）结束，最多 30 秒。
        /// 没有待还原任务时直接返回 true，照常走单实例唤醒。返回 false 表示旧进程仍在，
        /// 本次启动不能还原。args 为启动参数，只记入日志。
        /// </summary>
        public static bool WaitForPreviousHost(string[] args)
        {
            string databasePath = Path.Combine(AppContext.BaseDirectory, "Website", "ObsaRix.db");
            if (!new DatabaseBackupManager(databasePath).HasPendingRestore)
            {
                return true;
            }

            LogUtils.LogInfo("存在待执行的数据库还原，等待旧程序退出。启动参数：" + string.Join(",", args ?? Array.Empty<string>()), LogType.UpdateInfo);
            using Process current = Process.GetCurrentProcess();
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                Process[] others = Process.GetProcessesByName(current.ProcessName)
                    .Where(process => process.Id != current.Id)
                    .ToArray();
                bool anyRunning = others.Length > 0;
                foreach (Process process in others)
                {
                    process.Dispose();
                }
                if (!anyRunning)
                {
                    return true;
                }
                if (watch.Elapsed >= PreviousHostTimeout)
                {
                    LogUtils.LogInfo("旧程序在限定时间内未退出，跳过数据库还原", LogType.UpdateInfo);
                    return false;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 执行排队中的还原（或回退未完成的还原）。出错时抛出，调用方据此停止启动。
        /// </summary>
        public static void RecoverBeforeStartup(string databasePath)
        {
            new DatabaseBackupManager(databasePath).RestoreOnStartup();
        }
    }
}
