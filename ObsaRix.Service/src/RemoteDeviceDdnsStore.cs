/*
 * Keeps one hostname per local user ID in a small file under a base directory. Load and Save both
 * run the text through NormalizeHostname, which trims it, converts it to ASCII with IDN rules,
 * lowercases it and checks it as a probe report with
 * RemoteDeviceCloudClient.ValidateReportTemplate. Save holds an exclusive lock file beside the
 * target, writes a temporary file, then swaps it into place. Both paths throw when the directory
 * or file is a reparse point.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ObsaRix.Service;

/// <summary>
/// 保存本机用户自己录入的远程设备域名。
/// </summary>
public sealed class RemoteDeviceDdnsStore
{
    private static readonly string LockSuffix = Strings.kl(427250176);
    private static readonly string PendingReplacementSuffix = Strings.kl(427277804);

    /// <summary>
    /// Per-user file path built once in the constructor. For example, user 42 gives
    /// "remote-device-42.ddns".
    /// </summary>
    private readonly string filePath;

    public RemoteDeviceDdnsStore(int ownerUserId)
        : this(ownerUserId, System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ObsaRix.Service", "RemoteDeviceDdns")) { }

    internal RemoteDeviceDdnsStore(int ownerUserId, string baseDirectory)
    {
        // Rejecting relative base directories keeps the file location independent of the current
        // working directory.
        if (ownerUserId <= 0 || !System.IO.Path.IsPathFullyQualified(baseDirectory))
        {
            throw new System.ArgumentException("远程设备域名存储身份无效。");
        }
        filePath = System.IO.Path.Combine(baseDirectory, "remote-device-" + ownerUserId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".ddns");
    }

    public string Load()
    {
        RejectReparse(System.IO.Path.GetDirectoryName(filePath));
        RejectReparse(filePath);
        try
        {
            using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Delete))
            {
                // A file over 1024 bytes is treated as corrupt instead of being read, since a
                // valid hostname has at most 253 characters.
                if (stream.Length > 1024L)
                {
                    throw new System.IO.InvalidDataException("远程设备域名保存结果异常。");
                }
                // The decoder throws on invalid UTF-8 instead of substituting replacement
                // characters.
                using (var reader = new System.IO.StreamReader(stream, new System.Text.UTF8Encoding(false, true)))
                {
                    return NormalizeHostname(reader.ReadToEnd());
                }
            }
        }
        catch (System.IO.FileNotFoundException)
        {
            // 本机用户尚未保存域名。
            return System.String.Empty;
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            // A missing directory means nothing was saved yet, the same as a missing file.
            return System.String.Empty;
        }
    }

    public string Save(string hostname)
    {
        string normalized = NormalizeHostname(hostname);
        string directory = System.IO.Path.GetDirectoryName(filePath);
        // The directory is created first so that the reparse check inspects the real directory.
        System.IO.Directory.CreateDirectory(directory);
        RejectReparse(directory);
        RejectReparse(filePath);
        // 用独占锁串行化同一身份的保存。
        RejectReparse(filePath + LockSuffix);
        // FileShare.None keeps the lock file open exclusively. A concurrent Save for the same user
        // fails to open it instead of waiting.
        using (var slotLock = new System.IO.FileStream(filePath + LockSuffix, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
        {
            // The GUID keeps temporary names unique, and CreateNew fails instead of overwriting an
            // existing file.
            string temporaryPath = filePath + PendingReplacementSuffix + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new System.IO.FileStream(temporaryPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(System.Text.Encoding.UTF8.GetBytes(normalized));
                    // The data reaches disk before the temporary file takes the target's place.
                    stream.Flush(flushToDisk: true);
                }
                // This is checked again right before the swap, because the target may have changed
                // while the temporary file was written.
                RejectReparse(filePath);
                // File.Replace needs an existing destination, so the first save uses Move.
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Replace(temporaryPath, filePath, destinationBackupFileName: null);
                }
                else
                {
                    System.IO.File.Move(temporaryPath, filePath);
                }
                return normalized;
            }
            finally
            {
                try
                {
                    // After a successful swap this path no longer exists. Delete errors are
                    // swallowed so they don't hide an earlier exception.
                    System.IO.File.Delete(temporaryPath);
                }
                catch (System.IO.IOException) { }
                catch (System.UnauthorizedAccessException) { }
            }
        }
    }

    public static string NormalizeHostname(string hostname)
    {
        System.ArgumentNullException.ThrowIfNull(hostname);
        string value = hostname.Trim();
        // Whitespace-only input becomes the empty string, which is the same value Load returns
        // when nothing is saved.
        if (value.Length == 0) return System.String.Empty;
        if (value.Length > 253) throw new System.ArgumentException("远程设备域名长度无效。");
        // With UseStd3AsciiRules, GetAscii throws on labels containing characters other than
        // letters, digits and hyphens.
        value = new System.Globalization.IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant();
        var probe = new JArray { new JObject { ["mode"] = 2, ["chain"] = null, ["url"] = value, ["scheme"] = "https", ["port"] = 5168, ["path_slots"] = 4, ["deploy_ddns"] = false, ["token"] = null } };
        // If this validation throws, the exception leaves NormalizeHostname, and Save writes
        // nothing.
        RemoteDeviceCloudClient.ValidateReportTemplate("ddns", allowMissingToken: true, probe.ToString(Newtonsoft.Json.Formatting.None));
        return value;
    }

    private static void RejectReparse(string path)
    {
        // Existence is checked first because GetAttributes throws for a missing path. A path that
        // does not exist yet passes.
        if ((System.IO.File.Exists(path) || System.IO.Directory.Exists(path))
            && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
        {
            throw new System.IO.IOException("远程设备域名保存位置不安全。");
        }
    }
}
