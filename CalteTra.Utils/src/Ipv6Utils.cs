/*
 * Writes JSON-line diagnostic logs tagged with an operation id. BeginOperation stores the id in an
 * AsyncLocal, so it flows through async calls and is restored when the scope is disposed. Each
 * entry records UTC time, process id, source, step, operation id and info, with secret-looking
 * values masked and info cut at 2048 characters. Writes are serialized within the process by a
 * lock and across processes by a named mutex derived from the log path, and a file is rotated once
 * it reaches 10 MiB. Debug entries need LogUtils.DebugFileEnabled and writeLog both true, while
 * config entries are always written.
 */
using Newtonsoft.Json;
using System.Data.Common;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalteTra.Utils
{
    public static class Ipv6Utils
    {
        #region 诊断追踪
        public const string HeaderName = "X-ObsaRix-IPv6-DebugId";
        public static bool writeLog
        {
            // The setter takes the same lock as the writer. Because WriteLogEntry re-checks the
            // flag inside that lock, turning logging off stops every entry that has not yet
            // entered the lock.
            get => Volatile.Read(ref _mBooleanWriteLog);
            set
            {
                lock (_mObject)
                {
                    Volatile.Write(ref _mBooleanWriteLog, value);
                }
            }
        }
        public static string FilePath => Path.Combine(AppContext.BaseDirectory, "Logs", "IPV6Debug.log");
        /// <summary>
        /// "-" marks entries written outside any operation scope.
        /// </summary>
        public static string CurrentOperationId => _mAsyncLocalString.Value ?? "-";

        /// <summary>
        /// Restores the previous id on Dispose, so nested scopes unwind in order. A second Dispose
        /// does nothing.
        /// </summary>
        private sealed class OperationScope : IDisposable
        {
            private readonly string _mStringPrevious;
            private bool _mBooleanDisposed;
            public OperationScope(string operationId)
            {
                _mStringPrevious = _mAsyncLocalString.Value;
                _mAsyncLocalString.Value = operationId;
            }
            public void Dispose()
            {
                if (_mBooleanDisposed) return;
                _mBooleanDisposed = true;
                _mAsyncLocalString.Value = _mStringPrevious;
            }
        }

        /// <summary>
        /// A caller id is kept only if it is a 32-character "N" GUID, and it is re-formatted in
        /// lowercase. Anything else, including null, gets a fresh GUID.
        /// </summary>
        public static IDisposable BeginOperation(string operationId = null)
        {
            return new OperationScope(
                operationId?.Length == 32 && Guid.TryParseExact(operationId, "N", out var parsedId)
                ? parsedId.ToString("N") : Guid.NewGuid().ToString("N"));
        }
        public static void LogInfo(string info) => LogInfo("APP", "LogInfo", info);
        public static void LogInfo(string source, string step, string info = "")
        {
            // This early check skips building the entry; the flag is checked again under the lock
            // in WriteLogEntry.
            if (!(LogUtils.DebugFileEnabled && writeLog)) return;
            WriteLogEntry(source, step, info, false);
        }
        /// <summary>
        /// Config entries skip both flags and go to Ipv6Config.log instead of IPV6Debug.log.
        /// </summary>
        public static void LogConfig(string step, string info) => WriteLogEntry("WPF", step, info, true);

        private static void WriteLogEntry(string source, string step, string info, bool configLog)
        {
            try
            {
                var path = configLog ? Path.Combine(AppContext.BaseDirectory, "Logs", "Ipv6Config.log") : FilePath;
                // The whole match is replaced, keeping only the keyword, so "Token: xyz" becomes
                // "Token=[REDACTED]".
                var sanitized = _mRegexSecret.Replace(info ?? "", "$1=[REDACTED]");
                // Any run of 43 or more letters, digits, '_', '+', '/' or '-', with up to two
                // trailing '=', is masked.
                sanitized = _mRegexLongSecret.Replace(sanitized, "[REDACTED]");
                // Truncation happens after masking, so a value cut at the boundary has already
                // been redacted.
                if (sanitized.Length > 2048) sanitized = sanitized[..2048] + "[TRUNCATED]";
                var json = JsonConvert.SerializeObject(new
                {
                    Time = DateTimeOffset.UtcNow.ToString("O"),
                    ProcessId = Environment.ProcessId,
                    Source = source,
                    Step = step,
                    OperationId = CurrentOperationId,
                    Info = sanitized
                }) + Environment.NewLine;
                lock (_mObject)
                {
                    if (!configLog && !(LogUtils.DebugFileEnabled && writeLog)) return;
                    // The mutex name comes from the first 24 hex characters of the SHA-256 of the
                    // uppercased path, so every process writing the same file, in any letter case,
                    // shares one mutex. On Windows the "Local\" prefix limits it to the session.
                    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Substring(0, 24);
                    using var gate = new Mutex(false, (OperatingSystem.IsWindows() ? @"Local\" : "") + "ObsaRix.IPV6Debug." + hash);
                    var acquired = false;
                    try
                    {
                        // The wait is 250 ms. An abandoned mutex still passes ownership to this
                        // thread, so it is treated as acquired.
                        try { acquired = gate.WaitOne(250); }
                        catch (AbandonedMutexException) { acquired = true; }
                        if (!acquired) { Trace.TraceWarning(Path.GetFileName(path) + " 写入锁繁忙，本条日志未写入。"); return; }
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        // Rotation turns "IPV6Debug.log" into "IPV6Debug.1.log", overwriting any
                        // older backup, so only one backup is kept.
                        if (File.Exists(path) && new FileInfo(path).Length >= MaximumFileBytes)
                        {
                            File.Move(path, Path.ChangeExtension(path, ".1.log"), true);
                        }

                        using var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        using var writer = new StreamWriter(output, new UTF8Encoding(false));
                        writer.Write(json);
                    }
                    finally { if (acquired) gate.ReleaseMutex(); }
                }
            }
            catch (Exception exception)
            {
                // Only the exception type name is traced, so nothing from the entry itself leaves
                // this method.
                Trace.TraceError((configLog ? "Ipv6Config" : "IPV6Debug") + " 日志写入失败，异常类型=" + exception.GetType().Name + "。");
            }
        }

        /// <summary>
        /// Walks at most four levels of InnerException, joined by " -&gt; ". An example is
        /// "HttpRequestException;HResult=-2147467259;HttpStatus= -&gt;
        /// SocketException;HResult=...;SocketError=ConnectionRefused".
        /// </summary>
        public static string ExceptionSummary(Exception exception)
        {
            var result = new StringBuilder();
            for (var level = 0; exception != null && level < 4; level++, exception = exception.InnerException)
            {
                if (level > 0) result.Append(" -> ");
                result.Append(exception.GetType().Name).Append(";HResult=").Append(exception.HResult);
                if (exception is HttpRequestException http) result.Append(";HttpStatus=").Append(http.StatusCode is { } status ? (int?)status : null);
                if (exception is SocketException socket) result.Append(";SocketError=").Append(socket.SocketErrorCode);
                if (exception is DbException db) result.Append(";DbErrorCode=").Append(db.ErrorCode);
                // Both SqlException types are matched by full name and read through reflection, so
                // neither SQL client package has to be referenced.
                if (exception.GetType().FullName is "System.Data.SqlClient.SqlException" or "Microsoft.Data.SqlClient.SqlException")
                {
                    result.Append(";SqlNumber=").Append(exception.GetType().GetProperty("Number")?.GetValue(exception));
                    result.Append(";SqlLine=").Append(exception.GetType().GetProperty("LineNumber")?.GetValue(exception));
                }
            }
            return result.ToString();
        }

        private static readonly AsyncLocal<string> _mAsyncLocalString = new();
        #endregion
        #region 锁、大小与脱敏
        private static readonly object _mObject = new();
        private static bool _mBooleanWriteLog = true;
        /// <summary>
        /// 10 MiB, which is 10,485,760 bytes.
        /// </summary>
        internal const long MaximumFileBytes = 10L * 1024 * 1024;
        private static readonly Regex _mRegexSecret = new(@"(?i)\b(Token|DeviceCredential|PreviousDeviceCredential|Password|Authorization|ConnectionString)\b[\s""':=]+[^\s,;}""\r\n]+", RegexOptions.Compiled);
        private static readonly Regex _mRegexLongSecret = new(@"[A-Za-z0-9_+/\-]{43,}={0,2}", RegexOptions.Compiled);

        #endregion
    }
}
