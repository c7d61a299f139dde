/*
 * Starts the WPF application as a single instance. OnStartup claims a named mutex. A second
 * process only broadcasts a registered window message and shuts down. The first process logs its
 * arguments, sets the SQLCipher provider for SQLitePCL, rewrites the auto-start registration, then
 * creates and shows MainWindow, telling it whether "-autostart" was passed. Application_Startup
 * hooks three global exception events, and their handlers append details to a daily file under
 * Logs. WakeupExistingInstance is a title-based alternative for waking a running copy: it finds
 * the window by its title and sends it a message.
 */
using CalteTra.Utils;
using CalteTra.Model;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace ObsaRix
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created once in OnStartup and registered as Application.Current.MainWindow.
        /// </summary>
        private MainWindow mMainWindow;
        // 自定义唯一标识符，确保在整个系统中唯一   
        private const string UniqueAppIdentifier = "易等";
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced for the life of the process;
        /// if it were collected, its name would be freed and a later launch would see itself as the
        /// first instance.
        /// </summary>
        private static Mutex _instanceMutex;

        /// <summary>
        /// 自己发送给自己
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Unlike PostMessage, this waits until the target window has processed the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// 广播给所有窗口
        /// </summary>
        private static uint WM_SHOWME = RegisterWindowMessage("WM_SHOWME_OBSARIX");
        /// <summary>
        /// Passing 0xffff as the window handle delivers a posted message to every top-level window,
        /// so the running instance receives WM_SHOWME without being looked up.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// The same string yields the same message id in every process of the session, so sender
        /// and receiver agree without sharing a constant.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// Queues the message and returns at once, so the exiting duplicate is not held up by any
        /// window that is slow to respond.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Joins the arguments with commas, e.g. ["-autostart", "x"] becomes "-autostart,x"; an
        /// empty argument list produces an empty string and nothing is logged.
        /// </summary>
        private void SaveOnStartArgs(StartupEventArgs e)
        {
            if (e.Args != null)
            {
                var strArgs = e.Args;
                var strs = "";
                for (int i = 0; i < strArgs.Length; i++)
                {
                    var temp = i == 0 ? "" : ",";
                    strs += temp + strArgs[i];
                }
                if (!string.IsNullOrEmpty(strs))
                {
                    LogUtils.LogInfo(strs, "OnStartDebug");
                }
            }
        }

        /// <summary>
        /// Called from OnStartup before MainWindow is created, so any database opened afterwards
        /// uses the SQLCipher provider set here ahead of Batteries.Init.
        /// </summary>
        private void initDatabase()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlcipher());
            SQLitePCL.Batteries.Init();
        }

        /// <summary>
        /// Disables the registration first and re-enables it when the check then reports it off, so
        /// each launch rewrites the auto-start entry rather than trusting an old one.
        /// </summary>
        private void SetAutoStart()
        {
            var autoStart = new Utils.AutoStartManager();
            var isAutoStart = autoStart.IsAutoStartEnabled();
            LogUtils.LogInfo("1 设置自启动" + isAutoStart.ToString(), LogType.AutoStart);
            LogUtils.LogInfo($"2 关闭旧的启动键值对", LogType.AutoStart);
            autoStart.DisableAutoStart(true);
            isAutoStart = autoStart.IsAutoStartEnabled();
            if (!isAutoStart)
            {
                LogUtils.LogInfo($"3 开启自启动", LogType.AutoStart);
                autoStart.EnableAutoStart();
            }
        }

        /// <summary>
        /// 尝试唤醒现有实例
        /// </summary>
        public bool WakeupExistingInstance(string windowTitle)
        {
            // Registered from its own string, separate from the WM_SHOWME field, so only a window
            // that handles this name reacts to the message sent below.
            var WM_SHOWME = RegisterWindowMessage("OBSARIX_WPF_SINGLE_INSTANCE_SHOWME");
            // 通过窗口标题查找（确保你的主窗口标题是固定的）
            IntPtr hwnd = FindWindow(null, windowTitle);

            // FindWindow matches on title, which works because OnStartup sets the main window
            // title to UniqueAppIdentifier; no match returns false without sending anything.
            if (hwnd == IntPtr.Zero)
            {
                LogUtils.LogInfo($"[单例] 1 通过标题未找到窗口", LogType.SingalInstance);
                return false;
            }
            LogUtils.LogInfo($"[单例] 2 调用窗口接口", LogType.SingalInstance);
            SendMessage(hwnd, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            return true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // isNewInstance is false when another process already created this mutex name; the
            // creating thread also takes initial ownership.
            _instanceMutex = new Mutex(true, UniqueAppIdentifier, out var isNewInstance);

            //进入重复运行程序流程
            if (!isNewInstance)
            {
                // 发送消息激活已有实例
                PostMessage((IntPtr)HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                // 退出当前新实例
                Current.Shutdown();
                return;
            }

            // Reached only by the first instance; base.OnStartup raises the Startup event, which a
            // duplicate never gets to.
            base.OnStartup(e);

            // 检查是否是自启动，自动启动不显示托盘图标之类的操作
            var isAutoStart = e.Args != null ? e.Args.Contains("-autostart") : false;
            LogUtils.LogInfo("是否是自启动：" + isAutoStart.ToString(), LogType.AutoStart);
            for (int a = 0; a < e.Args.Length; a++)
            {
                LogUtils.LogInfo("自启动参数：" + e.Args[a], LogType.AutoStart);

            }
            // 保存开机启动参数
            SaveOnStartArgs(e);
            // 初始化数据库
            initDatabase();
            // 设置自启动
            SetAutoStart();
            // 打开首页
            if (mMainWindow == null)
            {
                mMainWindow = new MainWindow();
                Application.Current.MainWindow = mMainWindow;
            }
            // A fixed title lets WakeupExistingInstance find this window by name.
            mMainWindow.Title = UniqueAppIdentifier;
            LogUtils.LogInfo($"[单例] 无实例运行，展示主页", LogType.SingalInstance);
            // Set before Show so the window already has the flag when it is first displayed.
            mMainWindow.AppAutoStart = isAutoStart;
            mMainWindow.Show();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 注册全局异常处理
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// SetObserved marks the exception as handled, so an unobserved task fault ends up only in
        /// the log.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogError("TaskScheduler 未观察到的任务异常", e.Exception);
            e.SetObserved(); // 防止自动终止应用程序
        }

        /// <summary>
        /// Handled = true lets the dispatcher keep processing after a UI-thread exception, leaving
        /// the app running in whatever state the failed code left.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogError("UI线程未处理的异常", e.Exception);
            e.Handled = true; // 防止应用程序崩溃  
        }

        /// <summary>
        /// This event cannot be marked handled, so the log entry is written while the runtime
        /// proceeds; a non-Exception object is replaced by a generic exception so LogError always
        /// gets one.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogError("应用程序域未处理的异常", e.ExceptionObject as Exception ?? new Exception("未知异常"));
        }

        /// <summary>
        /// Writes a framed block (time, source, message, stack) to Logs/ErrorLog_yyyyMMdd.txt under
        /// the application folder, creating the folder first; if writing fails, a message box is
        /// the only report.
        /// </summary>
        private void LogError(string errorSource, Exception ex)
        {
            try
            {
                // 确保Logs目录存在  
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // 使用日期命名日志文件  
                string logFilePath = Path.Combine(logDir, $"ErrorLog_{DateTime.Now:yyyyMMdd}.txt");

                // Opened in append mode, so all errors of the same day accumulate in one file.
                using (StreamWriter writer = new StreamWriter(logFilePath, true))
                {
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine($"日期: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    writer.WriteLine($"错误来源: {errorSource}");
                    writer.WriteLine($"消息: {ex.Message}");
                    writer.WriteLine($"堆栈跟踪: {ex.StackTrace}");

                    // 记录内部异常（如果存在）  
                    if (ex.InnerException != null)
                    {
                        var innerEx = ex.InnerException;
                        int level = 1;
                        // Walks the entire InnerException chain, numbering levels 1, 2, 3… from
                        // the outermost inner exception.
                        while (innerEx != null)
                        {
                            writer.WriteLine($"内部异常 {level}: {innerEx.Message}");
                            writer.WriteLine($"内部异常 {level} 堆栈: {innerEx.StackTrace}");
                            innerEx = innerEx.InnerException;
                            level++;
                        }
                    }

                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine();
                }
            }
            catch (Exception logEx)
            {
                // 如果日志记录失败，弹窗提示
                System.Windows.MessageBox.Show("错误记录失败: " + logEx.Message, "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
