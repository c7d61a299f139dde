/*
 * Registers this machine as a remote device with the cloud, reports its current addresses, and
 * unbinds it, all from the window's dispatcher thread. Each method snapshots the owner user id,
 * login version and token, checks them, waits for any pending registration stop, then checks
 * again. After each awaited cloud call it rechecks the account and that the shared registration
 * service was not replaced, throwing OperationCanceledException so results from an older login are
 * thrown away. The token saved in system info must also match the snapshot token before any cloud
 * call.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.RightsManagement;
using System.Security.Policy;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObsaRix.BLL;
using ObsaRix.Data;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.ToolTip;
using static ObsaRix.Utils.RemoteDeviceCloudClient;
using static ObsaRix.Utils.RemoteDeviceIdentityStore;
using SearchOption = System.IO.SearchOption;

namespace ObsaRix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>确认云端账号后将本机设备登记到云端。</summary>
        private async Task<JsonDetailResponse<RegistrationData>> RegisterRemoteDeviceAsync(
            string deviceName,
            CancellationToken cancellationToken,
            bool rebind = false)
        {
            // VerifyAccess throws unless the caller is on this window's dispatcher thread, so the
            // remote-device fields below are read on that thread.
            Dispatcher.VerifyAccess();
            cancellationToken.ThrowIfCancellationRequested();
            // These three values are a snapshot; later checks compare them with the live fields to
            // tell whether the login changed during an await.
            var ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            var loginVersion = _mInt32RemoteDeviceLoginVersion;
            var accountToken = _mStringRemoteDeviceToken;
            // This first check returns a failure response because nothing has started yet; the
            // checks after awaits throw cancellation instead.
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
            {
                return RemoteDeviceHostFailure(ApiStatusCode.Status_Token_Err, "云端账号尚未确认或登录已变化，请等待账号验证后重试。");
            }
            // Waits until any stop of registration in progress has finished; the login may change
            // meanwhile, which is why the account is checked again.
            await _mTaskRemoteDeviceRegistrationStopping;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
            {
                throw new OperationCanceledException("登录状态已变化，本轮设备登记已停止。", cancellationToken);
            }
            if (!_websiteStarted)
            {
                return RemoteDeviceHostFailure(ApiStatusCode.Status_Err_Status, "请先启动NAS网站，再登记设备。");
            }

            try
            {
                // The token stored in system info must equal the snapshot token under ordinal
                // comparison; a missing row or a different token stops registration and returns
                // Status_Token_Err.
                var systemInfo = mSystemInfoBLL.GetTop1Model();
                if (systemInfo == null ||
                    !string.Equals(systemInfo.si_ui_token, accountToken, StringComparison.Ordinal))
                {
                    StopRemoteDeviceRegistrationAsync();
                    return RemoteDeviceHostFailure(ApiStatusCode.Status_Token_Err, "本机云端登录已变化，请重新验证账号后再登记。");
                }

                // The service is created on first use and kept in the field; the local copy is
                // compared by reference after the await to detect that it was replaced.
                _mRemoteDeviceRegistrationService ??= new RemoteDeviceRegistrationService(ownerUserId);
                var registrationService = _mRemoteDeviceRegistrationService;
                var registered = await registrationService.RegisterAsync(
                    accountToken,
                    deviceName,
                    cancellationToken,
                    _mInt32RemoteDeviceComputerId,
                    rebind);
                cancellationToken.ThrowIfCancellationRequested();
                // If the login changed or the service was swapped while the cloud call ran, the
                // result belongs to an old session and is dropped as a cancellation.
                if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion) ||
                    !ReferenceEquals(registrationService, _mRemoteDeviceRegistrationService))
                {
                    throw new OperationCanceledException("登录状态已变化，本轮设备登记结果不再使用。", cancellationToken);
                }
                // A token error from the cloud stops registration; other failures are returned
                // unchanged.
                if (registered.Status == ApiStatusCode.Status_Token_Err)
                {
                    StopRemoteDeviceRegistrationAsync();
                }
                else if (registered.Status == ApiStatusCode.Status_Success)
                {
                    var confirmedData = registered.obj;
                    // On success with a revoked or remote-disabled device, the stored device id is
                    // cleared; when obj is null both null-conditional tests yield null, so nothing
                    // is cleared.
                    if (confirmedData?.Revoked == true || confirmedData?.RemoteEnabled == false)
                    {
                        mSystemInfoBLL.SetRemoteDeviceId("");
                    }
                    // Asks the report scheduler to refresh so the next report reflects the new
                    // registration state.
                    _mRemoteDeviceReportScheduler?.RequestRefresh();
                }
                return registered;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellations skip the general handler below and are not turned
                // into a failure response.
                throw;
            }
            catch (Exception)
            {
                // Any other exception becomes a cancellation if the login changed meanwhile;
                // otherwise it is logged and returned as Status_Err without retrying.
                if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
                {
                    throw new OperationCanceledException("登录状态已变化，本轮设备登记已停止。", cancellationToken);
                }
                WriteRemoteDeviceHostLog("设备登记未完成，请检查本机存储和网络；未自动重试。");
                return RemoteDeviceHostFailure(ApiStatusCode.Status_Err, "设备登记未完成，请检查本机存储和网络后重试。");
            }
        }

        /// <summary>核对本机连接信息未变化后向云端上报地址。</summary>
        private async Task<JsonDetailResponse<ReportConfirmation>> ReportRemoteDeviceAddressAsync(
            string endpointsJson,
            string[] macAddressList,
            CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            cancellationToken.ThrowIfCancellationRequested();
            var ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            var loginVersion = _mInt32RemoteDeviceLoginVersion;
            var accountToken = _mStringRemoteDeviceToken;
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
            {
                // Unlike registration, an unconfirmed account here ends the report as a
                // cancellation instead of a failure response.
                throw new OperationCanceledException(cancellationToken);
            }
            await _mTaskRemoteDeviceRegistrationStopping;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }
            var systemInfo = mSystemInfoBLL.GetTop1Model();
            if (systemInfo == null ||
                !string.Equals(systemInfo.si_ui_token, accountToken, StringComparison.Ordinal))
            {
                StopRemoteDeviceRegistrationAsync();
                throw new OperationCanceledException(cancellationToken);
            }
            // Stays "[]" when the website is not running or has no process manager, so the
            // comparison below then uses an empty endpoint list.
            var currentEndpointsJson = "[]";
            if (_websiteStarted && mWebsiteProcessManager != null)
            {
                var monitorSnapshot = ReadIpv6MonitorSnapshot();
                // While the IPv6 monitor is starting or refreshing, the address set is in flux, so
                // the report is deferred with Status_Time_Err.
                if (monitorSnapshot?.State is Ipv6AddressMonitor.MonitorState.Starting or Ipv6AddressMonitor.MonitorState.Refreshing)
                {
                    return RemoteDeviceDiscoveryFailure(
                        "ReportSnapshot", ApiStatusCode.Status_Time_Err, "本机正在重新检测，后台地址上报暂缓。");
                }
                // Rebuilds the endpoint JSON from the monitor snapshot, the website port and the
                // DDNS hostname, writing it into currentEndpointsJson.
                TryCreateRemoteDeviceEndpoints(
                    monitorSnapshot,
                    mWebsiteProcessManager.WebsitePort,
                    out currentEndpointsJson,
                    ReadRemoteDeviceDdnsHostname());
            }
            var currentMacAddresses = mSystemInfoBLL.ReadNasMacAddresses();
            // The caller's endpoints and MAC list are compared with freshly read ones through
            // their content keys; if, say, a new IPv6 address appeared after the caller built its
            // data, the keys differ and the report is skipped until the next sync round.
            if (RemoteDeviceReportScheduler.CreateContentKey(currentEndpointsJson, currentMacAddresses) !=
                RemoteDeviceReportScheduler.CreateContentKey(endpointsJson, macAddressList))
            {
                return RemoteDeviceDiscoveryFailure(
                    "ReportSnapshot",
                    ApiStatusCode.Status_Time_Err,
                    "本机连接信息已变化，等待下一轮同步。");
            }
            _mRemoteDeviceRegistrationService ??= new RemoteDeviceRegistrationService(ownerUserId);
            var registrationService = _mRemoteDeviceRegistrationService;
            // Sends the caller's data, which the key check has just shown to match the current
            // state.
            var result = await registrationService.ReportAutomaticallyAsync(
                endpointsJson,
                accountToken,
                cancellationToken,
                macAddressList);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion) ||
                !ReferenceEquals(registrationService, _mRemoteDeviceRegistrationService))
            {
                throw new OperationCanceledException(cancellationToken);
            }
            // A permission refusal stops RemoteDevice_Timer, pausing automatic maintenance, and
            // logs a message for the user.
            if (result.Status == ApiStatusCode.Status_NoPermission)
            {
                RemoteDevice_Timer?.Stop();
                WriteRemoteDeviceHostLog("设备上报权限已被拒绝，自动维护已暂停，请检查设备解绑或发现开关状态。");
            }
            return result;
        }

        /// <summary>确认账号后清除本机访问状态，再向云端解绑。</summary>
        private async Task<JsonDetailResponse<ReportConfirmation>> UnbindRemoteDeviceAsync(CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            var ownerUserId = _mInt32RemoteDeviceOwnerUserId;
            var loginVersion = _mInt32RemoteDeviceLoginVersion;
            var accountToken = _mStringRemoteDeviceToken;
            cancellationToken.ThrowIfCancellationRequested();
            // Returns a failure response instead of throwing, since nothing has changed locally
            // yet.
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
            {
                return RemoteDeviceDiscoveryFailure(
                    "Unbind", ApiStatusCode.Status_Token_Err, "请等待当前云端账号确认后重试解绑。");
            }
            await _mTaskRemoteDeviceRegistrationStopping;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }

            try
            {
                // A token mismatch here only returns a failure; unlike the other two methods it
                // does not stop registration.
                var systemInfo = mSystemInfoBLL.GetTop1Model();
                if (systemInfo == null ||
                    !string.Equals(systemInfo.si_ui_token, accountToken, StringComparison.Ordinal))
                {
                    return RemoteDeviceDiscoveryFailure(
                        "Unbind", ApiStatusCode.Status_Token_Err, "登录已变化，请重新验证后重试解绑。");
                }
                var store = new RemoteDeviceIdentityStore(ownerUserId);
                // PrepareUnbind runs on the thread pool; the token only keeps it from starting,
                // and the continuation returns to the dispatcher thread.
                await Task.Run(store.PrepareUnbind, cancellationToken);
                if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                // The presence service recomputes its discovery state from the prepared unbind.
                _mRemoteDevicePresenceService?.RefreshDiscoveryState();
                // Local access is cleared before the cloud is contacted; if the write affects no
                // rows, the cloud unbind is not attempted.
                if (mSystemInfoBLL.SetRemoteDeviceId("") <= 0)
                {
                    return RemoteDeviceDiscoveryFailure(
                        "Unbind", ApiStatusCode.Status_Err_Status, "本机访问状态尚未保存，请检查存储后重试解绑。");
                }
                _mRemoteDeviceReportScheduler?.RequestRefresh();

                // Last cancellation check before the cloud call; from here the local device id is
                // already cleared.
                cancellationToken.ThrowIfCancellationRequested();
                _mRemoteDeviceRegistrationService ??= new RemoteDeviceRegistrationService(ownerUserId);
                var registrationService = _mRemoteDeviceRegistrationService;
                var result = await registrationService.UnbindAsync(accountToken, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A login change or replaced service during the cloud call discards its result as
                // a cancellation.
                if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion) ||
                    !ReferenceEquals(registrationService, _mRemoteDeviceRegistrationService))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Other exceptions become a cancellation if the login changed; otherwise they are
                // logged and returned as Status_Err so the user can retry.
                if (!IsRemoteDeviceAccountCurrent(ownerUserId, accountToken, loginVersion))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                WriteRemoteDeviceHostLog("解绑尚未确认完成，已保留原身份；请检查存储及网络后重试解绑。");
                return RemoteDeviceDiscoveryFailure(
                    "Unbind", ApiStatusCode.Status_Err, "解绑尚未确认完成，请检查存储及网络后重试解绑。");
            }
        }
    }
}
