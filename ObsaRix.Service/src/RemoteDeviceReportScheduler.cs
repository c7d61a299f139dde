/*
 * Throttles a report delegate so that at most one call runs at a time, and spaces calls by an
 * interval that adapts to the last result. TryRunAsync checks and claims a run under syncRoot,
 * then awaits the delegate outside the lock. It then takes the lock again to record the outcome,
 * the endpoints and the timestamp. RequestRefresh cuts the next wait to 5 seconds.
 */
namespace ObsaRix.Service
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using CalteTra.Model;

    /// <summary>
    /// Remote report execution state is owned here.
    /// </summary>
    public sealed class RemoteDeviceReportScheduler {
        /// <summary>
        /// Called with the endpoints JSON and the token. The Status of its result picks the next
        /// interval.
        /// </summary>
        private readonly Func<string /*endpoints*/, CancellationToken /*cancellation*/, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> report;

        private readonly TimeProvider timeProvider;

        private readonly object syncRoot = new ();

        /// <summary>
        /// TimeProvider timestamp of the last finished run. It only matters once hasRun is true, so
        /// the first call is never throttled.
        /// </summary>
        private long lastRunTimestamp;

        private string? lastEndpointsJson;

        private int failureCount;

        /// <summary>
        /// Seconds to wait after the last run. It starts at 0 and is rewritten in the finally after
        /// every run.
        /// </summary>
        private int intervalSeconds;

        private bool isRunning;

        private bool hasRun;

        private bool refreshRequested;

        public RemoteDeviceReportScheduler (
            Func<string /*endpoints*/, CancellationToken /*cancellation*/, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> report)
            : this(report, TimeProvider.System) { }

        internal RemoteDeviceReportScheduler (
            Func<string /*endpoints*/, CancellationToken /*cancellation*/, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> report,
            TimeProvider timeProvider) {
            ArgumentNullException.ThrowIfNull(report);
            ArgumentNullException.ThrowIfNull(timeProvider);
            this.report = report;
            this.timeProvider = timeProvider;
        }

        public void RequestRefresh () {
            lock (this.syncRoot) { this.refreshRequested = true; }
        }

        public async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>?> TryRunAsync (
            string endpointsJson,
            CancellationToken cancellationToken) {
            ArgumentNullException.ThrowIfNull(endpointsJson);
            cancellationToken.ThrowIfCancellationRequested();
            lock (this.syncRoot) {
                // An overlapping call returns null at once instead of waiting for the running one.
                if (this.isRunning) { return default; }
                bool endpointsChanged = !string.Equals(this.lastEndpointsJson, endpointsJson, StringComparison.Ordinal);
                double elapsedSeconds = this.timeProvider.GetElapsedTime(this.lastRunTimestamp).TotalSeconds;
                int requiredInterval = this.intervalSeconds;
                // This reads as refreshRequested || (endpointsChanged && failureCount == 0). A
                // refresh request, or changed endpoints while nothing is failing, cuts the wait to
                // 5 seconds. Changed endpoints during failures keep the backoff.
                if (this.refreshRequested || endpointsChanged && this.failureCount == 0) { requiredInterval = 5; }
                if (this.hasRun && elapsedSeconds < requiredInterval) { return default; }
                this.isRunning = true;
                // The flag is cleared when the run is claimed, so one request shortens only one
                // wait.
                this.refreshRequested = false;
            }
            string? status = default;
            try {
                JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> features = await this.report(endpointsJson, cancellationToken).ConfigureAwait(false);
                // If cancellation comes after the delegate returns, status stays null and the
                // finally counts a failure.
                cancellationToken.ThrowIfCancellationRequested();
                status = features.Status;
                return features;
            } finally {
                lock (this.syncRoot) {
                    // Success or no data clears the failure count and sets a 60-second interval.
                    if (status == ApiStatusCode.Status_Success || status == ApiStatusCode.Status_NoData) {
                        this.failureCount = 0;
                        this.intervalSeconds = 60;
                    } else if (status == ApiStatusCode.Status_Time_Err) {
                        this.intervalSeconds = 5;
                    } else {
                        this.failureCount = Math.Min(this.failureCount + 1, 6);
                        // Minus binds tighter than <<, so the wait doubles from 15. Failures 1 to
                        // 6 give 15, 30, 60, 120, 240, then 480 capped to 300. An exception leaves
                        // status null and also lands here.
                        this.intervalSeconds = Math.Min(15 * (1 << this.failureCount - 1), 300);
                    }
                    // This is stored on every outcome, so new endpoints get the short interval
                    // only on the first call that sees them.
                    this.lastEndpointsJson = endpointsJson;
                    this.lastRunTimestamp = this.timeProvider.GetTimestamp();
                    this.hasRun = true;
                    this.isRunning = false;
                }
            }
        }
    }
}
