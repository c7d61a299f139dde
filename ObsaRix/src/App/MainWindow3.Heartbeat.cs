using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using ObsaRix.Utils;
using CalteTra.Model;

namespace App
{
    public sealed partial class MainWindow3 : Window
    {
        private async Task ApplyChangesAsync()
        {
            if (shuttingDown || closed)
            {
                return;
            }
            shuttingDown = true;
            // Bumping the counter makes any heartbeat still in flight discard its failure instead
            // of scheduling a retry.
            Interlocked.Increment(ref eventCounter);
            // The remote reset is started first so that it runs alongside stopping the local
            // services.
            Task resetTask = ResetRemoteDevice(ResourceStrings.aac(-1623166805));
            bool wasEnabled = IsEnabled;
            IsEnabled = false;
            try
            {
                try
                {
                    StopServices();
                    websiteProcess.StopWebsite();
                    ApplyStatus(false);
                    await resetTask;
                    // The stored device id is cleared only after the remote reset has completed
                    // without throwing.
                    systemInfoBll.SetRemoteDeviceId(string.Empty);
                }
                catch (Exception)
                {
                    LogLoginError(ResourceStrings.aac(-1623166773));
                }
            }
            finally
            {
                await resetTask;
                shuttingDown = false;
                IsEnabled = wasEnabled;
                try
                {
                    StopServicesAndExit();
                    // Any dotnet processes still running after the stop lead to a warning, and
                    // their handles are released first.
                    if (websiteProcess.IsDotnetExeRunning(out var prosList))
                    {
                        foreach (Process process in prosList)
                        {
                            process.Dispose();
                        }
                        DarkMessageBox.Show(ResourceStrings.aac(-1623166748), ResourceStrings.aac(-1623166133), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception)
                {
                    LogLoginError(ResourceStrings.aac(-1623166140));
                    DarkMessageBox.Show(ResourceStrings.aac(-1623166077), ResourceStrings.aac(-1623166133), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private async Task HeartBeatAsync()
        {
            HeartBeatContext context = new HeartBeatContext();
            context.Window = this;
            // The counter is captured before any await, so a later shutdown can be detected when
            // the outcome is handled.
            context.Index = Volatile.Read(ref eventCounter);
            if (shuttingDown || closed)
            {
                return;
            }
            int minute = DateTime.Now.Minute;
            // While pendingRefresh is set, a heartbeat only goes out on the minute whose last
            // digit matches startOffset, and only once per such minute. With startOffset 3 that
            // means minutes 3, 13, 23 and so on. Once pendingRefresh is cleared, this gate no
            // longer applies.
            if (!(minute % 10 == startOffset && minute != lastSyncPort) && pendingRefresh)
            {
                return;
            }
            // lastSyncTime is a UTC time, and no heartbeat is sent before it.
            if (DateTime.UtcNow < lastSyncTime)
            {
                return;
            }
            try
            {
                context.SystemInfo = systemInfoBll.GetTop1Model();
                if (context.SystemInfo == null || string.IsNullOrEmpty(context.SystemInfo.si_ui_token))
                {
                    return;
                }
                // The slot is checked again because reading the model may have carried the call
                // into the next minute.
                int minute2 = DateTime.Now.Minute;
                if ((minute2 % 10 != startOffset || minute2 == lastSyncPort) && pendingRefresh)
                {
                    return;
                }
                // The minute is recorded so that a second tick within the same minute is skipped.
                lastSyncPort = minute2;
                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623168668), CalteTra.Model.LogType.HeartBeat);
                if (string.IsNullOrEmpty(context.SystemInfo.si_ui_token))
                {
                    return;
                }
                // These stay empty if collecting hardware details fails, so the request is still
                // sent with blank fields.
                string text2 = string.Empty;
                string text3 = string.Empty;
                string text4 = string.Empty;
                string text5 = string.Empty;
                try
                {
                    text2 = ResourceStrings.aac(-1623168651) + context.SystemInfo.si_stime + ResourceStrings.aac(-1623168636) + context.SystemInfo.si_etime + ResourceStrings.aac(-1623133599) + ObsaRix.Utils.SystemInfoUtil.GetOsInfo();
                    text3 = ObsaRix.Utils.SystemInfoUtil.GetMemoryInfo().ToString();
                    text4 = ObsaRix.Utils.SystemInfoUtil.GetCpuInfo();
                    text5 = ObsaRix.Utils.SystemInfoUtil.GetMacAddress();
                }
                catch (Exception ex)
                {
                    CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623160647) + ex.Message, CalteTra.Model.LogType.UpdateInfo);
                }
                SystemInfoModel systemInfoModel = new SystemInfoModel();
                RegComputerRequest regComputerRequest = new RegComputerRequest();
                regComputerRequest.Act = ResourceStrings.aac(-1623160612);
                regComputerRequest.Token = context.SystemInfo.si_ui_token;
                regComputerRequest.windows_version = text2;
                regComputerRequest.wpf_version = systemInfoModel.Version;
                regComputerRequest.cpu = text4;
                regComputerRequest.memory = text3;
                regComputerRequest.mac_addr = text5;
                // When no MAC address is available, si_phone is sent in its place.
                if (string.IsNullOrEmpty(regComputerRequest.mac_addr))
                {
                    regComputerRequest.mac_addr = context.SystemInfo.si_phone;
                }
                string text = JsonConvert.SerializeObject((object)regComputerRequest);
                using (CalteTra.Utils.Ipv6Utils.BeginOperation())
                {
                    CalteTra.Utils.Ipv6Utils.LogInfo(ResourceStrings.aac(-1623160680), ResourceStrings.aac(-1623168597), $"{ResourceStrings.aac(-1623168579)}{context.Index}{ResourceStrings.aac(-1623168575)}{!string.IsNullOrEmpty(context.SystemInfo.si_ui_token)}");
                    string text6 = await apiHelper.PostStringAsync(ResourceStrings.aac(-1623160054), text);
                    // The body is a JSON string that itself holds JSON, so it is parsed twice. A
                    // null at either stage throws, and the throw is handled as a failed heartbeat.
                    string text7 = JsonConvert.DeserializeObject<string>(text6) ?? throw new InvalidOperationException(ResourceStrings.aac(-1623168556));
                    context.RegistrationResponse = JsonConvert.DeserializeObject<JsonDetailResponse<RegComputerModel>>(text7) ?? throw new InvalidOperationException(ResourceStrings.aac(-1623168523));
                    CalteTra.Utils.Ipv6Utils.LogInfo(ResourceStrings.aac(-1623160680), ResourceStrings.aac(-1623168982), $"{ResourceStrings.aac(-1623168973)}{context.RegistrationResponse.Status}{ResourceStrings.aac(-1623168947)}{context.RegistrationResponse.obj != null}{ResourceStrings.aac(-1623168930)}{context.RegistrationResponse.obj?.rc_user_id}{ResourceStrings.aac(-1623168913)}{context.RegistrationResponse.obj?.rc_id}");
                    CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623168900) + JsonConvert.SerializeObject((object)context.RegistrationResponse), CalteTra.Model.LogType.HeartBeat);
                    // This runs on the UI thread and is awaited, so its exceptions reach the catch
                    // below.
                    await Dispatcher.InvokeAsync(new Action(context.bhz));
                }
            }
            catch (Exception exception)
            {
                // A failure is ignored if a shutdown began after this heartbeat started, because
                // eventCounter will have moved past the captured Index. This keeps a stale failure
                // from changing the retry state.
                if (shuttingDown || closed || context.Index != Volatile.Read(ref eventCounter))
                {
                    return;
                }
                // The status stays 0 when no exception in the inner chain carries an HTTP status.
                // Otherwise the first status found is used.
                int num2 = 0;
                Exception ex3;
                for (ex3 = exception; ex3 != null; ex3 = ex3.InnerException)
                {
                    if (ex3 is HttpRequestException httpRequestException && httpRequestException.StatusCode.HasValue)
                    {
                        num2 = (int)httpRequestException.StatusCode.Value;
                        break;
                    }
                }
                CalteTra.Utils.Ipv6Utils.LogInfo(ResourceStrings.aac(-1623160680), ResourceStrings.aac(-1623168873), $"{ResourceStrings.aac(-1623168833)}{num2}{ResourceStrings.aac(-1623168821)}{CalteTra.Utils.Ipv6Utils.ExceptionSummary(exception)}");
                Volatile.Write(ref registrationFailures, num2);
                pendingRefresh = false;
                AdvanceRetryInterval();
                CalteTra.Utils.LogUtils.LogInfo(exception.ToString(), CalteTra.Model.LogType.LoginErr);
            }
        }

