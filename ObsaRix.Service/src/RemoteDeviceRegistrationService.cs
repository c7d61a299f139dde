/*
 * Coordinates remote-support device registration, cloud state refresh, unbinding and status
 * reports between a local identity store and a cloud client. Each public entry point checks
 * disposal, an in-flight operation and its arguments under one lock, then starts a private core
 * method and records its task as the single current operation. Core methods link the caller's
 * token with a shared disposal token, run store calls on the thread pool, call the cloud client,
 * and persist the cloud result locally only after a successful, non-empty response. Local store
 * failures become failure responses, while cancellation is rethrown. DisposeAsync cancels the
 * running operation, waits for it, and then disposes the client.
 */
using CalteTra.Bll;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    public sealed class RemoteDeviceRegistrationService : IAsyncDisposable
    {
        /// <summary>
        /// Local identity state, read before each cloud call and updated only after the cloud
        /// accepts a change.
        /// </summary>
        private readonly RemoteDeviceIdentityStore stateStore;
        private readonly RemoteDeviceCloudClient cloudClient;
        /// <summary>
        /// Guards currentOperation, disposeTask and disposing, so that the busy check and the
        /// recording of a new operation happen together.
        /// </summary>
        private readonly object lifecycleLock = new();
        /// <summary>
        /// Cancelled by disposal; every core method links this token with the caller's, so one
        /// Cancel stops whatever operation is running.
        /// </summary>
        private readonly CancellationTokenSource disposed = new();
        /// <summary>
        /// The most recently started operation. A caller who arrives while it is unfinished gets a
        /// busy status response rather than an exception.
        /// </summary>
        private Task? currentOperation;
        /// <summary>
        /// Created once by the first DisposeAsync call and returned to every later call.
        /// </summary>
        private Task? disposeTask;
        /// <summary>
        /// Set under the lock at dispose time, so any entry point called after disposal begins
        /// throws ObjectDisposedException.
        /// </summary>
        private bool disposing;

        /// <summary>
        /// Builds a store scoped to the given owner user id and a new cloud client.
        /// </summary>
        public RemoteDeviceRegistrationService(int ownerUserId) : this(new RemoteDeviceIdentityStore(ownerUserId), new RemoteDeviceCloudClient())
        {
        }

        /// <summary>
        /// Accepts an existing store and client, and throws on either being null.
        /// </summary>
        internal RemoteDeviceRegistrationService(RemoteDeviceIdentityStore stateStore, RemoteDeviceCloudClient cloudClient)
        {
            ArgumentNullException.ThrowIfNull(stateStore);
            ArgumentNullException.ThrowIfNull(cloudClient);
            this.stateStore = stateStore;
            this.cloudClient = cloudClient;
        }

        public Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RegisterAsync(
            string token,
            string deviceName,
            CancellationToken cancellationToken = default,
            int computerId = 0,
            bool rebind = false)
        {
            // A token that is already cancelled throws here, before any state is checked, instead
            // of producing a failure response.
            cancellationToken.ThrowIfCancellationRequested();
            lock (lifecycleLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                // Checks run in a fixed order: disposed, then busy, then token, then computer id,
                // then device name. Only the first failing check is reported.
                if (currentOperation is { IsCompleted: false })
                {
                    return Task.FromResult(Failure(ApiStatusCode.Status_Time_Err, "设备操作处理中，请稍后重试。"));
                }
                if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
                {
                    return Task.FromResult(Failure(ApiStatusCode.Status_Token_Err, "身份验证已失效，请重新登录后重试。"));
                }
                if (computerId <= 0)
                {
                    return Task.FromResult(Failure(ApiStatusCode.Status_NoPermission, "当前账号暂无可绑定的设备授权"));
                }
                // Names of 1 to 100 characters are accepted, provided they are not all whitespace
                // and contain no control characters.
                if (string.IsNullOrWhiteSpace(deviceName) || deviceName.Length > 100 || deviceName.Any(char.IsControl))
                {
                    return Task.FromResult(Failure(ApiStatusCode.Status_Err, "设备名称无效。"));
                }

                // The core method starts and is recorded while the lock is still held, so a
                // concurrent caller cannot slip in between the busy check and the assignment.
                var operation = RegisterCoreAsync(token, deviceName, computerId, cancellationToken, rebind);
                currentOperation = operation;
                return operation;
            }
        }

        private async Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RegisterCoreAsync(
            string token,
            string deviceName,
            int computerId,
            CancellationToken cancellationToken,
            bool rebind)
        {
            // The linked token fires on either caller cancellation or disposal, and it is disposed
            // when this method ends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            var stopToken = linked.Token;
            RemoteDeviceIdentityStore.Identity state;
            try
            {
                // Loads the local installation identity, creating it first if it does not exist
                // yet.
                state = await Task.Run(() => stateStore.CreateIfMissingAsync(stopToken), stopToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsLocalFailure(ex))
            {
                // When the local failure was caused by cancellation, the cancellation propagates
                // instead of being reported as a registration failure.
                stopToken.ThrowIfCancellationRequested();
                return Failure(ApiStatusCode.Status_Err_Status, "远程支持登记失败，请稍后重试。");
            }
            stopToken.ThrowIfCancellationRequested();
            // An unbind in progress always blocks registration. An ordinary registration is also
            // blocked by a pending report or a rebind credential. A rebind ignores those two and
            // relies on the rebind credential being present.
            if (state.UnbindPending || (!rebind && (state.PendingReport is not null || state.RebindCredential is not null)))
            {
                return Failure(ApiStatusCode.Status_Err_Status, "当前设备已绑定或已有待确认状态。");
            }

            // In rebind mode, the rebind credential is sent as the credential and the current
            // device credential is sent as the last argument. Otherwise the device credential is
            // sent and the last argument is null.
            var response = await cloudClient.RegisterAsync(
                token,
                state.InstallationId,
                deviceName,
                rebind ? state.RebindCredential! : state.DeviceCredential,
                stopToken,
                computerId,
                rebind,
                rebind ? state.DeviceCredential : null).ConfigureAwait(false);
            stopToken.ThrowIfCancellationRequested();
            if (response.Status != ApiStatusCode.Status_Success)
            {
                // After a rebind fails with a token, no-data, permission or state status, the
                // local rebind attempt is cleared. Other failure statuses leave it in place, and
                // the cloud response is returned unchanged in both cases.
                if (rebind && (response.Status == ApiStatusCode.Status_Token_Err ||
                    response.Status == ApiStatusCode.Status_NoData ||
                    response.Status == ApiStatusCode.Status_NoPermission ||
                    response.Status == ApiStatusCode.Status_Err_Status))
                {
                    await Task.Run(stateStore.ClearRebindAttempt, stopToken).ConfigureAwait(false);
                }
                return response;
            }
            // A success response with no payload is turned into an error, and nothing is stored.
            if (response.obj is null)
            {
                return Failure(ApiStatusCode.Status_Err, "远程支持登记失败，请稍后重试。");
            }

            try
            {
                // Persists the device id, registration revision and device credential returned by
                // the cloud. If this step fails, the caller gets a failure response even though
                // the cloud call succeeded.
                await Task.Run(() => stateStore.ConfirmRegistrationAsync(response.obj.DeviceId, response.obj.RegistrationRevision, response.obj.DeviceCredential, stopToken), stopToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsLocalFailure(ex))
            {
                stopToken.ThrowIfCancellationRequested();
                return Failure(ApiStatusCode.Status_Err_Status, "远程支持登记失败，请稍后重试。");
            }
            stopToken.ThrowIfCancellationRequested();

            return response;
        }

        public Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RefreshCloudStateAsync(
            string token,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (lifecycleLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                // Applies the same disposed, busy and token checks as registration, but needs no
                // computer id or device name.
                if (currentOperation is { IsCompleted: false })
                {
                    return Task.FromResult(Failure(ApiStatusCode.Status_Time_Err, "设备操作处理中，请稍后重试。"));
                }
                if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
                {
                    return Task.FromResult(Failure(ApiStatusCode.Status_Token_Err, "身份验证已失效，请重新登录后重试。"));
                }

                var operation = RefreshCloudStateCoreAsync(token, cancellationToken);
                currentOperation = operation;
                return operation;
            }
        }

        private async Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RefreshCloudStateCoreAsync(
            string token,
            CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            var operationToken = linked.Token;
            try
            {
                // LoadIfPresent may return null, and the check below treats null like a missing
                // device id.
                var state = await Task.Run(stateStore.LoadIfPresent, operationToken).ConfigureAwait(false);
                operationToken.ThrowIfCancellationRequested();

                // A refresh is allowed only for a registered device that has no rebind credential
                // and no unbind pending.
                if (state?.DeviceId is null || state.RebindCredential is not null || state.UnbindPending)
                {
                    return Failure(ApiStatusCode.Status_Err_Status, "当前状态不允许读取远程支持状态。");
                }

                var response = await cloudClient.ReadDeviceStateAsync(state, token, operationToken).ConfigureAwait(false);
                operationToken.ThrowIfCancellationRequested();
                // A failed response, an empty payload or an unrevoked device is passed back
                // unchanged. Only a revoked result changes local state.
                if (response.Status != ApiStatusCode.Status_Success || response.obj is null || !response.obj.Revoked)
                {
                    return response;
                }
                await Task.Run(() => stateStore.MarkRevoked(response.obj.DeviceId), operationToken).ConfigureAwait(false);
                return response;
            }
            catch (Exception ex) when (IsLocalFailure(ex))
            {
                operationToken.ThrowIfCancellationRequested();
                return Failure(ApiStatusCode.Status_Err_Status, "远程支持状态暂不可用，请稍后重试。");
            }
        }

        public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> UnbindAsync(
            string token,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (lifecycleLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                if (currentOperation is { IsCompleted: false })
                {
                    // Errors from unbinding are reported with the delete act rather than as
                    // registration failures.
                    return Task.FromResult(Report(Constants.const_Del_Computer_Word, ApiStatusCode.Status_Time_Err, "设备操作处理中，请稍后重试。"));
                }
                if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
                {
                    return Task.FromResult(Report(Constants.const_Del_Computer_Word, ApiStatusCode.Status_Token_Err, "身份验证已失效，请重新登录后重试。"));
                }

                var operation = UnbindCoreAsync(token, cancellationToken);
                currentOperation = operation;
                return operation;
            }
        }

        private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> UnbindCoreAsync(
            string token,
            CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            var stopToken = linked.Token;
            try
            {
                // The loaded state is handed to the cloud client even when it is null, without the
                // local checks the other operations apply.
                var state = await Task.Run(stateStore.LoadIfPresent, stopToken).ConfigureAwait(false);
                var response = await cloudClient.UnbindAsync(state, token, stopToken).ConfigureAwait(false);
                stopToken.ThrowIfCancellationRequested();
                if (response.Status != ApiStatusCode.Status_Success || response.obj is null)
                {
                    return response;
                }

                // Local state records the accepted unbind only after the cloud returns success
                // with a payload, using the device id from that payload.
                await Task.Run(() => stateStore.MarkOuterUnbindAccepted(response.obj.DeviceId), stopToken).ConfigureAwait(false);
                return response;
            }
            catch (Exception ex) when (IsLocalFailure(ex))
            {
                stopToken.ThrowIfCancellationRequested();
                return Report(Constants.const_Del_Computer_Word, ApiStatusCode.Status_Err_Status, "远程支持解除失败，请稍后重试。");
            }
        }

        public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportAsync(
            string act,
            bool remoteEnabled,
            string endpointsJson,
            string? token = null,
            CancellationToken cancellationToken = default,
            string[]? macAddressList = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (lifecycleLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                if (currentOperation is { IsCompleted: false })
                {
                    return Task.FromResult(Report(act, ApiStatusCode.Status_Time_Err, "设备操作处理中，请稍后重试。"));
                }
                // The automatic act must come with no token, and the add and delete acts need a
                // token of 1 to 4096 characters. Any other act is rejected here.
                if (!IsValidReportAuthority(act, token))
                {
                    return Task.FromResult(Report(act, ApiStatusCode.Status_Token_Err, "身份验证已失效，请重新登录后重试。"));
                }
                try
                {
                    // An invalid act, flag and endpoint combination throws ArgumentException,
                    // which becomes an Err response before any operation starts.
                    RemoteDeviceCloudClient.ValidateReportTemplate(act, remoteEnabled, endpointsJson);
                }
                catch (ArgumentException)
                {
                    return Task.FromResult(Report(act, ApiStatusCode.Status_Err, "设备状态参数无效。"));
                }

                var operation = ReportCoreAsync(act, remoteEnabled, endpointsJson, token, false, cancellationToken, false, macAddressList);
                currentOperation = operation;
                return operation;
            }
        }

        public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> RetryPendingReportAsync(
            string expectedAct,
            string? token = null,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (lifecycleLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                if (currentOperation is { IsCompleted: false })
                {
                    return Task.FromResult(Report(expectedAct, ApiStatusCode.Status_Time_Err, "设备操作处理中，请稍后重试。"));
                }
                if (!IsValidReportAuthority(expectedAct, token))
                {
                    return Task.FromResult(Report(expectedAct, ApiStatusCode.Status_Token_Err, "身份验证已失效，请重新登录后重试。"));
                }
                // The enabled flag and endpoints are placeholders. With retryPending set, the core
                // method skips creating a report and sends the stored pending one.
                var operation = ReportCoreAsync(expectedAct, false, null, token, true, cancellationToken, false, null);
                currentOperation = operation;
                return operation;
            }
        }

        /// <summary>
        /// The automatic path sends no token, always reports remote support as enabled, and
        /// validates the endpoints before starting.
        /// </summary>
        public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportAutomaticallyAsync(
            string endpointsJson,
            CancellationToken cancellationToken = default,
            string[]? macAddressList = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (lifecycleLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                if (currentOperation is { IsCompleted: false })
                {
                    return Task.FromResult(Report(Constants.const_Automatic_Computer_Word, ApiStatusCode.Status_Time_Err, "设备后台任务处理中，请稍后重试。"));
                }
                try
                {
                    RemoteDeviceCloudClient.ValidateReportTemplate(Constants.const_Automatic_Computer_Word, true, endpointsJson);
                }
                catch (ArgumentException)
                {
                    return Task.FromResult(Report(Constants.const_Automatic_Computer_Word, ApiStatusCode.Status_Err, "远程支持状态同步参数无效。"));
                }
                var operation = ReportCoreAsync(Constants.const_Automatic_Computer_Word, true, endpointsJson, null, false, cancellationToken, true, macAddressList);
                currentOperation = operation;
                return operation;
            }
        }

        private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportCoreAsync(
            string act,
            bool remoteEnabled,
            string? endpointsJson,
            string? token,
            bool retryPending,
            CancellationToken cancellationToken,
            bool automatic,
            string[]? macAddressList)
        {
            // The scope from BeginOperation is disposed together with this method, after the
            // linked token source.
            using var operation = Ipv6Utils.BeginOperation(Ipv6Utils.CurrentOperationId);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            var stopToken = linked.Token;
            RemoteDeviceIdentityStore.Identity? state;
            try
            {
                state = await Task.Run(stateStore.LoadIfPresent, stopToken).ConfigureAwait(false);
                stopToken.ThrowIfCancellationRequested();
                // With no stored identity, the result is no-data rather than a state error.
                if (state is null)
                {
                    return Report(act, ApiStatusCode.Status_NoData, "当前设备没有远程支持登记。");
                }

                Ipv6Utils.LogInfo(Constants.Const_File_RemoteDeviceLog, "Report entered", $"act={act} automatic={automatic} deviceId={state.DeviceId} seq={state.ReportSequence} enabled={state.RemoteEnabled} revoked={state.Revoked} unbindPending={state.UnbindPending} pending={state.PendingReport?.Act}");
                if (automatic)
                {
                    // An automatic report needs a registered device that is not revoked, has no
                    // unbind pending and has remote support enabled.
                    if (state.DeviceId is null || state.Revoked || state.UnbindPending || !state.RemoteEnabled)
                    {
                        return Report(act, ApiStatusCode.Status_NoData, "当前没有启用远程支持的绑定设备。");
                    }
                    // For example, if an automatic report with remote support enabled is still
                    // pending, retryPending becomes true. The stored report is then resent instead
                    // of one built from the new endpointsJson. A pending report for another act,
                    // or one with remote support disabled, blocks the automatic path.
                    if (state.PendingReport is not null)
                    {
                        if (state.PendingReport.Act != Constants.const_Automatic_Computer_Word || !state.PendingReport.RemoteEnabled)
                        {
                            return Report(act, ApiStatusCode.Status_Err_Status, "当前设备状态尚未同步，请先修复远程支持");
                        }
                        retryPending = true;
                    }
                }

                // Applies to every act: a rebind credential left over from an unfinished rebind
                // blocks reports until the rebind completes.
                if (state.DeviceId is null || state.Revoked || state.UnbindPending || state.RebindCredential is not null)
                {
                    return Report(act, ApiStatusCode.Status_Err_Status, "当前设备尚未完成有效重新绑定。");
                }

                if (retryPending)
                {
                    if (state.PendingReport is null)
                    {
                        return Report(act, ApiStatusCode.Status_NoData, "当前设备没有待确认的设备状态。");
                    }
                    // A retry must match the act of the stored report, so an add retry cannot
                    // resend a pending delete.
                    if (state.PendingReport.Act != act)
                    {
                        return Report(act, ApiStatusCode.Status_Err_Status, "当前设备仍有其他待确认登记，请先修复远程支持。");
                    }
                }
                else
                {
                    // The returned state replaces the loaded one, so the send below uses the
                    // report that was just prepared or the one already stored.
                    state = await Task.Run(() => stateStore.CreateReportIfMissing(act, remoteEnabled, endpointsJson!, macAddressList), stopToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (IsLocalFailure(ex))
            {
                stopToken.ThrowIfCancellationRequested();
                Ipv6Utils.LogInfo(Constants.Const_File_RemoteDeviceLog, "Load report state failed", Ipv6Utils.ExceptionSummary(ex));
                return Report(act, ApiStatusCode.Status_Err_Status, "远程支持登记失败，请稍后重试。");
            }
            stopToken.ThrowIfCancellationRequested();
            // Logs the act and sequence of the report that is actually being sent, which may
            // differ from the arguments when a replay happens.
            Ipv6Utils.LogInfo(Constants.Const_File_RemoteDeviceLog, "Sending prepared report", $"act={state.PendingReport?.Act} deviceId={state.DeviceId} seq={state.PendingReport?.ReportSequence} replay={retryPending}");

            JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response;
            try
            {
                response = await cloudClient.SendPendingReportAsync(state, token, stopToken).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                stopToken.ThrowIfCancellationRequested();
                return Report(act, ApiStatusCode.Status_Err_Status, "设备状态参数无效。");
            }
            stopToken.ThrowIfCancellationRequested();
            // A failed send is returned unchanged and the report is not confirmed locally, so it
            // can be sent again through RetryPendingReportAsync.
            if (response.Status != ApiStatusCode.Status_Success)
            {
                return response;
            }
            if (response.obj is null || state.PendingReport is null)
            {
                return Report(act, ApiStatusCode.Status_Err, "设备状态登记失败，请稍后重试。");
            }
            try
            {
                // Marks the pending report as delivered. A failure here leaves the cloud updated
                // but local confirmation missing, which produces a response asking the user to run
                // the repair again.
                await Task.Run(stateStore.ConfirmReportSent, stopToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsLocalFailure(ex))
            {
                stopToken.ThrowIfCancellationRequested();
                Ipv6Utils.LogInfo(Constants.Const_File_RemoteDeviceLog, "Confirm report delivery failed", Ipv6Utils.ExceptionSummary(ex));
                return Report(act, ApiStatusCode.Status_Err_Status, "设备状态同步失败，请再智能修复一次。");
            }
            stopToken.ThrowIfCancellationRequested();

            // The cloud status and payload are kept, and only the message is replaced.
            response.Message = "设备状态登记已完成";
            return response;
        }

        public ValueTask DisposeAsync()
        {
            lock (lifecycleLock)
            {
                // Only the first call starts disposal. Later calls get the same task, so disposal
                // happens once however many times it is called.
                if (disposeTask is null)
                {
                    disposing = true;
                    // The operation is captured under the lock. Because disposing is already true,
                    // no newer operation can be started in its place.
                    var operation = currentOperation;
                    // Runs outside the lock, so the cancellation callbacks triggered by Cancel do
                    // not execute while lifecycleLock is held.
                    disposeTask = Task.Run(() => DisposeAfterOperationAsync(operation));
                }
                return new ValueTask(disposeTask);
            }
        }

        private async Task DisposeAfterOperationAsync(Task? operation)
        {
            try
            {
                // Cancels the linked token of any running core method. The operation is then
                // awaited so the client is not disposed while a request is still using it.
                disposed.Cancel();
                if (operation is not null)
                {
                    try
                    {
                        // Cancellation from the operation is expected and swallowed. Any other
                        // exception propagates through the dispose task after the finally block
                        // has run.
                        await operation.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
            finally
            {
                cloudClient.Dispose();
                disposed.Dispose();
            }
        }

        private static bool IsLocalFailure(Exception ex)
        {
            // ObjectDisposedException derives from InvalidOperationException, so it also counts as
            // a local failure. OperationCanceledException does not, and propagates.
            return ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or InvalidOperationException;
        }

        private static bool IsValidReportAuthority(string act, string? token)
        {
            // Decides which token each act requires; an unknown act always fails.
            return act switch
            {
                Constants.const_Automatic_Computer_Word => token is null,
                Constants.const_Add_Computer_Word or Constants.const_Del_Computer_Word => !string.IsNullOrWhiteSpace(token) && token.Length <= 4096,
                _ => false
            };
        }

        /// <summary>
        /// Builds a terminal report response and logs it. Every act other than add or delete is
        /// labelled as the automatic act in the response.
        /// </summary>
        private static JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> Report(string actual, string status, string message)
        {
            var response = new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
            {
                // Never let a diagnostic label become an untrusted response contract.
                Act = actual is Constants.const_Add_Computer_Word or Constants.const_Del_Computer_Word ? actual : Constants.const_Automatic_Computer_Word,
                Status = status,
                Message = message
            };
            Ipv6Utils.LogInfo(Constants.Const_File_RemoteDeviceLog, "Report terminal", $"act={response.Act} status={status} message={message}");
            return response;
        }

        /// <summary>
        /// Builds a terminal registration response, always labelled with the add act, and logs its
        /// status and message.
        /// </summary>
        private static JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> Failure(string status, string message)
        {
            Ipv6Utils.LogInfo(Constants.Const_File_RemoteDeviceLog, "Start terminal", $"status={status} message={message}");
            return new JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>
            {
                Act = Constants.Const_Add_Computer_Word,
                Status = status,
                Message = message
            };
        }
    }
}
