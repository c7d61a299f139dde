/*
 * Resolves an uploaded file's path under an uploads root, turns that file's full path, size and
 * write time into a revision hash, and decides whether a metadata probe is due. SourcePath's
 * result feeds Revision, and that string goes to NeedsProbe with the saved state. Any failure
 * gives null or an empty revision, and NeedsProbe never asks for a probe on an empty revision.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CalteTra.Model;

namespace CalteTra.Utils;

public static class VideoFileMetadataPolicy
{
    public static string? SourcePath(string uploadsPath, FileModel file)
    {
        try
        {
            var routed = file.f_files_rel_name;
            // The stored name must be a bare file name, with no directory part and no colon.
            if (string.IsNullOrWhiteSpace(routed)
                || Path.GetFileName(routed) != routed
                || routed.Contains(':'))
                return null;
            var relative = Path.Combine((file.f_route ?? "").TrimStart('/', '\\'), routed);
            if (relative.Contains(':'))
                return null;
            var root = Path.GetFullPath(uploadsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Adding the separator to the root rejects paths that escape through "..", and sibling
            // folders such as "uploads2".
            if (!combined.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(combined))
                return null;
            // Walks from the file up through each parent to the root and rejects any reparse point
            // on the way.
            for (var current = combined;
                 current != null && current.Length >= root.Length;
                 current = Path.GetDirectoryName(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return null;
            }
            return combined;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static string Revision(string? source)
    {
        if (source == null)
            return "";
        try
        {
            var info = new FileInfo(source);
            if (!info.Exists || info.Length <= 0)
                return "";
            var identity = Encoding.UTF8.GetBytes(
                $"video-metadata-v1|{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
            // A change in size or write time changes the hash, so a replaced file counts as a new
            // revision.
            return Convert.ToHexString(SHA256.HashData(identity));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// A changed revision or status 0 always probes, and status 1 otherwise never does. Any other
    /// status probes when checkedUtc is unset or ahead of now, or once 600000 has passed, for
    /// example checked 1000 and now 601000.
    /// </summary>
    public static bool NeedsProbe(
        string currentRevision, string savedRevision, int status, long checkedUtc, long nowUtc) =>
        currentRevision.Length != 0
        && (currentRevision != savedRevision || status == 0
            || (status != 1 && (checkedUtc <= 0 || nowUtc < checkedUtc
                || nowUtc - checkedUtc >= 600000L)));
}
