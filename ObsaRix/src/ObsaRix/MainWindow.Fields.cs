using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using ObsaRix.Data;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// MainWindow 的字段、构造函数，以及各部分文件调用而未定义的成员。
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 布局
        // 布局游标：各视图逐块设置 left/top/right/bottom/w/h，top 沿页面向下累加
        private double top, left, right, bottom, w, h;
        private static double TopInfoHeight = 40;
        // 饼图区域与二维码窗口同为窗体宽度的 0.65
        private static double CaveWidth => FormWidth * 0.65;
        private static double CaveHeight => FormWidth * 0.65;
        #endregion

        #region 代码创建的控件
        private Button Btn_StartWebSite, Btn_StopWebSite, Btn_OpenAI, Btn_FullAmountAddFile, Btn_FloderToDatabase, Btn_ImportBrowserBookmarks;
        private Button btn_open_website, btn_reset_count, btn_manage_permission, btn_enable_public_network_user;
        private StackPanel rechargePanel, _logStackPanel;
        private TextBlock nicknameText;
        private Label labProgressPersent, lab_voice_lisener, _labConvertVideoStatus;
        private ProgressBar pbUnzipProgress, _progressBarConvertVideo;
        private Image btn_speech_recognition;
        private Border _logContainer;
        private ScrollViewer _logScrollViewer;
        private DispatcherTimer _logHideTimer;
        private PieChart _pieChart;
        private PieSeries _usedSeries, _freeSeries;
        // 语音助手入口卡片（菜单卡片样式时使用）
        private Border _voiceAssistantCard;
        #endregion

        #region 业务对象与服务
        private SystemInfoBLL mSystemInfoBLL;
        private UserInfoBLL mUserInfoBLL;
        private FileBLL mFileBLL;
        private FloderListBLL mFloderListBLL;
        private JobsBLL mJobsBLL;
        private ScriptsBLL mScriptsBLL;
        private WebsiteCategoriesBLL mWebsiteCategoriesBLL;
        private WebsiteLinksBLL mWebsiteLinksBLL;
        private ApiHelper mApiHelper;
        private WebsiteProcessManager mWebsiteProcessManager;
        private VideoTranscodingService mVideoTranscodingService;
        private FileWatcherService mFileWatcherService;
        private FilmService mFilmService;
        private ImageRecognitionService mImageRecognitionService;
        private DiskSpaceMonitor mDiskSpaceMonitor;
        private TrayIconManager mTrayIconManager;
        private LoginWindow mLoginWindow;
        private VoiceCommandService _voiceService;
        private DownloadTaskService _mDownloadTaskService;
        #endregion

        #region 远程设备（IPv6 远程访问）
        private RemoteDeviceRegistrationService _mRemoteDeviceRegistrationService;
        private RemoteDevicePresenceService _mRemoteDevicePresenceService;
        private RemoteDeviceReportScheduler _mRemoteDeviceReportScheduler;
        private int _mInt32RemoteDeviceOwnerUserId;
        private int _mInt32RemoteDeviceLoginVersion = -1;
        private int _mInt32RemoteDeviceComputerId;
        private int _mInt32RemoteDeviceAccountHttpStatus;
        private string _mStringRemoteDeviceToken = string.Empty;
        private string _mStringRemoteDeviceDdnsHostname;
        private Task _mTaskRemoteDeviceRegistrationStopping = Task.CompletedTask;
        private Ipv6AddressMonitor _mIpv6AddressMonitor;
        private readonly object _mObjectIpv6MonitorLifecycle = new object();
        private bool _mBooleanIpv6MonitorDisposed;
        private bool _mBooleanIpv6MonitoringEnabled;
        private bool _mBooleanIpv6SettingsOpening;
        private NasMdnsAdvertiser _mNasMdnsAdvertiser = new NasMdnsAdvertiser();
        private string[] _mStringArrayIpv6Addresses = Array.Empty<string>();
        private string[] _mStringArrayObservedRemoteDeviceMacAddresses;
        private int _mInt32WebsiteFirewallCheckVersion;
        private int _mInt32WebsiteFirewallRequestRunning;
        // 远程访问窗口上显示的本机状态说明
        private string RemoteDeviceWindowStatusText = "";
        #endregion

        #region 状态标志
        private bool _isLoggingOut;
        private bool _mBooleanApplicationExiting;
        private bool _isForceExit;
        private bool _websiteStarted;
        private bool _fileWatchersStarted;
        private int _loginStateVersion;
        private bool PageHadLoaded;
        public bool AppAutoStart;
        private bool OpenVoiceLisener;
        private bool UploadMacAddressSuccess;
        private bool ShowVoiceNoiceWindow = true;
        private bool _isGettingThumbnail;
        private readonly object _thumbnailLock = new object();
        private double _lastRenderedUsedGB = double.NaN;
        private double _lastRenderedFreeGB = double.NaN;
        #endregion

        #region 心跳与定时器
        private int _heartbeatFailureCount;
        private DateTime _nextHeartbeatRetryUtc = DateTime.MinValue;
        private int _lastHeartbeatMinute = -1;
        // 心跳所在的分钟个位（0-9），错开各台设备的上报时刻
        private readonly int _randomOffset = Random.Shared.Next(0, 10);
        private DateTime _nextUpdateCheckUtc = DateTime.MinValue;
        private string server_time = "";
        private DispatcherTimer _timer;
        private DispatcherTimer _webCommandTimer;
        private DispatcherTimer RemoteDevice_Timer;
        #endregion

        #region 路径与数据
        private static readonly string WebSitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
        private static readonly string WebsiteUploadsPath = Path.Combine(WebSitePath, "wwwroot", "uploads");
        private readonly string DbPath = Path.Combine(WebSitePath, "ObsaRix.db");
        // 旧版数据库，以及旧数据迁移完成后写下的标记文件
        private static readonly string OldDbPath = DatabaseMigrationService.OldDatabasePath(WebSitePath);
        private static readonly string MyHomeBackupCompeletePath = DatabaseMigrationService.CompletedMarkerPath(WebSitePath);
        private const string CalteTraEXE = "CalteTra.exe";
        // 网站端口：本程序启动网站、生成访问地址与防火墙规则都用这一个端口
        private readonly int WebSitePort = 5168;
        // 当前版本号，即 SystemInfoModel 约定的版本
        private readonly double AppVersion = double.Parse(new SystemInfoModel().Version, CultureInfo.InvariantCulture);
        private List<string> IpList = new List<string>();
        private string _settingsLanAddress;
        #endregion

        // 第二个实例广播的唤醒消息（App.OnStartup 发送）
        private static readonly uint WM_SHOWME = RegisterWindowMessage("WM_SHOWME_OBSARIX");

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        public MainWindow()
        {
            InitializeComponent();
            Width = FormWidth;
            Height = FormHeight;

            DataHelper20251029 dataHelper = new DataHelper20251029(DbPath);
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mFileBLL = new FileBLL(dataHelper);
            mFloderListBLL = new FloderListBLL(dataHelper);
            mJobsBLL = new JobsBLL(dataHelper);
            mScriptsBLL = new ScriptsBLL(dataHelper);
            mWebsiteCategoriesBLL = new WebsiteCategoriesBLL(dataHelper);
            mWebsiteLinksBLL = new WebsiteLinksBLL(dataHelper);
            mApiHelper = new ApiHelper();
            mWebsiteProcessManager = new WebsiteProcessManager(WebSitePath, CalteTraEXE, WebSitePort);
            mVideoTranscodingService = new VideoTranscodingService(WebSitePath);
            mFileWatcherService = new FileWatcherService(dataHelper, WebsiteUploadsPath);
            mFilmService = new FilmService(WebSitePath);
            mImageRecognitionService = new ImageRecognitionService(WebSitePath);
            _mDownloadTaskService = new DownloadTaskService(dataHelper, WebsiteUploadsPath);

            IpList = NetworkHelper.GetIPv4Addresses();
            _mStringArrayIpv6Addresses = ReadDashboardIpv6Addresses();

            AddEventHandlers();
            CreateUpdateInfoView();
            CreateControllersView();
            // 先显示升级界面，数据库就绪后 initDatabase 切换到主界面
            updateGrid.Visibility = Visibility.Visible;
            controllersGrid.Visibility = Visibility.Hidden;
            CreateTrayIcon();
            initDatabase();
        }

        /// <summary>
        /// 托盘图标：单击、双击或“显示主窗口”重新显示本窗口，“退出服务”真正退出程序。
        /// </summary>
        private void CreateTrayIcon()
        {
            mTrayIconManager = new TrayIconManager();
            mTrayIconManager.CreateNotifyIcon(new ShowWindowCommand(this), ExitApplication);
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        private sealed class ShowWindowCommand : ICommand
        {
            private readonly MainWindow _window;

            public ShowWindowCommand(MainWindow window)
            {
                _window = window;
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => _window.ShowFromTray();
        }

        /// <summary>
        /// 接收第二个实例广播的 WM_SHOWME，把已隐藏或最小化的窗口显示出来。
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((uint)msg == WM_SHOWME)
            {
                LogUtils.LogInfo("[单例] 收到唤醒消息，显示主页", LogType.SingalInstance);
                ShowFromTray();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// 网站按钮状态：运行中时停用“启动”、启用“停止”，反之亦然；同时记下网站是否在运行，
        /// 并随之开关 IPv6 地址监视。
        /// </summary>
        private void SetWebSiteControlBtn(bool isStart)
        {
            _websiteStarted = isStart;
            if (Btn_StartWebSite != null)
            {
                Btn_StartWebSite.IsEnabled = !isStart;
                Btn_StartWebSite.Content = isStart ? "网站运行中" : "启动网站";
            }
            if (Btn_StopWebSite != null)
            {
                Btn_StopWebSite.IsEnabled = isStart;
            }
            lock (_mObjectIpv6MonitorLifecycle)
            {
                _mBooleanIpv6MonitoringEnabled = isStart;
                // 网站第一次运行起来时开始监视本机公网 IPv6 地址（30 秒一轮，地址变化后 2 秒内重查）
                if (isStart && !_mBooleanIpv6MonitorDisposed && _mIpv6AddressMonitor == null)
                {
                    _mIpv6AddressMonitor = new Ipv6AddressMonitor(
                        cancellationToken => Task.Run(NetworkHelper.GetIPv6Addresses, cancellationToken),
                        CheckLocalWebsiteAsync,
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(2),
                        TimeSpan.FromSeconds(30));
                    _mIpv6AddressMonitor.Start(WebSitePort);
                }
            }
        }

        /// <summary>
        /// 从本机按 IPv6 地址访问网站首页：有任何 HTTP 应答即为可访问。
        /// </summary>
        private static async Task<NetworkHelper.LocalWebsiteCheckResult> CheckLocalWebsiteAsync(string address, int port, CancellationToken cancellationToken)
        {
            try
            {
                using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await client.GetAsync($"http://[{address}]:{port}/", cancellationToken);
                return new NetworkHelper.LocalWebsiteCheckResult { Status = NetworkHelper.LocalWebsiteCheckStatus.Success };
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return new NetworkHelper.LocalWebsiteCheckResult { Status = NetworkHelper.LocalWebsiteCheckStatus.Failed };
            }
        }

        private void DisposeIpv6AddressMonitor()
        {
            Ipv6AddressMonitor monitor;
            lock (_mObjectIpv6MonitorLifecycle)
            {
                _mBooleanIpv6MonitorDisposed = true;
                _mBooleanIpv6MonitoringEnabled = false;
                monitor = _mIpv6AddressMonitor;
                _mIpv6AddressMonitor = null;
            }
            monitor?.DisposeAsync();
        }

        #region 定时器
        /// <summary>
        /// 建立定时器：_timer 每 10 秒跑心跳、防改时间检查和缩略图，_webCommandTimer 每 3 秒查看
        /// 网站端下发的指令（关机），RemoteDevice_Timer 每分钟维护远程设备上报。登录通过后由
        /// RunProgram 启动。
        /// </summary>
        private void InitializeTimer()
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _timer.Tick += async (s, e) =>
            {
                await UpdateUserInfoAsync();
                CheckTimeAndRecord();
                await Get_Files_thumbnailAsync();
            };
            _webCommandTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _webCommandTimer.Tick += async (s, e) => await GetSystemInfo();
            RemoteDevice_Timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            RemoteDevice_Timer.Tick += async (s, e) => await RunRemoteDeviceReportAsync();
        }

        private void StartBackgroundTimers()
        {
            _timer?.Start();
            _webCommandTimer?.Start();
        }

        private void StopBackgroundTimers()
        {
            _timer?.Stop();
            _webCommandTimer?.Stop();
            RemoteDevice_Timer?.Stop();
        }

        private void DisposeBackgroundTimers()
        {
            StopBackgroundTimers();
            _logHideTimer?.Stop();
            _timer = null;
            _webCommandTimer = null;
            RemoteDevice_Timer = null;
        }
        #endregion

        #region 远程设备上报
        /// <summary>
        /// 账号确认后建立地址上报调度并开始每分钟维护。
        /// </summary>
        private void EnsureRemoteDeviceReporting()
        {
            _mRemoteDeviceReportScheduler ??= new RemoteDeviceReportScheduler(ReportRemoteDeviceAddressAsync);
            RemoteDevice_Timer?.Start();
        }

        private Task StopRemoteDeviceReporting()
        {
            RemoteDevice_Timer?.Stop();
            _mRemoteDeviceReportScheduler = null;
            return Task.CompletedTask;
        }

        private async Task RunRemoteDeviceReportAsync()
        {
            RemoteDeviceReportScheduler scheduler = _mRemoteDeviceReportScheduler;
            if (scheduler == null || _isLoggingOut || _mBooleanApplicationExiting)
            {
                return;
            }
            try
            {
                RefreshRemoteDeviceMacAddresses();
                string endpointsJson = "[]";
                if (_websiteStarted)
                {
                    TryCreateRemoteDeviceEndpoints(ReadIpv6MonitorSnapshot(), mWebsiteProcessManager.WebsitePort,
                        out endpointsJson, _mStringRemoteDeviceDdnsHostname);
                }
                await scheduler.TryRunAsync(endpointsJson, mSystemInfoBLL.ReadNasMacAddresses(), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                WriteRemoteDeviceHostLog("后台地址上报失败，等待下一轮同步。");
            }
        }
        #endregion

        #region Window_Loaded 调用的启动检查
        /// <summary>
        /// 上次启动解压了更新包（Update\success.txt）时提示更新完成，并删去标记。
        /// </summary>
        private void ShowCompletedUpdateNotice()
        {
            string successFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update", "success.txt");
            if (!File.Exists(successFilePath))
            {
                return;
            }
            try
            {
                File.Delete(successFilePath);
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("删除更新完成标记失败：" + ex.Message, LogType.UpdateInfo);
            }
            DarkMessageBox.Show("更新已完成，当前版本号：v" + AppVersion.ToString(CultureInfo.InvariantCulture), "更新提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 首次运行时询问是否创建桌面快捷方式，答复记入 AppConfig.json（CreateDeskIcon：1 已创建，0 不创建）。
        /// </summary>
        private void CheckDeskIcon()
        {
            AppSettingsModel settings = ConfigManager.Instance.Settings;
            if (!string.IsNullOrEmpty(settings.CreateDeskIcon))
            {
                return;
            }
            if (DarkMessageBox.Show("是否在桌面创建易等快捷方式？", "桌面图标", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                settings.CreateDeskIcon = "0";
                ConfigManager.Instance.Save();
                return;
            }
            try
            {
                string exePath = Environment.ProcessPath;
                string linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "易等.lnk");
                // WScript.Shell 是 Windows 自带的 COM 组件，用于写 .lnk 快捷方式
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(linkPath);
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                shortcut.IconLocation = exePath + ",0";
                shortcut.Save();
                settings.CreateDeskIcon = "1";
                ConfigManager.Instance.Save();
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("创建桌面快捷方式失败：" + ex.Message, LogType.LogErr);
            }
        }

        private string _declinedUpdateVersion;

        /// <summary>
        /// 检查新版本。有新版本时询问是否更新，同意则启动程序目录下的 Updater.exe 并退出本程序。
        /// isCheckNextVersion 为 false（窗口激活时的复查）时，本次运行已拒绝过的同一版本不再询问。
        /// </summary>
        private async void CheckUpdate(bool isCheckNextVersion)
        {
            try
            {
                var (needUpdate, info, versionInfo) = await new AutoUpdater().CheckForUpdate(AppVersion);
                LogUtils.LogInfo(info, LogType.UpdateInfo);
                if (!needUpdate || versionInfo == null)
                {
                    return;
                }
                if (!isCheckNextVersion && versionInfo.Version == _declinedUpdateVersion)
                {
                    return;
                }
                if (DarkMessageBox.Show($"发现新版本 v{versionInfo.Version}，是否现在更新？\n{versionInfo.ReleaseNotes}", "更新提示",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    _declinedUpdateVersion = versionInfo.Version;
                    return;
                }
                string updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
                if (!File.Exists(updaterPath))
                {
                    DarkMessageBox.Show("未找到更新程序 Updater.exe，请重新下载完整软件。", "更新提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updaterPath) { UseShellExecute = true })?.Dispose();
                ExitApplication();
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("检查更新失败：" + ex.Message, LogType.UpdateInfo);
            }
        }

        /// <summary>
        /// DiskSpaceMonitor 的回调（线程池线程）：记下最新容量，在界面线程上刷新饼图。
        /// </summary>
        private void UpdatePieChart(double usedGB, double freeGB)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _lastRenderedUsedGB = usedGB;
                _lastRenderedFreeGB = freeGB;
                RestoreDashboardDisplay();
            }));
        }
        #endregion

        #region 语音助手
        /// <summary>
        /// 加载语音引擎（在线程池线程上调用）：识别到的关键词交给 TriggerScriptByVoiceAsync。
        /// </summary>
        private void InitVoiceService()
        {
            var service = new VoiceCommandService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model", "vosk-model-small-cn"));
            service.OnKeywordRecognized += keyword => Dispatcher.BeginInvoke(new Action(async () => await TriggerScriptByVoiceAsync(keyword)));
            _voiceService = service;
        }

        /// <summary>
        /// 语音助手开启时标签与卡片用强调色，关闭时恢复常规色。
        /// </summary>
        private void UpdateVoiceAssistantVisualState(bool? isPointerOver = null)
        {
            Brush foreground = OpenVoiceLisener ? MainWindowAppearance.Cyan : MainWindowAppearance.Brush(ColorManager.ColorBasic);
            if (lab_voice_lisener != null)
            {
                lab_voice_lisener.Foreground = foreground;
            }
            if (btn_speech_recognition != null)
            {
                btn_speech_recognition.Opacity = OpenVoiceLisener || isPointerOver == true ? 1 : 0.8;
            }
            if (_voiceAssistantCard != null)
            {
                _voiceAssistantCard.BorderBrush = OpenVoiceLisener ? MainWindowAppearance.Cyan : Brushes.Transparent;
            }
        }

        /// <summary>
        /// 在仪表盘日志面板追加一行（语音指令结果），显示面板并在 60 秒后自动收起。
        /// </summary>
        private void AppendLogMessage(string message, bool isError)
        {
            if (_logStackPanel == null)
            {
                return;
            }
            _logStackPanel.Children.Add(new TextBlock
            {
                Text = DateTime.Now.ToString("HH:mm:ss ") + message,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = isError ? MainWindowAppearance.Warning : MainWindowAppearance.Text
            });
            // 只保留最近 50 行
            while (_logStackPanel.Children.Count > 50)
            {
                _logStackPanel.Children.RemoveAt(0);
            }
            _logContainer.Visibility = Visibility.Visible;
            _logScrollViewer.ScrollToEnd();
            _logHideTimer.Stop();
            _logHideTimer.Start();
        }
        #endregion

        /// <summary>
        /// 内网地址设置改变后重读本机地址并重建仪表盘。
        /// </summary>
        private void RefreshIpAddressAndControllers()
        {
            IpList = NetworkHelper.GetIPv4Addresses();
            _mStringArrayIpv6Addresses = ReadDashboardIpv6Addresses();
            CreateControllersView();
        }

        /// <summary>
        /// 迁移完成后把数据库结构补齐到当前版本：先建出缺少的表和索引（建表语句都带 IF NOT EXISTS），
        /// 再按建表语句给旧表补上缺少的列。version 为迁移后的数据版本，只记入日志。
        /// </summary>
        private void UpdateDatabaseByVersion(double version)
        {
            LogUtils.LogInfo("18 更新数据库结构，数据版本：" + version.ToString(CultureInfo.InvariantCulture), LogType.UpdateInfo);
            var dataHelper = new DataHelper20251029(DbPath);
            List<string> statements = SystemData.GetCreateTableSql();
            new DatabaseSchemaDAL(dataHelper).ExecuteCreationStatements(statements);
            var createTable = new Regex(@"CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)\s*\((.*)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var columnDefinition = new Regex(@"^\s*(\w+)\s+(\w+(?:\s*\([^)]*\))?)(.*)$", RegexOptions.Singleline);
            var defaultValue = new Regex(@"\bdefault\s+('(?:[^']|'')*'|[-\w\.]+)", RegexOptions.IgnoreCase);
            foreach (string statement in statements)
            {
                Match table = createTable.Match(statement);
                if (!table.Success)
                {
                    continue;
                }
                string tableName = table.Groups[1].Value;
                foreach (string part in SplitColumnDefinitions(table.Groups[2].Value))
                {
                    Match column = columnDefinition.Match(part);
                    // 表级约束（PRIMARY KEY(...)、UNIQUE(...) 等）与主键列不能用 ADD COLUMN 补
                    if (!column.Success || Regex.IsMatch(column.Groups[1].Value, "^(PRIMARY|UNIQUE|FOREIGN|CHECK|CONSTRAINT)$", RegexOptions.IgnoreCase) ||
                        column.Groups[3].Value.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        dataHelper.ColumnExists(tableName, column.Groups[1].Value))
                    {
                        continue;
                    }
                    Match value = defaultValue.Match(column.Groups[3].Value);
                    // NOT NULL 列必须带默认值才能补加；没有默认值的按可空列补加
                    dataHelper.AddColumn(tableName, column.Groups[1].Value, column.Groups[2].Value, value.Success ? value.Groups[1].Value : "");
                    LogUtils.LogInfo($"19 补加字段 {tableName}.{column.Groups[1].Value}", LogType.UpdateInfo);
                }
            }
        }

        /// <summary>
        /// 按顶层逗号拆分建表语句的列定义，括号内的逗号（如 nvarchar(10,2)、约束列表）不拆。
        /// </summary>
        private static IEnumerable<string> SplitColumnDefinitions(string body)
        {
            int depth = 0;
            int start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '(') depth++;
                else if (body[i] == ')') depth--;
                else if (body[i] == ',' && depth == 0)
                {
                    yield return body.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return body.Substring(start);
        }
    }
}
