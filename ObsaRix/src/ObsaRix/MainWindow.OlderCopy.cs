/*
 * Bootstraps and runs the main window. At startup, the Loaded handler starts update checks and zip
 * extraction. The database step then chooses between creating a fresh store and reusing an
 * existing one, migrates it, records system info, reveals the main UI and calls RunProgram.
 * RunProgram either sends the user to the login window or starts the local website process and the
 * two timers. ShowLoginWindow reverses that work: it clears the stored token, stops the timers,
 * transcoding and the website, and hides the window. The PageHadLoaded flag, set only after the
 * database step, keeps the Activated handler from calling RunProgram too early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaRix.BLL;
using ObsaRix.Data;
using ObsaRix.Service;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
namespace ObsaRix;
/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Seeds link categories, jobs and links from a JSON record. It runs in two passes: first it
    /// counts every link so the progress bar has a fixed denominator, then it inserts rows while
    /// updating that bar. Every step and result is appended to a single debug log entry that is
    /// written at the end.
    /// </summary>
    private void AddWebsiteFromJsonData(string WebSiteRecordJsonStr)
    {
        StringBuilder content = new StringBuilder();
        WebSiteRecordJson deserializeJson = JsonConvert.DeserializeObject<WebSiteRecordJson>(WebSiteRecordJsonStr)!;
        List<WebSiteTypeJson>? typeDataArr = deserializeJson.TypeDataArr;
        List<JobTypeDataJson>? jobTypeDataArr = deserializeJson.JobTypeDataArr;
        // Every category, job and link row created here is owned by user id 1.
        int userId = 1;
        base.Dispatcher.Invoke(new Action(delegate
        {
            pbUnzipProgress.Value = 0.0;
            labProgressPersent.Content = "正在导入数据，请不要关闭...";
        }));
        // LinkNum is the total from the counting pass. insertedLinkNum rises by one per link
        // visited in the insert passes, whatever the insert result, so the bar can reach 100% even
        // if some inserts fail.
        int LinkNum = 0;
        int insertedLinkNum = 0;
        // The counting pass must walk the same nesting as the insert passes below: top-level
        // categories, then jobs, then each job's categories. Otherwise the percentage would not
        // end at 100.
        if (typeDataArr != null)
        {
            foreach (WebSiteTypeJson item in typeDataArr)
            {
                if (item.UrlArr == null)
                {
                    continue;
                }
                foreach (WebsiteJson _ in item.UrlArr)
                {
                    LinkNum++;
                }
            }
        }
        if (jobTypeDataArr != null)
        {
            foreach (JobTypeDataJson item2 in jobTypeDataArr)
            {
                if (item2.TypeDataArr == null)
                {
                    continue;
                }
                foreach (WebSiteTypeJson item3 in item2.TypeDataArr)
                {
                    if (item3.UrlArr == null)
                    {
                        continue;
                    }
                    foreach (WebsiteJson _2 in item3.UrlArr)
                    {
                        LinkNum++;
                    }
                }
            }
        }
        if (typeDataArr != null)
        {
            content.Append("1 插入无职业关联的网站,数据如下\r\n" + JsonConvert.SerializeObject(typeDataArr));
            content.Append("\r\n======================");
            // Top-level categories are stored with job_id "0", which ties them to no job.
            foreach (WebSiteTypeJson item4 in typeDataArr)
            {
                WebsiteCategoriesRequest addModel = new WebsiteCategoriesRequest();
                addModel.job_id = "0";
                addModel.user_id = userId.ToString();
                addModel.title = item4.Title;
                addModel.is_top_menu = (item4.TopMenu ? "1" : "0");
                addModel.sub_title = "";
                JsonDetailResponse<WebsiteCategoriesModel> rst2 = mWebsiteCategoriesBLL.Insert(addModel, userId);
                content.Append("\r\n1.1 写入类别信息,执行结果如下 \r\n" + JsonConvert.SerializeObject(addModel));
                content.Append("\r\n" + JsonConvert.SerializeObject(rst2));
                content.Append("\r\n======================");
                // If the category insert fails, its links are skipped entirely and are never
                // counted into insertedLinkNum. In that case the bar stays below 100% until the
                // final forced update.
                if (rst2.Status != ApiStatusCode.Status_Success)
                {
                    continue;
                }
                content.Append("1.2 开始写入关联的网页数据 \r\n");
                if (item4.UrlArr != null)
                {
                    content.Append("1.21 有网址需要添加 \r\n" + JsonConvert.SerializeObject(item4.UrlArr));
                    foreach (WebsiteJson link in item4.UrlArr)
                    {
                        WebsiteLinksRequest reqLink = new WebsiteLinksRequest();
                        // The new category's wc_id is taken from the insert response, so each link
                        // attaches to the row that was just created.
                        reqLink.category_id = Convert.ToInt32(rst2.obj.wc_id);
                        reqLink.user_id = userId.ToString();
                        reqLink.name = link.Name;
                        reqLink.url = link.Url;
                        reqLink.icon = "";
                        reqLink.descr = "";
                        JsonDetailResponse<WebsiteLinksModel> rstLink = mWebsiteLinksBLL.Insert(reqLink, userId);
                        content.Append("网址导入结果 \r\n" + JsonConvert.SerializeObject(rstLink));
                        insertedLinkNum++;
                        // Dispatcher.Invoke is synchronous: the UI reads insertedLinkNum while
                        // this thread waits. For example, with 8 links in total, the third insert
                        // shows 3 / 8 * 100 = 37.50%.
                        base.Dispatcher.Invoke(delegate
                        {
                            // This guard prevents division by zero when the record holds no links.
                            if (LinkNum > 0)
                            {
                                double val = (double)insertedLinkNum / (double)LinkNum * 100.0;
                                pbUnzipProgress.Value = val;
                                labProgressPersent.Content = $"正在导入数据 {val:F2}%";
                            }
                        });
                    }
                    content.Append("\r\n======================");
                }
                else
                {
                    content.Append("1.22 无网址需要添加 \r\n");
                }
            }
        }
        if (jobTypeDataArr != null)
        {
            content.Append("\r\n2 插入有职业关联的网站,数据如下\r\n" + JsonConvert.SerializeObject(jobTypeDataArr));
            content.Append("\r\n======================");
            foreach (JobTypeDataJson item5 in jobTypeDataArr)
            {
                JobsRequest addModel2 = new JobsRequest();
                addModel2.name = item5.Job;
                // Each job is inserted first. Its categories are processed only if that insert
                // succeeds and the job actually lists categories.
                JsonDetailResponse<JobsModel> rst3 = mJobsBLL.Insert(addModel2, userId);
                content.Append("\r\n2.1 写入职业信息结果如下 \r\n" + JsonConvert.SerializeObject(rst3));
                if (rst3.Status != ApiStatusCode.Status_Success || item5.TypeDataArr == null)
                {
                    continue;
                }
                content.Append("\r\n2.2 职业下有网站 \r\n" + JsonConvert.SerializeObject(typeDataArr));
                foreach (WebSiteTypeJson item6 in item5.TypeDataArr)
                {
                    WebsiteCategoriesRequest addModel3 = new WebsiteCategoriesRequest();
                    // The category is tied to the job through the j_id returned from the job
                    // insert.
                    addModel3.job_id = $"{rst3.obj.j_id}";
                    addModel3.user_id = userId.ToString();
                    addModel3.title = item6.Title;
                    addModel3.is_top_menu = (item6.TopMenu ? "1" : "0");
                    addModel3.sub_title = "";
                    if (mWebsiteCategoriesBLL.Insert(addModel3, userId).Status != ApiStatusCode.Status_Success)
                    {
                        continue;
                    }
                    // The category's id is not taken from the insert response. It is read back by
                    // looking up title, job id and 1. The result is used unchecked in the link
                    // loop below.
                    WebsiteCategoriesModel cateModel = mWebsiteCategoriesBLL.GetModel(addModel3.title, Convert.ToInt32(addModel3.job_id), 1);
                    if (item6.UrlArr == null)
                    {
                        continue;
                    }
                    foreach (WebsiteJson link2 in item6.UrlArr)
                    {
                        WebsiteLinksRequest reqLink2 = new WebsiteLinksRequest();
                        reqLink2.category_id = Convert.ToInt32(cateModel.wc_id);
                        reqLink2.user_id = userId.ToString();
                        reqLink2.name = link2.Name;
                        reqLink2.url = link2.Url;
                        reqLink2.icon = "";
                        reqLink2.descr = "";
                        mWebsiteLinksBLL.Insert(reqLink2, userId);
                        insertedLinkNum++;
                        base.Dispatcher.Invoke(delegate
                        {
                            if (LinkNum > 0)
                            {
                                double value2 = (double)insertedLinkNum / (double)LinkNum * 100.0;
                                pbUnzipProgress.Value = value2;
                                labProgressPersent.Content = $"正在导入数据 {value2:F2}%";
                            }
                        });
                    }
                }
            }
        }
        // The bar is forced to 100% after both passes, even when skipped categories left the
        // running count short.
        base.Dispatcher.Invoke(delegate
        {
            pbUnzipProgress.Value = 100.0;
            labProgressPersent.Content = "导入成功";
        });
        LogUtils.LogInfo(content.ToString(), LogType.Debug);
    }
    /// <summary>
    /// Marshals a transcoding progress value and message onto the UI thread. Either control may be
    /// null, and each is skipped if so. The bar uses the basic theme colour while progress is above
    /// 0 and turns gray at 0.
    /// </summary>
    private void UpdateConvertUI(double progress, string message)
    {
        base.Dispatcher.Invoke(delegate
        {
            if (_progressBarConvertVideo != null)
            {
                _progressBarConvertVideo.Value = progress;
                _progressBarConvertVideo.Foreground = (progress > 0.0) ? ((Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic)) : Brushes.Gray;
            }
            if (_labConvertVideoStatus != null)
            {
                _labConvertVideoStatus.Content = message;
            }
        });
    }
    /// <summary>
    /// Prepares the database and then starts the app. It is async void, so failures are caught
    /// below and reported in a message box rather than propagated. The order matters: the website
    /// process is stopped before the database file is touched, migrations run before the version
    /// row is rewritten, and the main UI is shown only after version-specific updates finish.
    /// </summary>
    private async void initDatabase()
    {
        try
        {
            string osInfo = "";
            string memoryInfo = "";
            string cpuInfoStr = "";
            string macAddress = "";
            // System info is collected on a best-effort basis. If any call throws, the remaining
            // fields stay empty strings and startup continues.
            try
            {
                osInfo = SystemInfoUtil.GetOsInfo();
                memoryInfo = SystemInfoUtil.GetMemoryInfo().ToString();
                cpuInfoStr = SystemInfoUtil.GetCpuInfo();
                macAddress = SystemInfoUtil.GetMacAddress();
            }
            catch (Exception mssg)
            {
                LogUtils.LogInfo("11 获取系统消息失败，原因：" + mssg.Message, LogType.UpdateInfo);
            }
            SystemInfoModel systemInfoModel = new SystemInfoModel();
            systemInfoModel.si_version = AppVersion.ToString();
            systemInfoModel.si_windows_version = osInfo;
            systemInfoModel.si_windows_memory = memoryInfo;
            systemInfoModel.si_windows_cpu_info = cpuInfoStr;
            systemInfoModel.si_mac_address = macAddress;
            systemInfoModel.si_start_time = DateTime.Now.ToString();
            // This is the starting version assumed when a new database is built while the old
            // database file still exists.
            double UserNowVersion = 1.1;
            mWebsiteProcessManager.StopWebsite();
            SetWebSiteControlBtn(buttonStartClickEnable: false);
            // An old database without the backup-complete marker means an earlier migration was
            // interrupted. The partial new database is deleted here so it is rebuilt from scratch
            // below.
            if (File.Exists(OldDbPath))
            {
                LogUtils.LogInfo("12 存在旧数据库 " + OldDbPath, LogType.UpdateInfo);
                if (!File.Exists(MyHomeBackupCompeletePath))
                {
                    LogUtils.LogInfo("13 未进行数据迁移 ", LogType.UpdateInfo);
                    if (File.Exists(DbPath))
                    {
                        LogUtils.LogInfo("14 更新中途退出过，需重新做数据 ", LogType.UpdateInfo);
                        File.Delete(DbPath);
                    }
                }
            }
            DataHelper20251029 DbHelper = new DataHelper20251029(DbPath);
            // This branch runs when no database file exists. When the old file is also absent,
            // this is a clean install, and the user is treated as already on AppVersion.
            if (!File.Exists(DbPath))
            {
                LogUtils.LogInfo("15 创建并安装数据库 \u00A0", LogType.UpdateInfo);
                SetupDatabase();
                DbHelper.OpenWAL();
                if (!File.Exists(OldDbPath))
                {
                    UserNowVersion = AppVersion;
                    LogUtils.LogInfo("16 用户当前版本号 \u00A0" + UserNowVersion, LogType.UpdateInfo);
                }
            }
            else
            {
                DbHelper.OpenWAL();
                // For an existing database, the stored version is used; a missing row or an empty
                // version falls back to 1.2. double.Parse throws on a non-numeric value, and the
                // outer catch then aborts startup.
                SystemInfoModel infoModel = mSystemInfoBLL.GetVersion();
                if (infoModel == null || string.IsNullOrEmpty(infoModel.si_version))
                {
                    UserNowVersion = 1.2;
                }
                else
                {
                    UserNowVersion = double.Parse(infoModel.si_version);
                }
                LogUtils.LogInfo("16 用户当前版本号 \u00A0" + UserNowVersion, LogType.UpdateInfo);
            }
            LogUtils.LogInfo("17 数据迁移... \u00A0", LogType.UpdateInfo);
            // The migration service reports progress through this callback, which may run off the
            // UI thread, so it marshals onto the Dispatcher. The version it returns is what the
            // later version-based update receives.
            UserNowVersion = await DatabaseMigrationService.MigrateDataAsync(DbHelper, UserNowVersion, delegate (double progress, string message)
            {
                base.Dispatcher.Invoke(delegate
                {
                    pbUnzipProgress.Value = progress;
                    labProgressPersent.Content = message;
                });
            });
            mSystemInfoBLL.Update(systemInfoModel);
            LogUtils.LogInfo("23 更新用户系统版本信息，内容如下：" + JsonConvert.SerializeObject(systemInfoModel), LogType.UpdateInfo);
            // Version-specific updates run on the thread pool, which keeps the UI responsive.
            // Awaiting them means the main UI appears only after they finish.
            await Task.Run(delegate
            {
                UpdateDatabaseByVersion(UserNowVersion);
            });
            base.Dispatcher.Invoke(delegate
            {
                LogUtils.LogInfo("隐藏更新UI 显示主程序UI", LogType.UpdateInfo);
                updateGrid.Visibility = Visibility.Hidden;
                controllersGrid.Visibility = Visibility.Visible;
            });
            // PageHadLoaded must be set before RunProgram runs. After this point, every Activated
            // event also calls RunProgram.
            PageHadLoaded = true;
            LogUtils.LogInfo("页面加载完成", LogType.UpdateInfo);
            RunProgram();
            mFileWatcherService.LoadWatchFolderList();
        }
        catch (Exception ex)
        {
            LogUtils.LogInfo("initDatabase 发生致命异常：" + ex.ToString(), LogType.LogErr);
            base.Dispatcher.Invoke(delegate
            {
                MessageBox.Show("初始化数据库时发生错误: " + ex.Message, "系统错误", MessageBoxButton.OK, MessageBoxImage.Hand);
            });
        }
    }
    /// <summary>
    /// Creates each table, then seeds the default website data and a blank system info row. A
    /// failing CREATE statement is swallowed, so the remaining statements still run, for example
    /// when a table already exists.
    /// </summary>
    private void SetupDatabase()
    {
        int IsNewInstallation = 1;
        DataHelper20251029 DbHelper = new DataHelper20251029(DbPath);
        List<string> createTableSqlList = SystemData.GetCreateTableSql();
        for (int i = 0; i < createTableSqlList.Count; i++)
        {
            string? sql = createTableSqlList[i];
            try
            {
                DbHelper.ExecuteNonQuery(sql);
            }
            catch (Exception)
            {
            }
        }
        if (IsNewInstallation > 0)
        {
            // Seeding happens inside table setup, so the progress bar shows link import
            // percentages before the migration messages.
            string WebSiteRecordJsonStr = SystemData.WebInitData;
            AddWebsiteFromJsonData(WebSiteRecordJsonStr);
            SystemInfoModel recordInfo = new SystemInfoModel();
            recordInfo.si_version = "";
            recordInfo.si_windows_version = "";
            recordInfo.si_windows_memory = "";
            recordInfo.si_windows_cpu_info = "";
            recordInfo.si_mac_address = "";
            recordInfo.si_start_time = "";
            // An empty system info row is inserted, and initDatabase later overwrites it through
            // Update. On a fresh database, GetVersion then sees an empty version.
            mSystemInfoBLL.Insert(recordInfo);
        }
    }
    /// <summary>
    /// Logs the user out and shows a single login window. If the login window is already open, it
    /// is only activated. Its Closed handler clears the field so the next call creates a new one.
    /// </summary>
    private void ShowLoginWindow()
    {
        if (mLoginWindow == null)
        {
            mLoginWindow = new LoginWindow();
            mLoginWindow.Closed += delegate
            {
                mLoginWindow = null;
            };
            mLoginWindow.Show();
        }
        else
        {
            mLoginWindow.Activate();
        }
        // Clearing the stored token makes the next RunProgram call route back here until the user
        // logs in again.
        mSystemInfoBLL.UpdateTokenAndVipInfo("", "", "", "", "");
        if (_timer.Enabled)
        {
            _timer.Stop();
        }
        if (_webCommandTimer.Enabled)
        {
            _webCommandTimer.Stop();
        }
        // All background work tied to a session stops before the main window hides: both timers,
        // transcoding and the website process.
        mVideoTranscodingService.CancelConverting();
        UpdateConvertUI(0.0, "已停止转码");
        mWebsiteProcessManager.StopWebsite();
        SetWebSiteControlBtn(buttonStartClickEnable: false);
        Hide();
    }
    /// <summary>
    /// Runs on every activation once loading is done, so each step here is guarded against
    /// repetition. The token and admin checks gate everything else, the website is started only
    /// when its process is not already running, and each timer is started only if it is stopped.
    /// </summary>
    private void RunProgram()
    {
        UserInfoModel adminModel = mUserInfoBLL.GetAdminModel();
        // A missing token or a missing admin user both mean the user is not logged in.
        if (string.IsNullOrEmpty(mSystemInfoBLL.GetTop1Model().si_ui_token) || adminModel == null)
        {
            ShowLoginWindow();
            return;
        }
        LogUtils.LogInfo("Token不为空", LogType.UpdateInfo);
        Process[] processArray;
        if (!mWebsiteProcessManager.IsDotnetExeRunning(out processArray))
        {
            // At auto-start, the website starts without a browser. On a normal launch it opens
            // one, and the callbacks disable the start button while showing status text, then
            // re-enable it when done.
            if (AppAutoStart)
            {
                LogUtils.LogInfo("26 应用自启动 打开网站程序，无需打开浏览器 ", LogType.UpdateInfo);
                mWebsiteProcessManager.StartWebsite(OpenBrowser: false, "CheckUpdate 1");
            }
            else
            {
                LogUtils.LogInfo("26 应用非自启动 打开网站程序 开浏览器 ", LogType.UpdateInfo);
                mWebsiteProcessManager.StartWebsite(OpenBrowser: true, "CheckUpdate 2", delegate (string txt)
                {
                    SetWebSiteControlBtn(buttonStartClickEnable: false);
                    Btn_StartWebSite.Content = txt;
                }, delegate
                {
                    SetWebSiteControlBtn(buttonStartClickEnable: true);
                });
            }
            // After an auto-start, the window is hidden once, and the flag is cleared so later
            // activations do not hide it again.
            if (AppAutoStart)
            {
                LogUtils.LogInfo("自启动打开的主页", LogType.AutoStart);
                Hide();
                AppAutoStart = false;
            }
        }
        // The greeting is rebuilt from scratch each time, using two differently coloured runs: a
        // fixed prefix and the admin's name.
        UserInfoModel model = mUserInfoBLL.GetAdminModel();
        if (model != null)
        {
            nicknameText.Inlines.Clear();
            Run run = new Run("您好，");
            run.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.Color999);
            Run runClick = run;
            Run run2 = new Run(model.ui_name + "！");
            run2.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic);
            Run runClick2 = run2;
            nicknameText.Inlines.Add(runClick);
            nicknameText.Inlines.Add(runClick2);
        }
        if (!_timer.Enabled)
        {
            _timer.Start();
        }
        if (!_webCommandTimer.Enabled)
        {
            _webCommandTimer.Start();
        }
    }
    /// <summary>
    /// Reads the standard VC++ 14 x64 runtime key from the 64-bit registry view. It returns true
    /// only when the Installed value is exactly "1". A missing key, a missing value or any
    /// exception gives false.
    /// </summary>
    private bool IsVCRedist64Installed()
    {
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? runtimeKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64", writable: false);
            if (runtimeKey != null)
            {
                object? installed = runtimeKey.GetValue("Installed");
                return installed != null && installed.ToString() == "1";
            }
        }
        catch (Exception ex)
        {
            LogUtils.LogInfo("检测VC++环境异常：" + ex.Message, LogType.LogErr);
        }
        return false;
    }
    /// <summary>
    /// Starts a hidden shutdown.exe that powers off the machine after 180 seconds. Failures are
    /// logged and shown to the user.
    /// </summary>
    private void ShutDown()
    {
        try
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = "/s /t 180",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            process.StartInfo = startInfo;
            process.Start();
        }
        catch (Exception ex)
        {
            LogUtils.LogInfo("调用关机命令失败，原因：" + ex.Message, LogType.ShutDown);
            MessageBox.Show("关机失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
    /// <summary>
    /// Returns whether the current Windows identity is in the built-in Administrators role.
    /// </summary>
    private bool IsRunAsAdmin()
    {
        System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
    /// <summary>
    /// Reads a process's full command line through WMI, keyed by its process id. It returns an
    /// empty string when the query gives no row or a null value.
    /// </summary>
    private static string GetCommandLine(Process process)
    {
        using ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");
        return searcher.Get().Cast<ManagementObject>().Select((ManagementObject mo) => ((ManagementBaseObject)mo)["CommandLine"]?.ToString()).FirstOrDefault() ?? "";
    }
    private void Window_Initialized(object sender, EventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Initialized 事件", "WindowLifecycle");
    }
    /// <summary>
    /// On first load: checks the desktop icon, wires the disk monitor to the pie chart, starts
    /// timers, runs a launch-time update check, and then awaits any pending update zip extraction.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Loaded 事件", "WindowLifecycle");
        CheckDeskIcon();
        mDiskSpaceMonitor = new DiskSpaceMonitor(delegate (double usedSpace, double freeSpace)
        {
            UpdatePieChart(usedSpace, freeSpace);
        });
        InitializeTimer();
        CheckUpdate(ByLaunch: true);
        await CheckAndExtractUpdateZipAsync();
    }
    private void Window_Unloaded(object sender, RoutedEventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Unloaded 事件", "WindowLifecycle");
    }
    /// <summary>
    /// Activation triggers RunProgram and a non-launch update check, but only after initDatabase
    /// has finished.
    /// </summary>
    private void Window_Activated(object sender, EventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Activated 事件", "WindowLifecycle");
        if (PageHadLoaded)
        {
            RunProgram();
            CheckUpdate(ByLaunch: false);
        }
    }
    private void Window_Deactivated(object sender, EventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Deactivated 事件", "WindowLifecycle");
    }
    /// <summary>
    /// Closing the window normally only hides it and cancels the close. The window really closes
    /// only when _isForceExit is set.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Closing 事件", "WindowLifecycle");
        if (!_isForceExit)
        {
            LogUtils.LogInfo("点击右上角关闭", LogType.ClickTuoPan);
            Hide();
            e.Cancel = true;
        }
        else
        {
            LogUtils.LogInfo("真正关闭程序", LogType.ClickTuoPan);
        }
    }
    private void Window_Closed(object sender, EventArgs e)
    {
        LogUtils.LogInfo("触发 Window_Closed 事件", "WindowLifecycle");
    }
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        LogUtils.LogInfo("触发 Window_SizeChanged 事件", "WindowLifecycle");
    }
    private void Window_LocationChanged(object sender, EventArgs e)
    {
        LogUtils.LogInfo("触发 Window_LocationChanged 事件", "WindowLifecycle");
    }
    private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        LogUtils.LogInfo("触发 IsVisibleChanged 事件", "WindowLifecycle");
    }
    private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
    {
        base.WindowState = WindowState.Minimized;
        LogUtils.LogInfo("触发 MinimizeBtn_Click 事件", "WindowLifecycle");
    }
    /// <summary>
    /// Toggles the voice assistant. The button is disabled for the whole call to block reentry
    /// while the engine loads. The finally block re-enables it even on the early return from the
    /// stop path.
    /// </summary>
    private async void Iv_video_VoiceToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (btn_speech_recognition != null)
        {
            btn_speech_recognition.IsEnabled = false;
        }
        try
        {
            if (OpenVoiceLisener)
            {
                _voiceService?.Stop();
                lab_voice_lisener.Content = "开语音助手";
                OpenVoiceLisener = false;
                return;
            }
            lab_voice_lisener.Content = "正在加载语音引擎...";
            // The voice service is created lazily, on the thread pool, the first time it is turned
            // on. Later toggles reuse the same instance.
            if (_voiceService == null)
            {
                await Task.Run(delegate
                {
                    InitVoiceService();
                });
            }
            _voiceService.Start();
            lab_voice_lisener.Content = "关语音助手";
            OpenVoiceLisener = true;
        }
        catch (Exception ex)
        {
            LogUtils.LogInfo("语音服务切换异常: " + ex.Message, LogType.LogErr);
            // Any start failure, such as a missing microphone, resets the label and the flag to
            // the off state.
            System.Windows.MessageBox.Show("启动语音助手失败，请检查麦克风设备！\n" + ex.Message, "硬件错误");
            lab_voice_lisener.Content = "开语音助手";
            OpenVoiceLisener = false;
        }
        finally
        {
            if (btn_speech_recognition != null)
            {
                btn_speech_recognition.IsEnabled = true;
            }
        }
    }
    private void Recharge_Click(object sender, EventArgs e)
    {
        MembershipRenewalWindow w = new MembershipRenewalWindow();
        w.Show();
    }
    private void LoginOut_Click(object sender, EventArgs e)
    {
        ShowLoginWindow();
    }
    private async void Btn_StartWebSite_Click(object sender, EventArgs e)
    {
        mWebsiteProcessManager.StartWebsite(OpenBrowser: true, "Btn_StartWebSite_Click \u00A0点击打开网站按钮", delegate (string txt)
        {
            SetWebSiteControlBtn(buttonStartClickEnable: false);
            Btn_StartWebSite.Content = txt;
        }, delegate
        {
            SetWebSiteControlBtn(buttonStartClickEnable: true);
        });
    }
    private async void Btn_StopWebSite_Click(object sender, EventArgs e)
    {
        mWebsiteProcessManager.StopWebsite();
        SetWebSiteControlBtn(buttonStartClickEnable: false);
    }
    private async void Btn_FloderToDatabase_Click(object sender, RoutedEventArgs e)
    {
        AddFilesWindow addFilesWindow = new AddFilesWindow();
        addFilesWindow.Show();
    }
    /// <summary>
    /// Does nothing if the VC++ x64 runtime is already present. Otherwise it offers to run the
    /// bundled redistributable with elevation.
    /// </summary>
    private async void Btn_OpenAI_Click(object sender, RoutedEventArgs e)
    {
        if (IsVCRedist64Installed())
        {
            return;
        }
        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exe", "VC_redist.x64.exe");
        if (!File.Exists(exePath))
        {
            System.Windows.MessageBox.Show("系统缺少 C++ 运行环境，且未找到本地安装组件。\n请联系管理员或重新下载完整软件。", "环境缺失", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        else
        {
            if (System.Windows.MessageBox.Show("AI识图功能需要依赖基础运行环境 (Visual C++)。\n\n系统检测到您尚未安装此组件。点击“确定”将自动为您安装（期间可能触发安全提示，请允许）。\n\n安装完成AI识图自动开启，你可以尝试上传一张人像试试！", "首次配置向导", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK)
            {
                return;
            }
            try
            {
                // The runas verb requests elevation, and /install /passive /norestart installs
                // with progress only and no reboot.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "/install /passive /norestart",
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using (Process process = Process.Start(psi))
                {
                    // The window is disabled while the installer runs. The wait happens on the
                    // thread pool so the UI thread is not blocked, and finally re-enables the
                    // window.
                    base.IsEnabled = false;
                    await Task.Run(delegate
                    {
                        process.WaitForExit();
                    });
                }
                // The registry is checked again, because an installer exit does not by itself
                // prove the install succeeded.
                if (!IsVCRedist64Installed())
                {
                    System.Windows.MessageBox.Show("安装未成功或被中断，AI功能暂时无法启动。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                Btn_OpenAI.Visibility = Visibility.Collapsed;
                System.Windows.MessageBox.Show("基础环境安装成功！AI识图功能现已在后台就绪。", "安装成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                System.Windows.MessageBox.Show("您取消了权限授权，安装已终止。", "提示");
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("运行 VC++ 安装程序失败: " + ex.Message, LogType.LogErr);
                System.Windows.MessageBox.Show("启动安装程序异常: " + ex.Message, "错误");
            }
            finally
            {
                base.IsEnabled = true;
            }
        }
    }
}
