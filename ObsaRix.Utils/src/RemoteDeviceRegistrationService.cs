/*
 * Coordinates a device's cloud registration, rebinding, unbinding and discovery reports, keeping a
 * local identity store and the cloud client in step. Each public entry point takes the lock,
 * refuses work if disposal has begun or another operation is still running, checks its arguments,
 * then starts a private core task and records it as the single running operation. The core tasks
 * load the local identity on the thread pool, call the cloud, and save the cloud's confirmation
 * back to the store under the same lock. Disposal cancels the running operation through a shared
 * token source, waits for it, and then disposes the client and the token source.
 */
using System.IO;
using Newtonsoft.Json;
using CalteTra.Model;

namespace ObsaRix.Utils;

public sealed class RemoteDeviceRegistrationService : IAsyncDisposable
{
    /// <summary>
    /// Guards the running-operation task, the stopping task and the stopping flag, and also
    /// serializes every write to the identity store so that no write starts after disposal has been
    /// flagged.
    /// </summary>
    private readonly object _mObject = new();
    private readonly RemoteDeviceIdentityStore _mRemoteDeviceIdentityStore;
    private readonly RemoteDeviceCloudClient _mRemoteDeviceCloudClient;
    /// <summary>
    /// Cancelled only by disposal; every core operation links its caller's token to this one, so
    /// disposal cancels whatever is running.
    /// </summary>
    private readonly CancellationTokenSource _mCancellationTokenSource = new();
    /// <summary>
    /// The most recently started operation; a new operation is refused while this task is not yet
    /// complete, which keeps at most one operation running at a time.
    /// </summary>
    private Task? _mTaskOperation;
    /// <summary>
    /// Set once by the first DisposeAsync call; later calls return a ValueTask wrapping this same
    /// task.
    /// </summary>
    private Task? _mTaskStopping;
    /// <summary>
    /// Once true, public methods throw ObjectDisposedException and pending store writes throw
    /// OperationCanceledException instead of writing.
    /// </summary>
    private bool _mBooleanStopping;

    /// <summary>
    /// Builds a store for the given owner id and a new cloud client; the service owns the client
    /// and disposes it when stopping.
    /// </summary>
    public RemoteDeviceRegistrationService(int ownerUserId)
        : this(new RemoteDeviceIdentityStore(ownerUserId), new RemoteDeviceCloudClient())
    {
    }

