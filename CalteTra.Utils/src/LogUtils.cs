/*
 * Writes timestamped log entries to daily files in a Logs folder beside the application. Every
 * public entry point funnels into Write. Write drops non-error entries unless ConfigureDebugFiles
 * has switched debugging on, redacts bearer tokens and signed URL parameters, formats the entry,
 * and appends it under a shared lock. Errors always go to the Error file, and while debugging is
 * on every entry, errors included, also goes to the Debug file.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CalteTra.Utils
{
    /// <summary>
    /// 统一记录 Info 消息和业务模块的调试/错误日志。
    /// </summary>
    public static class LogUtils
    {
        /// <summary>
        /// Single lock shared by ConfigureDebugFiles and the file appends, so a switch change never
        /// lands in the middle of a write and concurrent entries are not interleaved in a file.
        /// </summary>
        private static readonly object _mObject = new object();
        private static readonly Regex _mRegexBearer = new Regex(@"(?i)Bearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 keeps the parameter name, so the replacement hides only the value up to the next
        /// ampersand or whitespace.
        /// </summary>
        private static readonly Regex _mRegexSignedQuery = new Regex(@"(?i)(Signature|OSSAccessKeyId|X-Amz-Signature|X-Amz-Credential)=([^&\s]+)", RegexOptions.Compiled);
        private static bool _mBooleanDebugFileEnabled;

        /// <summary>
        /// 调试日志文件是否启用。
        /// </summary>
        public static bool DebugFileEnabled => Volatile.Read(ref _mBooleanDebugFileEnabled);

        /// <summary>
        /// 根据系统设置刷新调试日志文件开关。
        /// </summary>
        /// <param name="value">系统设置的 debug 值。</param>
        public static void ConfigureDebugFiles(string? value)
        {
            lock (_mObject)
            {
                // Only the text "1", after trimming, enables debug files; null, empty, or any
                // other value such as "true" disables them.
                Volatile.Write(ref _mBooleanDebugFileEnabled, string.Equals(value?.Trim(), "1", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// 兼容旧业务代码的普通信息日志入口。
        /// </summary>
        /// <param name="info">信息内容。</param>
        /// <param name="category">日志分类。</param>
        public static void LogInfo(string info, string category)
        {
            if (string.IsNullOrWhiteSpace(info)) return;
            // A category containing Err, Crash or Fatal in any case, such as "ApiError", raises
            // the entry to ERROR so it reaches the error file even with debugging off.
            bool isError = IsErrorCategory(category);
            Write(isError ? "ERROR" : "INFO", category, info, null, isError);
        }

        /// <summary>
        /// 写入调试日志；仅在后台开启调试日志时落盘。
        /// </summary>
        /// <param name="category">日志分类。</param>
        /// <param name="message">日志内容。</param>
        public static void LogDebug(string category, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            Write("DEBUG", category, message, null, false);
        }

        /// <summary>
        /// 写入错误日志；错误日志始终落盘。
        /// </summary>
        /// <param name="category">日志分类。</param>
        /// <param name="message">错误说明。</param>
        /// <param name="exception">可选异常。</param>
        public static void LogError(string category, string message, Exception? exception = null)
        {
            Write("ERROR", category, message, exception, true);
        }

        /// <summary>
        /// 记录异常但保留异常对象本身。
        /// </summary>
        /// <param name="category">日志分类。</param>
        /// <param name="exception">异常对象。</param>
        public static void LogError(string category, Exception exception)
        {
            // A null exception falls back to a fixed message; the full exception text is added on
            // its own line by BuildEntry.
            Write("ERROR", category, exception?.Message ?? "未知异常", exception, true);
        }

        /// <summary>
        /// 供框架级日志转换入口复用。
        /// </summary>
        public static void WriteFrameworkLog(string level, string category, string message, Exception? exception, bool isError)
        {
            Write(level, category, message, exception, isError);
        }


        private static void Write(string level, string category, string message, Exception? exception, bool isError)
        {
            // Returns early, before any formatting, when the entry would be written nowhere.
            if (!DebugFileEnabled && !isError) return;
            // Any failure in formatting, directory creation or file access is swallowed, so
            // logging never throws into the caller.
            try
            {
                string safeCategory = string.IsNullOrWhiteSpace(category) ? "General" : category.Trim();
                string safeMessage = Sanitize(message);
                string? safeException = exception is null ? null : Sanitize(exception.ToString());
                string entry = BuildEntry(level, safeCategory, safeMessage, safeException);
                string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                lock (_mObject)
                {
                    // Checked again under the lock because ConfigureDebugFiles may have turned
                    // debugging off after the first check.
                    if (!DebugFileEnabled && !isError) return;
                    Directory.CreateDirectory(directory);
                    if (DebugFileEnabled)
                    {
                        // The file name carries the local date, so output rolls to a new file when
                        // the date changes.
                        Append(Path.Combine(directory, $"Debug_{DateTime.Now:yyyyMMdd}.log"), entry);
                    }

                    if (isError)
                    {
                        Append(Path.Combine(directory, $"Error_{DateTime.Now:yyyyMMdd}.log"), entry);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string BuildEntry(string level, string category, string message, string? exception)
        {
            StringBuilder sb = new StringBuilder();
            // Entry layout is local time with offset, then level and category in brackets, then
            // the message; any exception text follows on the next line.
            sb.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"));
            sb.Append(" [").Append(level).Append("] [").Append(category).Append("] ");
            sb.AppendLine(message);
            if (!string.IsNullOrWhiteSpace(exception)) sb.AppendLine(exception);
            return sb.ToString();
        }

        private static void Append(string path, string entry)
        {
            using FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // Append mode with read-write sharing lets others open the file meanwhile; the
            // encoding omits the byte order mark, so repeated appends never insert one mid-file.
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(entry);
            }
        }

        private static bool IsErrorCategory(string? category)
        {
            return !string.IsNullOrWhiteSpace(category)
                && (category.Contains("Err", StringComparison.OrdinalIgnoreCase) || category.Contains("Error", StringComparison.OrdinalIgnoreCase) || category.Contains("Crash", StringComparison.OrdinalIgnoreCase) || category.Contains("Fatal", StringComparison.OrdinalIgnoreCase));
        }

        private static string Sanitize(string? value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string value1 = _mRegexBearer.Replace(value, "Bearer [REDACTED]");
            return _mRegexSignedQuery.Replace(value1, "$1=[REDACTED]");
        }
    }
}
