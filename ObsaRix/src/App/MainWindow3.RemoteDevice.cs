/*
 * Binds the window to a remote device, runs a repeating report and heartbeat maintenance loop for
 * it, and gives the setup wizard callbacks to register the local website, report reachable IPv6
 * addresses and manage firewall rules; it also holds several button and dialog handlers. A binding
 * (device id, session, token) is accepted on the UI thread only while its session still equals
 * eventCounter, and IsBindingCurrent rechecks those fields before polling starts or DDNS config is
 * loaded. StartPolling creates the scheduler, presence service and a 5-second DispatcherTimer
 * whose ticks launch RunSchedulerAsync. ResetRemoteDevice tears these down and chains the cleanup
 * onto pendingWork so successive resets finish in order. Callbacks that may arrive off the UI
 * thread first marshal themselves onto the Dispatcher.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;
using static ObsaRix.Utils.DarkMessageBox;

namespace App;

public sealed partial class MainWindow3 : Window
{
    public void OnShowHelpClick(object sender, EventArgs e)
    {
        // Shown modally and owned by this window, so this call blocks until the reset-password
        // window closes.
        var resetWindow = new ResetPasswordWindow();
        resetWindow.Owner = this;
        resetWindow.ShowDialog();
    }

    /// <summary>
    ///     校验并应用远程设备绑定参数，随后启动轮询。
    /// </summary>
    private void ApplyRemoteDeviceBinding(
        string deviceIdText,
        string token,
        int session,
        string cloudDeviceIdText)
    {
        // VerifyAccess throws off the UI thread; the binding fields are read and written here
        // without locks, so they are kept to the dispatcher thread.
        Dispatcher.VerifyAccess();
        // A response for an older session (eventCounter has moved on) or for a closing window is
        // dropped with no change to the current binding.
        if (shuttingDown || closed || session != eventCounter)
            return;

        // NumberStyles.None rejects signs, spaces and separators, so "42" parses but " 42" or
        // "+42" does not, and "0" fails the > 0 check; the token must be non-blank and at most
        // 4096 characters.
        if (string.IsNullOrWhiteSpace(token) ||
            token.Length > 4096 ||
            !int.TryParse(
                deviceIdText,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var id) ||
            id <= 0 ||
            !int.TryParse(
                cloudDeviceIdText,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var cd) ||
            cd <= 0)
        {
            // Invalid input clears any existing binding instead of keeping the old one.
            ResetRemoteDevice("ShowDevicesManagementWindow, DevicesManagementWindow.Show");
            LogLoginError2("ShowDevicesManagementWindow, DevicesManagementWindow.Show, invalid QR response");
            return;
        }

        // Written with Volatile.Write, the same way ResetRemoteDevice clears it.
        Volatile.Write(ref registrationFailures, 0);
        // Same device, token and session already bound: only the cloud id is refreshed, and
        // StartPolling does nothing if its timer already exists.
        if (IsBindingCurrent(id, token, session))
        {
            presenceCounter = cd;
            StartPolling();
            return;
        }

        // For a new binding the reset must come first, because it zeros boundDeviceId,
        // boundSession and boundToken and would wipe values stored before it.
        ResetRemoteDevice("ShowDevicesManagementWindow, DevicesManagementWindow.Show");
        boundDeviceId = id;
        boundSession = session;
        boundToken = token;
        presenceCounter = cd;
        CalteTra.Utils.Ipv6Utils.LogInfo(
            ResourceStrings.Get(-1623160680),
            "RemoteDeviceBinding",
            $"devices={id}, cloudDeviceId={cd}, port={session}, checksPassed={IsBindingCurrent(id, token, session)}");
        // Clearing the cache makes the next LoadDdnsConfig read the store of the newly bound
        // device.
        ddnsCache = null;
        // The stored device id is passed on only when the identity is not revoked, remote is
        // enabled, no unbind is pending, there is no rebind credential and the pending report is
        // not report_and_heartbeat; in every other case, including no stored identity, an empty
        // string is passed.
        var identity = new RemoteDeviceIdentityStore(id).LoadIfPresent();
        systemInfoBll.SetRemoteDeviceId(identity is
        {
            Revoked: false,
            RemoteEnabled: true,
            UnbindPending: false,
            RebindCredential: null,
            DeviceId: not null
        } && identity.PendingReport?.Act != "report_and_heartbeat"
            ? identity.DeviceId.Value.ToString("D")
            : string.Empty);
        // The fields were just set, so the IsBindingCurrent check inside StartPolling now passes
        // unless shutdown has begun.
        StartPolling();
    }

    /// <summary>
    /// True only when every stored field matches and the session is still eventCounter; deviceId
    /// &gt; 0 rejects the cleared state where boundDeviceId is 0, and the token comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    private bool IsBindingCurrent(int deviceId, string token, int session)
    {
        Dispatcher.VerifyAccess();
        return !shuttingDown &&
               !closed &&
               deviceId > 0 &&
               deviceId == boundDeviceId &&
               session == eventCounter &&
               session == boundSession &&
               string.Equals(token, boundToken, StringComparison.Ordinal);
    }

    /// <summary>
    ///     返回当前站点的安全云注册草稿，以工具 DDNS 为准。
    /// </summary>
    private async Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RegisterDeviceAsync(
        string remark,
        CancellationToken cancellationToken,
        bool isRetry)
    {
        // Resolves from ddnsCache, which may still be null; NoFreeSlot maps to
        // local_rebind_required, StoreFailure to registration_store_error, and any other
        // non-success status to local_ddns_unavailable.
        var resolution = new RegisteredLocalDomainResolver(ddnsCache).TryResolveForLocalWebsiteRegistration(remark, isRetry);
        if (resolution.Status != LocalWebsiteRegistrationStatus.Success)
            return CreateRegistrationError(
                resolution.Status switch
                {
                    LocalWebsiteRegistrationStatus.NoFreeSlot => "local_rebind_required",
                    LocalWebsiteRegistrationStatus.StoreFailure => "registration_store_error",
                    _ => "local_ddns_unavailable"
                },
                "RegologApiKey, RegologDomainName, LocalWebsite, abort");
        // Only the first element of the resolution, the domain, is used in the returned draft.
        var (domain, _) = resolution;
        return new JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>
        {
            Act = "register_local_website",
            Status = "success",
            Data = new RemoteDeviceCloudClient.RegistrationData(domain)
        };
    }

    /// <summary>
    ///     验证端口快照已就绪，并只返回使用本机工具 DDNS 拼接出的当前 IPv6 站点。
    /// </summary>
    private Task<JsonBaseResponse> PingCloudAsync(CancellationToken cancellationToken)
    {
        Dispatcher.VerifyAccess();
        // Null while the window is closed, the monitor is disposed or disabled, or the chart is
        // not ready; see GetMonitorSnapshot.
        Ipv6AddressMonitor.Snapshot? snapshot = GetMonitorSnapshot();
        if (snapshot == null)
            return Task.FromResult(
                new JsonBaseResponse { Act = "current_local_websites", Status = "local_ddns_unavailable" });

        // The current domain becomes the host entry of the payload; when it is empty only address
        // entries are reported.
        var Label = new RegisteredLocalDomainResolver(ddnsCache).ResolveCurrentDomain();
        if (!BuildReportPayload(snapshot, websiteProcess.WebsitePort, out var payload, Label))
            return Task.FromResult(
                new JsonBaseResponse { Act = "current_local_websites", Status = "local_ddns_unavailable" });

        // The payload text is parsed back into a JArray so the caller receives structured data
        // with status "current".
        return Task.FromResult<JsonBaseResponse>(
            new JsonDetailResponse<JArray>
            {
                Act = "current_local_websites",
                Status = "current",
                Data = JArray.Parse(payload)
            });
    }

    /// <summary>
    ///     查询房屋路由器防火墙规则，无路由器时使用本机 Windows 防火墙。
    /// </summary>
    private async Task<WebsiteFirewallRuleState> GetFirewallRuleStateAsync(CancellationToken cancellationToken)
    {
        // On the UI thread, any rooms in the house structure make the result Unknown; only with
        // zero rooms, or a failed query, is the local Windows firewall state for the website port
        // read.
        if (Dispatcher.CheckAccess())
        {
            var structure = systemInfoBll.GetHouseLayerandRoomInfo();
            var num1 = structure.Code == 0 && structure.Result != null ? structure.Result.Count : 0;
            if (num1 > 0 || websiteProcess.WebsitePort < 1 || websiteProcess.WebsitePort > 65535)
                LogUtils.LogInfo("GetFirewallRuleState, count, WebsitePort",
                    $"count={num1}, {websiteProcess.WebsitePort}");
            return num1 == 0 ? WebsiteFirewallProvisioner.GetRuleState(websiteProcess.WebsitePort) : WebsiteFirewallRuleState.Unknown;
        }

        // Off the UI thread InvokeAsync yields an operation wrapping a Task; the first await gets
        // that inner task and the second its result, so the whole method reruns on the UI thread.
        return await await Dispatcher.InvokeAsync(() => GetFirewallRuleStateAsync(cancellationToken));
    }

    /// <summary>
    ///     确保本机 Windows 防火墙规则已配置。
    /// </summary>
    private async Task<WebsiteFirewallApplyState> ApplyFirewallRulesAsync(CancellationToken cancellationToken)
    {
        // Same marshalling pattern as GetFirewallRuleStateAsync: rules are applied for the current
        // website port only from the UI thread.
        if (Dispatcher.CheckAccess())
            return await WebsiteFirewallProvisioner.EnsureRulesAsync(websiteProcess.WebsitePort, cancellationToken);

        return await await Dispatcher.InvokeAsync(() => ApplyFirewallRulesAsync(cancellationToken));
    }

    /// <summary>
    ///     转交报告模板给设备上下文内的调度器，并返回认证设备的结果。
    /// </summary>
    private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ConfirmReportAsync(CancellationToken cancellationToken)
    {
        // Sends a full report; when the cloud answers that the device is unbound, StartPolling is
        // called, which does nothing if a timer is already running or the binding is stale.
        var response = await ReportStatusAsync(false, cancellationToken);
        if (response.Act == "report_and_heartbeat" && response.Data?.Unbound == true) StartPolling();

        return response;
    }

    private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportStatusAsync(
        bool heartbeatOnly,
        CancellationToken cancellationToken)
    {
        // heartbeatOnly only chooses the action name; both variants pass explicitRequest as false.
        var Label = heartbeatOnly ? "heartbeat" : "report_and_heartbeat";
        return SendReportAsync(Label, false, cancellationToken);
    }

    private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportActionAsync(
        string action,
        CancellationToken cancellationToken)
    {
        // The caller's action string is passed through unchanged, with explicitRequest true.
        return SendReportAsync(action, true, cancellationToken);
    }

    /// <summary>
    ///     将房屋二维码页的上报/心跳请求转交给设备上下文内的调度器。
    /// </summary>
    private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> SendReportAsync(
        string action,
        bool explicitRequest,
        CancellationToken cancellationToken)
    {
        // Reruns itself on the UI thread so reportScheduler is read only there.
        if (!Dispatcher.CheckAccess())
            return await await Dispatcher.InvokeAsync(() => SendReportAsync(action, explicitRequest, cancellationToken));

        // reportScheduler is null before StartPolling and after StopServices2, so no request is
        // made then.
        if (reportScheduler == null)
            return CreateConfirmation(action, "no_device_bound", "RemoteDeviceId, no_device_bound");

        JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response;
        // Only cancellation becomes a "cancelled" response; any other exception from the scheduler
        // reaches the caller.
        try
        {
            response = await reportScheduler.RequestAsync(action, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            response = new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
            {
                Act = action,
                Status = "cancelled",
                Message = action + ", OperationCanceledException, abort"
            };
        }

        return response;
    }

    private static bool BuildReportPayload(Ipv6AddressMonitor.Snapshot? snapshot, int port, out string payload, string host)
    {
        // Stays "empty" on every false return, including when template validation fails.
        payload = "empty";
        var now = DateTimeOffset.UtcNow;
        // The snapshot must be Verified, taken for this same port, with the port in 1–65535, not
        // dated in the future and at most two minutes old; a snapshot made at 10:00:00 is rejected
        // from 10:02:00.001 on.
        if (snapshot == null ||
            snapshot.State != Ipv6AddressMonitor.MonitorState.Verified ||
            snapshot.Port != port ||
            port < 1 ||
            port > 65535 ||
            snapshot.CreatedAt > now ||
            now - snapshot.CreatedAt > TimeSpan.FromMinutes(2.0))
        {
            CalteTra.Utils.Ipv6Utils.LogInfo(
                ResourceStrings.Get(-1623160680),
                "GetReportScheduler",
                $"null, snapshot, state={snapshot?.State}, port={snapshot?.Port}, port={port}, createdAt={snapshot?.CreatedAt:O}, utcNow={now:O}");
            return false;
        }

        // Only reachable addresses become type-1 entries, at most four; sortOrder is the array
        // index (0–3) and linkUrl carries the snapshot time in round-trip "O" format.
        var jArray = new JArray();
        foreach (var address in snapshot.Addresses)
        {
            if (address.Result?.Status != NetworkHelper.LocalWebsiteCheckStatus.Reachable)
                continue;

            var jObject = new JObject
            {
                ["type"] = 1,
                ["address"] = address.Address,
                ["host"] = null,
                ["service"] = "CalteTra",
                ["port"] = port,
                ["sortOrder"] = jArray.Count,
                ["isDefault"] = true,
                ["linkUrl"] = snapshot.CreatedAt.ToString("O", CultureInfo.InvariantCulture)
            };
            jArray.Add(jObject);
            if (jArray.Count == 4)
                break;
        }

        // With no reachable address there is nothing to report and the host entry alone is never
        // sent.
        if (jArray.Count == 0)
        {
            CalteTra.Utils.Ipv6Utils.LogInfo(
                ResourceStrings.Get(-1623160680),
                "GetReportScheduler, addresses, port",
                $"Separator={snapshot.Addresses.Count}, Label={port}{ResourceStrings.Get(-1623180838)}");
            return false;
        }

        // The type-2 host entry gets sortOrder 4, after the at most four address entries, so the
        // array holds at most five items.
        if (!string.IsNullOrEmpty(host))
            jArray.Add(new JObject
            {
                ["type"] = 2,
                ["address"] = null,
                ["host"] = host,
                ["service"] = "CalteTra",
                ["port"] = port,
                ["sortOrder"] = 4,
                ["isDefault"] = false,
                ["linkUrl"] = null
            });

        var text = jArray.ToString(Formatting.None);

        try
        {
            // Validated as a heartbeat template; an ArgumentException means rejection, while other
            // exception types propagate.
            RemoteDeviceCloudClient.ValidateReportTemplate("heartbeat", true, text);
            payload = text;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> CreateConfirmation(
        string action,
        string status,
        string label)
    {
        // The label is stored in Message; the status string is what callers act on.
        return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
        {
            Act = action,
            Status = status,
            Message = label
        };
    }

    /// <summary>
    ///     初始化调度器、在线状态服务与 5 秒维护定时器；仅在当前绑定仍有效时执行。
    /// </summary>
    private void StartPolling()
    {
        Dispatcher.VerifyAccess();
        // Only one polling session at a time: a second call while the timer exists is a no-op, and
        // a stale binding never starts polling.
        if (pollTimer2 != null || !IsBindingCurrent(boundDeviceId, boundToken, boundSession))
            return;

        // The scheduler submits through SubmitReportAsync; the presence service receives the bound
        // device id, the chart readiness flag and the current pendingWork.
        reportScheduler = new RemoteDeviceReportScheduler(SubmitReportAsync);
        presenceService = new RemoteDevicePresenceService(boundDeviceId, isChartReady, pendingWork);
        // A fresh source per polling session; StopServices2 cancels it and WaitForStopAsync
        // disposes it.
        cancellation = new CancellationTokenSource();
        pollTimer2 = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        pollTimer2.Tick += OnPollTick;
        pollTimer2.Start();
    }

    /// <summary>
    ///     定时触发调度器维护；上一轮尚未结束时跳过。
    /// </summary>
    private void OnPollTick(object sender, EventArgs e)
    {
        // A tick is skipped while the previous run is still going or after the services were torn
        // down, so runs never overlap.
        if (reportScheduler == null || cancellation == null || !backgroundTask.IsCompleted) return;

        backgroundTask = RunSchedulerAsync(reportScheduler, cancellation.Token);
    }

    /// <summary>
    ///     在后台循环执行调度器的到期维护。
    /// </summary>
    private async Task RunSchedulerAsync(RemoteDeviceReportScheduler scheduler, CancellationToken cancellationToken)
    {
        // While the scheduler answers prepare_required, maintenance repeats every 100 ms within
        // one run; any other status ends the run until the next tick, and an exception from the
        // scheduler faults backgroundTask.
        while (!cancellationToken.IsCancellationRequested && !closed)
        {
            var result = await scheduler.RunDueMaintenanceAsync(cancellationToken);
            if (result.Status != "prepare_required")
                return;

            try
            {
                await Task.Delay(100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the pause ends the run quietly instead of faulting
                // backgroundTask.
                return;
            }
        }
    }

    /// <summary>
    ///     停止更新、ping 和调度器回调，让进行中的请求在绑定设备上下文内自行收线。
    /// </summary>
    private Task StopServices2()
    {
        // The timer is stopped and unhooked first so no tick can start a run after the scheduler
        // is cleared.
        pollTimer2?.Stop();
        if (pollTimer2 != null)
            pollTimer2.Tick -= OnPollTick;

        pollTimer2 = null;
        reportScheduler = null;
        // The source and running task are captured before the fields are cleared, so a new
        // StartPolling can create fresh ones while the old run winds down; backgroundTask becomes
        // CompletedTask so the next tick is not blocked by it.
        var cancellationSource = cancellation;
        cancellation = null;
        var runningTask = backgroundTask;
        backgroundTask = Task.CompletedTask;
        try
        {
            // If Cancel throws, the error is only logged and the wait for the old run still goes
            // ahead.
            cancellationSource?.Cancel();
        }
        catch (Exception)
        {
            LogLoginError2("CancelMaintenance");
        }

        return WaitForStopAsync(runningTask, cancellationSource);
    }

    /// <summary>
    ///     等待进行中的维护任务结束后释放取消源。
    /// </summary>
    private static async Task WaitForStopAsync(Task runningTask, CancellationTokenSource? cancellationSource)
    {
        try
        {
            // Only cancellation is swallowed; other failures of the run surface to whoever awaits
            // the returned task.
            await runningTask;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Disposed only after the run has ended, so its token is never used after disposal.
            cancellationSource?.Dispose();
        }
    }

    /// <summary>
    ///     解除绑定或重绑时停止轮询，释放在线状态与注册服务，并清空绑定信息。
    /// </summary>
    /// <param name = "act">协调结果，用于诊断</param>
    /// <remarks>调用方必须在设备身份上下文中运行</remarks>
    private Task ResetRemoteDevice(string act)
    {
        Dispatcher.VerifyAccess();
        // Logs the reason and the binding being torn down before its fields are cleared.
        CalteTra.Utils.Ipv6Utils.LogInfo(
            ResourceStrings.Get(-1623160680),
            "DisposeRemotePresence",
            $"act={act}, remoteDeviceId={boundDeviceId}, port={boundSession}");
        // Stopping, presence disposal and registration disposal start here and run concurrently;
        // they are only awaited through pendingWork.
        var stopTask = StopServices2();
        var presence = presenceService;
        presenceService = null;
        var presenceDisposal = presence?.DisposeAsync().AsTask() ?? Task.CompletedTask;
        var registration = deviceRegistration;
        deviceRegistration = null;
        // After this IsBindingCurrent fails, since deviceId 0 fails its > 0 check, until a new
        // binding is applied.
        boundDeviceId = 0;
        Volatile.Write(ref registrationFailures, 0);
        presenceCounter = 0;
        boundSession = -1;
        boundToken = string.Empty;
        var previousWork = pendingWork;
        var registrationDisposal = registration?.DisposeAsync().AsTask() ?? Task.CompletedTask;
        // The new pendingWork awaits the previous one first and then this reset's cleanup, so
        // repeated resets form a chain; a fault in an earlier link also faults every later link.
        pendingWork = AwaitTasksAsync(previousWork, Task.WhenAll(registrationDisposal, stopTask, presenceDisposal));
        return pendingWork;
    }

    /// <summary>
    ///     依次等待两个任务完成。
    /// </summary>
    private static async Task AwaitTasksAsync(Task firstTask, Task secondTask)
    {
        // If the first task faults, the second is not awaited here, though it was already started
        // and keeps running.
        await firstTask;
        await secondTask;
    }

    /// <summary>
    ///     构造房屋二维码页返回的统一响应；
    ///     <paramref name = "message" />
    ///     仅用于内部诊断。
    /// </summary>
    private static JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> CreateRegistrationError(string status, string message)
    {
        // Act is fixed to register_local_website so the wizard handles errors and the success path
        // of RegisterDeviceAsync alike.
        return new JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>
        {
            Act = "register_local_website",
            Status = status,
            Message = message
        };
    }

    /// <summary>
    ///     记录诊断日志；记录失败时忽略。
    /// </summary>
    private static void LogLoginError2(string message)
    {
        // Logging failures are swallowed so a diagnostic call can never break the reset or binding
        // path.
        try
        {
            LogUtils.LogInfo("RealtimeRouterPresence, " + message, LogType.LoginErr);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    ///     读取当前点的非阻塞端口快照；失败、停用或启动阶段均返回 <see langword = "null" />。
    /// </summary>
    private Ipv6AddressMonitor.Snapshot? GetMonitorSnapshot()
    {
        // Read under ipv6Lock; even when every flag allows it, the monitor's Current may itself be
        // null.
        lock (ipv6Lock)
        {
            return closed || ipv6Disposed || !ipv6Enabled || !isChartReady ? null : ipv6Monitor?.Current;
        }
    }

    /// <summary>
    ///     端口变化时更新监视端口，否则在需要时请求刷新；不等待结果。
    /// </summary>
    private bool RefreshMonitor()
    {
        // GetMonitorSnapshot takes ipv6Lock again on the same thread, which C# lock allows because
        // Monitor is reentrant.
        lock (ipv6Lock)
        {
            Ipv6AddressMonitor.Snapshot? snapshot = GetMonitorSnapshot();
            if (snapshot == null || snapshot.State == Ipv6AddressMonitor.MonitorState.Disabled)
                return false;

            var websitePort = websiteProcess.WebsitePort;
            // A port change takes priority over refreshing; otherwise a refresh is requested only
            // when the state is neither Current nor KeepingLast. The result is false only for a
            // missing or disabled snapshot.
            if (snapshot.Port != websitePort)
                ipv6Monitor.UpdatePort(websitePort);
            else if (snapshot.State != Ipv6AddressMonitor.MonitorState.Current &&
                     snapshot.State != Ipv6AddressMonitor.MonitorState.KeepingLast)
                ipv6Monitor.RequestRefresh();

            return true;
        }
    }

    /// <summary>
    ///     确认后打开设置向导窗口；同一时间只允许打开一个。
    /// </summary>
    private void RunSetupWizard()
    {
        // dialogOpen stops a second wizard from opening while one is shown; the finally block
        // clears it even when a dialog throws.
        if (shuttingDown || closed || dialogOpen) return;

        dialogOpen = true;
        // Captured before the confirm dialog; if eventCounter changed while it was open, the
        // wizard is not shown.
        var generation = eventCounter;
        try
        {
            if (new ConfirmDialog { Owner = this }.ShowDialog() != true)
                return;

            if (shuttingDown || closed || generation != eventCounter) return;

            // The wizard gets its data and actions only as callbacks from this window; two
            // callback slots are passed as null.
            var wizard = new SetupWizardWindow(GetMonitorSnapshot, RefreshMonitor, RegisterDeviceAsync,
                ReportStatusAsync, ReportActionAsync, LoadDdnsConfig,
                QueryDdnsAsync, GetSetupOptionsAsync, RegisterDeviceWithRetryAsync, ApplyFirewallRulesAsync,
                ConfirmReportAsync, null, FetchRegistrationAsync, PingCloudAsync, ShowOrActivateWindow, null,
                websiteProcess.ReadEngineerWechat(), GetFirewallRuleStateAsync);
            wizard.Owner = this;
            wizard.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wizard.Initialize();
            wizard.ShowDialog();
        }
        finally
        {
            dialogOpen = false;
        }
    }

    /// <summary>
    ///     读取当前绑定设备存储的 DDNS 地址并缓存。
    /// </summary>
    private string LoadDdnsConfig()
    {
        Dispatcher.VerifyAccess();
        // Throws when the binding is stale so DDNS data of a previous device is never returned.
        if (!IsBindingCurrent(boundDeviceId, boundToken, boundSession))
            throw new InvalidOperationException("当前设备上下文已失效。");

        // The loaded value is cached until a new binding clears ddnsCache.
        return ddnsCache ?? (ddnsCache = new RemoteDeviceDdnsStore(boundDeviceId).Load());
    }

    private void SelectIpv4Address()
    {
        var addresses = NetworkHelper.GetIPv4Addresses();
        if (addresses.Count == 0)
        {
            DarkMessageBox.Show(this, "未检测到 IPv4 网络，请检查网络连接后重试。", "",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Prefers the last used address if it is still present, otherwise the first; with a single
        // address no selection dialog is shown.
        var systemIP = addresses.Contains(lastUrl) ? lastUrl! : addresses[0];
        if (addresses.Count > 1)
        {
            var selectDialog = new IpSelectionDialog(addresses, systemIP);
            selectDialog.Owner = this;
            // A cancelled dialog or empty selection aborts without changing lastUrl.
            if (selectDialog.ShowDialog() != true || selectDialog.GetSelectedIp() == null)
                return;

            systemIP = selectDialog.GetSelectedIp();
        }

        lastUrl = systemIP;
        var actionDialog = new ActionDialog(systemIP);
        actionDialog.Owner = this;
        actionDialog.ShowDialog();
        // Addresses are refreshed only when the action dialog reports a confirmed restart.
        if (actionDialog.IsRestartConfirmed()) RefreshIpAddresses();
    }

    /// <summary>
    ///     启动网站按钮点击事件
    /// </summary>
    public void OnStartWebsiteClick(object sender, EventArgs e)
    {
        // Starts the website, passing the window's handlers for the disconnected state and the
        // ready overlay.
        websiteProcess.StartWebsite(true, "启动网站按钮", ShowDisconnectedStatus, ShowReadyOverlay);
    }

    /// <summary>
    ///     查看下载明细按钮点击事件
    ///     <para>打开下载明细窗口</para>
    /// </summary>
    public void OnShowDownloadsClick(object sender, EventArgs e)
    {
        // Reuses any open MainWindow4; a new one is created only when downloadService exists.
        var existingWindow = Application.Current.Windows.OfType<MainWindow4>().FirstOrDefault();
        if (existingWindow == null)
        {
            if (downloadService == null) return;

            var downloadsWindow = new MainWindow4(downloadService);
            downloadsWindow.Owner = this;
            WindowHelper.ShowOrActivate(downloadsWindow, this);
        }
        else
        {
            WindowHelper.ShowOrActivate(existingWindow, this);
        }
    }

    /// <summary>
    ///     确认后在后台执行清理。
    /// </summary>
    private void ConfirmCleanup()
    {
        if (DarkMessageBox.Show("清理后历史直链将失效，是否继续？", "清除直链",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Runs on the thread pool only after a Yes answer, keeping the UI thread free.
        Task.Run(ShowAppDirectory);
    }

    /// <summary>
    /// Deletes matching files from two fixed directories under rootPath, returning counts of
    /// deleted and skipped items.
    /// </summary>
    private static (int Deleted, int Skipped) DeleteTempFiles(string rootPath)
    {
        var str = Path.GetFullPath(rootPath);
        var array = new[]
        {
            Path.Combine(str, ResourceStrings.Get(-1623161687)),
            Path.Combine(str, "Songs", ResourceStrings.Get(-1623161687))
        };
        var deleted = 0;
        var skipped = 0;
        var array2 = array;
        foreach (var directory in array2)
            try
            {
                if (!Directory.Exists(directory))
                    continue;

                var path = Path.GetDirectoryName(directory)!;
                // A directory or its parent that is a reparse point (symlink or junction) is
                // skipped so deletion never follows a link out of the tree.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    skipped++;
                    continue;
                }

                // Top-level files only; each file that is a reparse point or fails to delete
                // counts as one skip.
                foreach (var file in Directory.GetFiles(directory, ResourceStrings.Get(-1623131949),
                             SearchOption.TopDirectoryOnly))
                    try
                    {
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                        {
                            skipped++;
                            continue;
                        }

                        File.Delete(file);
                        deleted++;
                    }
                    catch (Exception)
                    {
                        skipped++;
                    }
            }
            catch (Exception)
            {
                // A failure at directory level counts as one skip even if some of its files were
                // already deleted.
                skipped++;
            }

        return (deleted, skipped);
    }

    /// <summary>
    ///     文件上传页按钮点击事件
    ///     <para>打开浏览器并跳转到文件上传页</para>
    /// </summary>
    public void OnOpenWebsiteClick(object sender, EventArgs e)
    {
        // Shell execution opens the URL in the default browser, and the fragment selects the
        // upload page.
        Process.Start(new ProcessStartInfo(websiteProcess.WebsiteUrl + "#/FileUploadPage")
            { UseShellExecute = true });
    }
}
