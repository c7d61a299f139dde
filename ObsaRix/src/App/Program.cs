using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;
using CalteTra.Utils;

namespace App
{
    /// <summary>
    /// MainWindow3.xaml interpretation logic
    /// </summary>
    public sealed partial class MainWindow3 : Window
    {
        /// <summary>
        /// Stops the website first, then shows the stopped status.
        /// </summary>
        private async void StopWebsiteAndApplyStatus()
        {
            websiteProcess.StopWebsite();
            ApplyStatus(false);
        }

        /// <summary>
        /// Reports the current IPv6 address automatically. A changed device binding or a stale
        /// stored token ends the call with OperationCanceledException rather than a status.
        /// </summary>
        private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> SubmitReportAsync(
          string ipv6AddressText,
          CancellationToken cancellationToken)
        {
            // VerifyAccess throws unless this runs on the window's dispatcher thread.
            VerifyAccess();
            cancellationToken.ThrowIfCancellationRequested();
            // The binding is copied before any await so that later checks can tell it changed
            // while this call was suspended.
            int wsPort = boundDeviceId;
            int deviceGeneration = boundSession;
            string authSession = boundToken;
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                throw new OperationCanceledException(cancellationToken);
            // Awaiting lets the binding change, so it is checked again right after.
            await pendingWork;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                throw new OperationCanceledException(cancellationToken);
            SystemInfoModel systemInfoModel = systemInfoBll.GetTop1Model();
            // A missing system record, or a token that differs by ordinal comparison, counts as
            // stale and resets the remote device.
            if (systemInfoModel == null || !string.Equals(systemInfoModel.si_ui_token, authSession, StringComparison.Ordinal))
            {
                ResetRemoteDevice("IPv6Monitor, auth context is stale");
                throw new OperationCanceledException(cancellationToken);
            }
            ipv6AddressText = "Not detected";
            // If the monitor is not ready or there is no website process, the report goes out with
            // "Not detected".
            if (isChartReady && websiteProcess != null)
            {
                Ipv6AddressMonitor.Snapshot ipv6Snapshot = GetMonitorSnapshot();
                // Deferral applies only when the snapshot belongs to the port the website uses
                // now. A snapshot for another port is still reported.
                if (ipv6Snapshot?.ShouldDeferAutomaticReport == true && ipv6Snapshot.Port == websiteProcess.WebsitePort)
                    return CreateConfirmation("Auto IPv6 change", ApiStatusCode.Status_Time_Err, "Automatic IPv6 report deferred.");
                BuildReportPayload(ipv6Snapshot, websiteProcess.WebsitePort, out ipv6AddressText, LoadDdnsConfig());
            }
            if (deviceRegistration == null)
                deviceRegistration = new RemoteDeviceRegistrationService(wsPort);
            // The service is captured so that a replacement during the await is detected and its
            // result discarded.
            RemoteDeviceRegistrationService devRegistration = deviceRegistration;
            JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response = await devRegistration.ReportAutomaticallyAsync(ipv6AddressText, cancellationToken, systemInfoBll.ReadNasMacAddresses());
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration) || devRegistration != deviceRegistration)
                throw new OperationCanceledException(cancellationToken);
            // A permission refusal stops the polling timer. SendReportAsync starts it again after
            // a successful manual refresh.
            if (((JsonBaseResponse)response).Status == ApiStatusCode.Status_NoPermission)
            {
                pollTimer2?.Stop();
                LogLoginError2("IPv6Monitor, automatic report not permitted");
            }
            return response;
        }

        private static async Task<AppVersionInfo?> FetchVersionInfoAsync(double currentVersion)
        {
            AutoUpdater updater = new AutoUpdater();
            LogUtils.LogInfo("Starting application update check...", LogType.UpdateInfo);
            bool hasUpdate;
            string message;
            AppVersionInfo versionInfo;
            (hasUpdate, message, versionInfo) = await updater.CheckForUpdate(currentVersion);
            LogUtils.LogInfo("Update check completed: " + message, LogType.UpdateInfo);
            AppVersionInfo appVersionInfo;
            // Returns null both when no update exists and when the check reports one without
            // version details.
            if (hasUpdate && versionInfo != null)
                appVersionInfo = versionInfo;
            else
                appVersionInfo = null;
            return appVersionInfo;
        }

        public async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> SendReportAsync(
          string eventTitle,
          bool resumeVerification,
          CancellationToken cancellationToken)
        {
            VerifyAccess();
            cancellationToken.ThrowIfCancellationRequested();
            // Only the two manual titles are accepted, plus "Auto IPv6 change" when resuming a
            // pending verification.
            if (eventTitle != "Manual IPv6 refresh" && eventTitle != "IP Address Button" && (!resumeVerification || eventTitle != "Auto IPv6 change"))
                return CreateConfirmation(eventTitle, ApiStatusCode.Status_Err, "Invalid verification request.");
            int wsPort = boundDeviceId;
            int deviceGeneration = boundSession;
            string authSession = boundToken;
            // Before the first await, a changed binding is returned as Status_Token_Err. After it,
            // the call cancels instead.
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                return CreateConfirmation(eventTitle, ApiStatusCode.Status_Token_Err, "Device binding has changed.");
            await pendingWork;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                throw new OperationCanceledException(cancellationToken);
            try
            {
                SystemInfoModel systemInfoModel = systemInfoBll.GetTop1Model();
                if (systemInfoModel == null || !string.Equals(systemInfoModel.si_ui_token, authSession, StringComparison.Ordinal))
                {
                    ResetRemoteDevice("Event Notification, auth context is stale");
                    return CreateConfirmation(eventTitle, ApiStatusCode.Status_Token_Err, "Website version record is unavailable.");
                }
                string ipv6AddressText = "Not detected";
                // A fresh manual refresh checks the monitor before touching the firewall, so an
                // inactive monitor leads to no firewall change.
                if (!resumeVerification && eventTitle == "Manual IPv6 refresh")
                {
                    Ipv6AddressMonitor.Snapshot snapshot = GetMonitorSnapshot();
                    int port = websiteProcess.WebsitePort;
                    if (!isChartReady || !BuildReportPayload(snapshot, port, out ipv6AddressText, LoadDdnsConfig()))
                        return CreateConfirmation(eventTitle, ApiStatusCode.Status_Err_Status, "NAS monitor is not active.");
                }
                if (eventTitle == "Manual IPv6 refresh")
                {
                    int firewallPort = websiteProcess.WebsitePort;
                    WebsiteFirewallApplyState applyState = await WebsiteFirewallAccess.EnsureIpv6Async(firewallPort, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                        throw new OperationCanceledException(cancellationToken);
                    if (applyState != WebsiteFirewallApplyState.Success)
                    {
                        string ipv6FailureMessage = WebsiteFirewallAccess.GetIpv6FailureMessage(applyState);
                        LogLoginError2(ipv6FailureMessage);
                        return CreateConfirmation(eventTitle, ApiStatusCode.Status_Err_Status, ipv6FailureMessage);
                    }
                    // The port is read again after the firewall await, and a mismatch with the
                    // port just opened refuses the report. For a fresh refresh the payload is
                    // rebuilt, so the address sent reflects the state after the firewall change.
                    if (firewallPort != websiteProcess.WebsitePort || !resumeVerification && (!isChartReady || !BuildReportPayload(GetMonitorSnapshot(), firewallPort, out ipv6AddressText, LoadDdnsConfig())))
                        return CreateConfirmation(eventTitle, ApiStatusCode.Status_Err_Status, "NAS monitor is not active.");
                    LogLoginError2($"IPv6 firewall access is ensured for port {firewallPort}.");
                }
                if (deviceRegistration == null)
                    deviceRegistration = new RemoteDeviceRegistrationService(wsPort);
                RemoteDeviceRegistrationService devRegistration = deviceRegistration;
                JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response;
                if (resumeVerification)
                {
                    // Retrying an automatic change sends no session token. The other titles send
                    // the current one.
                    string app = eventTitle == "Auto IPv6 change" ? null : authSession;
                    response = await devRegistration.RetryPendingReportAsync(eventTitle, app, cancellationToken);
                }
                else
                {
                    bool nasTriggered = eventTitle == "Manual IPv6 refresh";
                    // MAC addresses are sent only with the manual refresh.
                    List<string> macAddresses = eventTitle == "Manual IPv6 refresh" ? systemInfoBll.ReadNasMacAddresses() : null;
                    response = await devRegistration.ReportAsync(eventTitle, nasTriggered, ipv6AddressText, authSession, cancellationToken, macAddresses);
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsBindingCurrent(wsPort, authSession, deviceGeneration) || devRegistration != deviceRegistration)
                    throw new OperationCanceledException(cancellationToken);
                if (((JsonBaseResponse)response).Status == ApiStatusCode.Status_Token_Err)
                {
                    ResetRemoteDevice("Event Notification, auth context is stale");
                }
                else if (((JsonBaseResponse)response).Status == ApiStatusCode.Status_Success)
                {
                    reportScheduler?.RequestRefresh();
                    RemoteDeviceIdentityStore.ReportConfirmation confirmation = response.obj;
                    if (confirmation != null)
                        systemInfoBll.SetRemoteDeviceId(confirmation.RemoteEnabled && !confirmation.Revoked ? confirmation.DeviceId.ToString() : string.Empty);
                    if (eventTitle == "Manual IPv6 refresh" || eventTitle == "IP Address Button")
                        presenceService?.RefreshDiscoveryState();
                    // Restarts the timer that a permission refusal in SubmitReportAsync stops.
                    if (eventTitle == "Manual IPv6 refresh")
                        pollTimer2?.Start();
                }
                return response;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // A failure seen after the binding changed is reported as cancellation, not as an
                // error.
                if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                    throw new OperationCanceledException(cancellationToken);
                LogLoginError2("Event Notification, registration error");
                return CreateConfirmation(eventTitle, ApiStatusCode.Status_Err, "Event notification failed.");
            }
        }

        public async Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RegisterDeviceAsync(
          string remark,
          CancellationToken cancellationToken,
          bool allowAutoRegister)
        {
            VerifyAccess();
            cancellationToken.ThrowIfCancellationRequested();
            int wsPort = boundDeviceId;
            int deviceGeneration = boundSession;
            string authSession = boundToken;
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                return CreateRegistrationError(ApiStatusCode.Status_Token_Err, "WS-Log, logging stopped");
            await pendingWork;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                throw new OperationCanceledException("WS-Log registration prerequisites changed before verification.", cancellationToken);
            // Registration needs the monitor to be ready. This is checked only after the binding
            // is confirmed current.
            if (!isChartReady)
                return CreateRegistrationError(ApiStatusCode.Status_Err_Status, "Logging service is inactive.");
            try
            {
                SystemInfoModel systemInfoModel = systemInfoBll.GetTop1Model();
                if (systemInfoModel == null || !string.Equals(systemInfoModel.si_ui_token, authSession, StringComparison.Ordinal))
                {
                    ResetRemoteDevice("WS-Log, auth context is stale");
                    return CreateRegistrationError(ApiStatusCode.Status_Token_Err, "Website version record is unavailable.");
                }
                if (deviceRegistration == null)
                    deviceRegistration = new RemoteDeviceRegistrationService(wsPort);
                RemoteDeviceRegistrationService devRegistration = deviceRegistration;
                JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> websiteLogResponse = await devRegistration.RegisterAsync(authSession, remark, cancellationToken, presenceCounter, allowAutoRegister);
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsBindingCurrent(wsPort, authSession, deviceGeneration) || devRegistration != deviceRegistration)
                    throw new OperationCanceledException("WS-Log registration prerequisites changed after verification.", cancellationToken);
                if (((JsonBaseResponse)websiteLogResponse).Status == ApiStatusCode.Status_Token_Err)
                {
                    ResetRemoteDevice("WS-Log, auth context is stale");
                }
                else if (((JsonBaseResponse)websiteLogResponse).Status == ApiStatusCode.Status_Success)
                {
                    RemoteDeviceCloudClient.RegistrationData registration = websiteLogResponse.obj;
                    // Here only a revoked or disabled registration changes the stored ID, by
                    // clearing it. A successful registration does not store one.
                    if (registration != null && (registration.Revoked || !registration.RemoteEnabled))
                    {
                        systemInfoBll.SetRemoteDeviceId(string.Empty);
                    }

                    reportScheduler?.RequestRefresh();
                }
                return websiteLogResponse;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                if (!IsBindingCurrent(wsPort, authSession, deviceGeneration))
                    throw new OperationCanceledException("WS-Log registration prerequisites changed before verification.", cancellationToken);
                LogLoginError2("WS-Log, registration error");
                return CreateRegistrationError(ApiStatusCode.Status_Err, "Device registration failed.");
            }
        }
    }
}
