/*
 * Decides when to send a device report of endpoints and MAC addresses, and uses each outcome to
 * pace later attempts. TryRunAsync builds a content key, then under a lock skips the attempt if
 * one is already running, the content is already confirmed, or the post-completion delay has not
 * elapsed. Otherwise it calls the injected report delegate and, in finally, updates the confirmed
 * key, the retry flag and the backoff delay. A null return means the attempt was skipped.
 * RequestRefresh forces the next eligible attempt to send even unchanged content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalteTra.Model;

namespace ObsaRix.Utils
{
    public sealed class RemoteDeviceReportScheduler
    {
        private readonly Func<string, string[], CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> _mFuncReport;
        private readonly TimeProvider _mTimeProvider;
        private readonly object _mObject = new object();
        /// <summary>
        /// This is the TimeProvider timestamp of the last finished attempt, and GetElapsedTime
        /// measures from it.
        /// </summary>
        private long _mInt64CompletedAt;
        /// <summary>
        /// Holds the key of the last confirmed content; it is null before any confirmation and
        /// after a NoData response.
        /// </summary>
        private string _mStringConfirmedKey;
        private bool _mBooleanNeedsRetry;
        private int _mInt32Failures;
        private int _mInt32DelaySeconds;
        private bool _mBooleanRunning;
        private bool _mBooleanCompleted;
        private bool _mBooleanLastReportConfirmed;
        private bool _mBooleanRefreshRequested;

        public RemoteDeviceReportScheduler(Func<string, string[], CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> report)
            : this(report, TimeProvider.System)
        {
        }

        internal RemoteDeviceReportScheduler(Func<string, string[], CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> report, TimeProvider timeProvider)
        {
            ArgumentNullException.ThrowIfNull(report); ArgumentNullException.ThrowIfNull(timeProvider);
            _mFuncReport = report;
            _mTimeProvider = timeProvider;
        }

        /// <summary>请求下次即使内容未变化也补报当前状态。</summary>
        public void RequestRefresh()
        {
            lock (_mObject) { _mBooleanRefreshRequested = true; }
        }

        public async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> TryRunAsync(string endpointsJson, string[] macAddressList, CancellationToken cancellationToken, bool reportImmediately = false, bool allowInitialEmptySnapshot = false)
        {
            ArgumentNullException.ThrowIfNull(endpointsJson);
            ArgumentNullException.ThrowIfNull(macAddressList);
            // The copy lets the delegate and the content key see the same snapshot even if the
            // caller later changes its array.
            string[] mStringArray = macAddressList.ToArray();
            string mStringContentKey = CreateContentKey(endpointsJson, mStringArray);
            cancellationToken.ThrowIfCancellationRequested();
            lock (_mObject)
            {
                if (_mBooleanRunning) { return null; }
                // Only the literal text "[]" counts as empty, so "[ ]" is not treated as empty
                // here.
                bool isEmpty = endpointsJson == "[]";
                // Before any confirmation, an empty endpoint list is not sent unless the caller
                // allows it or a retry is pending.
                if (_mStringConfirmedKey == null && isEmpty && !allowInitialEmptySnapshot && !_mBooleanNeedsRetry) { return null; }
                // Content matching the confirmed key is skipped unless a refresh or a retry is
                // pending.
                if (string.Equals(_mStringConfirmedKey, mStringContentKey, StringComparison.Ordinal) && !_mBooleanRefreshRequested && !_mBooleanNeedsRetry) { return null; }
                // reportImmediately bypasses the delay only after a confirmed report; for example,
                // with a 30 s delay left by a failure, a call 10 s later returns null even when
                // immediate.
                bool requireFreshDelay = !reportImmediately || !_mBooleanLastReportConfirmed;
                if (_mBooleanCompleted && requireFreshDelay && _mTimeProvider.GetElapsedTime(_mInt64CompletedAt).TotalSeconds < _mInt32DelaySeconds) { return null; }
                // The running flag makes concurrent callers return null, and the refresh request
                // is consumed only when an attempt actually starts.
                _mBooleanRunning = true; _mBooleanRefreshRequested = false;
            }
            string mStringResponse = null;
            bool confirmed = false;
            try
            {
                var mJsonDetailResponse = await _mFuncReport(endpointsJson, mStringArray, cancellationToken).ConfigureAwait(false);
                // A response that arrives after cancellation is discarded before its status is
                // read, so the bookkeeping below sees a null status.
                cancellationToken.ThrowIfCancellationRequested();
                mStringResponse = mJsonDetailResponse.Status;
                // Confirmation needs the success status and also a non-null confirmation object.
                confirmed = mStringResponse == ApiStatusCode.Status_Success && mJsonDetailResponse.obj != null;
                return mJsonDetailResponse;
            }
            finally
            {
                lock (_mObject)
                {
                    _mBooleanLastReportConfirmed = confirmed;
                    // NoData clears the retry flag, so the next call behaves like a fresh start
                    // with no confirmed key.
                    _mBooleanNeedsRetry = !confirmed && mStringResponse != ApiStatusCode.Status_NoData;
                    // A confirmation resets the failure count and waits 5 s, and NoData forgets
                    // the confirmed key and waits 60 s. A time error retries after 5 s without
                    // counting a failure. Other statuses and exceptions double the delay from 15
                    // s: failures 1 to 5 give 15, 30, 60, 120 and 240 s, and the sixth gives 480
                    // s, capped at 300.
                    if (confirmed) { _mStringConfirmedKey = mStringContentKey; _mInt32Failures = 0; _mInt32DelaySeconds = 5; }
                    else if (mStringResponse == ApiStatusCode.Status_NoData) { _mStringConfirmedKey = null; _mInt32Failures = 0; _mInt32DelaySeconds = 60; }
                    else if (mStringResponse == ApiStatusCode.Status_Time_Err) { _mInt32DelaySeconds = 5; }
                    else { _mInt32Failures = Math.Min(_mInt32Failures + 1, 6); _mInt32DelaySeconds = Math.Min(15 * (1 << (_mInt32Failures - 1)), 300); }
                    // The timestamp is taken for every outcome, so the delay counts from the end
                    // of the attempt.
                    _mInt64CompletedAt = _mTimeProvider.GetTimestamp(); _mBooleanCompleted = true; _mBooleanRunning = false;
                }
            }
        }

        /// <summary>序列化端点和 MAC 快照，用于判断内容是否真正变化。</summary>
        public static string CreateContentKey(string endpointsJson, IEnumerable<string> macAddressList)
        {
            ArgumentNullException.ThrowIfNull(endpointsJson); ArgumentNullException.ThrowIfNull(macAddressList);
            // Each endpoint is reduced to its kind, canonical IPv6 text, trimmed lowercase
            // hostname, lowercase scheme and port, so "2001:DB8::0:1" becomes "2001:db8::1". Other
            // fields such as Priority or CheckedAt do not affect the key. Deduplication and
            // ordinal sorting make the input order irrelevant, items that are not objects are
            // dropped, and an unparsable address throws.
            string[] mStringArrayEndpoints = JArray.Parse(endpointsJson).OfType<JObject>().Select(item => { string address = item.Value<string>("Ipv6") ?? ""; return new JObject { ["Kind"] = item.Value<int>("Kind"), ["Ipv6"] = address.Length == 0 ? "" : IPAddress.Parse(address).ToString(), ["Hostname"] = (item.Value<string>("Hostname") ?? "").Trim().ToLowerInvariant(), ["Scheme"] = (item.Value<string>("Scheme") ?? "").ToLowerInvariant(), ["Port"] = item.Value<int>("Port") }.ToString(Formatting.None); }).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // Separators are removed and letters uppercased, so "aa-bb-cc-dd-ee-ff" and
            // "AA:BB:CC:DD:EE:FF" produce the same key.
            string[] mStringArrayMac = macAddressList.Select(value => value.Replace(":", "").Replace("-", "").ToUpperInvariant()).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            return new JObject { ["Endpoints"] = new JArray(mStringArrayEndpoints), ["MacAddressList"] = new JArray(mStringArrayMac) }.ToString(Formatting.None);
        }
    }
}
