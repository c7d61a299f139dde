/*
 * Tracks one session's identity and granted paths and checks requested paths against them, with
 * admins allowed everywhere.
 */
using System.Collections.Concurrent;

namespace CalteTra.Services;

public sealed class FileAccessSessionContext
{
    /// <summary>
    /// Acts as a concurrent set: the values are unused, and keys match case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _allowedPaths = new(StringComparer.OrdinalIgnoreCase);

    public string SessionToken { get; init; } = "";
    public string UserName { get; init; } = "";
    public int UserId { get; init; }
    public int PermissionId { get; init; }
    public bool IsAdmin { get; init; }
    public long PermissionVersion { get; init; }
    public DateTime ExpiresAt { get; set; }

    public bool CanAccessPath(string requestPath)
    {
        // Requested paths are normalized the same way as granted paths, so both compare in one
        // form.
        return IsAdmin || _allowedPaths.ContainsKey(FileAccessSessionStore.NormalizePath(requestPath));
    }

    public void GrantPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var normalized = FileAccessSessionStore.NormalizePath(path);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                // Granting a path that is already present just overwrites its entry.
                _allowedPaths[normalized] = 0;
            }
        }
    }
}
