/*
 * Stores TV crash reports as one file per report id under the application's log folder, with
 * credentials redacted. The id is the client's GUID or, when absent, derived from a hash of the
 * content, so resending the same report returns the id without writing again. One lock serialises
 * the existence check, quota check and write.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CalteTra.Model;

namespace CalteTra.Services;

public static class TvCrashLogWriter
{
    public const int MaxContentLength = 64 * 1024;
    private static readonly object WriteLock = new();

    public static string Save(string applicationDirectory, CrashReportRequest report)
    {
        if (string.IsNullOrWhiteSpace(report.LogContent) || report.LogContent.Length > MaxContentLength)
            throw new ArgumentException("崩溃日志无效");
        // A supplied id must be 32 hex digits or ParseExact throws FormatException; reformatting
        // gives lowercase. Otherwise the first 16 bytes of the content's SHA-256 form the GUID, so
        // identical content maps to the same file name, which holds only hex digits.
        string reportId; if (!string.IsNullOrEmpty(report.ReportId)) { var g=Guid.ParseExact(report.ReportId,"N"); reportId=g.ToString("N"); } else { var id=new Guid(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(report.LogContent)).AsSpan(0,16)); reportId=id.ToString("N"); }
        var directory = Path.Combine(applicationDirectory, "log");
        var target = Path.Combine(directory, $"tv_crash_{reportId}.log");
        lock (WriteLock)
        {
            Directory.CreateDirectory(directory);
            if (File.Exists(target)) return reportId;
            // At most 1001 files are listed; the limit is 1000 files or 100 MiB total, so 999
            // files totalling 50 MiB still pass.
            var existing = new DirectoryInfo(directory).EnumerateFiles("tv_crash_*.log").Take(1001).ToArray();
            if (existing.Length >= 1000 || existing.Sum(f => f.Length) >= 100L * 1024 * 1024)
                throw new IOException("崩溃日志目录空间不足");
            var redacted = Redact(report.LogContent);
            var content =
                $"===== TV App 崩溃/闪退日志 =====\n" +
                $"保存时间: {DateTimeOffset.Now:O}\n" +
                $"客户端报告ID: {reportId}\n" +
                $"崩溃日志:\n" +
                $"{redacted}\n";
            // Writing a .tmp file, flushing it to disk and then moving it keeps partial reports
            // out of the target; the finally removes the temp file if a step fails.
            var temporary = target + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bytes = new UTF8Encoding(false).GetBytes(content);
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                File.Move(temporary, target);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
        return reportId;
    }

    private static string Redact(string value)
    {
        var timeout = TimeSpan.FromSeconds(1);
        // Each pattern has a one-second timeout; exceeding it throws RegexMatchTimeoutException
        // out of Save.
        value = Regex.Replace(value, @"Bearer\s+[A-Za-z0-9._~+/=-]+", "Bearer [已隐藏]", RegexOptions.IgnoreCase, timeout);
        // Keeps the parameter name via $1 and hides the value up to &, whitespace or a closing
        // bracket.
        value = Regex.Replace(value, @"([?&](?:token|password|authorization|secret|api_key)=)[^&\s\)\]}>]+", "$1[已隐藏]", RegexOptions.IgnoreCase, timeout);
        // Whole header lines such as Authorization or X-Api-Key lose everything after the colon,
        // matched per line in any case.
        return Regex.Replace(value, @"(?im)^(Authorization|Cookie|Set-Cookie|X-[A-Za-z0-9_-]*(?:Token|Auth|Key|Secret)):[^\r\n]*$", "$1: [已隐藏]", RegexOptions.IgnoreCase, timeout);
    }
}
