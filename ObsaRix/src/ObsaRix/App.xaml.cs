/*
 * Starts the WPF application in a fixed order: configure debug logging, wait for a previous host
 * to exit, enforce a single instance through a named mutex, start child-process monitoring,
 * initialize and recover the database, refresh auto-start registration, then show the main window.
 * OnStartup calls Shutdown and returns at the first blocking failure, so each later step can
 * assume the earlier ones succeeded. The mutex and main window are kept in fields for the life of
 * the process, and OnExit closes the child-process job. Global exception handlers log faults and
 * stop UI-thread and unobserved task exceptions from ending the process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.DAL;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private MainWindow mMainWindow;
        // 进程互斥名称
        private const string UniqueAppIdentifier = "易等";
        /// <summary>
        /// Holding the mutex in a static field keeps it reachable, so the named mutex stays owned
        /// while this process runs and later launches see isNewInstance as false.
        /// </summary>
        static Mutex _instanceMutex;
        // 广播消息
        private static uint WM_SHOWME = RegisterWindowMessage("WM_SHOWME_OBSARIX");
        private const int HWND_BROADCAST = 0xffff;
        // 检查已打开的进程
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        // 保存启动参数
        private void SaveOnStartArgs(StartupEventArgs e)
        {
            // Debug
            if (e.Args != null)
            {
                var args = e.Args;
                string logg = "";
                // Joins the arguments with commas and no leading separator: { "-autostart", "x" }
                // gives "-autostart,x"; with no arguments the string stays empty and nothing is
                // logged.
                for (int i = 0; i < args.Length; i++)
                {
                    var temp = i == 0 ? "" : ",";
                    logg = logg + temp + args[i];
                }
                if (!string.IsNullOrEmpty(logg))
                {
                    LogUtils.LogInfo(logg, "OnStartDebug");
                }
            }
        }
        // 初始化数据库
        private void initDatabase()
        {
            SqliteProviderInitializer.Initialize();
        }

        // 启动时管理自启动
        private void SetAutoStart()
        {
            // Always calls DisableAutoStart(true) first and then re-reads the state, so
            // EnableAutoStart runs only when the check after disabling reports auto-start as off;
            // the first check is only logged.
            AutoStartManager _autoStartManager = new AutoStartManager();
            var isOpenAutoStart = _autoStartManager.IsAutoStartEnabled();
            LogUtils.LogInfo("1 设置自启动" + isOpenAutoStart.ToString(), CalteTra.Model.LogType.AutoStart);
            LogUtils.LogInfo("2 关闭旧的启动键值对", CalteTra.Model.LogType.AutoStart);
            _autoStartManager.DisableAutoStart(true);
            isOpenAutoStart = _autoStartManager.IsAutoStartEnabled();
            // 3 开启新键值对
            if (!isOpenAutoStart)
            {
                LogUtils.LogInfo("3 开启自启动", CalteTra.Model.LogType.AutoStart);
                _autoStartManager.EnableAutoStart();
            }
        }


        public bool WakeupExistingInstance(string windowTitle)
        {
            uint WM_SHOWME = RegisterWindowMessage("OBSARIX_WPF_SINGLE_INSTANCE_SHOWME");
            // With a null class name FindWindow matches a top-level window whose title equals
            // windowTitle exactly; OnStartup sets the main window title to UniqueAppIdentifier.
            IntPtr hWnd = FindWindow(null, windowTitle);
            if (hWnd == IntPtr.Zero)
            {
                LogUtils.LogInfo("[单例] 1 通过标题未找到窗口", CalteTra.Model.LogType.SingalInstance);
                return false;
            }

            LogUtils.LogInfo("[单例] 2 调用窗口接口", CalteTra.Model.LogType.SingalInstance);
            SendMessage(hWnd, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            return true;
        }


        // 启动进来
        protected override void OnStartup(StartupEventArgs e)
        {
            LogUtils.ConfigureDebugFiles(System.Configuration.ConfigurationManager.AppSettings["Debug"]);
            // Runs before the mutex is taken; when it returns false the user is told and the
            // process shuts down before any database work.
            if (!DatabaseBackupLifecycle.WaitForPreviousHost(e.Args))
            {
                DarkMessageBox.Show("旧程序尚未退出，未执行数据库还原。请退出易等后重新启动。",
                    "数据库维护", MessageBoxButton.OK, MessageBoxImage.None);
                Shutdown();
                return;
            }
            // 单例
            bool isNewInstance;
            // With initiallyOwned true, isNewInstance comes back false when another process
            // already created the mutex; this launch then posts the show message to every
            // top-level window through HWND_BROADCAST and exits before creating any window.
            _instanceMutex = new Mutex(true, UniqueAppIdentifier, out isNewInstance);
            if (!isNewInstance)
            {
                PostMessage((IntPtr)HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                Application.Current.Shutdown();
                return;
            }
            // base.OnStartup raises the Startup event, so Startup handlers run only after the
            // single-instance check has passed.
            base.OnStartup(e);
            ApplicationDarkTheme.Enable();
            // 子进程启动方式
            var website = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website", "CalteTra.exe");
            var aria2cExe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "aria2c.exe");
            // A failure here is only logged; startup continues without the job.
            if (!ChildProcessJob.StartMonitoring(new[] { website, aria2cExe }, out var processJobError))
            {
                LogUtils.LogInfo("初始化子进程作业组失败：" + processJobError, CalteTra.Model.LogType.LogErr);
            }
            // 由1启动进来 和 用户哪啊点击图标进来
            bool autoStart = false;
            if (e.Args != null)
            {
                // The match is exact and case-sensitive against whole arguments, so "-AutoStart"
                // or "-autostart=1" leaves autoStart false.
                autoStart = e.Args.Contains("-autostart");
            }
            LogUtils.LogInfo("是否是自启动：" + autoStart.ToString(), CalteTra.Model.LogType.AutoStart);
            
            // 保存启动参数
            for (var i = 0; i < e.Args.Length; i++)
            {
                LogUtils.LogInfo("自启动参数：" + e.Args[i], CalteTra.Model.LogType.AutoStart);
            }
            SaveOnStartArgs(e);
            // 初始化数据库结构并进行版本升级
            initDatabase();
            try
            {
                // Recovery runs after initDatabase and before auto-start and the window; any
                // exception aborts startup, so the main window never opens after a failed
                // recovery.
                DatabaseBackupLifecycle.RecoverBeforeStartup(
                    System.IO.Path.Combine(AppContext.BaseDirectory, "Website", "ObsaRix.db"));
            }
            catch (Exception ex)
            {
                LogUtils.LogError("DatabaseRestore.Startup", ex);
                DarkMessageBox.Show("数据库维护未完成，为保护数据已停止启动。\n" + ex.Message,
                    "数据库维护", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            // 启动时管理自启动
            SetAutoStart();
            // 加载主页
            if (mMainWindow == null)
            {
                mMainWindow = new MainWindow();
                Current.MainWindow = mMainWindow;
            }
            // This title is what WakeupExistingInstance looks for with FindWindow.
            mMainWindow.Title = UniqueAppIdentifier;
            // 不是已经打开的进程
            LogUtils.LogInfo($"[单例] 无实例运行，展示主页", CalteTra.Model.LogType.SingalInstance);
            mMainWindow.AppAutoStart = autoStart;
            mMainWindow.Show();
        }
        
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 添加全局异常处理
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // The AppDomain handler above can only log before the runtime ends the process,
            // whereas the dispatcher and task handlers mark the exception handled so the process
            // keeps running.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            
            // 记录应用启动
            LogUtils.LogDebug("WPF.Application", $"应用启动，全局异常处理已注册");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // OnExit also runs after the early Shutdown calls in OnStartup, so Close can be
            // reached even when StartMonitoring never ran.
            ChildProcessJob.Close();
            base.OnExit(e);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogError("TaskScheduler 未观察到的任务异常", e.Exception);
            e.SetObserved(); // 防止进程崩溃
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogError("UI线程未处理的异常", e.Exception);
            // Setting Handled keeps the dispatcher loop running after logging, leaving the UI in
            // whatever state the failed handler left it.
            e.Handled = true; // 防止程序直接崩溃，让程序可以继续运行
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case a placeholder exception is
            // logged instead.
            LogError("应用程序域未处理的异常", e.ExceptionObject as Exception ?? new Exception("未知异常"));
        }

        private void LogError(string errorSource, Exception ex)
        {
            LogUtils.LogError(errorSource, ex);
        }

    }
}