        private async Task CheckFirewallRuleAsync(int port, int revision)
        {
            try
            {
                WebsiteFirewallRuleState result = await WebsiteFirewallAccess.CheckAsync(port, Path.Combine(dataDirectory, defaultLabel));
                // The check is asynchronous, so the result is dropped if the port, the revision or
                // the window state changed in the meantime.
                if (revision != reconnectCount || !isChartReady || port != websiteProcess.WebsitePort || shuttingDown || closed)
                {
                    return;
                }
                if (result == WebsiteFirewallRuleState.Allowed)
                {
                    return;
                }
                string text3;
                if (result == WebsiteFirewallRuleState.AccessDenied)
                {
                    text3 = $"{ResourceStrings.aac(-1623163632)}{port}{ResourceStrings.aac(-1623164161)}";
                }
                else if (result == WebsiteFirewallRuleState.Blocked)
                {
                    text3 = $"{ResourceStrings.aac(-1623163632)}{port}{ResourceStrings.aac(-1623164262)}";
                }
                else
                {
                    text3 = $"{ResourceStrings.aac(-1623163632)}{port}{ResourceStrings.aac(-1623165576)}";
                }
                // Only a Blocked rule is logged as an error. Other outcomes are logged at debug
                // level.
                CalteTra.Utils.LogUtils.LogInfo(text3, (result == WebsiteFirewallRuleState.Blocked) ? CalteTra.Model.LogType.LogErr : CalteTra.Model.LogType.Debug);
            }
            catch (Exception exception)
            {
                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623165483) + exception.Message, CalteTra.Model.LogType.LogErr);
            }
        }
    }
}
