/*
 * Runs the main window's login-dependent lifecycle. When no stored token or admin account exists,
 * it tears down background work and shows a single login window. Otherwise RunProgram starts or
 * reattaches to the website process, greets the admin, flags pending thumbnail and poster work,
 * and starts timers and folder watchers. Window events drive this: Activated reruns RunProgram
 * once the page has loaded and limits update checks to one per ten minutes, and Closing only hides
 * the window unless a forced exit is set. A login-state version counter is bumped on logout, on
 * the return to login and on close, and the remote-device methods compare against it so that cloud
 * results for an older login are thrown away.
 */
using Microsoft.Win32;
using ObsaRix.BLL;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace ObsaRix;

public partial class MainWindow : Window
    {
        private void ShowLoginWindow()
        {
            // During logout or application exit this returns at once. LogoutCurrentAccountAsync
            // clears _isLoggingOut before its own call, so that call still gets through.
            if (_isLoggingOut || _mBooleanApplicationExiting)
            {
                return;
            }

            // Bumping the version invalidates every remote-device callback or check that captured
            // the old value, because RememberRemoteDeviceCloudAccount and
            // IsRemoteDeviceAccountCurrent compare against it.
            Interlocked.Increment(ref _loginStateVersion);
            StopRemoteDeviceRegistrationAsync();
            // Blanking the stored token makes RunProgram's token check fail on the next
            // activation, which routes it back here until a new login writes a token.
            mSystemInfoBLL.UpdateTokenAndVipInfo("", "", "", "", "");
            mSystemInfoBLL.SetRemoteDeviceId("");
            StopBackgroundTimers();
            mFileWatcherService?.StopAll();
            // Resetting the flag makes the next successful RunProgram reload the watch folder
            // list.
            _fileWatchersStarted = false;
            mVideoTranscodingService.CancelConverting();
            UpdateConvertUI(0.0, "已停止转码");
            mWebsiteProcessManager.StopWebsite();
            SetWebSiteControlBtn(false);
            // Only one login window is kept. The Closed handler clears the field so the next call
            // builds a fresh window; while one is open, this call only brings it to the front.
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
            // The main window is hidden, not closed, so activating it later reruns RunProgram.
            Hide();
        }

        private void RunProgram()
        {
            // RunProgram runs on every activation after the page loads, so each step below must
            // stay safe to repeat: the website starts only if it is not running, and watchers load
            // only once.
            if (_isLoggingOut || _mBooleanApplicationExiting)
            {
                return;
            }

            CalteTra.Model.UserInfoModel admin = mUserInfoBLL.GetAdminModel();
            string tokenStr = mSystemInfoBLL.GetTop1Model().si_ui_token;
            // A missing token or a missing admin record both send the user back to login.
            if (string.IsNullOrEmpty(tokenStr) || admin == null)
            {
                ShowLoginWindow();
                return;
            }

            // An existing registration is stopped when it belongs to an earlier login version or a
            // different token. For example, an owner registered under version 3 whose user logged
            // in again (now version 4) is stopped, and a later heartbeat registers it again.
            if (_mInt32RemoteDeviceOwnerUserId > 0 &&
                (_mInt32RemoteDeviceLoginVersion != _loginStateVersion ||
                 !string.Equals(_mStringRemoteDeviceToken, tokenStr, StringComparison.Ordinal)))
            {
                StopRemoteDeviceRegistrationAsync();
            }

            LogUtils.LogInfo("Token不为空", LogType.UpdateInfo);
            Process[] managedProcesses;
            // The website's process state decides the path: if it is already running, only the
            // buttons are updated.
            bool websiteRunning = mWebsiteProcessManager.IsDotnetExeRunning(out managedProcesses);
            if (websiteRunning)
            {
                SetWebSiteControlBtn(isStart: true);
            }
            else
            {
                // On auto-start the website starts without opening a browser. Otherwise it opens
                // one, and the progress callback keeps the buttons in the stopped state while
                // writing progress text onto the start button.
                if (AppAutoStart)
                {
                    LogUtils.LogInfo("26 应用自启动 打开网站程序，无需打开浏览器 ", LogType.UpdateInfo);
                    mWebsiteProcessManager.StartWebsite(runAutoBrowser: false, "CheckUpdate 1", null, delegate
                    {
                        SetWebSiteControlBtn(isStart: true);
                    });
                }
                else
                {
                    LogUtils.LogInfo("26 应用非自启动 打开网站程序 开浏览器 ", LogType.UpdateInfo);
                    mWebsiteProcessManager.StartWebsite(runAutoBrowser: true, "CheckUpdate 2", delegate (string txt)
                    {
                        SetWebSiteControlBtn(isStart: false);
                        Btn_StartWebSite.Content = txt;
                    }, delegate
                    {
                        SetWebSiteControlBtn(isStart: true);
                    });
                }
                // The auto-start flag is cleared after the first hide, so later activations keep
                // the window visible. This happens only when the website was not already running.
                if (AppAutoStart)
                {
                    LogUtils.LogInfo("自启动打开的主页", LogType.AutoStart);
                    Hide();
                    AppAutoStart = false;
                }
            }

            CalteTra.Model.UserInfoModel model_admin = mUserInfoBLL.GetAdminModel();
            if (model_admin != null)
            {
                // The greeting is rebuilt from two coloured runs each time, so Clear prevents the
                // name from being added again on every activation.
                nicknameText.Inlines.Clear();
                nicknameText.Inlines.Add(new Run("您好，")
                {
                    Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.Color999)
                });
                nicknameText.Inlines.Add(new Run(model_admin.ui_name + "！")
                {
                    Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic)
                });
            }

            // The heartbeat failure count is reset, and the retry time is set to MinValue so any
            // "now is past retry time" test passes at once in the new session.
            _heartbeatFailureCount = 0;
            _nextHeartbeatRetryUtc = DateTime.MinValue;

            // Only flags are set here; the timers started below are what act on the waiting
            // thumbnail and poster work.
            if (mFileBLL.GetNoThumbnailFiles(1).Count > 0)
            {
                mSystemInfoBLL.SetWaitGetThumbnail(isWait: true);
            }
            if (mFileBLL.GetNoPosterFilms().Count > 0 || mFloderListBLL.GetNoPosterFilmFolders().Count > 0)
            {
                mSystemInfoBLL.SetWaitGetPoster(isWait: true);
            }

            StartBackgroundTimers();

            // The flag keeps folder watchers from being registered twice across repeated
            // activations.
            if (!_fileWatchersStarted)
            {
                mFileWatcherService.LoadWatchFolderList();
                _fileWatchersStarted = true;
            }
        }

        private bool IsVCRedist64Installed()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so the x64 runtime key is found
                // whatever the process bitness. The method returns true only when the Installed
                // value reads "1"; a missing key, any other value, or a logged exception gives
                // false.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", false);
                if (key != null)
                {
                    object val = key.GetValue("Installed");
                    return val != null && val.ToString() == "1";
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("检测VC++环境异常：" + ex.Message, LogType.LogErr);
            }
            return false;
        }

        private void ShutDown()
        {
            try
            {
                // shutdown.exe with /s /t 180 schedules a power-off 180 seconds later, and the
                // console window stays hidden. Start failures are logged and shown in a dialog.
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = "shutdown.exe";
                start.Arguments = "/s /t 180";
                start.WindowStyle = ProcessWindowStyle.Hidden;
                Process process = new Process();
                process.StartInfo = start;
                process.Start();
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("调用关机命令失败，原因：" + ex.Message, LogType.ShutDown);
                DarkMessageBox.Show("关机失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private bool IsRunAsAdmin()
        {
            // This checks the current Windows token for the Administrators role. Under UAC, a
            // non-elevated token reports false even for an admin account.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static string GetCommandLine(Process process)
        {
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");
            // WMI is queried for the process's command line. If no row comes back, or the value is
            // null, the result is an empty string.
            return (from mo in searcher.Get().Cast<ManagementObject>()
                    select mo["CommandLine"]?.ToString()).FirstOrDefault() ?? "";
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            LogUtils.LogInfo("触发 Window_Initialized 事件", "WindowLifecycle");
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogUtils.LogInfo("触发 Window_Loaded 事件", "WindowLifecycle");
            // Order matters here: the update notice and desktop icon come first, then the disk
            // monitor feeding the pie chart, the timer, an immediate update check, and finally
            // extraction of any downloaded update package.
            ShowCompletedUpdateNotice();
            CheckDeskIcon();
            mDiskSpaceMonitor = new DiskSpaceMonitor(delegate (double usedGB, double freeGB)
            {
                UpdatePieChart(usedGB, freeGB);
            });
            InitializeTimer();
            // Setting the next check time before CheckUpdate stops Window_Activated from running a
            // second check within the first ten minutes.
            _nextUpdateCheckUtc = DateTime.UtcNow.AddMinutes(10.0);
            CheckUpdate(isCheckNextVersion: true);
            await CheckAndExtractUpdateZipAsync();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            LogUtils.LogInfo("触发 Window_Unloaded 事件", "WindowLifecycle");
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            LogUtils.LogInfo("触发 Window_Activated 事件", "WindowLifecycle");
            // PageHadLoaded keeps activations that happen before the page finishes loading from
            // running RunProgram.
            if (PageHadLoaded)
            {
                RunProgram();
                // Example: loaded at minute 0, an activation at minute 5 skips the check; one at
                // minute 11 checks and moves the next allowed check to minute 21.
                if (DateTime.UtcNow >= _nextUpdateCheckUtc)
                {
                    _nextUpdateCheckUtc = DateTime.UtcNow.AddMinutes(10.0);
                    CheckUpdate(isCheckNextVersion: false);
                }
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            LogUtils.LogInfo("触发 Window_Deactivated 事件", "WindowLifecycle");
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            LogUtils.LogInfo("触发 Window_Closing 事件", "WindowLifecycle");
            // Unless a forced exit was requested, closing is cancelled and the window is only
            // hidden, so the app keeps running.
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
            // The exiting flag is set first so the guards in ShowLoginWindow, RunProgram, logout
            // and the remote-device methods reject further work. The version bump then invalidates
            // any in-flight checks.
            _mBooleanApplicationExiting = true;
            Interlocked.Increment(ref _loginStateVersion);
            StopRemoteDeviceRegistrationAsync();
            DisposeIpv6AddressMonitor();
            _mNasMdnsAdvertiser.Dispose();
            LogUtils.LogInfo("触发 Window_Closed 事件", "WindowLifecycle");
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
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

        private async void Iv_video_VoiceToggle_Click(object sender, MouseButtonEventArgs e)
        {
            // The toggle control is disabled while the engine starts or stops, so repeated clicks
            // cannot start a second initialisation.
            if (btn_speech_recognition != null)
                btn_speech_recognition.IsEnabled = false;

            try
            {
                if (OpenVoiceLisener)
                {
                    _voiceService?.Stop();
                    lab_voice_lisener.Content = "开语音助手";
                    OpenVoiceLisener = false;
                }
                else
                {
                    lab_voice_lisener.Content = "正在加载语音引擎...";

                    // The voice service is created lazily on a thread-pool thread the first time.
                    // The await resumes on the UI thread, so Start and the label updates below run
                    // there.
                    if (_voiceService == null)
                    {
                        await Task.Run(() => {
                            InitVoiceService();
                        });
                    }

                    _voiceService.Start();
                    lab_voice_lisener.Content = "关语音助手";
                    OpenVoiceLisener = true;
                }
            }
            catch (Exception ex)
            {
                // On any failure the label and flag go back to the off state, so the next click
                // tries a fresh start.
                LogUtils.LogInfo("语音服务切换异常: " + ex.Message, LogType.LogErr);
                DarkMessageBox.Show("启动语音助手失败，请检查麦克风设备！\n" + ex.Message, "硬件错误");
                lab_voice_lisener.Content = "开语音助手";
                OpenVoiceLisener = false;
            }
            finally
            {
                // The finally block re-enables the control and refreshes the visuals whether the
                // switch succeeded or failed.
                if (btn_speech_recognition != null)
                    btn_speech_recognition.IsEnabled = true;
                UpdateVoiceAssistantVisualState();
            }
        }

        private void Recharge_Click(object sender, EventArgs e)
        {
            if (e is RoutedEventArgs handledEvent)
            {
                // Marking the routed event handled stops it from bubbling to parent elements'
                // handlers.
                handledEvent.Handled = true;
            }
            OpenMembershipCenter(this);
        }

        private void OpenMembershipCenter(Window owner)
        {
            // A renewal window already owned by the same owner is reused, so repeated clicks do
            // not stack duplicates.
            MembershipRenewalWindow window = Application.Current.Windows
                .OfType<MembershipRenewalWindow>()
                .FirstOrDefault(existingWindow => existingWindow.Owner == owner);
            if (window == null)
            {
                window = new MembershipRenewalWindow();
            }
            WindowDisplay.Show(window, owner);
        }

        private async void LoginOut_Click(object sender, EventArgs e)
        {
            await LogoutCurrentAccountAsync();
        }

        private async Task LogoutCurrentAccountAsync()
        {
            // This guard blocks re-entry from repeated clicks and from a logout during application
            // exit.
            if (_isLoggingOut || _mBooleanApplicationExiting)
            {
                return;
            }

            _isLoggingOut = true;
            Interlocked.Increment(ref _loginStateVersion);
            // The registration stop starts before the other cleanup and is awaited later, so it
            // runs alongside stopping the timers and the website.
            Task remoteDeviceStopping = StopRemoteDeviceRegistrationAsync();
            bool wasEnabled = IsEnabled;
            // The window is disabled to block input during logout, and its earlier enabled state
            // is restored in finally.
            IsEnabled = false;
            try
            {
                StopBackgroundTimers();
                mWebsiteProcessManager.StopWebsite();
                SetWebSiteControlBtn(false);
                await remoteDeviceStopping;
                mSystemInfoBLL.SetRemoteDeviceId("");
            }
            catch (Exception)
            {
                WriteLogoutLog("退出流程未完全确认，将继续执行本地清理。");
            }
            finally
            {
                // Awaiting here also covers the case where the try block threw before its own
                // await, so the stop has finished before the flags are cleared.
                await remoteDeviceStopping;
                // _isLoggingOut must be false before ShowLoginWindow, which otherwise returns
                // early.
                _isLoggingOut = false;
                IsEnabled = wasEnabled;

                try
                {
                    ShowLoginWindow();
                    // This checks for website processes that survived StopWebsite. Their handles
                    // are disposed and the user is warned to stop them by hand.
                    if (mWebsiteProcessManager.IsDotnetExeRunning(out Process[] remainingProcesses))
                    {
                        foreach (Process process in remainingProcesses)
                        {
                            process.Dispose();
                        }

                        DarkMessageBox.Show(
                            "退出已执行，但检测到 NAS 网站进程仍在运行，请检查进程权限并手动停止。",
                            "退出提示",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch (Exception)
                {
                    WriteLogoutLog("本地退出清理失败，需检查NAS进程及本地登录状态。");
                    DarkMessageBox.Show(
                        "本地退出未完全完成，请检查 NAS 是否已停止。",
                        "退出提示",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        private static void WriteLogoutLog(string message)
        {
            // Logging exceptions are swallowed so that writing a log line inside the logout catch
            // blocks cannot throw again.
            try
            {
                LogUtils.LogInfo("WPF退出登录：" + message, LogType.LoginErr);
            }
            catch (Exception)
            {
            }
        }

        private void Btn_ImportBrowserBookmarks_Click(object sender, RoutedEventArgs e)
        {
            // The import logic is built on the database at DbPath. The dialog also gets the
            // website port and is shown modally, owned by this window.
            var bll = new BrowserBookmarkImportBLL(new DataHelper20251029(this.DbPath));
            var win = new BrowserBookmarkImportWindow(bll, this.WebSitePort, null, null, null, null, null)
            {
                Owner = this
            };
            win.ShowDialog();
        }
        private async void Btn_StartWebSite_Click(object sender, EventArgs e)
    {

            // This uses the same progress and completion callbacks as RunProgram's browser path:
            // progress text goes onto the start button, and completion switches the buttons to the
            // started state.
            mWebsiteProcessManager.StartWebsite(true, "Btn_StartWebSite_Click \u00A0点击打开网站按钮", delegate (string txt)
            {
                SetWebSiteControlBtn(isStart: false);
                Btn_StartWebSite.Content = txt;
            }, delegate
            {
                SetWebSiteControlBtn(isStart: true);
            });
        }

        private async void Btn_StopWebSite_Click(object sender, EventArgs e)
        {
            mWebsiteProcessManager.StopWebsite();
            SetWebSiteControlBtn(isStart: false);
        }

        private async void Btn_FloderToDatabase_Click(object sender, RoutedEventArgs e)
        {
            WindowDisplay.Show(new AddFilesWindow(), this);
        }

        private async void Btn_OpenAI_Click(object sender, RoutedEventArgs e)
        {
            // The handler does nothing when the runtime is already installed.
            if (!IsVCRedist64Installed())
            {
                string exeFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exe", "VC_redist.x64.exe");
                
                if (!File.Exists(exeFullPath))
                {
                    DarkMessageBox.Show("系统缺少 C++ 运行环境，且未找到本地安装组件。\n请联系管理员或重新下载完整软件。", "环境缺失", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (DarkMessageBox.Show("AI识图功能需要依赖基础运行环境 (Visual C++)。\n\n系统检测到您尚未安装此组件。点击“确定”将自动为您安装（期间可能触发安全提示，请允许）。\n\n安装完成AI识图自动开启，你可以尝试上传一张人像试试！", "首次配置向导", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    // The bundled installer runs elevated through the "runas" verb, which needs
                    // UseShellExecute. The passive and norestart arguments show progress only and
                    // suppress a reboot.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = exeFullPath,
                        Arguments = "/install /passive /norestart", 
                        UseShellExecute = true,
                        Verb = "runas" 
                    };

                    try
                    {
                        // The window stays disabled while the installer's exit is awaited off the
                        // UI thread, and finally re-enables it.
                        using (Process process = Process.Start(psi))
                        {
                            this.IsEnabled = false;
                            await Task.Run(() => process.WaitForExit());
                        }

                        // Success is judged by checking the registry again, not by the installer's
                        // exit code.
                        if (IsVCRedist64Installed())
                        {
                            Btn_OpenAI.Visibility = Visibility.Collapsed;
                            DarkMessageBox.Show("基础环境安装成功！AI识图功能现已在后台就绪。", "安装成功", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            DarkMessageBox.Show("安装未成功或被中断，AI功能暂时无法启动。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // Process.Start throws Win32Exception when the elevation prompt is
                        // declined, so that case is reported as a cancelled authorisation.
                        DarkMessageBox.Show("您取消了权限授权，安装已终止。", "提示");
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo("运行 VC++ 安装程序失败: " + ex.Message, LogType.LogErr);
                        DarkMessageBox.Show("启动安装程序异常: " + ex.Message, "错误");
                    }
                    finally
                    {
                        this.IsEnabled = true;
                    }
                }
            }
        }

        private async void Btn_FullAmountAddFile_Click(object sender, RoutedEventArgs e)
        {
            WindowDisplay.Show(new UpdateFileInfoWindow(), this);
        }

        public void Btn_ResetCount_Click(object sender, EventArgs e)
        {
            // The dialog is modal, so the main window is blocked until it closes.
            new ResetManagerCountWindow { Owner = this }.ShowDialog();
        }

        private void RememberRemoteDeviceCloudAccount(
            string ownerUserId,
            string token,
            int loginStateVersion,
            string computerId)
        {
            // This must run on the UI thread, because VerifyAccess throws elsewhere. Values from a
            // heartbeat tied to an older login version are dropped.
            Dispatcher.VerifyAccess();
            if (_isLoggingOut || _mBooleanApplicationExiting ||
                loginStateVersion != _loginStateVersion)
            {
                return;
            }

            // NumberStyles.None accepts digits only, with no sign, spaces or separators. For
            // example, "42" passes, while " 42", "+42" and "0" fail. An empty or oversized token,
            // or a bad id, stops registration and logs instead.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 4096 ||
                !int.TryParse(
                    ownerUserId,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int accountUserId) ||
                accountUserId <= 0 ||
                !int.TryParse(
                    computerId,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int accountComputerId) ||
                accountComputerId <= 0)
            {
                StopRemoteDeviceRegistrationAsync();
                WriteRemoteDeviceHostLog("云端心跳未提供有效账号归属，暂不允许设备登记。");
                return;
            }
            // The volatile write makes the reset account HTTP status visible to other threads that
            // read it.
            Volatile.Write(ref _mInt32RemoteDeviceAccountHttpStatus, 0);

            // For the same account, login and token, only the computer id is refreshed and
            // reporting is kept going; the existing presence service stays.
            if (IsRemoteDeviceAccountCurrent(accountUserId, token, loginStateVersion))
            {
                _mInt32RemoteDeviceComputerId = accountComputerId;
                EnsureRemoteDeviceReporting();
                return;
            }

            // For a different account, the old registration is stopped and the new owner, version,
            // token and computer id are recorded before a new service is built.
            StopRemoteDeviceRegistrationAsync();
            _mInt32RemoteDeviceOwnerUserId = accountUserId;
            _mInt32RemoteDeviceLoginVersion = loginStateVersion;
            _mStringRemoteDeviceToken = token;
            _mInt32RemoteDeviceComputerId = accountComputerId;
            _mStringRemoteDeviceDdnsHostname = null;
            RemoteDeviceUtil.SetCurrentOwnerUserId(accountUserId);
            var storedIdentity = RemoteDeviceUtil.GetRemoteDeviceIdentity();
            // The stored device id is published as a hyphenated GUID only when an identity exists,
            // is enabled, is not revoked, has no pending unbind or expected rebind, has an id, and
            // is not waiting on a DisableDiscovery report. Any other case publishes an empty
            // string.
            mSystemInfoBLL.SetRemoteDeviceId(
                storedIdentity == null ||
                storedIdentity.Revoked ||
                !storedIdentity.RemoteEnabled ||
                storedIdentity.UnbindPending ||
                storedIdentity.RebindExpectedAuthorizationVersion.HasValue ||
                !storedIdentity.DeviceId.HasValue ||
                storedIdentity.PendingReport?.Act == "DisableDiscovery"
                    ? ""
                    : storedIdentity.DeviceId.Value.ToString("D"));
            // Each account gets its own presence service, built from the website-started state,
            // the stopping task and the token.
            _mRemoteDevicePresenceService = new RemoteDevicePresenceService(
                accountUserId,
                _websiteStarted,
                _mTaskRemoteDeviceRegistrationStopping,
                token);
            EnsureRemoteDeviceReporting();
        }

        private bool IsRemoteDeviceAccountCurrent(
            int ownerUserId,
            string token,
            int loginStateVersion)
        {
            Dispatcher.VerifyAccess();
            // Callers take a snapshot of owner, token and version before an await and call this
            // again afterwards. A logout, re-login or exit during the await then makes the
            // snapshot fail here.
            return !_isLoggingOut &&
                   !_mBooleanApplicationExiting &&
                   ownerUserId > 0 &&
                   ownerUserId == _mInt32RemoteDeviceOwnerUserId &&
                   loginStateVersion == _loginStateVersion &&
                   loginStateVersion == _mInt32RemoteDeviceLoginVersion &&
                   string.Equals(token, _mStringRemoteDeviceToken, StringComparison.Ordinal);
        }

        private async Task<JsonBaseResponse> CheckRemoteDeviceMembershipAsync(CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            // The account is taken as a snapshot on the UI thread, so the checks after the network
            // call compare against these values and not against fields that may have changed
            // meanwhile.
            int ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            int loginStateVersion = _mInt32RemoteDeviceLoginVersion;
            string token = _mStringRemoteDeviceToken;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginStateVersion))
            {
                return new JsonBaseResponse
                {
                    Act = "CheckMembership",
                    Status = ApiStatusCode.Status_Token_Err,
                    Message = "请先确认当前云端登录。"
                };
            }

            try
            {
                SystemInfoModel tokenModel = mSystemInfoBLL.GetTop1Model();
                // Even a current registration is refused if the stored token no longer matches it,
                // so the cloud call is never made with a token the database has replaced.
                if (tokenModel == null || !string.Equals(tokenModel.si_ui_token, token, StringComparison.Ordinal))
                {
                    return new JsonBaseResponse
                    {
                        Act = "CheckMembership",
                        Status = ApiStatusCode.Status_Token_Err,
                        Message = "当前云端登录已变化。"
                    };
                }

                // The client is disposed once the membership call returns or throws.
                using var remoteDeviceClient = new RemoteDeviceCloudClient();
                JsonBaseResponse response = await remoteDeviceClient.CheckMembershipAsync(token, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A response for an account that changed during the call is turned into
                // cancellation instead of being returned as current.
                if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginStateVersion))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                return response;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // A failure that coincides with cancellation is reported as cancellation; any
                // other failure becomes a generic Status_Err response.
                cancellationToken.ThrowIfCancellationRequested();
                return new JsonBaseResponse
                {
                    Act = "CheckMembership",
                    Status = ApiStatusCode.Status_Err,
                    Message = "会员状态尚未确认，请检查登录和网络后重试。"
                };
            }
        }

        private async Task<WebsiteFirewallRuleState> CheckRemoteDeviceIpv6FirewallAsync(CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            int ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            int loginStateVersion = _mInt32RemoteDeviceLoginVersion;
            string token = _mStringRemoteDeviceToken;
            cancellationToken.ThrowIfCancellationRequested();
            // Desktop is returned whenever the website is not running or the account is not
            // current, so no firewall probe is made for them.
            if (!_websiteStarted ||
                !IsRemoteDeviceAccountCurrent(ownerUserId, token, loginStateVersion))
            {
                return WebsiteFirewallRuleState.Desktop;
            }

            SystemInfoModel tokenModel = mSystemInfoBLL.GetTop1Model();
            if (tokenModel == null ||
                !string.Equals(tokenModel.si_ui_token, token, StringComparison.Ordinal))
            {
                return WebsiteFirewallRuleState.Desktop;
            }

            // The port is captured before the await. If the website stops or changes port during
            // the probe, the result is Desktop instead of the state for the old port; for example,
            // a probe of 8080 finishing after a restart on 8081 returns Desktop.
            int port = mWebsiteProcessManager.WebsitePort;
            WebsiteFirewallRuleState state = await WebsiteFirewallAccess.CheckIpv6Async(port, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginStateVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }

            return _websiteStarted && port == mWebsiteProcessManager.WebsitePort
                ? state
                : WebsiteFirewallRuleState.Desktop;
        }
    }
