/*
 * Watches for IPv6 address changes and, after a debounce and a quiet cooldown window, fetches the
 * current addresses and runs the page checker against each one on the configured port. Start,
 * UpdatePort, RequestRefresh and the system NetworkAddressChanged event all lead into
 * PublishPendingNoLock. It publishes a Pending snapshot, cancels any check in flight and signals a
 * one-slot semaphore that the background RunAsync loop waits on. Writes to the published Snapshot
 * happen under syncRoot, and a revision number lets a finishing check tell whether a newer request
 * has superseded it. Start throws while StopAsync is still in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ObsaRix.Utils;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    /// <summary>
    /// 异步监听 IPv6 地址变化，并对每个地址执行本地站点检测。
    /// 调用方通过不可变快照读取最新状态。
    /// </summary>
    public sealed class Ipv6AddressMonitor : IAsyncDisposable
    {
        private readonly Func<CancellationToken, Task<List<string>>> addressSource;
        private readonly Func<string, int, CancellationToken, Task<ObsaRix.Utils.NetworkHelper.LocalWebsiteCheckResult>> pageChecker;
        private readonly TimeSpan debounceDelay;
        private readonly TimeSpan eventCooldown;
        private readonly TimeSpan checkTimeout;

        // 锁只保护这些小状态和 CTS 生命周期；检测网络请求不在锁内执行。
        private readonly object syncRoot = new();
        /// <summary>
        /// One-slot signal between request publishers and RunAsync; its maximum of 1 is why
        /// PublishPendingNoLock releases only when the count is zero, since releasing a full
        /// SemaphoreSlim throws.
        /// </summary>
        private readonly SemaphoreSlim wake = new(0, 1);
        private CancellationTokenSource? appCancellation;
        /// <summary>
        /// Linked source of the check currently running, or null between checks; a new Pending
        /// request cancels it.
        /// </summary>
        private CancellationTokenSource? checkCancellation;
        private Task? monitorTask;
        private bool stopping;
        private bool disposed;
        /// <summary>
        /// Separate from disposed so that a repeated DisposeAsync disposes the semaphore only once.
        /// </summary>
        private bool disposeDone;
        // 首次检测完成后置为 true；之后的 Pending/Checking 快照会延迟自动报告。
        private bool automaticStartupCheckConsumed;
        private int port;
        /// <summary>
        /// Incremented for each Pending, Stopped or Failed snapshot; a Checking snapshot reuses the
        /// value it saw, so a finishing check can compare against it.
        /// </summary>
        private long revision;
        // API 发布的不可变快照，始终整体替换引用。
        private Snapshot current = new(0, 0, MonitorState.Stopped, [], ":body.ip_monitor_stopped:");

        public Ipv6AddressMonitor(
            Func<CancellationToken, Task<List<string>>> addressSource,
            Func<string, int, CancellationToken, Task<ObsaRix.Utils.NetworkHelper.LocalWebsiteCheckResult>> pageChecker,
            TimeSpan debounceDelay,
            TimeSpan eventCooldown,
            TimeSpan checkTimeout)
        {
            ArgumentNullException.ThrowIfNull(addressSource);
            ArgumentNullException.ThrowIfNull(pageChecker);
            // The upper bound matches the Int32 millisecond limit that CancelAfter and
            // SemaphoreSlim.WaitAsync accept for a TimeSpan.
            foreach (var value in new[] { debounceDelay, eventCooldown, checkTimeout })
            {
                if (value.TotalMilliseconds < 1 || value.TotalMilliseconds > int.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(checkTimeout), ":body.ip_monitor_duration_range:");
                }
            }

            this.addressSource = addressSource;
            this.pageChecker = pageChecker;
            this.debounceDelay = debounceDelay;
            this.eventCooldown = eventCooldown;
            this.checkTimeout = checkTimeout;
        }

        /// <summary>当前不可变快照。返回值可安全跨线程读取，UI 仍应在 UI 线程应用副作用。</summary>
        public Snapshot Current
        {
            get { lock (syncRoot) { return current; } }
        }

        public void Start(int port)
        {
            ValidatePort(port);
            lock (syncRoot)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (stopping)
                {
                    throw new InvalidOperationException(":body.ip_monitor_stopping:");
                }
                // A second Start with the same port is a no-op; a different port must go through
                // StopAsync or UpdatePort.
                if (monitorTask != null)
                {
                    if (port != this.port)
                    {
                        throw new InvalidOperationException(":body.ip_monitor_restart_after_stop:");
                    }
                    return;
                }

                this.port = port;
                appCancellation = new CancellationTokenSource();
                // Subscribed before the loop starts, so an address change during startup just
                // folds into the already pending signal.
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                // forceAutomaticCheck clears the consumed flag, so this first Pending snapshot
                // does not defer its automatic report.
                PublishPendingNoLock(":body.ip_monitor_starting:", forceAutomaticCheck: true);
                var token = appCancellation.Token;
                monitorTask = Task.Run(() => RunAsync(token));
            }
        }

        public void UpdatePort(int port)
        {
            ValidatePort(port);
            lock (syncRoot)
            {
                EnsureRunning();
                if (this.port == port)
                {
                    return;
                }

                this.port = port;
                PublishPendingNoLock(":body.ip_monitor_port_changed:", forceAutomaticCheck: true);
            }
        }

        /// <summary>手动请求：复用普通去抖流程重新检测当前端口。</summary>
        public void RequestRefresh()
        {
            lock (syncRoot)
            {
                EnsureRunning();
                PublishPendingNoLock(":body.ip_monitor_manual:");
            }
        }

        /// <summary>关闭后断开事件并使等待/检测任务协作取消。重复调用返回同一收敛状态。</summary>
        public async Task StopAsync()
        {
            Task? running;
            lock (syncRoot)
            {
                running = monitorTask;
                if (running == null)
                {
                    return;
                }
                // Only the first of several concurrent StopAsync calls unsubscribes and cancels;
                // later calls just await the same task.
                if (!stopping)
                {
                    stopping = true;
                    NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                    current = new Snapshot(++revision, port, MonitorState.Stopped, [], ":body.ip_monitor_stopped:");
                    appCancellation!.Cancel();
                }
            }
            // RunAsync catches every exception itself, so awaiting here only waits for the loop to
            // wind down.
            await running.ConfigureAwait(false);

            lock (syncRoot)
            {
                // If another StopAsync call already cleared the fields, monitorTask no longer
                // matches and this call leaves them alone.
                if (ReferenceEquals(monitorTask, running))
                {
                    appCancellation!.Dispose();
                    appCancellation = null;
                    monitorTask = null;
                    stopping = false;
                }
            }
        }

        /// <summary>停止监听后释放唤醒信号；重复调用不会再次释放。</summary>
        public async ValueTask DisposeAsync()
        {
            // Setting disposed first makes Start, UpdatePort, RequestRefresh and the event handler
            // reject new work while the stop is running.
            lock (syncRoot) { disposed = true; }
            await StopAsync().ConfigureAwait(false);
            lock (syncRoot)
            {
                if (disposeDone) return;
                wake.Dispose();
                disposeDone = true;
            }
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // 系统事件只投递一次可合并信号，不能同步运行检测或执行 UI/阻塞工作。
            lock (syncRoot)
            {
                if (monitorTask == null || stopping || disposed)
                {
                    return;
                }
                PublishPendingNoLock(":body.ip_monitor_event:", forceAutomaticCheck: true);
            }
        }

        /// <summary>
        /// Callers must hold syncRoot; every path that requests a check goes through here.
        /// </summary>
        private void PublishPendingNoLock(string message, bool forceAutomaticCheck = false)
        {
            // 新的待检测请求会取消正在运行的检测。启动、端口更新、地址变化和手动刷新共享此路径。
            if (forceAutomaticCheck)
            {
                // 强制请求会重新开放下一次自动报告。
                automaticStartupCheckConsumed = false;
            }
            // A non-forced request after the first finished check carries deferAutomaticReport =
            // true, which the Snapshot keeps only for Pending and Checking states.
            current = new Snapshot(++revision, port, MonitorState.Pending, [], message, automaticStartupCheckConsumed);
            checkCancellation?.Cancel();
            // 任意重复个数都只形成一次剩余等待，保持事件/端口洪峰受限。
            if (wake.CurrentCount == 0) wake.Release();
        }

        /// <summary>
        /// Runs until the app token is cancelled or an unexpected exception ends the loop; after
        /// such an exception the monitor stays marked running until StopAsync.
        /// </summary>
        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A false result means no request arrived within debounceDelay; publishing
                    // Pending then releases the signal itself, so a recheck happens about every
                    // debounceDelay plus eventCooldown even with no events.
                    if (!await wake.WaitAsync(debounceDelay, token).ConfigureAwait(false))
                    {
                        lock (syncRoot)
                        {
                            // Checked under the same lock StopAsync cancels under, so no Pending
                            // snapshot can overwrite the Stopped one.
                            token.ThrowIfCancellationRequested();
                            PublishPendingNoLock(":body.ip_monitor_debouncing:");
                        }
                    }

                    // 冷却期内有新信号时重新等待；无新事件时才开始探测。
                    while (await wake.WaitAsync(eventCooldown, token).ConfigureAwait(false))
                    {
                    }
                    // Example: with a 1 s cooldown and requests at 0 s, 0.5 s and 1.2 s, the inner
                    // loop consumes each signal and the check starts only at about 2.2 s.
                    await CheckLatestAddressesOnceAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // 外部 Stop/Dispose；停止快照已由 StopAsync 发布。
            }
            catch (Exception ex)
            {
                LogUtils.LogError("IPv6AddressMonitor", "SafetyText(:body.ip_monitor_loop_error:)", ex);
                lock (syncRoot)
                {
                    if (!token.IsCancellationRequested)
                    {
                        // Skipped when stopping, because StopAsync has already published Stopped.
                        current = new Snapshot(++revision, port, MonitorState.Failed, [], ":body.ip_monitor_stopped_error:");
                    }
                }
            }
        }

        private async Task CheckLatestAddressesOnceAsync(CancellationToken token)
        {
            long snapshotRevision;
            int snapshotPort;
            // Linked to the app token so that Stop, the check timeout and a newer Pending request
            // can each cancel this one check.
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            lock (syncRoot)
            {
                token.ThrowIfCancellationRequested();
                snapshotRevision = revision;
                snapshotPort = port;
                // Registered under the lock so that any Pending published from now on cancels this
                // check.
                checkCancellation = linkedCancellation;
                linkedCancellation.CancelAfter(checkTimeout);
                // Keeps the revision unchanged, so the comparison in finally still matches unless
                // a newer request arrives.
                current = new Snapshot(snapshotRevision, snapshotPort, MonitorState.Checking, [], ":body.ip_monitor_fetching:", automaticStartupCheckConsumed);
            }

            var checks = new List<AddressCheck>();
            var operationalState = MonitorState.Completed;
            var operationalMessage = ":body.ip_monitor_completed:";

            try
            {
                var result = await addressSource(linkedCancellation.Token).ConfigureAwait(false);
                // Duplicates that differ only in letter case are dropped; each entry starts with
                // an empty result that the loop below replaces.
                checks.AddRange(result.Distinct(StringComparer.OrdinalIgnoreCase).Select(address => new AddressCheck(address, new ObsaRix.Utils.NetworkHelper.LocalWebsiteCheckResult())));
                for (var i = 0; i < checks.Count; i++)
                {
                    var cancellationToken = linkedCancellation.Token;
                    cancellationToken.ThrowIfCancellationRequested();
                    // Addresses are checked one after another, so checkTimeout bounds the total
                    // time for all of them, not each one.
                    var pageResult = await pageChecker(checks[i].Address, snapshotPort, linkedCancellation.Token).ConfigureAwait(false);
                    linkedCancellation.Token.ThrowIfCancellationRequested();
                    checks[i] = new AddressCheck(checks[i].Address, pageResult);
                }
                linkedCancellation.Token.ThrowIfCancellationRequested();
                if (checks.Count == 0)
                {
                    operationalState = MonitorState.NoAddresses;
                    operationalMessage = ":body.ip_monitor_no_addresses:";
                }
            }
            catch (OperationCanceledException) when (linkedCancellation.IsCancellationRequested)
            {
                operationalState = MonitorState.TimedOut;
                operationalMessage = ":body.ip_monitor_timed_out:";
            }
            catch (Exception ex)
            {
                operationalState = MonitorState.Failed;
                operationalMessage = ":body.ip_monitor_completed_failed:" + ex.Message;
                LogUtils.LogError("IPv6AddressMonitor", ":body.ip_monitor_check_error:", ex);
            }
            finally
            {
                lock (syncRoot)
                {
                    // A superseded or stopped check publishes nothing; only a result for the
                    // latest request replaces the snapshot and marks the automatic check as
                    // consumed.
                    if (!token.IsCancellationRequested && snapshotRevision == revision)
                    {
                        automaticStartupCheckConsumed = true;
                        current = new Snapshot(snapshotRevision, snapshotPort, operationalState, checks, operationalMessage);
                    }
                    // 清除引用后，后续 Pending 不会再取消已结束的检测。
                    checkCancellation = null;
                }
            }
        }

        private static async Task<List<string>> WithAddressTimeout(CancellationToken token)
        {
            // 获取地址的后台任务也受 token 收敛。
            return await Task.Run(NetworkHelper.GetIPv6Addresses, token).WaitAsync(token).ConfigureAwait(false);
        }

        private static void ValidatePort(int port)
        {
            // Accepts only the TCP port range 1 to 65535.
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }
        }

        private void EnsureRunning()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Also rejects calls while a stop is in progress.
            if (monitorTask == null || stopping)
            {
                throw new InvalidOperationException(":body.ip_monitor_not_running:");
            }
        }

        public sealed class AddressCheck
        {
            internal AddressCheck(string address, ObsaRix.Utils.NetworkHelper.LocalWebsiteCheckResult result)
            {
                Address = address;
                Result = result;
            }

            public string Address { get; }

            public ObsaRix.Utils.NetworkHelper.LocalWebsiteCheckResult Result { get; }
        }

        public sealed class Snapshot
        {
            internal Snapshot(long revision, int port, MonitorState state, IEnumerable<AddressCheck> addresses, string message, bool deferAutomaticReport = false)
            {
                Revision = revision;
                Port = port;
                State = state;
                // Copies into a new read-only array, so later changes to the caller's list do not
                // show up in a published snapshot.
                Addresses = Array.AsReadOnly(addresses.ToArray());
                Message = message;
                CreatedAt = DateTimeOffset.UtcNow;
                // Example: a Completed snapshot built with deferAutomaticReport = true still
                // reports false here.
                ShouldDeferAutomaticReport = deferAutomaticReport && (state == MonitorState.Pending || state == MonitorState.Checking);
            }

            public long Revision { get; }

            public int Port { get; }

            public MonitorState State { get; }

            public IReadOnlyList<AddressCheck> Addresses { get; }

            public string Message { get; }

            public DateTimeOffset CreatedAt { get; }

            public bool ShouldDeferAutomaticReport { get; }
        }

        public enum MonitorState
        {
            Stopped = 0,
            Pending = 1,
            Checking = 2,
            NoAddresses = 3,
            Completed = 4,
            TimedOut = 5,
            Failed = 6,
            // Names the desktop window uses for the same states.
            Idle = Stopped,
            Starting = Pending,
            AddressStarting = Pending,
            Refreshing = Checking,
            Active = Completed,
        }
    }
}