    /// <summary>
    /// Lets callers supply both collaborators; either being null throws ArgumentNullException
    /// before any field is set.
    /// </summary>
    internal RemoteDeviceRegistrationService(
        RemoteDeviceIdentityStore identityStore,
        RemoteDeviceCloudClient cloudClient)
    {
        ArgumentNullException.ThrowIfNull(identityStore);
        ArgumentNullException.ThrowIfNull(cloudClient);

        _mRemoteDeviceIdentityStore = identityStore;
        _mRemoteDeviceCloudClient = cloudClient;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: busy, then token, then computer id,
    /// then device name. For example a valid token with computerId 0 returns Status_NoPermission
    /// even if the device name is also invalid. Failures come back as completed tasks rather than
    /// exceptions; only a cancelled caller token or disposal throws.
    /// </summary>
    public Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RegisterAsync(
        string token,
        string deviceName,
        CancellationToken cancellationToken = default,
        int computerId = 0,
        bool rebind = false)
    {
        // A caller token that is already cancelled throws here, before the lock is taken and
        // before any task is recorded.
        cancellationToken.ThrowIfCancellationRequested();

        lock (_mObject)
        {
            ObjectDisposedException.ThrowIf(_mBooleanStopping, this);
            // A running operation yields a completed Status_Time_Err result instead of waiting, so
            // callers must retry after the current task finishes.
            if (_mTaskOperation is { IsCompleted: false })
            {
                return Task.FromResult(Failure(
                    ApiStatusCode.Status_Time_Err,
                    "设备操作正在进行，请等待当前操作完成。"));
            }

            // Validate synchronously before starting the operation.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
            {
                return Task.FromResult(Failure(
                    ApiStatusCode.Status_Token_Err,
                    "请先登录有效的云端管理员账号。"));
            }

            if (computerId <= 0)
            {
                return Task.FromResult(Failure(
                    ApiStatusCode.Status_NoPermission,
                    "请先完成本机电脑授权。"));
            }

            // Rejects names that are blank, longer than 100 characters or that contain any control
            // character such as a tab or newline.
            if (string.IsNullOrWhiteSpace(deviceName)
                || deviceName.Length > 100
                || deviceName.Any(char.IsControl))
            {
                return Task.FromResult(Failure(
                    ApiStatusCode.Status_Err,
                    "设备名称应为1～100字符，且不能包含控制字符。"));
            }

            // The task is recorded inside the lock so that a second call arriving now sees it as
            // incomplete and is refused.
            Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> operation =
                RegisterCoreAsync(token, deviceName, computerId, cancellationToken, rebind);
            _mTaskOperation = operation;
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
        // The linked source fires when either the caller cancels or disposal cancels the shared
        // source; it is disposed when this method completes.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _mCancellationTokenSource.Token);
        CancellationToken operationToken = linkedCancellation.Token;

        RemoteDeviceIdentityStore.Identity identity;
        try
        {
            // Rebinding needs an existing identity that has a device id and no unconfirmed unbind;
            // a fresh registration instead loads or creates the identity.
            if (rebind)
            {
                // Store access runs on the thread pool; the token passed to Task.Run only stops
                // the delegate from starting, not a load already under way.
                RemoteDeviceIdentityStore.Identity? existingIdentity = await Task.Run(
                    _mRemoteDeviceIdentityStore.LoadIfPresent,
                    operationToken).ConfigureAwait(false);
                if (existingIdentity == null
                    || !existingIdentity.DeviceId.HasValue
                    || existingIdentity.UnbindPending)
                {
                    return Failure(
                        ApiStatusCode.Status_Err_Status,
                        "没有可重新绑定的本机设备，或解绑结果尚未确认。");
                }

                identity = existingIdentity;
                // With no expected authorization version recorded yet, the cloud state is read
                // first and the rebind is prepared only if the cloud reports the device as
                // revoked. If a version is already recorded, the earlier preparation is reused and
                // the cloud read is skipped.
                if (!identity.RebindExpectedAuthorizationVersion.HasValue)
                {
                    JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> state =
                        await _mRemoteDeviceCloudClient.ReadDeviceStateAsync(
                            identity,
                            token,
                            operationToken).ConfigureAwait(false);
                    if (state.Status != ApiStatusCode.Status_Success || state.obj == null)
                        return Failure(state.Status, state.Message);

                    if (!state.obj.Revoked)
                    {
                        return Failure(
                            ApiStatusCode.Status_Err_Status,
                            "此设备当前未解绑，请刷新设备状态后继续。");
                    }

                    // The cloud's current authorization version is handed to PrepareRebind, and
                    // the returned identity carries it forward into the register call below.
                    long authorizationVersion = state.obj.AuthorizationVersion;
                    identity = await Task.Run(
                        () => _mRemoteDeviceIdentityStore.PrepareRebind(
                            existingIdentity,
                            authorizationVersion),
                        operationToken).ConfigureAwait(false);
                }
            }
            else
            {
                identity = await Task.Run(
                    _mRemoteDeviceIdentityStore.LoadOrCreate,
                    operationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (IsLocalStorageFailure(exception))
        {
            // If the storage exception came from cancellation racing with the store, this turns
            // the result back into cancellation rather than a storage failure message.
            operationToken.ThrowIfCancellationRequested();
            return Failure(
                ApiStatusCode.Status_Err_Status,
                "本机设备身份读取或创建失败，已保留原记录，请检查存储权限或处理身份恢复。");
        }

        operationToken.ThrowIfCancellationRequested();
        // Registration is blocked while an unbind is unconfirmed. A non-rebind registration is
        // also blocked while a report or a rebind expectation is still pending, so a pending
        // report has to be retried before a fresh registration is sent.
        if (identity.UnbindPending
            || (!rebind
                && (identity.PendingReport != null
                    || identity.RebindExpectedAuthorizationVersion.HasValue)))
        {
            return Failure(
                ApiStatusCode.Status_Err_Status,
                "设备仍有待确认上报，请先重试原上报，再进行登记。");
        }

        // Sends the installation id together with the device id and the expected authorization
        // version, so a rebind can be matched against the state prepared above.
        JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> response =
            await _mRemoteDeviceCloudClient.RegisterAsync(
                token,
                identity.InstallationId,
                deviceName,
                operationToken,
                computerId,
                rebind,
                identity.DeviceId,
                identity.RebindExpectedAuthorizationVersion).ConfigureAwait(false);

        operationToken.ThrowIfCancellationRequested();
        if (response.Status != ApiStatusCode.Status_Success)
        {
            // Only these three rejection statuses discard the prepared rebind; any other failure,
            // such as a timeout, keeps it so the same rebind can be retried with the same expected
            // version.
            if (rebind
                && (string.Equals(response.Status, ApiStatusCode.Status_NoData, StringComparison.Ordinal)
                    || string.Equals(response.Status, ApiStatusCode.Status_NoPermission, StringComparison.Ordinal)
                    || string.Equals(response.Status, ApiStatusCode.Status_Err_Status, StringComparison.Ordinal)))
            {
                await Task.Run(
                    () => _mRemoteDeviceIdentityStore.DiscardRejectedRebind(identity),
                    operationToken).ConfigureAwait(false);
            }

            // Cloud failures are returned as they are, with their own status and message.
            return response;
        }

        // A success status with no payload is treated as unconfirmed, and nothing is saved
        // locally.
        if (response.obj == null)
        {
            return Failure(
                ApiStatusCode.Status_Err,
                "云端未返回有效设备确认，登记结果尚未确认。");
        }

        try
        {
            await Task.Run(
                () =>
                {
                    // Taking the lock and rechecking the stopping flag means that once
                    // DisposeAsync has set the flag, no save starts; a save already inside the
                    // lock finishes before disposal can proceed past its own lock.
                    lock (_mObject)
                    {
                        operationToken.ThrowIfCancellationRequested();
                        if (_mBooleanStopping)
                            throw new OperationCanceledException(operationToken);

                        _mRemoteDeviceIdentityStore.SaveRegistration(
                            identity,
                            response.obj!,
                            rebind);
                    }
                },
                operationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsLocalStorageFailure(exception))
        {
            // Reaching here means the cloud accepted the registration but it was not recorded
            // locally; the message tells the user to keep the existing identity and retry with it.
            operationToken.ThrowIfCancellationRequested();
            return Failure(
                ApiStatusCode.Status_Err_Status, "云端已确认登记，但本机确认保存失败；请保留原身份，检查存储后使用原身份重试。"
                    );
        }

        operationToken.ThrowIfCancellationRequested();
        return response;
    }

    /// <summary>
    /// Checks the cloud's view of an already registered device and records a cloud-side revocation
    /// locally. It follows the same busy and token checks as registration, but it does not require
    /// a computer id or a device name.
    /// </summary>
    public Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RefreshCloudStateAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_mObject)
        {
            ObjectDisposedException.ThrowIf(_mBooleanStopping, this);
            if (_mTaskOperation is { IsCompleted: false })
            {
                return Task.FromResult(Failure(
                    ApiStatusCode.Status_Time_Err,
                    "设备操作正在进行，请等待后重试云端状态核对。"));
            }
            if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
            {
                return Task.FromResult(Failure(
                    ApiStatusCode.Status_Token_Err,
                    "请先登录有效云端账号。"));
            }

            Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> operation =
                RefreshCloudStateCoreAsync(token, cancellationToken);
            _mTaskOperation = operation;
            return operation;
        }
    }

    private async Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RefreshCloudStateCoreAsync(
        string token,
        CancellationToken cancellationToken)
    {
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _mCancellationTokenSource.Token);
        CancellationToken operationToken = linkedCancellation.Token;

        RemoteDeviceIdentityStore.Identity? identity;
        try
        {
            identity = await Task.Run(
                _mRemoteDeviceIdentityStore.LoadIfPresent,
                operationToken).ConfigureAwait(false);
            operationToken.ThrowIfCancellationRequested();
            // Refreshing needs a registered device with no rebind or unbind awaiting confirmation;
            // otherwise it returns without contacting the cloud.
            if (identity == null
                || !identity.DeviceId.HasValue
                || identity.RebindExpectedAuthorizationVersion.HasValue
                || identity.UnbindPending)
            {
                return Failure(
                    ApiStatusCode.Status_Err_Status,
                    "设备未登记或绑定/解绑仍在确认，请先处理原操作。");
            }

            JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> response =
                await _mRemoteDeviceCloudClient.ReadDeviceStateAsync(
                    identity,
                    token,
                    operationToken).ConfigureAwait(false);
            operationToken.ThrowIfCancellationRequested();
            // Only a successful read that says the device is revoked changes local state; every
            // other answer, including a success that is not revoked, is returned unchanged.
            if (response.Status != ApiStatusCode.Status_Success
                || response.obj == null
                || !response.obj.Revoked)
            {
                return response;
            }

            await Task.Run(
                () =>
                {
                    lock (_mObject)
                    {
                        operationToken.ThrowIfCancellationRequested();
                        if (_mBooleanStopping)
                            throw new OperationCanceledException(operationToken);
                        // Stores the cloud's revocation, which later makes reports refuse to send
                        // and lets the rebind path proceed.
                        _mRemoteDeviceIdentityStore.SaveCloudRevocation(identity, response.obj);
                    }
                },
                operationToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception exception) when (IsLocalStorageFailure(exception))
        {
            operationToken.ThrowIfCancellationRequested();
            return Failure(
                ApiStatusCode.Status_Err_Status,
                "云端状态核对或本机确认保存未完成，请检查存储后重试；未自动重新绑定。");
        }
    }

    /// <summary>
    /// Unbinds the registered device. Failures use ReportFailure with act "Unbind", which that
    /// helper maps to "ReportSnapshot" in the response's Act field.
    /// </summary>
    public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> UnbindAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_mObject)
        {
            ObjectDisposedException.ThrowIf(_mBooleanStopping, this);
            if (_mTaskOperation is { IsCompleted: false })
            {
                return Task.FromResult(ReportFailure(
                    "Unbind",
                    ApiStatusCode.Status_Time_Err,
                    "设备操作正在进行，请稍后重试解绑。"));
            }
            if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
            {
                return Task.FromResult(ReportFailure(
                    "Unbind",
                    ApiStatusCode.Status_Token_Err,
                    "请先登录有效云端账号。"));
            }

            Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> operation =
                UnbindCoreAsync(token, cancellationToken);
            _mTaskOperation = operation;
            return operation;
        }
    }

    private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> UnbindCoreAsync(
        string token,
        CancellationToken cancellationToken)
    {
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _mCancellationTokenSource.Token);
        CancellationToken operationToken = linkedCancellation.Token;

        RemoteDeviceIdentityStore.Identity identity;
        try
        {
            // PrepareUnbind runs under the lock, so it records the unbind intent before the cloud
            // call; if the call then fails, the intent stays recorded and blocks registration and
            // reporting until an unbind is confirmed.
            identity = await Task.Run(
                () =>
                {
                    lock (_mObject)
                    {
                        operationToken.ThrowIfCancellationRequested();
                        if (_mBooleanStopping)
                            throw new OperationCanceledException(operationToken);
                        return _mRemoteDeviceIdentityStore.PrepareUnbind();
                    }
                },
                operationToken).ConfigureAwait(false);

            JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response =
                await _mRemoteDeviceCloudClient.UnbindAsync(
                    identity,
                    token,
                    operationToken).ConfigureAwait(false);
            operationToken.ThrowIfCancellationRequested();
            // A failed or payload-less unbind response is returned without saving, which leaves
            // the prepared unbind in place for a retry.
            if (response.Status != ApiStatusCode.Status_Success || response.obj == null)
                return response;

            await Task.Run(
                () =>
                {
                    lock (_mObject)
                    {
                        operationToken.ThrowIfCancellationRequested();
                        if (_mBooleanStopping)
                            throw new OperationCanceledException(operationToken);
                        _mRemoteDeviceIdentityStore.SaveUnbindConfirmation(
                            identity,
                            response.obj);
                    }
                },
                operationToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception exception) when (IsLocalStorageFailure(exception))
        {
            operationToken.ThrowIfCancellationRequested();
            return ReportFailure(
                "Unbind",
                ApiStatusCode.Status_Err_Status,
                "解绑未确认完成，请保留原身份并检查存储后重试解绑。");
        }
    }

    /// <summary>
    /// Starts a user-requested report. The act must be one of the three report acts and the
    /// template must pass the client's validation while the lock is still held, so invalid input
    /// never creates a pending record.
    /// </summary>
    public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportAsync(
        string act,
        bool remoteEnabled,
        string endpointsJson,
        string? token = null,
        CancellationToken cancellationToken = default,
        string[]? macAddressList = null)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_mObject)
        {
            ObjectDisposedException.ThrowIf(_mBooleanStopping, this);
            if (_mTaskOperation is { IsCompleted: false })
            {
                return Task.FromResult(ReportFailure(
                    act,
                    ApiStatusCode.Status_Time_Err,
                    "设备操作正在进行，请等待当前操作完成。"));
            }
            if (!HasValidReportToken(act, token))
            {
                return Task.FromResult(ReportFailure(
                    act,
                    ApiStatusCode.Status_Token_Err,
                    "设备上报及开关操作需要有效云端登录信息。"));
            }
            try
            {
                RemoteDeviceCloudClient.ValidateReportTemplate(
                    act,
                    remoteEnabled,
                    endpointsJson);
            }
            catch (ArgumentException)
            {
                return Task.FromResult(ReportFailure(
                    act,
                    ApiStatusCode.Status_Err,
                    "上报操作或候选不符合规则，请检查后重试。"));
            }

            Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> operation =
                ReportCoreAsync(
                    act,
                    remoteEnabled,
                    endpointsJson,
                    token,
                    retryOnly: false,
                    cancellationToken,
                    macAddressList: macAddressList);
            _mTaskOperation = operation;
            return operation;
        }
    }

