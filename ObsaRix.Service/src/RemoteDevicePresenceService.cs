/*
 * Runs a background loop that reports a remote device's presence to a cloud endpoint. The loop
 * first waits for a previous instance's stop task, then repeatedly syncs state and sleeps until
 * either the minimum interval passes or the semaphore is signalled. SetWebsiteRunning and
 * RefreshDiscoveryState bump a version counter under the lock and release the semaphore to wake
 * the loop early. Each sync compares the running flag, the version and the loaded identity, and
 * either sends "presence"/"heartbeat" or ends the current generation with a "stopped" report.
 * StopAsync cancels the loop, whose finally block attempts that last "stopped" report, and
 * DisposeAsync awaits it before freeing shared resources.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    public sealed class RemoteDevicePresenceService : IAsyncDisposable
    {
        private readonly CancellationTokenSource stopCts = new CancellationTokenSource();
        /// <summary>
        /// The maximum count is 1, so several signals before the loop wakes collapse into a single
        /// wakeup; the version counter records that a change happened.
        /// </summary>
        private readonly SemaphoreSlim presenceSignal = new SemaphoreSlim(0, 1);
        private readonly object signalSync = new object();
        private readonly Func<RemoteDeviceIdentityStore.Identity> loadIdentity;
        private readonly Func<RemoteDeviceIdentityStore.Identity> allocateGeneration;
        private readonly Func<RemoteDeviceIdentityStore.Identity, string, CancellationToken, Task<string>> sendPresence;
        private readonly RemoteDeviceCloudClient presenceClient;
        private readonly TimeSpan presenceMinInterval;
        private readonly Task loopTask;
        private bool websiteRunning;
        private long presenceSignalVersion;
        private bool stopRequested;
        private bool disposed;
        /// <summary>
        /// The per-generation state in these four fields is always cleared together by
        /// SendPresenceWithTimeout.
        /// </summary>
        private RemoteDeviceIdentityStore.Identity presenceIdentity;
        private bool persistedOnline;
        private bool terminalGenerationCompleted;
        private string lastPresenceCode;
        /// <summary>
        /// Starts at -1 so the first sync always sees a changed version (0 versus -1); that
        /// triggers SendPresenceWithTimeout, which returns at once because no identity is held yet.
        /// </summary>
        private long observedSignalVersion = -1;

        public RemoteDevicePresenceService(int ownerUserId, bool websiteRunning, Task previousStop)
        {
            var identityStore = new RemoteDeviceIdentityStore(ownerUserId);
            presenceClient = new RemoteDeviceCloudClient();
            loadIdentity = identityStore.LoadIfPresent;
            allocateGeneration = identityStore.AllocatePresenceGeneration;
            sendPresence = presenceClient.SendPresenceAsync;
            this.websiteRunning = websiteRunning;
            presenceMinInterval = TimeSpan.FromSeconds(10);
            loopTask = Task.Run(() => RunLoop(previousStop));
        }

        /// <summary>
        /// Leaves presenceClient null, which is why DisposeAsync uses a null-conditional call.
        /// websiteRunning stays false, so until SetWebsiteRunning(true) is called no presence is
        /// sent.
        /// </summary>
        internal RemoteDevicePresenceService(
            Func<RemoteDeviceIdentityStore.Identity> loadIdentity,
            Func<RemoteDeviceIdentityStore.Identity> allocateGeneration,
            Func<RemoteDeviceIdentityStore.Identity, string, CancellationToken, Task<string>> sendPresence,
            TimeSpan presenceMinInterval,
            Task previousStop)
        {
            this.loadIdentity = loadIdentity;
            this.allocateGeneration = allocateGeneration;
            this.sendPresence = sendPresence;
            this.presenceMinInterval = presenceMinInterval;
            loopTask = Task.Run(() => RunLoop(previousStop));
        }

        /// <summary>普通接近上报失败会进入间歇重试；开关状态变化会立即发起一次新上报。</summary>
        public void SetWebsiteRunning(bool running)
        {
            lock (signalSync)
            {
                // An unchanged value returns without signalling, so it triggers no extra report.
                if (stopRequested || websiteRunning == running)
                    return;
                websiteRunning = running;
                presenceSignalVersion++;
                // A second Release on a full semaphore with maximum 1 would throw
                // SemaphoreFullException.
                if (presenceSignal.CurrentCount == 0)
                    presenceSignal.Release();
            }
        }

        public void RefreshDiscoveryState()
        {
            lock (signalSync)
            {
                if (stopRequested)
                    return;
                presenceSignalVersion++;
                if (presenceSignal.CurrentCount == 0)
                    presenceSignal.Release();
            }
        }

        /// <summary>使用实例令牌做可取消轮询，确保停止/释放时循环及时退出。</summary>
        private async Task RunLoop(Task pendingTask)
        {
            var stopToken = stopCts.Token;
            try
            {
                try
                {
                    // A previous instance's final "stopped" report lands before this instance's
                    // first report. Cancellation during this wait skips straight to the finally
                    // block.
                    await pendingTask.WaitAsync(stopToken).ConfigureAwait(false);
                    while (true)
                    {
                        stopToken.ThrowIfCancellationRequested();
                        var lastAttempt = Stopwatch.StartNew();
                        try
                        {
                            await SyncDiscoveryState(stopToken).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            LogUtils.LogInfo("上报异常", "RemoteDevicePresenceService");
                        }

                        // With a 10 s interval and a 3 s sync, the wait is up to 7 s. A 12 s sync
                        // gives -2 s, clamped to 1 ms, because WaitAsync rejects negative timeouts
                        // other than -1 ms, and -1 ms would mean an infinite wait.
                        var remaining = presenceMinInterval - lastAttempt.Elapsed;
                        if (remaining < TimeSpan.FromMilliseconds(1))
                            remaining = TimeSpan.FromMilliseconds(1);
                        await presenceSignal.WaitAsync(remaining, stopToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
                {
                }
            }
            finally
            {
                // Runs after cancellation and after any other escaping exception. The send uses
                // its own 5 s timeout because stopToken is already cancelled.
                await SendPresenceWithTimeout().ConfigureAwait(false);
            }
        }

        private async Task SendPresenceWithTimeout()
        {
            // State is reset before sending, so even a failed "stopped" report leaves the next
            // sync to allocate a fresh generation.
            var identity = presenceIdentity;
            presenceIdentity = null;
            persistedOnline = false;
            terminalGenerationCompleted = false;
            lastPresenceCode = null;
            if (identity == null)
                return;
            try
            {
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    // A failure is only logged and never retried.
                    var code = await sendPresence(identity, "stopped", timeoutCts.Token).ConfigureAwait(false);
                    if (code != ApiStatusCode.Status_Success)
                        LogUtils.LogInfo("终局离线上报失败", "RemoteDevicePresenceService");
                }
            }
            catch (Exception)
            {
                LogUtils.LogInfo("终局离线上报异常", "RemoteDevicePresenceService");
            }
        }

        /// <summary>身份读取和代际分配放到线程池，避免阻塞托盘 UI 线程。</summary>
        private async Task SyncDiscoveryState(CancellationToken stopToken)
        {
            bool running;
            long observedSignalVersion;
            lock (signalSync)
            {
                running = websiteRunning;
                observedSignalVersion = presenceSignalVersion;
            }

            // Any signal since the last sync ends the current generation. For example, with
            // version 3 against an observed 2, "stopped" is sent, the observed version becomes 3,
            // and a new generation is allocated below while running stays true.
            if (!running || observedSignalVersion != this.observedSignalVersion)
            {
                await SendPresenceWithTimeout().ConfigureAwait(false);
                this.observedSignalVersion = observedSignalVersion;
                if (!running)
                    return;
            }

            var identity = await Task.Run(loadIdentity).ConfigureAwait(false);
            stopToken.ThrowIfCancellationRequested();
            // An ineligible identity ends any active generation and sends nothing further.
            if (identity == null || !identity.DeviceId.HasValue || !identity.RemoteEnabled || identity.Revoked ||
                identity.UnbindPending)
            {
                await SendPresenceWithTimeout().ConfigureAwait(false);
                return;
            }

            // A different device or installation ends the old generation before the new identity
            // is reported.
            if (presenceIdentity != null && (identity.DeviceId != presenceIdentity.DeviceId ||
                identity.InstallationId != presenceIdentity.InstallationId))
            {
                await SendPresenceWithTimeout().ConfigureAwait(false);
            }

            // After a terminal rejection, reporting pauses until a signal or identity change calls
            // SendPresenceWithTimeout, which clears this flag.
            if (terminalGenerationCompleted)
                return;

            if (presenceIdentity == null)
            {
                // Sends use the allocated generation identity, not the freshly loaded one.
                presenceIdentity = await Task.Run(allocateGeneration).ConfigureAwait(false);
                stopToken.ThrowIfCancellationRequested();
            }
            // The first send of a generation is "presence" and switches to "heartbeat" only after
            // a success.
            var code = await sendPresence(presenceIdentity, persistedOnline ? "heartbeat" : "presence", stopToken).ConfigureAwait(false);
            if (code == ApiStatusCode.Status_Success)
            {
                persistedOnline = true;
            }
            else if (code == ApiStatusCode.Status_NoPermission || code == ApiStatusCode.Status_Err_Status)
            {
                // 这两个服务端拒绝通常反映当前环境/身份无法继续接近上报，等待其它状态不会恢复。
                terminalGenerationCompleted = true;
            }
            // Logs only when the failure code changes, so a repeating failure is logged once. A
            // success resets the code, so the same failure occurring later is logged again.
            if (code != ApiStatusCode.Status_Success && code != lastPresenceCode)
                LogUtils.LogInfo("远程接近上报失败", "RemoteDevicePresenceService");
            lastPresenceCode = code;
        }

        public Task StopAsync()
        {
            // Setting stopRequested under the same lock as the signal methods means none of them
            // can release the semaphore after stopping begins.
            lock (signalSync)
            {
                if (!stopRequested)
                {
                    stopRequested = true;
                    stopCts.Cancel();
                }
                // Repeated calls return the same loop task.
                return loopTask;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Waiting for the loop first guarantees it no longer touches the token source,
            // semaphore or client when they are disposed.
            await StopAsync().ConfigureAwait(false);
            lock (signalSync)
            {
                // A second DisposeAsync still awaits the stopped loop but disposes nothing twice.
                if (disposed)
                    return;
                disposed = true;
                presenceClient?.Dispose();
                stopCts.Dispose();
                presenceSignal.Dispose();
            }
        }
    }
}
