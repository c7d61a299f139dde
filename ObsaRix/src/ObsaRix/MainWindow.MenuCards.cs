/*
 * Builds clickable menu entry cards, sends remote device discovery enable, disable and retry
 * requests, and shuts the application down. nq makes a Border card with an icon. A local function
 * recomputes the card's hover, focus and enabled visuals, and Enter or Space replays the card's
 * click action. InvokeRemoteDeviceDiscoveryAsync runs on the UI thread and snapshots the user id,
 * token and login version, then rechecks them after each await so that a changed login surfaces as
 * cancellation rather than a stale result. ExitApplication moves itself onto the UI thread,
 * ignores repeat calls, stops services and waits for the remote registration stop before shutting
 * down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;
using CalteTra.Utils;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using WinCursors = System.Windows.Input.Cursors;
using WinThickness = System.Windows.Thickness;

namespace ObsaRix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a card placed at the given grid row and column, and hands out its StackPanel so
        /// callers can append caption labels, such as ones from nr. When entryForeground is given,
        /// the icon and labels keep that brush; otherwise they switch between white and cyan as the
        /// card becomes active.
        /// </summary>
        Border nq(int row, int col, string pathData, Action<object, MouseButtonEventArgs> clickAction, out StackPanel contentPanel, System.Windows.Media.Brush entryForeground = null)//菜单不同界面
        {
            var border = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new WinThickness(0),
                CornerRadius = new CornerRadius(12),
                Padding = new WinThickness(8),
                Cursor = WinCursors.Hand,
                Focusable = true
            };
            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);
            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            contentPanel = panel;

            // Geometry.Parse throws on markup it cannot read, so pathData must be valid path
            // syntax.
            var iconPath = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(pathData),
                Fill = entryForeground ?? MainWindowAppearance.White,
                Stretch = Stretch.Uniform,
                Width = 28,
                Height = 28
            };
            panel.Children.Add(iconPath);

            // An explicit pointer value from MouseEnter or MouseLeave overrides IsMouseOver, and
            // null falls back to it. For example, keyboard focus with the mouse outside still
            // counts as active and gives the Card background.
            void UpdateEntryCardVisualState(bool? isPointerOver = null)
            {
                bool active = (isPointerOver ?? border.IsMouseOver) || border.IsKeyboardFocusWithin;
                var foreground = entryForeground ?? (active ? MainWindowAppearance.Cyan : MainWindowAppearance.White);
                border.Background = active ? MainWindowAppearance.Card : Brushes.Transparent;
                iconPath.Fill = foreground;
                // Walks the panel's current children, so labels added to contentPanel after
                // creation are recolored on the next update; non-Label children are left alone.
                foreach (var child in panel.Children)
                {
                    if (child is Label label)
                        label.Foreground = foreground;
                }
                // Also restores the 0.72 pressed opacity set on mouse or key down, dimming to 0.42
                // only when the card is disabled.
                border.Opacity = border.IsEnabled ? 1 : 0.42;
                // The voice assistant card gets its extra visual update from the same triggers.
                if (ReferenceEquals(border, _voiceAssistantCard))
                    UpdateVoiceAssistantVisualState(isPointerOver);
            }

            border.Child = panel;
            border.MouseEnter += (b, e) => UpdateEntryCardVisualState(true);
            border.MouseLeave += (b, e) => UpdateEntryCardVisualState(false);
            border.GotKeyboardFocus += (b, e) => UpdateEntryCardVisualState();
            border.LostKeyboardFocus += (b, e) => UpdateEntryCardVisualState();
            border.IsEnabledChanged += (b, e) => UpdateEntryCardVisualState();
            border.PreviewMouseLeftButtonDown += (b, e) => border.Opacity = 0.72;
            border.PreviewMouseLeftButtonUp += (b, e) => UpdateEntryCardVisualState();
            border.KeyDown += (b, e) =>
            {
                // && binds tighter than ||, so this returns when the card is disabled or when the
                // key is neither Enter nor Space.
                if (!border.IsEnabled || e.Key != Key.Enter && e.Key != Key.Space) return;
                // Marked handled before the repeat check, so a held key is swallowed but fires the
                // action only once.
                e.Handled = true;
                if (e.IsRepeat) return;
                border.Opacity = 0.72;
                // A synthesized left-button event with the border as sender lets one handler serve
                // both keyboard and mouse activation.
                clickAction?.Invoke(border, new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
            };
            border.KeyUp += (b, e) =>
            {
                if (e.Key != Key.Enter && e.Key != Key.Space) return;
                UpdateEntryCardVisualState();
                e.Handled = true;
            };

            // With a null clickAction the card has no mouse handler, and the keyboard path does
            // nothing either because of the ?. call.
            if (clickAction != null)
                border.MouseLeftButtonDown += (s, e) => clickAction(s, e);

            return border;
        }
        /// <summary>
        /// Caption label for a card, 12 pt, with an 8-unit top margin to separate it from the icon.
        /// It is white unless a brush is given, and static so it can be used without a window
        /// instance.
        /// </summary>
        internal static Label nr(string txt, System.Windows.Media.Brush foreground = null)
        {
            return new Label
            {
                Content = txt,
                Foreground = foreground ?? MainWindowAppearance.White,
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new WinThickness(0),
                Margin = new WinThickness(0, 8, 0, 0),
            };
        }

        /// <summary>
        /// 执行或重试发现操作，并复核登录状态。
        /// </summary>
        /// <param name="act">操作名称。</param>
        /// <param name="retryOnly">是否仅重放原操作。</param>
        /// <param name="cancellationToken">离开或退出时的取消令牌。</param>
        /// <returns>确认结果。</returns>
        private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> InvokeRemoteDeviceDiscoveryAsync(
            string act,
            bool retryOnly,
            CancellationToken cancellationToken = default)
        {
            // VerifyAccess throws off the UI thread, so the login fields below are always read on
            // that thread.
            Dispatcher.VerifyAccess();//检查是否在主线程
            cancellationToken.ThrowIfCancellationRequested();
            // Accepted: EnableDiscovery or DisableDiscovery with either retryOnly value, and
            // ReportSnapshot only when retryOnly is true; ("ReportSnapshot", false) returns
            // Status_Err.
            if((act != "EnableDiscovery" && act != "DisableDiscovery") && !(retryOnly && act == "ReportSnapshot"))//确保操作名称有效
                return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Err, "不支持的发现操作。");

            //记录操作时的登录状态
            int userId = _mInt32RemoteDeviceOwnerUserId;
            // These three values are compared again after each await; any mismatch means the
            // account changed while waiting.
            int loginVersion = _mInt32RemoteDeviceLoginVersion;
            string localToken = _mStringRemoteDeviceToken;
            if(!IsRemoteDeviceAccountCurrent(userId, localToken, loginVersion))//确保登录状态有效
                return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Token_Err, "云端账号尚未确认或登录已变化。");

            // Waits for any pending registration stop before reporting. If the account changed
            // during the wait, this throws cancellation instead of returning a failure result.
            await _mTaskRemoteDeviceRegistrationStopping;//等待远程设备注册停止完成
            cancellationToken.ThrowIfCancellationRequested();
            if(!IsRemoteDeviceAccountCurrent(userId, localToken, loginVersion))
                throw new OperationCanceledException(cancellationToken);

            try
            {
                var currentSystemInfo = mSystemInfoBLL.GetTop1Model();
                // The stored token must match the snapshot exactly by ordinal comparison. On a
                // mismatch, the stop is started without being awaited and a token error is
                // returned.
                if(currentSystemInfo==null || !string.Equals(currentSystemInfo.si_ui_token, localToken, StringComparison.Ordinal))
                {
                    _= StopRemoteDeviceRegistrationAsync();
                    return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Token_Err, "本机云端登录已变化，请重新验证账号。");
                }

                // The "[]" default is what ReportAsync receives for DisableDiscovery; retries do
                // not pass endpoints.
                string endpointsJson = "[]";
                // Endpoints are built before any firewall work, so a failed IPv6 check returns
                // without touching the firewall.
                if(!retryOnly && act == "EnableDiscovery")
                {
                    var snapshot = ReadIpv6MonitorSnapshot();
                    int websitePort = mWebsiteProcessManager.WebsitePort;
                    if(!_websiteStarted || !TryCreateRemoteDeviceEndpoints(snapshot, websitePort, out endpointsJson, ReadRemoteDeviceDdnsHostname()))
                        return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Err_Status, "请等待当前端口的本机IPv6检查通过，再开启发现。");
                }

                if(act == "EnableDiscovery")
                {
                    int admittedPort = mWebsiteProcessManager.WebsitePort;
                    var firewallState = await WebsiteFirewallAccess.EnsureIpv6Async(admittedPort, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    if(!IsRemoteDeviceAccountCurrent(userId, localToken, loginVersion))
                        throw new OperationCanceledException(cancellationToken);

                    if(firewallState != WebsiteFirewallApplyState.Success)
                    {
                        string message = WebsiteFirewallAccess.GetIpv6FailureMessage(firewallState);
                        WriteRemoteDeviceHostLog(message);
                        return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Err_Status, message);
                    }

                    // The firewall await may outlast a port change, so the admitted port must
                    // still be the website port. Non-retry calls also rebuild endpointsJson from a
                    // fresh snapshot. Example: port 5000 admitted while the site moved to 5001
                    // gives false and a failure.
                    bool endpointStillCurrent = admittedPort == mWebsiteProcessManager.WebsitePort && (retryOnly || (_websiteStarted && TryCreateRemoteDeviceEndpoints(ReadIpv6MonitorSnapshot(), admittedPort,
                            out endpointsJson, ReadRemoteDeviceDdnsHostname())));
                    if(!endpointStillCurrent)
                        return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Err_Status, "请等待当前端口的本机IPv6检查通过，再开启发现。");
                    WriteRemoteDeviceHostLog($"已核验当前NAS TCP {admittedPort} 的IPv6入站允许规则；不代表路由器、光猫或公网链路已放行。");
                }

                // Created once for the snapshot user and reused. If the field is replaced while
                // the report is awaited, the ReferenceEquals check below discards the result as
                // cancellation.
                _mRemoteDeviceRegistrationService ??= new RemoteDeviceRegistrationService(userId);
                var service = _mRemoteDeviceRegistrationService;
                // A retry replays the pending report; a normal enable also sends the NAS MAC
                // addresses, which are null for disable.
                var result = retryOnly
                    ? await service.RetryPendingReportAsync(act, localToken, cancellationToken)
                    : await service.ReportAsync(act, act == "EnableDiscovery", endpointsJson, localToken, cancellationToken,
                        act == "EnableDiscovery" ? mSystemInfoBLL.ReadNasMacAddresses() : null);
                cancellationToken.ThrowIfCancellationRequested();
                if(!IsRemoteDeviceAccountCurrent(userId, localToken, loginVersion) ||
                    !ReferenceEquals(service, _mRemoteDeviceRegistrationService))
                    throw new OperationCanceledException(cancellationToken);

                // A token error stops registration; any other non-success status is returned
                // without side effects.
                if(result.Status == ApiStatusCode.Status_Token_Err)
                    _ = StopRemoteDeviceRegistrationAsync();
                else if(result.Status == ApiStatusCode.Status_Success)
                {
                    _mRemoteDeviceReportScheduler?.RequestRefresh();
                    if(result.obj != null)
                    {
                        // The device id is kept only while remote access is enabled and not
                        // revoked; otherwise the empty string clears it.
                        mSystemInfoBLL.SetRemoteDeviceId(result.obj.RemoteEnabled && !result.obj.Revoked
                            ? result.obj.DeviceId.ToString("D")
                            : "");
                    }
                    if(act == "EnableDiscovery" || act == "DisableDiscovery")
                    {
                    _mRemoteDevicePresenceService?.RefreshDiscoveryState();
                    }
                    // The timer is started only by a successful enable; disable leaves it as it
                    // is.
                    if(act == "EnableDiscovery")
                        RemoteDevice_Timer?.Start();
                }
                return result;
            
        }
            catch(OperationCanceledException)
            {
                // Rethrown so the general catch below does not turn cancellations into failure
                // results.
                throw;
            }
            catch(Exception)
            {
                // Any other error becomes cancellation if the account changed meanwhile. Otherwise
                // it is logged and returned as Status_Err, with no automatic retry.
                if(!IsRemoteDeviceAccountCurrent(userId, localToken, loginVersion))
                    throw new OperationCanceledException(cancellationToken);
                WriteRemoteDeviceHostLog("发现操作未完成，请检查存储和网络；未自动重试。");
                return RemoteDeviceDiscoveryFailure(act, ApiStatusCode.Status_Err, "发现操作未确认成功，请检查后重试原操作。");
            }
            
        }
        /// <summary>
        /// 退出应用程序并清理资源
        /// </summary>
        private async void ExitApplication()
        {

            // async void, so it is posted to the UI thread and not awaited by callers off that
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ExitApplication));//无权限访问UI线程
                return;
            }
            // The flag is set on the UI thread before any await, so repeated calls become no-ops.
            if (_mBooleanApplicationExiting) return;
            _mBooleanApplicationExiting = true;
            // Bumped atomically, so code holding an earlier value of _loginStateVersion sees a
            // change.
            Interlocked.Increment(ref _loginStateVersion);
            // The stop is started first but awaited only at the end, letting the other cleanup run
            // meanwhile.
            var remotePresenceStopping = StopRemoteDeviceRegistrationAsync();//关闭远程设备
            DisposeIpv6AddressMonitor();
            _mNasMdnsAdvertiser.Dispose();
            // A throw here is logged, but it skips the remaining steps inside the try; the steps
            // after the catch still run.
            try
            {
                DisposeBackgroundTimers();
                mWebsiteProcessManager.StopWebsite();

                mDiskSpaceMonitor?.StopMonitor();
                mFileWatcherService?.StopAll();
                _fileWatchersStarted = false;
                _voiceService?.Stop();
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"退出网站程序失败，原因：{ex}", LogType.LogErr);
            }
            mVideoTranscodingService.CancelConverting();
            mTrayIconManager?.Dispose();
            // Shutdown waits until the remote registration stop has finished.
            await remotePresenceStopping;
            _isForceExit = true;
            LogUtils.LogInfo("点击退出程序", LogType.ClickTuoPan);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
