/*
 * Runs a background loop that sends device presence messages at a fixed interval, 60 seconds
 * through the public constructor, once the previous instance's stop task has finished. Each tick
 * reads the stored identity and sends "StartPresence" until one succeeds, then "Heartbeat". It
 * reports offline when the website stops, the discovery revision changes, or the identity is
 * disabled or replaced, and again when the loop ends. SetWebsiteRunning and RefreshDiscoveryState
 * bump a revision under a lock and release a semaphore to wake the loop early. Only the loop task
 * touches the per-session fields. StopAsync cancels the loop and returns its task, which ends
 * after the final offline report, and DisposeAsync awaits that before freeing resources.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Utils
{
    /// <summary>按 60 秒固定节拍发送设备心跳。</summary>
    public sealed class RemoteDevicePresenceService : IAsyncDisposable
    {
        private readonly Func<RemoteDeviceIdentityStore.Identity> _mFuncReadIdentity;
        private readonly Func<RemoteDeviceIdentityStore.Identity> _mFuncAllocateIdentity;
        private readonly Func<RemoteDeviceIdentityStore.Identity, string, CancellationToken, Task<string>> _mFuncSendPresence;
        private readonly CancellationTokenSource _mCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// The maximum count of one, plus releasing only at zero, collapses any number of change
        /// signals into a single early wake-up.
        /// </summary>
        private readonly SemaphoreSlim _mSemaphoreSlim = new SemaphoreSlim(0, 1);
        private readonly object _mObject = new object();
        private readonly RemoteDeviceCloudClient _mRemoteDeviceCloudClient;
        private readonly TimeSpan _mTimeSpan;
        private readonly Task _mTask;
        /// <summary>
        /// It starts at -1, so the first tick never matches the website revision and begins with an
        /// offline report, which does nothing while no identity is held.
        /// </summary>
        private long _mInt64ObservedRevision = -1;
        private bool _mBooleanWebsiteRunning;
        private long _mInt64WebsiteRevision;
        private bool _mBooleanStopping;
        private bool _mBooleanDisposed;
        private RemoteDeviceIdentityStore.Identity _mIdentity;
        private bool _mBooleanStarted;
        private bool _mBooleanRejected;
        private string _mStringLastStatus;

        public RemoteDevicePresenceService(int ownerUserId, bool websiteRunning, Task previousStop, string token)
        {
            RemoteDeviceIdentityStore mRemoteDeviceIdentityStore = new RemoteDeviceIdentityStore(ownerUserId);
            _mRemoteDeviceCloudClient = new RemoteDeviceCloudClient();
            _mFuncReadIdentity = mRemoteDeviceIdentityStore.LoadIfPresent;
            _mFuncAllocateIdentity = mRemoteDeviceIdentityStore.AllocatePresenceGeneration;
            _mFuncSendPresence = (identity, act, cancellationToken) => _mRemoteDeviceCloudClient.SendPresenceAsync(identity, act, token, cancellationToken);
            _mBooleanWebsiteRunning = websiteRunning;
            _mTimeSpan = TimeSpan.FromSeconds(60);
            _mTask = Task.Run(() => RunAsync(previousStop));
        }

        /// <summary>
        /// This constructor leaves the website flag false and the cloud client null, so nothing is
        /// sent until SetWebsiteRunning(true), and DisposeAsync has no client to dispose.
        /// </summary>
        internal RemoteDevicePresenceService(Func<RemoteDeviceIdentityStore.Identity> readIdentity, Func<RemoteDeviceIdentityStore.Identity> allocateIdentity, Func<RemoteDeviceIdentityStore.Identity, string, CancellationToken, Task<string>> sendPresence, TimeSpan interval, Task previousStop)
        {
            _mFuncReadIdentity = readIdentity;
            _mFuncAllocateIdentity = allocateIdentity;
            _mFuncSendPresence = sendPresence;
            _mTimeSpan = interval;
            _mTask = Task.Run(() => RunAsync(previousStop));
        }

        public void SetWebsiteRunning(bool running)
        {
            // Only a real change counts, and the bumped revision makes the next tick end the
            // current session and start a fresh one.
            lock (_mObject) { if (_mBooleanStopping || _mBooleanWebsiteRunning == running) { return; } _mBooleanWebsiteRunning = running; _mInt64WebsiteRevision++; if (_mSemaphoreSlim.CurrentCount == 0) { _mSemaphoreSlim.Release(); } }
        }

        public void RefreshDiscoveryState()
        {
            // The revision is bumped even without a state change, forcing the same
            // offline-then-restart sequence on the next tick.
            lock (_mObject) { if (_mBooleanStopping) { return; } _mInt64WebsiteRevision++; if (_mSemaphoreSlim.CurrentCount == 0) { _mSemaphoreSlim.Release(); } }
        }

        private async Task RunAsync(Task previousStop)
        {
            CancellationToken cancellationToken = _mCancellationTokenSource.Token;
            try
            {
                // Waiting here keeps this instance silent until the former instance's shutdown
                // finishes. Cancelling during the wait still reaches finally, which sends nothing
                // because no identity is held yet.
                await previousStop.WaitAsync(cancellationToken).ConfigureAwait(false);
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Stopwatch mStopwatch = Stopwatch.StartNew();
                    try { await TickAsync(cancellationToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                    catch (Exception) { LogUtils.LogInfo("设备心跳本轮失败，将按原间隔检查；未记录凭据。", "RemoteDevicePresence"); }
                    // Subtracting the tick's duration keeps a fixed rhythm: a 5 s tick on a 60 s
                    // interval waits 55 s, and a tick longer than the interval waits 1 ms.
                    TimeSpan mTimeSpan = _mTimeSpan - mStopwatch.Elapsed;
                    if (mTimeSpan < TimeSpan.FromMilliseconds(1)) { mTimeSpan = TimeSpan.FromMilliseconds(1); }
                    await _mSemaphoreSlim.WaitAsync(mTimeSpan, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            finally
            {
                // The offline report uses its own 20 second timeout, so the last session is closed
                // even though the loop token is already cancelled.
                await ReportOfflineAsync().ConfigureAwait(false);
            }
        }

        private async Task TickAsync(CancellationToken token)
        {
            bool mBooleanWebsiteRunning; long mInt64WebsiteRevision;
            lock (_mObject) { mBooleanWebsiteRunning = _mBooleanWebsiteRunning; mInt64WebsiteRevision = _mInt64WebsiteRevision; }
            // A stopped website or a moved revision ends the current session before anything else
            // happens.
            if (!mBooleanWebsiteRunning || mInt64WebsiteRevision != _mInt64ObservedRevision)
            {
                await ReportOfflineAsync().ConfigureAwait(false);
                _mInt64ObservedRevision = mInt64WebsiteRevision;
                if (!mBooleanWebsiteRunning) { return; }
            }
            RemoteDeviceIdentityStore.Identity identity = await Task.Run(_mFuncReadIdentity).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            // A missing device id, disabled remote access, a revoked identity or a pending unbind
            // ends the session, and nothing is sent.
            if (identity?.DeviceId is not { } currentDeviceId || !identity.RemoteEnabled || identity.Revoked || identity.UnbindPending)
            {
                await ReportOfflineAsync().ConfigureAwait(false);
                return;
            }
            // A different device or installation id ends the old session, which clears _mIdentity
            // so a new generation is allocated below.
            if (_mIdentity != null && (currentDeviceId != _mIdentity.DeviceId || identity.InstallationId != _mIdentity.InstallationId)) { await ReportOfflineAsync().ConfigureAwait(false); }
            // A rejected session stays silent until ReportOfflineAsync clears the flag, which
            // happens on a revision change, a website stop or an identity change.
            if (_mBooleanRejected) { return; }
            if (_mIdentity == null) { RemoteDeviceIdentityStore.Identity allocatedGeneration = await Task.Run(_mFuncAllocateIdentity).ConfigureAwait(false); _mIdentity = allocatedGeneration; token.ThrowIfCancellationRequested(); }
            string mStringResponse = await _mFuncSendPresence(_mIdentity, _mBooleanStarted ? "Heartbeat" : "StartPresence", token).ConfigureAwait(false);
            // Success switches later ticks to Heartbeat, while any other status keeps
            // StartPresence for the next attempt.
            if (mStringResponse == ApiStatusCode.Status_Success) { _mBooleanStarted = true; }
            else if (mStringResponse == ApiStatusCode.Status_NoPermission || mStringResponse == ApiStatusCode.Status_Err_Status || mStringResponse == ApiStatusCode.Status_Token_Err) { _mBooleanRejected = true; }
            // A failure is logged only when its status differs from the previous one, so a
            // repeating failure is logged once per streak.
            if (mStringResponse != ApiStatusCode.Status_Success && mStringResponse != _mStringLastStatus) { LogUtils.LogInfo("设备心跳未确认成功；请检查网络、服务器升级或设备发现状态。", "RemoteDevicePresence"); }
            _mStringLastStatus = mStringResponse;
        }

        private async Task ReportOfflineAsync()
        {
            // State is reset before sending, so even a failed offline call leaves the next tick
            // starting a fresh session.
            RemoteDeviceIdentityStore.Identity identityOffline = _mIdentity; _mIdentity = null; _mBooleanStarted = false; _mBooleanRejected = false; _mStringLastStatus = null;
            if (identityOffline == null) { return; }
            try
            {
                using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                if (await _mFuncSendPresence(identityOffline, "ReportOffline", cancellationTokenSource.Token).ConfigureAwait(false) != ApiStatusCode.Status_Success) { LogUtils.LogInfo("主动离线未确认，服务器将按心跳超时判断。", "RemoteDevicePresence"); }
            }
            catch (Exception) { LogUtils.LogInfo("主动离线未完成，服务器将按心跳超时判断。", "RemoteDevicePresence"); }
        }

        /// <summary>
        /// Repeated calls cancel only once, and all of them return the same loop task.
        /// </summary>
        public Task StopAsync() { lock (_mObject) { if (!_mBooleanStopping) { _mBooleanStopping = true; _mCancellationTokenSource.Cancel(); } return _mTask; } }
        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            // StopAsync is awaited first so the final offline report completes before the client
            // is disposed, and the flag turns a second dispose into a no-op.
            lock (_mObject) { if (_mBooleanDisposed) { return; } _mBooleanDisposed = true; _mRemoteDeviceCloudClient?.Dispose(); _mCancellationTokenSource.Dispose(); _mSemaphoreSlim.Dispose(); }
        }
    }
}