    /// <summary>
    /// Resends the stored pending report without preparing a new one. The act given here must match
    /// the stored act, and that comparison is made later inside ReportCoreAsync after the identity
    /// has been loaded.
    /// </summary>
    public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> RetryPendingReportAsync(
        string expectedAct,
        string? token = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_mObject)
        {
            ObjectDisposedException.ThrowIf(_mBooleanStopping, this);
            if (_mTaskOperation is { IsCompleted: false })
            {
                return Task.FromResult(ReportFailure(
                    expectedAct,
                    ApiStatusCode.Status_Time_Err,
                    "设备操作正在进行，请等待当前操作完成。"));
            }
            if (!HasValidReportToken(expectedAct, token))
            {
                return Task.FromResult(ReportFailure(
                    expectedAct,
                    ApiStatusCode.Status_Token_Err,
                    "重试操作或云端登录信息不正确。"));
            }

            // Passes remoteEnabled false and a null template because a retry never prepares
            // content; the stored pending report supplies both.
            Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> operation =
                ReportCoreAsync(
                    expectedAct,
                    false,
                    null,
                    token,
                    retryOnly: true,
                    cancellationToken);
            _mTaskOperation = operation;
            return operation;
        }
    }

    /// <summary>
    /// Background variant: it always reports ReportSnapshot with remote access enabled, never
    /// creates an identity and never turns discovery on by itself.
    /// </summary>
    public Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportAutomaticallyAsync(
        string endpointsJson,
        string token,
        CancellationToken cancellationToken = default,
        string[]? macAddressList = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_mObject)
        {
            ObjectDisposedException.ThrowIf(_mBooleanStopping, this);
            if (_mTaskOperation is { IsCompleted: false })
            {
                return Task.FromResult(ReportFailure(
                    "ReportSnapshot",
                    ApiStatusCode.Status_Time_Err,
                    "设备操作正在进行。"));
            }
            if (!HasValidReportToken("ReportSnapshot", token))
            {
                return Task.FromResult(ReportFailure(
                    "ReportSnapshot",
                    ApiStatusCode.Status_Token_Err,
                    "请先登录有效云端账号。"));
            }
            try
            {
                RemoteDeviceCloudClient.ValidateReportTemplate(
                    "ReportSnapshot",
                    true,
                    endpointsJson);
            }
            catch (ArgumentException)
            {
                return Task.FromResult(ReportFailure(
                    "ReportSnapshot",
                    ApiStatusCode.Status_Err,
                    "后台候选不符合规则，未创建待发或联网。"));
            }

            Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> operation =
                ReportCoreAsync(
                    "ReportSnapshot",
                    true,
                    endpointsJson,
                    token,
                    retryOnly: false,
                    cancellationToken,
                    automatic: true,
                    macAddressList: macAddressList);
            _mTaskOperation = operation;
            return operation;
        }
    }

    /// <summary>
    /// Shared pipeline for all three report entry points: load the identity, apply the state gates,
    /// either prepare a new pending report or reuse the stored one, send it, then save the
    /// confirmation. Because a pending report is persisted before sending, a failure at any later
    /// step leaves a record that RetryPendingReportAsync can resend unchanged.
    /// </summary>
    private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportCoreAsync(
        string act,
        bool remoteEnabled,
        string? endpointsJson,
        string? token,
        bool retryOnly,
        CancellationToken cancellationToken,
        bool automatic = false,
        string[]? macAddressList = null)
    {
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _mCancellationTokenSource.Token);
        CancellationToken operationToken = linkedCancellation.Token;

        RemoteDeviceIdentityStore.Identity identity;
        try
        {
            // The automatic path uses LoadIfPresent, so a missing identity gives the NoData result
            // below; the other paths use LoadOrCreate.
            identity = await Task.Run(
                () => automatic
                    ? _mRemoteDeviceIdentityStore.LoadIfPresent()
                    : _mRemoteDeviceIdentityStore.LoadOrCreate(),
                operationToken).ConfigureAwait(false);
            operationToken.ThrowIfCancellationRequested();

            if (identity == null)
            {
                return ReportFailure(
                    act,
                    ApiStatusCode.Status_NoData,
                    "尚无设备身份，后台不自动登记。");
            }

            // Background reports proceed only for a registered, unrevoked device that has no
            // unbind pending and has remote access enabled by the user.
            if (automatic)
            {
                if (!identity.DeviceId.HasValue
                    || identity.Revoked
                    || identity.UnbindPending
                    || !identity.RemoteEnabled)
                {
                    return ReportFailure(
                        act,
                        ApiStatusCode.Status_NoData,
                        "设备尚未启用发现，后台不自动开启。");
                }

                // A stored pending report blocks the background path unless it is itself an
                // enabled ReportSnapshot. For example, a pending DisableDiscovery stops background
                // reporting until the user resolves it.
                if (identity.PendingReport != null)
                {
                    if (!string.Equals(
                            identity.PendingReport.Act,
                            "ReportSnapshot",
                            StringComparison.Ordinal)
                        || !identity.PendingReport.RemoteEnabled)
                    {
                        return ReportFailure(
                            act,
                            ApiStatusCode.Status_Err_Status,
                            "存在需用户确认的原操作，后台已暂停本轮上报。");
                    }

                    // The stored snapshot is resent instead of preparing the current content; the
                    // current content is compared against it after confirmation.
                    retryOnly = true;
                }
            }

            // This applies to every path: an unregistered, revoked or unbind-pending device, or
            // one with a rebind awaiting confirmation, cannot report, and nothing is registered or
            // restored automatically.
            if (!identity.DeviceId.HasValue
                || identity.Revoked
                || identity.UnbindPending
                || identity.RebindExpectedAuthorizationVersion.HasValue)
            {
                return ReportFailure(
                    act,
                    ApiStatusCode.Status_Err_Status,
                    "设备尚未登记或已撤销，不能上报；不会自动登记或恢复。");
            }

            if (retryOnly)
            {
                if (identity.PendingReport == null)
                {
                    return ReportFailure(
                        act,
                        ApiStatusCode.Status_NoData,
                        "当前没有待确认上报，未分配新序号。");
                }
                // A retry must match the act that was stored; retrying "EnableDiscovery" against a
                // stored "DisableDiscovery" is refused rather than sending the other act.
                if (!string.Equals(
                        identity.PendingReport.Act,
                        act,
                        StringComparison.Ordinal))
                {
                    return ReportFailure(
                        act,
                        ApiStatusCode.Status_Err_Status,
                        "原待发操作与本次重试不一致，请先处理原操作。");
                }
            }
            else
            {
                // Copied into a separate local so the lambda reads the identity that was loaded,
                // not the variable that receives PrepareReport's result.
                RemoteDeviceIdentityStore.Identity identityBeforePrepare = identity;
                identity = await Task.Run(
                    () =>
                    {
                        lock (_mObject)
                        {
                            operationToken.ThrowIfCancellationRequested();
                            if (_mBooleanStopping)
                                throw new OperationCanceledException(operationToken);
                            // The template is non-null on this path because every caller that
                            // reaches here with retryOnly false passes the template it validated.
                            return _mRemoteDeviceIdentityStore.PrepareReport(
                                identityBeforePrepare,
                                act,
                                remoteEnabled,
                                endpointsJson!,
                                macAddressList);
                        }
                    },
                    operationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (IsLocalStorageFailure(exception))
        {
            operationToken.ThrowIfCancellationRequested();
            return ReportFailure(
                act,
                ApiStatusCode.Status_Err_Status,
                "本机身份读取或待发准备失败，请检查存储并先处理原待发；未发送请求。");
        }

        operationToken.ThrowIfCancellationRequested();
        JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response;
        try
        {
            // An ArgumentException from the client means the stored content or device state was
            // rejected before sending; the pending record is kept rather than given a new sequence
            // number.
            response = await _mRemoteDeviceCloudClient.SendPendingReportAsync(
                identity,
                token,
                operationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            operationToken.ThrowIfCancellationRequested();
            return ReportFailure(
                act,
                ApiStatusCode.Status_Err_Status,
                "原待发内容或设备状态不符合发送条件，请保留记录并处理，不能改序号绕过。");
        }

        operationToken.ThrowIfCancellationRequested();
        // Failure statuses from the cloud are returned as they are, and the pending record stays
        // in place for a retry.
        if (response.Status != ApiStatusCode.Status_Success)
            return response;

        // Both the cloud's confirmation and the local pending report are required before anything
        // can be saved.
        if (response.obj == null || identity.PendingReport == null)
        {
            return ReportFailure(
                act,
                ApiStatusCode.Status_Err,
                "设备更新缺少有效确认，原待发记录保留。");
        }

        try
        {
            await Task.Run(
                () =>
                {
                    lock (_mObject)
                    {
                        operationToken.ThrowIfCancellationRequested();
                        if (_mBooleanStopping)
                            throw new OperationCanceledException(operationToken);
                        // Saves the confirmation against the specific pending report that was
                        // sent, using the same lock and stopping check as the other store writes.
                        _mRemoteDeviceIdentityStore.SaveReportConfirmation(
                            identity,
                            identity.PendingReport,
                            response.obj);
                    }
                },
                operationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsLocalStorageFailure(exception))
        {
            operationToken.ThrowIfCancellationRequested();
            return ReportFailure(
                act,
                ApiStatusCode.Status_Err_Status,
                "云端已确认更新，但本机确认保存失败；请检查存储后重试原待发记录。");
        }

        operationToken.ThrowIfCancellationRequested();
        if (automatic)
        {
            // The confirmed pending report may differ from the content requested now.
            RemoteDeviceIdentityStore.PendingReport currentPending =
                identity.PendingReport;
            // Rebuilds the MAC list of the confirmed report; a null JSON string becomes "[]", and
            // a null deserialization result becomes an empty array.
            string[] currentMacs = JsonConvert.DeserializeObject<string[]>(
                currentPending.MacAddressListJson ?? "[]") ?? [];
            string currentKey = RemoteDeviceReportScheduler.CreateContentKey(
                currentPending.EndpointsJson,
                currentMacs);
            // A null list requested now is treated as an empty list, so a null list and an empty
            // list produce the same content key.
            string requestedKey = RemoteDeviceReportScheduler.CreateContentKey(
                endpointsJson!,
                macAddressList ?? []);
            // If the resent older snapshot differs from the content requested now, the caller gets
            // Status_Time_Err, so the current content still has to be reported in a later round.
            if (!string.Equals(currentKey, requestedKey, StringComparison.Ordinal))
            {
                return ReportFailure(
                    act,
                    ApiStatusCode.Status_Time_Err,
                    "原待发已确认，等待上报当前连接信息。");
            }
        }

        // A success message replaces the cloud's message, stating that confirmation alone does not
        // show reachability or authorization.
        response.Message = "设备更新已确认并保存，不代表外网可达或NAS已授权。";
        return response;
    }

    /// <summary>
    /// Safe to call repeatedly: only the first call flags stopping and starts the stop sequence,
    /// and every call returns a ValueTask wrapping the same stopping task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task operationTask;

        lock (_mObject)
        {
            if (_mTaskStopping == null)
            {
                _mBooleanStopping = true;
                operationTask = _mTaskOperation ?? Task.CompletedTask;
                // The stop sequence runs on the thread pool, so the lock is released before
                // cancellation callbacks run and before the operation is awaited.
                _mTaskStopping = Task.Run(() => StopCoreAsync(operationTask));
            }

            return new ValueTask(_mTaskStopping);
        }
    }

    private async Task StopCoreAsync(Task operationTask)
    {
        try
        {
            _mCancellationTokenSource.Cancel();
            try
            {
                // Cancellation is expected here and swallowed; any other fault from the operation
                // propagates out of the stopping task, after the finally block has run.
                await operationTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected once the running operation has been cancelled.
            }
        }
        finally
        {
            // Disposed only after the operation has settled, so an in-flight call does not find
            // its client or token source already disposed.
            _mRemoteDeviceCloudClient.Dispose();
            _mCancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// True only when the act is one of the three report acts and the token is non-blank with at
    /// most 4096 characters. For example, act "Unbind" with a valid token returns false.
    /// </summary>
    private static bool HasValidReportToken(string act, string? token)
    {
        return (string.Equals(act, "ReportSnapshot", StringComparison.Ordinal)
                || string.Equals(act, "EnableDiscovery", StringComparison.Ordinal)
                || string.Equals(act, "DisableDiscovery", StringComparison.Ordinal))
               && !string.IsNullOrWhiteSpace(token)
               && token.Length <= 4096;
    }

    /// <summary>
    /// Builds a failure result whose Act is EnableDiscovery or DisableDiscovery when given one of
    /// those, and ReportSnapshot for any other act, including "Unbind".
    /// </summary>
    private static JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> ReportFailure(
        string act,
        string status,
        string message)
    {
        return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
        {
            Act = act == "EnableDiscovery"
                || act == "DisableDiscovery"
                ? act
                : "ReportSnapshot",
            Status = status,
            Message = message
        };
    }

    /// <summary>
    /// Storage-related exceptions become user-facing failure results through the catch filters; any
    /// exception type not listed here propagates to the caller.
    /// </summary>
    private static bool IsLocalStorageFailure(Exception exception)
    {
        return exception is IOException
            or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException
            or InvalidOperationException;
    }

    /// <summary>
    /// Failure results for the register and refresh paths always carry Act "Register", whichever of
    /// the two produced them.
    /// </summary>
    private static JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData> Failure(
        string status,
        string message)
    {
        return new JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>
        {
            Act = "Register",
            Status = status,
            Message = message
        };
    }
}
