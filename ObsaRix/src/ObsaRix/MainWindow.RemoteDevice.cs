using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using ObsaRix.Service;
using ObsaRix.Setting;

using static ObsaRix.Utils.NetworkHelper;
using static ObsaRix.Utils.SystemInfoUtil;

using CalteTra.Model;

using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Utils;
using ObsaRix.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObsaRix
{
    public partial class MainWindow : Window
    {
        private static double Margin = 20; // 边距
        private static double FormWidth = 330;
        private static double FormHeight = 738; // 计算机大屏：738px 390px 最小189
        private static double MenuIconHeight = 36;
        private static double MenuTitleHeight = 32;
        private static double MenuProgreedHeight = 5;
        /// <summary>
        /// Opens the website port for IPv6 only for the signed-in remote device account whose token
        /// matches the stored configuration. When the site is stopped or the account does not
        /// match, it returns NotApplied without touching the firewall.
        /// </summary>
        private async Task<WebsiteFirewallApplyState> EnsureRemoteDeviceIpv6FirewallAsync(
            CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            // Captured before the await so the check after it detects a logout or re-login in
            // between.
            int ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            int loginStateVersion = _mInt32RemoteDeviceLoginVersion;
            string token = _mStringRemoteDeviceToken;

            cancellationToken.ThrowIfCancellationRequested();
            if (!_websiteStarted ||
                !IsRemoteDeviceAccountCurrent(
                    ownerUserId,
                    token,
                    loginStateVersion))
            {
                return WebsiteFirewallApplyState.NotApplied;
            }

            SystemInfoModel currentConfiguration = mSystemInfoBLL.GetTop1Model();
            if (currentConfiguration == null ||
                !string.Equals(
                    currentConfiguration.si_ui_token,
                    token,
                    StringComparison.Ordinal))
            {
                return WebsiteFirewallApplyState.NotApplied;
            }

            int port = mWebsiteProcessManager.WebsitePort;
            WebsiteFirewallApplyState firewallState =
                await WebsiteFirewallAccess.EnsureIpv6Async(port, cancellationToken)
                    .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();

            // An account change while the rule was being applied surfaces as cancellation rather
            // than a result, so callers don't act for a different account.
            if (!IsRemoteDeviceAccountCurrent(
                    ownerUserId,
                    token,
                    loginStateVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }

            // The rule was applied for the captured port. If the site stopped or moved ports
            // meanwhile, the result no longer describes it.
            return _websiteStarted && port == mWebsiteProcessManager.WebsitePort
                ? firewallState
                : WebsiteFirewallApplyState.NotApplied;
        }
#if UNBINDREMOTEDEVICE_REPEAT // repeat of UnbindRemoteDeviceAsync (the fuller copy is in MainWindow.DeviceRegistration.cs): kept out of the build
        /// <summary>
        /// Asks the cloud service to unbind this device for the current account. Failures come back
        /// as responses rather than exceptions, except cancellation outside shutdown.
        /// </summary>
        private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> UnbindRemoteDeviceAsync(
            CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            int ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            int accessTokenVersion =
                RemoteDeviceUtil.GetCurrentAccessTokenVersion();
            string token = _mStringRemoteDeviceToken ?? string.Empty;
            RemoteDeviceRegistrationService service =
                _mRemoteDeviceRegistrationService;

            if (!IsRemoteDeviceAccountCurrent(
                    ownerUserId,
                    token,
                    _mInt32RemoteDeviceLoginVersion) ||
                service == null)
            {
                return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
                {
                    Act = RemoteDeviceCloudClient.UnbindActName,
                    Status = RemoteDeviceCloudClient.FailedStatus,
                    Message = RemoteDeviceAccountChange.AccountUnavailableMessage
                };
            }

            JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response;
            try
            {
                response = await service.UnbindAsync(
                        ownerUserId,
                        accessTokenVersion,
                        token,
                        cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // During shutdown, cancellation becomes a failed response so closing does not
                // surface an exception; otherwise it is rethrown.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
                    {
                        Act = RemoteDeviceCloudClient.UnbindActName,
                        Status = RemoteDeviceCloudClient.FailedStatus,
                        Message = "云端解绑已取消。"
                    };
                }

                throw;
            }

            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
                {
                    Act = RemoteDeviceCloudClient.UnbindActName,
                    Status = RemoteDeviceCloudClient.FailedStatus,
                    Message = "当前没有可登录的本地账号。"
                };
            }

            // The check is queued on the dispatcher. The response is returned only if the same
            // service instance is still installed and the account still matches; otherwise it is
            // replaced by a failure.
            Task<bool> hasCurrentAccount = Dispatcher.InvokeAsync(() =>
                    ReferenceEquals(_mRemoteDeviceRegistrationService, service) &&
                    IsRemoteDeviceAccountCurrent(
                        ownerUserId,
                        token,
                        _mInt32RemoteDeviceLoginVersion)).Task;

            if (await hasCurrentAccount.ConfigureAwait(true))
            {
                return response;
            }

            return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
            {
                Act = RemoteDeviceCloudClient.UnbindActName,
                Status = RemoteDeviceCloudClient.FailedStatus,
                Message = "当前没有可登录的本地账号。"
            };
        }
#endif
        private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>
            SetRemoteDeviceDiscoveryAsync(
                bool enabled,
                CancellationToken cancellationToken)
        {
            // Only "EnableDiscovery" is treated as enabling downstream; the retry path passes its
            // act through unchanged.
            return ExecuteRemoteDeviceDiscoveryAsync(
                enabled
                    ? "EnableDiscovery"
                    : "DisableDiscovery",
                retryOnly: false,
                cancellationToken);
        }
        private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>
            RetryRemoteDeviceDiscoveryAsync(
                string expectedAct,
                CancellationToken cancellationToken)
        {
            return ExecuteRemoteDeviceDiscoveryAsync(
                expectedAct,
                retryOnly: true,
                cancellationToken);
        }
        /// <summary>
        /// This is the shared path for enabling, disabling and retrying discovery. Only the exact
        /// act "EnableDiscovery" counts as enabling; every other act, including one passed through
        /// by a retry, is handled as disabling.
        /// </summary>
        private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>
            ExecuteRemoteDeviceDiscoveryAsync(
                string act,
                bool retryOnly,
                CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            bool enabled = string.Equals(act, "EnableDiscovery", StringComparison.Ordinal);
            // Owner, token version, login version and token are captured before any await. Each
            // later IsRemoteDeviceAccountCurrent call compares against these, so a logout or
            // account switch during an await fails the call instead of reporting for the new
            // account.
            int ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            int loginVersion = _mInt32RemoteDeviceLoginVersion;
            string token = _mStringRemoteDeviceToken;

            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginVersion))
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    RemoteDeviceAccountChange.AccountUnavailableMessage);
            }

            CalteTra.Model.SystemInfoModel configuration =
                mSystemInfoBLL.GetTop1Model();
            // The stored configuration token must still equal the session token, otherwise the
            // local settings changed under this session.
            if (configuration == null ||
                !string.Equals(
                    configuration.si_ui_token,
                    token,
                    StringComparison.Ordinal))
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "本地服务配置已变化，请确认后重试。");
            }

            // A non-empty profile error means the site is not running on a usable LAN address.
            if (!_websiteStarted || !string.IsNullOrEmpty(configuration.si_profile_error))
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "YiDeng需要在局域网中运行。请使用静态或已保留DHCP租约的内网IP启动NAS网站后重试。");
            }

            // Port 0 here can never pass endpoint creation, which needs 1..65535.
            int port = mWebsiteProcessManager?.WebsitePort ?? 0;
            string ddnsHostname = _mStringRemoteDeviceDdnsHostname;
            Ipv6AddressMonitor.Snapshot monitorSnapshot;
            // Read under the monitor lock. When monitoring is disabled the snapshot stays null and
            // no endpoints are built.
            lock (_mObjectIpv6MonitorLifecycle)
            {
                monitorSnapshot = _mBooleanIpv6MonitoringEnabled
                    ? _mIpv6AddressMonitor?.Current
                    : null;
            }

            string endpoints = "[]";
            bool localAddressRefreshScheduled = false;
            bool hasPublicAddressReadiness = TryCreateRemoteDeviceEndpoints(
                monitorSnapshot,
                port,
                out endpoints,
                ddnsHostname);
            // A fresh address check is requested only on a first attempt, and the flag tells the
            // report that addresses are still being refreshed. Retries send whatever the current
            // snapshot gives.
            if (!retryOnly && !hasPublicAddressReadiness)
            {
                localAddressRefreshScheduled = RequestIpv6MonitorRefresh();
            }

            WebsiteFirewallApplyState firewallState;
            // A retry or a first attempt opens IPv6 only when enabling with ready addresses;
            // disabling, or enabling without them, applies the local subnet rule instead.
            if (retryOnly)
            {
                firewallState =
                    enabled && hasPublicAddressReadiness
                        ? await EnsureRemoteDeviceIpv6FirewallAsync(cancellationToken)
                            .ConfigureAwait(true)
                        : await WebsiteFirewallAccess.EnsureAsync(
                                port)
                            .ConfigureAwait(true);
            }
            else
            {
                try
                {
                    firewallState =
                        enabled && hasPublicAddressReadiness
                            ? await EnsureRemoteDeviceIpv6FirewallAsync(cancellationToken)
                                .ConfigureAwait(true)
                            : await WebsiteFirewallAccess.EnsureAsync(
                                    port)
                                .ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                    when (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    // Cancellation becomes a failure response only during shutdown; otherwise it
                    // propagates to the caller.
                    return RemoteDeviceDiscoveryFailure(
                        act,
                        RemoteDeviceCloudClient.FailedStatus,
                        "YiDeng正在退出，请稍后重试。");
                }
            }

            // Rechecked after the firewall await, since the account or the site may have changed
            // meanwhile.
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginVersion))
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "当前用户账户已退出或更改，请等待重新显示后重试。");
            }

            if (!_websiteStarted || port != mWebsiteProcessManager?.WebsitePort)
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "本地网站未启动或端口已变化，请确认后重试。");
            }

            // A distinct status lets the window tell missing elevation apart from other firewall
            // failures.
            if (firewallState == WebsiteFirewallApplyState.PermissionDenied)
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    "firewall_requires_admin",
                    enabled
                        ? "需要以管理员身份重新打开本应用后才能放行网站。"
                        : "关闭互联网连接需要以管理员身份重新打开本应用。");
            }

            if (firewallState != WebsiteFirewallApplyState.Success)
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "Windows Defender防火墙规则状态异常，请以管理员身份重新打开YiDeng后重试。");
            }

            // Enabling needs the report scheduler, which the success path below asks to refresh.
            if (enabled &&
                ReferenceEquals(_mRemoteDeviceReportScheduler, null))
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "设备服务尚未就绪，请确认后重试。");
            }

            JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response;
            try
            {
                // endpoints is "[]" whenever no address was ready in the step above.
                RemoteDeviceRegistrationService service = _mRemoteDeviceRegistrationService;
                response = await (service == null
                        ? Task.FromResult(RemoteDeviceDiscoveryFailure(act, RemoteDeviceCloudClient.FailedStatus, "设备服务尚未就绪，请确认后重试。"))
                        : retryOnly
                            ? service.RetryPendingReportAsync(act, token, cancellationToken)
                            : service.ReportAsync(act, enabled, endpoints, token, cancellationToken))
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
                when (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "YiDeng正在退出，请稍后重试。");
            }

            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginVersion))
            {
                return RemoteDeviceDiscoveryFailure(
                    act,
                    RemoteDeviceCloudClient.FailedStatus,
                    "当前用户账户已退出或更改，请等待重新显示后重试。");
            }

            bool success = string.Equals(
                response.Status,
                RemoteDeviceCloudClient.SuccessStatus,
                StringComparison.Ordinal);
            // Only a successful enable triggers a refresh. The account is rechecked inside the
            // invoke because it may change before the delegate runs.
            if (success && enabled)
            {
                Dispatcher.Invoke(() =>
                {
                    if (IsRemoteDeviceAccountCurrent(
                            ownerUserId,
                            token,
                            loginVersion))
                    {
                        _mRemoteDeviceReportScheduler?.RequestRefresh();
                    }
                });
            }

            return response;
        }
        /// <summary>
        /// Builds the endpoint JSON sent with a discovery report and returns true only when at
        /// least one IPv6 address passed the local website check. On every false return the out
        /// value stays "[]".
        /// </summary>
        private static bool TryCreateRemoteDeviceEndpoints(
            Ipv6AddressMonitor.Snapshot snapshot,
            int port,
            out string endpointsJson,
            string ddnsHostname = null)
        {
            endpointsJson = "[]";
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The snapshot must come from an Active monitor, be checked on the same port as the
            // running site, use a port in 1..65535, and be no older than two minutes; a timestamp
            // in the future is rejected too. For example, a snapshot taken 150 seconds ago is
            // stale and yields false.
            if (snapshot == null ||
                snapshot.State != Ipv6AddressMonitor.MonitorState.Active ||
                snapshot.Port != port ||
                port < 1 ||
                port > 65535 ||
                snapshot.CreatedAt > now ||
                now - snapshot.CreatedAt > TimeSpan.FromMinutes(2))
            {
                return false;
            }

            JArray publicEndpoints = new JArray();
            // Ordinal ordering makes Priority deterministic for the same address set. Priority is
            // the running index: 0 for the first accepted address, 1 for the next, and so on.
            foreach (Ipv6AddressMonitor.AddressCheck address in snapshot.Addresses
                         .OrderBy(item => item.Address, StringComparer.Ordinal))
            {
                if (address.Result?.Status != NetworkHelper.LocalWebsiteCheckStatus.Success)
                {
                    continue;
                }

                JObject entry = new JObject
                {
                    ["Kind"] = RemoteDeviceCloudClient.IpEndpointKind,
                    ["Ipv6"] = address.Address,
                    ["Hostname"] = null,
                    ["Scheme"] = Uri.UriSchemeHttp,
                    ["Port"] = port,
                    ["Priority"] = publicEndpoints.Count,
                    ["LocalHttpOk"] = true,
                    ["CheckedAt"] = snapshot.CreatedAt.ToString(
                        "O",
                        System.Globalization.CultureInfo.InvariantCulture)
                };
                publicEndpoints.Add(entry);
                // Stops once MaxPublicAddresses entries exist, so IP priorities stay in
                // 0..MaxPublicAddresses-1.
                if (publicEndpoints.Count ==
                    RemoteDeviceCloudClient.MaxPublicAddresses)
                {
                    break;
                }
            }
            // A DDNS hostname alone is not enough; without a checked IPv6 address nothing is
            // reported.
            if (publicEndpoints.Count == 0)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(ddnsHostname))
            {
                // The hostname entry takes priority MaxPublicAddresses, one past the highest IP
                // slot, so it always ranks after the addresses. It is not checked locally, so
                // LocalHttpOk is false and CheckedAt is null.
                publicEndpoints.Add(new JObject
                {
                    ["Kind"] = RemoteDeviceCloudClient.HostnameEndpointKind,
                    ["Ipv6"] = null,
                    ["Hostname"] = ddnsHostname,
                    ["Scheme"] = Uri.UriSchemeHttp,
                    ["Port"] = port,
                    ["Priority"] =
                        RemoteDeviceCloudClient.MaxPublicAddresses,
                    ["LocalHttpOk"] = false,
                    ["CheckedAt"] = null
                });
            }

            string endpoints = publicEndpoints.ToString(Formatting.None);
            try
            {
                // The payload is validated against the enable template. A rejected payload returns
                // false and leaves endpoints as "[]".
                RemoteDeviceCloudClient.ValidateReportTemplate(
                    RemoteDeviceCloudClient.EnableDiscoveryActName,
                    true,
                    endpoints);
                endpointsJson = endpoints;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        private static JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
            RemoteDeviceDiscoveryFailure(string act, string status, string message)
        {
            return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
            {
                Act = act,
                Status = status,
                Message = message
            };
        }
        /// <summary>
        /// Merges the currently seen NAS MAC addresses into stored history, then compares them on
        /// the UI thread with the last observed set. Filtering, deduplication and ordinal sorting
        /// make SequenceEqual compare sets, not discovery order.
        /// </summary>
        private void RefreshRemoteDeviceMacAddresses()
        {
            string[] currentMacAddresses = ObsaRix.Utils.SystemInfoUtil
                .GetNasMacAddresses()
                .Where(CalteTra.BLL.SystemInfoBLL.IsNasMacAddress)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(address => address, StringComparer.Ordinal)
                .ToArray();
            bool historyChanged = mSystemInfoBLL.MergeNasMacAddresses(
                currentMacAddresses);

            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // The observed field and the scheduler are touched only inside this UI-thread
            // delegate.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_mBooleanApplicationExiting || _isLoggingOut)
                {
                    return;
                }

                // The first observation only sets the baseline; with no previous array it never
                // counts as a change on its own.
                bool changed = _mStringArrayObservedRemoteDeviceMacAddresses != null &&
                    !_mStringArrayObservedRemoteDeviceMacAddresses.SequenceEqual(
                        currentMacAddresses,
                        StringComparer.Ordinal);
                _mStringArrayObservedRemoteDeviceMacAddresses =
                    currentMacAddresses;

                if (historyChanged || changed)
                {
                    _mRemoteDeviceReportScheduler?.RequestRefresh();
                }
            }));
        }
        /// <summary>
        /// Must run on the UI thread. All session fields are cleared before disposing, so from here
        /// on every in-flight IsRemoteDeviceAccountCurrent check fails (login version -1, empty
        /// token).
        /// </summary>
        private Task StopRemoteDeviceRegistrationAsync()
        {
            Dispatcher.VerifyAccess();
            RemoteDeviceUtil.SetCurrentOwnerUserId(null);

            Task reportStopping = StopRemoteDeviceReporting();
            RemoteDeviceRegistrationService registrationService =
                _mRemoteDeviceRegistrationService;
            _mRemoteDeviceRegistrationService = null;
            RemoteDevicePresenceService presenceService =
                _mRemoteDevicePresenceService;
            _mRemoteDevicePresenceService = null;
            _mInt32RemoteDeviceOwnerUserId = 0;
            Volatile.Write(
                ref _mInt32RemoteDeviceAccountHttpStatus,
                RemoteDeviceAccountChange.NoCloudResponse);
            _mInt32RemoteDeviceComputerId = 0;
            _mInt32RemoteDeviceLoginVersion = -1;
            _mStringRemoteDeviceToken = string.Empty;

            // Each stop is chained to the previous one, so the returned task completes only after
            // every earlier stop has finished too.
            Task previousTask = _mTaskRemoteDeviceRegistrationStopping;
            Task registrationStopping = registrationService?
                .DisposeAsync()
                .AsTask() ?? Task.CompletedTask;
            Task presenceStopping = presenceService?
                .DisposeAsync()
                .AsTask() ?? Task.CompletedTask;
            _mTaskRemoteDeviceRegistrationStopping = ObserveRemoteDeviceStopAsync(
                previousTask,
                Task.WhenAll(registrationStopping, reportStopping, presenceStopping));
            return _mTaskRemoteDeviceRegistrationStopping;
        }
        /// <summary>
        /// Failures of either task are logged and swallowed, so awaiting a stop task never throws.
        /// </summary>
        private static async Task ObserveRemoteDeviceStopAsync(
            Task previousTask,
            Task currentTask)
        {
            try
            {
                await Task.WhenAll(previousTask, currentTask).ConfigureAwait(false);
            }
            catch (Exception)
            {
                WriteRemoteDeviceHostLog("设备登记清理出现异常，旧实例已停止接收新操作。");
            }
        }
        private static JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>
            RemoteDeviceHostFailure(string status, string message)
        {
            return new JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>
            {
                Act = "Register",
                Status = status,
                Message = message
            };
        }
        private static void WriteRemoteDeviceHostLog(string message)
        {
            // Logging failures are ignored so callers never see them.
            try
            {
                LogUtils.LogInfo(
                    "IPv6设备登记：" + message,
                    CalteTra.Model.LogType.LoginErr);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns null whenever results must not be used: the app is exiting, the monitor is
        /// disposed, monitoring is disabled or the site is stopped.
        /// </summary>
        private Ipv6AddressMonitor.Snapshot ReadIpv6MonitorSnapshot()
        {
            lock (_mObjectIpv6MonitorLifecycle)
            {
                return _mBooleanApplicationExiting ||
                    _mBooleanIpv6MonitorDisposed ||
                    !_mBooleanIpv6MonitoringEnabled ||
                    !_websiteStarted
                    ? null
                    : _mIpv6AddressMonitor?.Current;
            }
        }
        /// <summary>
        /// Returns true when a fresh snapshot can be expected: a port change restarts checks on the
        /// new port, while a running check or address start is left alone rather than restarted.
        /// Returns false with no monitor or an Idle one.
        /// </summary>
        private bool RequestIpv6MonitorRefresh()
        {
            // ReadIpv6MonitorSnapshot takes the same lock again on this thread, which C# lock
            // allows.
            lock (_mObjectIpv6MonitorLifecycle)
            {
                Ipv6AddressMonitor.Snapshot snapshot = ReadIpv6MonitorSnapshot();
                if (snapshot == null || snapshot.State == Ipv6AddressMonitor.MonitorState.Idle)
                {
                    return false;
                }

                int port = mWebsiteProcessManager.WebsitePort;
                if (snapshot.Port != port)
                {
                    _mIpv6AddressMonitor.UpdatePort(port);
                }
                else if (snapshot.State != Ipv6AddressMonitor.MonitorState.Checking &&
                         snapshot.State != Ipv6AddressMonitor.MonitorState.AddressStarting)
                {
                    _mIpv6AddressMonitor.RequestRefresh();
                }

                return true;
            }
        }
        /// <summary>
        /// A flag keeps only one chain of these dialogs open at a time. It is cleared in finally
        /// even when a dialog throws or is declined.
        /// </summary>
        private void OpenIpv6RemoteAccessSettings()
        {
            if (_isLoggingOut || _mBooleanApplicationExiting || _mBooleanIpv6SettingsOpening)
            {
                return;
            }

            _mBooleanIpv6SettingsOpening = true;
            // Captured before the modal conditions dialog. If the user logs out or logs in again
            // while it is open, the settings window is not shown.
            int loginVersion = _loginStateVersion;
            try
            {
                var conditionsWindow = new ObsaRix.Setting.Ipv6ActivationConditionsWindow
                {
                    Owner = this
                };
                if (!(conditionsWindow.ShowDialog() ?? false))
                {
                    return;
                }

                if (_isLoggingOut || _mBooleanApplicationExiting || loginVersion != _loginStateVersion)
                {
                    return;
                }

                var window = new ObsaRix.Setting.Ipv6RemoteAccessWindow(
                    ReadIpv6MonitorSnapshot,
                    RequestIpv6MonitorRefresh,
                    (deviceName, cancellationToken) => RegisterRemoteDeviceAsync(
                        deviceName,
                        cancellationToken),
                    SetRemoteDeviceDiscoveryAsync,
                    RetryRemoteDeviceDiscoveryAsync,
                    ReadRemoteDeviceDdnsHostname,
                    SaveRemoteDeviceDdnsHostnameAsync,
                    ReadRemoteDevicePageStateAsync,
                    (deviceName, cancellationToken) => RegisterRemoteDeviceAsync(
                        deviceName,
                        cancellationToken,
                        rebind: true),
                    EnsureRemoteDeviceIpv6FirewallAsync,
                    UnbindRemoteDeviceAsync,
                    null,
                    RefreshRemoteDeviceCloudStateAsync,
                    CheckRemoteDeviceMembershipAsync,
                    OpenMembershipCenter,
                    null,
                    mWebsiteProcessManager.ReadEngineerWechat(),
                    CheckRemoteDeviceIpv6FirewallAsync)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.RequestExplicitActivation();
                window.ShowDialog();
            }
            finally
            {
                _mBooleanIpv6SettingsOpening = false;
            }
        }
        /// <summary>
        /// While the account is unconfirmed the page shows CheckingAccount instead of a binding
        /// state. The check is repeated after the snapshot read because the account may change
        /// during the await.
        /// </summary>
        private async Task<Ipv6RemoteAccessWindow.DeviceState> ReadRemoteDevicePageStateAsync(
            CancellationToken cancellationToken)
        {
            if (!IsRemoteDeviceAccountCurrent(
                    _mInt32RemoteDeviceOwnerUserId,
                    _mStringRemoteDeviceToken,
                    _mInt32RemoteDeviceLoginVersion))
            {
                return new Ipv6RemoteAccessWindow.DeviceState(
                    Ipv6RemoteAccessWindow.DeviceBindingState.CheckingAccount,
                    "正在确认设备登记状态…");
            }

            RemoteDeviceIdentityStore.Identity snapshot;
            try
            {
                snapshot = await Task.Run(RemoteDeviceUtil.GetRemoteDeviceIdentity, cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Outside shutdown, cancellation propagates; during shutdown it becomes
                // PhysicalDeviceFailed.
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    throw;
                }

                return new Ipv6RemoteAccessWindow.DeviceState(
                    Ipv6RemoteAccessWindow.DeviceBindingState.PhysicalDeviceFailed,
                    RemoteDeviceCloudClient.PhysicalFailureMessage);
            }
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return new Ipv6RemoteAccessWindow.DeviceState(
                    Ipv6RemoteAccessWindow.DeviceBindingState.PhysicalDeviceFailed,
                    RemoteDeviceCloudClient.PhysicalFailureMessage);
            }

            if (!IsRemoteDeviceAccountCurrent(
                    _mInt32RemoteDeviceOwnerUserId,
                    _mStringRemoteDeviceToken,
                    _mInt32RemoteDeviceLoginVersion))
            {
                return new Ipv6RemoteAccessWindow.DeviceState(
                    Ipv6RemoteAccessWindow.DeviceBindingState.CheckingAccount,
                    "正在确认设备登记状态…");
            }

            // Bound means only that a stored access token exists.
            return new Ipv6RemoteAccessWindow.DeviceState(
                snapshot?.DeviceId != null && !snapshot.Revoked
                    ? Ipv6RemoteAccessWindow.DeviceBindingState.Bound
                    : Ipv6RemoteAccessWindow.DeviceBindingState.NotBound,
                RemoteDeviceWindowStatusText);
        }
        private string ReadRemoteDeviceDdnsHostname()
        {
            Dispatcher.VerifyAccess();
            if (!IsRemoteDeviceAccountCurrent(
                    _mInt32RemoteDeviceOwnerUserId,
                    _mStringRemoteDeviceToken,
                    _mInt32RemoteDeviceLoginVersion))
            {
                throw new InvalidOperationException("请等待云端账号确认。");
            }

            // Loaded once per session and cached. A null result is not cached, so the store is
            // read again on the next call.
            return _mStringRemoteDeviceDdnsHostname ??
                (_mStringRemoteDeviceDdnsHostname =
                    new RemoteDeviceDdnsStore(_mInt32RemoteDeviceOwnerUserId).Load());
        }
        private async Task<string> SaveRemoteDeviceDdnsHostnameAsync(
            string hostname,
            CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            int ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            int loginVersion = _mInt32RemoteDeviceLoginVersion;
            string token = _mStringRemoteDeviceToken;
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginVersion))
            {
                throw new InvalidOperationException("请等待云端账号确认。");
            }

            // The save runs off the UI thread, and cancellation is checked just before writing.
            string savedHostname = await Task.Run(
                    () =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return new RemoteDeviceDdnsStore(ownerUserId).Save(hostname);
                    },
                    cancellationToken)
                .ConfigureAwait(true);
            // If the account changed during the save, the value is not cached and the caller sees
            // cancellation, although the store for the captured owner has already been written.
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, token, loginVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }

            _mStringRemoteDeviceDdnsHostname = savedHostname;
            return savedHostname;
        }
        /// <summary>
        /// Returns true when the chosen LAN address has DHCP disabled, false when DHCP is on, and
        /// null when there is no IPv4 address. Falls back to the first address when the remembered
        /// one is gone.
        /// </summary>
        private Task<bool?> ReadSettingsAddressModeAsync()
        {
            // Read on the calling thread before Task.Run.
            string selectedAddress = _settingsLanAddress;
            return Task.Run(() =>
            {
                List<string> addresses = ObsaRix.Utils.NetworkHelper.GetIPv4Addresses();
                string address = addresses.Contains(selectedAddress)
                    ? selectedAddress
                    : addresses.FirstOrDefault();
                return address == null
                    ? (bool?)null
                    : !ObsaRix.Utils.StaticLanAddressService.Inspect(address).DhcpEnabled;
            });
        }
        private void OpenStaticLanAddressSettings()
        {
            List<string> addresses = ObsaRix.Utils.NetworkHelper.GetIPv4Addresses();
            if (addresses.Count == 0)
            {
                ObsaRix.Utils.DarkMessageBox.Show(this,
                    "当前没有可用的内网 IPv4 地址，请先连接 Wi-Fi 或网线后重试。",
                    "内网地址设置",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string address = addresses.Contains(_settingsLanAddress)
                ? _settingsLanAddress
                : addresses[0];

            // A choice is asked for only when there are several addresses; a single one is used
            // directly. The chosen address is remembered for next time.
            if (addresses.Count > 1)
            {
                var selectionWindow = new LanAddressSelectionWindow(addresses, address)
                {
                    Owner = this
                };
                if (selectionWindow.ShowDialog() != true || selectionWindow.SelectedAddress == null)
                {
                    return;
                }

                address = selectionWindow.SelectedAddress;
            }

            _settingsLanAddress = address;
            var window = new StaticLanAddressWindow(address)
            {
                Owner = this
            };
            window.ShowDialog();
            // Addresses and controls are refreshed only when the dialog reports a change.
            if (window.ConfigurationChanged)
            {
                RefreshIpAddressAndControllers();
            }
        }
        public void BtnOpenWebsite_Click(object sender, System.EventArgs e)
        {
            // The start button is disabled and shows progress text until the site reports ready.
            mWebsiteProcessManager.StartWebsite(runAutoBrowser: true, source: "BtnOpenWebsite_Click",
                onStarting: (message) =>
                {
                    SetWebSiteControlBtn(false);
                    Btn_StartWebSite.Content = message;
                },
                onReady: () => { SetWebSiteControlBtn(true); });
        }
        public void Btn_DownloadTool_Click(object sender, System.EventArgs e)
        {
            // Only one downloader window exists: an open one is brought forward, and a new one is
            // created only when the download service exists.
            var window = Application.Current.Windows
             .OfType<Aria2DownloaderWindow>()
             .FirstOrDefault();

            if (window != null)
            {
                WindowDisplay.Show(window, this);
            }
            else
            {
                if (_mDownloadTaskService != null)
                {
                    window = new Aria2DownloaderWindow(_mDownloadTaskService) { Owner = this };
                    WindowDisplay.Show(window, this);
                }
            }
        }
        private void DeleteLogFolderAsync()
        {
            const string confirmationMessage =
                "确定要清除WPF程序及NAS网站的日志文件吗？\n" +
                "不影响上传文件、数据库和设置；程序运行时可能重新生成日志。";
            if (DarkMessageBox.Show(confirmationMessage,
                    "清除缓存确认",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Deletion runs on a worker thread, and the result dialog is marshalled back to the UI
            // thread.
            Task.Run(() =>
            {
                var result = ClearApplicationLogFiles(AppDomain.CurrentDomain.BaseDirectory);
                Dispatcher.Invoke(() =>
                {
                    // Any skipped item switches both the text and the icon to the warning form.
                    DarkMessageBox.Show(
                        result.Item2 == 0
                            ? $"日志清理完成，已删除 {result.Item1} 个文件。\n已包含WPF程序和NAS网站的日志。"
                            : $"已删除 {result.Item1} 个日志文件，部分日志因占用、权限或目录链接未清理。\n其余日志已继续处理；可停止NAS网站后重试。",
                        "提示",
                        MessageBoxButton.OK,
                        result.Item2 == 0
                            ? MessageBoxImage.Information
                            : MessageBoxImage.Warning);
                });
                return;
            });
        }
        
        /// <summary>
        /// Deletes the top-level files in the app and website log folders and counts what could not
        /// be removed. For example, 3 files deleted and 1 locked gives (3, 1).
        /// </summary>
        private static (int DeletedCount, int SkippedCount) ClearApplicationLogFiles(string applicationDirectory)
        {
            string root = Path.GetFullPath(applicationDirectory);
            string[] directories = new[]
            {
                Path.Combine(root, "Logs"),
                Path.Combine(root, "Website", "Logs")
            };
            int deletedCount = 0;
            int skippedCount = 0;

            foreach (string directory in directories)
            {
                try
                {
                    if (!Directory.Exists(directory))
                    {
                        continue;
                    }

                    string parent = Path.GetDirectoryName(directory);
                    // A folder that is, or sits directly in, a reparse point is counted once as
                    // skipped without listing its files. The parent of Website\Logs is Website;
                    // the parent of Logs is the root.
                    if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint) ||
                        File.GetAttributes(parent).HasFlag(FileAttributes.ReparsePoint))
                    {
                        skippedCount++;
                        continue;
                    }

                    foreach (string file in Directory.GetFiles(
                        directory,
                        "*",
                        SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            // Linked files are counted as skipped rather than deleted.
                            if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))
                            {
                                skippedCount++;
                                continue;
                            }
                            File.Delete(file);
                            deletedCount++;
                        }
                        catch (Exception)
                        {
                            // A failing file counts as one skip and the loop continues with the
                            // next one.
                            skippedCount++;
                        }
                    }
                }
                catch (Exception)
                {
                    // An error on the folder itself counts once, however many files it held.
                    skippedCount++;
                }
            }

            return (deletedCount, skippedCount);
        }
        public void Btn_EnablePublicNetwork_Click(object sender, System.EventArgs e)
        {
            OpenIpv6RemoteAccessSettings();
        }
        private void AddEventHandlers()//  添加 事件 方法
        {
            // 窗口初始化、加载和关闭相关事件
            this.Initialized += new EventHandler(Window_Initialized);
            this.Loaded += new RoutedEventHandler(Window_Loaded);
            this.Unloaded += new RoutedEventHandler(Window_Unloaded);
            // 窗口激活和失活事件
            this.Activated += new EventHandler(Window_Activated);
            this.Deactivated += new EventHandler(Window_Deactivated);
            // 窗口关闭事件
            this.Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);
            this.Closed += new EventHandler(Window_Closed);
            // 窗口尺寸和位置变化事件
            this.SizeChanged += new SizeChangedEventHandler(Window_SizeChanged);
            this.LocationChanged += new EventHandler(Window_LocationChanged);
            // 窗口可见性变化事件
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(Window_IsVisibleChanged);

        }
        /// <summary>
        /// Locks the app on clock tampering; otherwise it records the current local time for the
        /// next run.
        /// </summary>
        private void CheckTimeAndRecord()
        {
            try
            {
                SysGuardBLL guardBll = new SysGuardBLL(new DataHelper20251029(this.DbPath));
                long currentTicks = DateTime.Now.Ticks;

                //  只有成功获取了时间，才判断时间差 
                if (!string.IsNullOrEmpty(this.server_time))
                {
                    // 解析服务器标准时间
                    TimeSpan timeDiff = DateTime.Parse(this.server_time) - DateTime.Now;
                    // Server minus local is positive only when the local clock is behind. For
                    // example, a local clock 25 hours behind gives 90000 > 86400 and locks. A
                    // local clock ahead of the server is not caught here.
                    if (timeDiff.TotalSeconds > 86400)
                    {
                        TriggerCheatLock("检测到系统时间与服务器时间偏差过大，请修正系统时间。");
                        return;
                    }
                }

                // 检测时间回拨
                var lastRunObj = guardBll.GetModel("LastRunTicks");
                if (lastRunObj != null && !string.IsNullOrEmpty(lastRunObj.sg_value))
                {
                    if (long.TryParse(lastRunObj.sg_value, out long lastTicks))
                    {
                        // The stored ticks are those of the last accepted run, so any local time
                        // earlier than that counts as a rollback.
                        if (currentTicks < lastTicks)
                        {
                            TriggerCheatLock("检测到系统时间被恶意回拨，软件已锁定。");
                            return;
                        }
                    }
                }

                // 正常情况下，更新防作弊记录
                guardBll.SaveOrUpdate("LastRunTicks", currentTicks.ToString());

            }
            catch (Exception ex)
            {
                // Any failure, including an unparsable server time, is logged and skips recording
                // the new ticks.
                CalteTra.Utils.LogUtils.LogInfo($"防作弊心跳异常: {ex.Message}", CalteTra.Model.LogType.LogErr);
            }
        }
        private void TriggerCheatLock(string message)
        {
            // Timers stop first so no further check runs while the lock message is shown. Invoke
            // lets this be called from a background thread.
            StopBackgroundTimers();

            // 强制停止网站
            Dispatcher.Invoke(() =>
            {
                CalteTra.Utils.LogUtils.LogInfo("警告：" + message, CalteTra.Model.LogType.LogErr);
                mWebsiteProcessManager?.StopWebsite();

                // 强制退出标志，跳过 Window_Closing 里的确认框和时间判断
                _isForceExit = true;

                DarkMessageBox.Show(message, "警告", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown happens only after the message box is dismissed, and _isForceExit is
                // already set by then.
                Application.Current.Shutdown();
            });
        }
    }
}
