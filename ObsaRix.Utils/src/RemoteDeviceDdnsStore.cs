/*
 * Stores one normalized hostname per owner id in a small UTF-8 file under the local application
 * data folder. Load and Save both refuse reparse-point paths and pass the text through
 * NormalizeHostname. NormalizeHostname converts the name to lowercase ASCII, then puts it into a
 * one-entry endpoint report for RemoteDeviceCloudClient.ValidateReportTemplate to check. Save
 * holds an exclusive lock file while it writes a uniquely named temporary file and swaps it into
 * place. A missing file or directory loads as an empty string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObsaRix.Utils
{
    public sealed class RemoteDeviceDdnsStore
    {
        private readonly string _mStringFilePath;

        public RemoteDeviceDdnsStore(int ownerUserId)
            : this(ownerUserId, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObsaRix", "RemoteDevices"))
        {
        }

        internal RemoteDeviceDdnsStore(int ownerUserId, string directory)
        {
            // The owner id must be positive and the directory fully qualified; for example, owner
            // 42 maps to "owner-42.ddns" inside that directory.
            if (ownerUserId <= 0 || !Path.IsPathFullyQualified(directory)) { throw new ArgumentException("无效的域名配置范围。"); }
            _mStringFilePath = Path.Combine(directory, "owner-" + ownerUserId.ToString(CultureInfo.InvariantCulture) + ".ddns");
        }

        public string Load()
        {
            RejectLink(Path.GetDirectoryName(_mStringFilePath)); RejectLink(_mStringFilePath);
            // Files over 1024 bytes are rejected before reading, and the strict decoder throws on
            // invalid UTF-8 rather than substituting characters. The stored text is normalized
            // again, so a hand-edited file still goes through the same checks as Save.
            // FileShare.Delete lets the file be replaced while this read is open.
            try { using (FileStream mFileStream = new FileStream(_mStringFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) { if (mFileStream.Length > 1024) { throw new InvalidDataException("域名配置文件异常。"); } using (StreamReader mStreamReader = new StreamReader(mFileStream, new UTF8Encoding(false, true))) { return NormalizeHostname(mStreamReader.ReadToEnd()); } } }
            catch (FileNotFoundException) { return ""; } catch (DirectoryNotFoundException) { return ""; }
        }

        public string Save(string hostname)
        {
            string mStringNormalized = NormalizeHostname(hostname);
            string mStringDirectory = Path.GetDirectoryName(_mStringFilePath);
            // The directory is created first so the link check has a real path to inspect, and the
            // lock file is checked because it is opened next.
            Directory.CreateDirectory(mStringDirectory); RejectLink(mStringDirectory); RejectLink(_mStringFilePath); RejectLink(_mStringFilePath + ".lock");
            using FileStream mFileStreamLock = new FileStream(_mStringFilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The random suffix keeps concurrent writers apart, and CreateNew fails rather than
            // reusing a leftover file.
            string mStringTemporaryPath = _mStringFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Flush(true) forces the bytes to disk before the swap, and the target is checked for
            // a link again just before it is replaced. After a successful Replace or Move the
            // temporary path is gone, so the finally block only cleans up after a failure and
            // ignores its own errors.
            try { using (FileStream mFileStreamTemporary = new FileStream(mStringTemporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { mFileStreamTemporary.Write(Encoding.UTF8.GetBytes(mStringNormalized)); mFileStreamTemporary.Flush(true); } RejectLink(_mStringFilePath); if (File.Exists(_mStringFilePath)) { File.Replace(mStringTemporaryPath, _mStringFilePath, null); } else { File.Move(mStringTemporaryPath, _mStringFilePath); } return mStringNormalized; } finally { try { File.Delete(mStringTemporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        public static string NormalizeHostname(string hostname)
        {
            ArgumentNullException.ThrowIfNull(hostname);
            string mStringHostname = hostname.Trim();
            // Whitespace-only input becomes the empty string, which Save writes as an empty file
            // and Load reads back as empty.
            if (mStringHostname.Length == 0) { return ""; }
            if (mStringHostname.Length > 253) { throw new ArgumentException("域名过长。"); }
            // Std3 rules restrict labels to letters, digits and hyphens, and a Unicode name is
            // converted to its punycode form before lowercasing.
            mStringHostname = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(mStringHostname).ToLowerInvariant();
            // The hostname is placed into the same endpoint shape a report snapshot carries, so it
            // passes the report template check before being returned or stored.
            var mJArray = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject { ["Kind"] = 2, ["Ipv6"] = null, ["Hostname"] = mStringHostname, ["Scheme"] = "http", ["Port"] = 5168, ["Priority"] = 4, ["LocalHttpOk"] = false, ["CheckedAt"] = null });
            RemoteDeviceCloudClient.ValidateReportTemplate("ReportSnapshot", remoteEnabled: true, mJArray.ToString(Newtonsoft.Json.Formatting.None));
            return mStringHostname;
        }

        /// <summary>
        /// A path that does not exist passes this check.
        /// </summary>
        private static void RejectLink(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("域名配置不能使用链接路径。"); } }
    }
}
