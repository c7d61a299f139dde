/*
 * Handles the main window's firewall checks, tray-menu shutdown, scheduled device reports and
 * startup work. It shares window state (closed, shuttingDown, isChartReady, websiteProcess, the
 * bound device fields and cooldownSeconds) across these methods. Each async method checks that
 * state again after every await, because the window may start closing or the website port may
 * change while it waits. Results found to be stale are dropped or turned into HelperUnavailable or
 * cancellation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;
using CalteTra.Utils;

namespace App
{
    public sealed partial class MainWindow3 : Window
    {
        /// <summary>
        /// Runs the teardown once, on the UI thread. It starts the remote reset first, does the
        /// local teardown while the reset runs, and waits for the reset before setting allowClose
        /// and shutting the application down.
        /// </summary>
        private async void OnTrayMenuAsync()
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the same method on the dispatcher and returns at once, so the
                // queued call does the real work.
                Dispatcher.BeginInvoke(new Action(OnTrayMenuAsync));
                return;
            }
            if (closed)
            {
                return;
            }
            // This is set before the first await, so a second tray click arriving during the
            // teardown returns at the check above.
            closed = true;
            Interlocked.Increment(ref eventCounter);
            Task resetTask = ResetRemoteDevice(ResourceStrings.Get(-1623164937));
            StopIpv6Monitor();
            mdnsAdvertiser.Dispose();
            // A failure in any stop call here is logged, and the teardown goes on with cancelling
            // the conversion, disposing the tray icon and awaiting the reset.
            try
            {
                DisposeTimers();
                websiteProcess.StopWebsite();
                diskSpaceMonitor?.StopMonitor();
                fileWatcherService?.StopAll();
                initialized = false;
                voiceCommandService?.Stop();
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo(ResourceStrings.Get(-1623165415) + ex.ToString(), LogType.LogErr);
            }
            videoTranscodingService.CancelConverting();
            trayIcon?.Dispose();
            await resetTask;
            allowClose = true;
            LogUtils.LogInfo(ResourceStrings.Get(-1623165382), LogType.ClickTuoPan);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Sends a default payload unless the chart is ready and a website process exists, in which
        /// case BuildReportPayload replaces it. Cancellation is swallowed silently, and any other
        /// failure is logged instead of thrown.
        /// </summary>
        private async Task RunSchedulerAsync(RemoteDeviceReportScheduler scheduler, CancellationToken token)
        {
            try
            {
                string payload = ResourceStrings.Get(-1623165725);
                Ipv6AddressMonitor.Snapshot snapshot = GetMonitorSnapshot();
                if (isChartReady && websiteProcess != null)
                {
                    // Comparing with == true treats a null snapshot as "do not defer". A deferring
                    // snapshot only skips the run when its port is the current website port.
                    if (snapshot?.ShouldDeferAutomaticReport == true && snapshot.Port == websiteProcess.WebsitePort)
                    {
                        return;
                    }
                    BuildReportPayload(snapshot, websiteProcess.WebsitePort, out payload, LoadDdnsConfig());
                }
                await scheduler.TryRunAsync(payload, token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                LogLoginError2(ResourceStrings.Get(-1623167162));
            }
        }

        /// <summary>
        /// VerifyAccess throws when this is called off the UI thread. The binding fields are copied
        /// before the await so that a change during the IPv6 probe can be detected afterwards.
        /// </summary>
        private async Task<WebsiteFirewallRuleState> PingCloudAsync(CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            int deviceId = boundDeviceId;
            int session = boundSession;
            string uiToken = boundToken;
            cancellationToken.ThrowIfCancellationRequested();
            if (!isChartReady || !IsBindingCurrent(deviceId, uiToken, session))
            {
                return WebsiteFirewallRuleState.HelperUnavailable;
            }
            SystemInfoModel info = systemInfoBll.GetTop1Model();
            // A missing system record, or a token that differs from the bound one in any
            // character, reports HelperUnavailable without probing.
            if (info == null || !string.Equals(info.si_ui_token, uiToken, StringComparison.Ordinal))
            {
                return WebsiteFirewallRuleState.HelperUnavailable;
            }
            int port = websiteProcess.WebsitePort;
            WebsiteFirewallRuleState state = await WebsiteFirewallAccess.CheckIpv6Async(port, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // If the binding changed during the probe, the result belongs to an old binding and is
            // raised as cancellation instead of being returned.
            if (!IsBindingCurrent(deviceId, uiToken, session))
            {
                throw new OperationCanceledException(cancellationToken);
            }
            // If the port moved during the probe, for example from 8080 to 8081, the state for
            // 8080 is replaced with HelperUnavailable.
            return isChartReady && port == websiteProcess.WebsitePort
                ? state
                : WebsiteFirewallRuleState.HelperUnavailable;
        }

        /// <summary>
        /// cooldownSeconds works as a busy flag: 0 is free and 1 is running. A call that finds 1
        /// returns before the try, so only the call that set the flag clears it in the finally.
        /// </summary>
        private async Task CheckWebsiteFirewallAsync()
        {
            if (Interlocked.Exchange(ref cooldownSeconds, 1) != 0)
            {
                return;
            }
            reconnectCount = reconnectCount + 1;
            // When there is no website process, importSourceId is used as the port. The range
            // check below rejects a zero or negative fallback.
            int port = websiteProcess?.WebsitePort ?? importSourceId;
            try
            {
                if (port < 1 || port > 65535 || shuttingDown || closed)
                {
                    return;
                }
                string ruleFilePath = Path.Combine(dataDirectory, defaultLabel);
                WebsiteFirewallRuleState ruleState = await WebsiteFirewallAccess.CheckAsync(port, ruleFilePath);
                // If the port changed while the check ran, the result is for the old port, so it
                // is dropped without any dialog.
                if (port != (websiteProcess?.WebsitePort ?? importSourceId) || shuttingDown || closed)
                {
                    return;
                }
                // Match, HelperUnavailable and AdminRequired each end with a message. Any other
                // state goes on to ask the user whether to apply the rule.
                if (ruleState == WebsiteFirewallRuleState.Match)
                {
                    DarkMessageBox.Show(ResourceStrings.Get(-1623162029) + port + ResourceStrings.Get(-1623161992), ResourceStrings.Get(-1623158365), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                if (ruleState == WebsiteFirewallRuleState.HelperUnavailable)
                {
                    DarkMessageBox.Show(ResourceStrings.Get(-1623161963), ResourceStrings.Get(-1623158365), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                    return;
                }
                if (ruleState == WebsiteFirewallRuleState.AdminRequired)
                {
                    ShowMessage(port);
                    return;
                }
                string question = ResourceStrings.Get(-1623161864) + port + ResourceStrings.Get(-1623162367);
                // The state is checked again after the modal question, because the user may answer
                // long after it was shown.
                if (DarkMessageBox.Show(this, question, ResourceStrings.Get(-1623158365), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes
                    || port != (websiteProcess?.WebsitePort ?? importSourceId) || shuttingDown || closed)
                {
                    return;
                }
                // After applying, only closing is checked. A port change does not stop the flow
                // here; it only selects the message text below.
                WebsiteFirewallApplyState applyState = await WebsiteFirewallAccess.EnsureAsync(port, ruleFilePath);
                if (shuttingDown || closed)
                {
                    return;
                }
                if (applyState == WebsiteFirewallApplyState.Applied)
                {
                    LogUtils.LogInfo(ResourceStrings.Get(-1623162212) + port + ResourceStrings.Get(-1623163639), LogType.Debug);
                    // If a rule was applied for 8080 but the website now reports 8081, the first
                    // variant is shown.
                    string message = port != (websiteProcess?.WebsitePort ?? importSourceId)
                        ? ResourceStrings.Get(-1623163632) + port + ResourceStrings.Get(-1623163603)
                        : ResourceStrings.Get(-1623163632) + port + ResourceStrings.Get(-1623163542);
                    DarkMessageBox.Show(message, ResourceStrings.Get(-1623158365), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                }
                else if (applyState == WebsiteFirewallApplyState.AdminRequired)
                {
                    ShowMessage(port);
                }
                else
                {
                    // UserBlocked has its own text, and every other unapplied state shares one
                    // general text.
                    string error = (applyState == WebsiteFirewallApplyState.UserBlocked) ? ResourceStrings.Get(-1623163430) : ResourceStrings.Get(-1623163533);
                    LogUtils.LogInfo(ResourceStrings.Get(-1623163857) + port + ResourceStrings.Get(-1623163840) + error, LogType.LogErr);
                    DarkMessageBox.Show(error, ResourceStrings.Get(-1623158365), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo(ResourceStrings.Get(-1623163857) + port + ResourceStrings.Get(-1623163797) + ex.Message, LogType.LogErr);
                // The log entry is always written, but the warning dialog is skipped while the
                // window is closing.
                if (!shuttingDown && !closed)
                {
                    DarkMessageBox.Show(ResourceStrings.Get(-1623163780), ResourceStrings.Get(-1623158365), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                }
            }
            finally
            {
                Interlocked.Exchange(ref cooldownSeconds, 0);
            }
        }

        /// <summary>
        /// WhenAll waits for both tasks even if one fails. Any fault or cancellation is logged once
        /// and not rethrown, so awaiting this method never throws.
        /// </summary>
        private static async Task AwaitTasksAsync(Task firstTask, Task secondTask)
        {
            try
            {
                await Task.WhenAll(new Task[] { firstTask, secondTask }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                LogLoginError2(ResourceStrings.Get(-1623165999));
            }
        }

        /// <summary>
        /// Runs the startup sequence: the version notice, the shortcut prompt, creating the disk
        /// monitor and timers, and scheduling the next sync for ten minutes from now in UTC. The
        /// update check is awaited last.
        /// </summary>
        private async void OnActionRequestedAsync(object sender, RoutedEventArgs e)
        {
            LogUtils.LogInfo(ResourceStrings.Get(-1623168245), ResourceStrings.Get(-1623168218));
            NotifyIfNewerVersion();
            PromptDesktopShortcut();
            diskSpaceMonitor = new DiskSpaceMonitor(new Action<double, double>(HandleSizeChanged));
            CreateTimers();
            nextSyncTime = DateTime.UtcNow.AddMinutes(10.0);
            ApplyToggleAsync(true);
            await CheckForUpdatesAsync();
        }
    }
}
