/*
 * Keeps file-access sessions in an in-memory concurrent dictionary keyed by a random prefixed
 * token, shared with a global permission version counter. CreateOrRefresh issues a new session or
 * extends a matching one, and TryGetSession accepts a token only while it is unexpired and carries
 * the current version. The grant methods add paths to every live session of one user. Invalidation
 * removes one user's sessions or bumps the version and clears everything.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using CalteTra.Model;

namespace CalteTra.Services;

/// <summary>
/// 文件访问会话，只保存在内存中，重启后失效。会话 Token 以 "fs_" 开头，因此过期后仍能认出它是文件会话 Token，
/// 而不会被当成登录 Token。
/// </summary>
public sealed class FileAccessSessionStore
{
    public const string CookieName = "ObsaRixFileSession";
    private const string TokenPrefix = "fs_";

    /// <summary>
    /// 会话从创建（或刷新）起的有效时长。
    /// </summary>
    public static TimeSpan AbsoluteLifetime { get; } = TimeSpan.FromHours(8);

    /// <summary>
    /// Ordinal comparison makes token lookups exact and case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileAccessSessionContext> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Stamped into each session when it is created; a session whose stamp differs from the current
    /// value is rejected and removed in TryGetSession.
    /// </summary>
    private long _permissionVersion;

    /// <summary>
    /// 授权和校验共用的路径形式：去掉查询串、URL 解码、反斜杠换成斜杠、以 "/" 开头、合并重复的 "/"。
    /// 空白路径返回空字符串。
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var value = path.Trim();
        // A fragment is cut as well as a query, so "/a.png#x" and "/a.png?x=1" both become
        // "/a.png".
        var queryIndex = value.IndexOfAny(new[] { '?', '#' });
        if (queryIndex >= 0) value = value.Substring(0, queryIndex);
        try
        {
            value = Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
        }
        // Example: "\Uploads%2Fa\b.png?v=1" becomes "\Uploads/a\b.png" after decoding, then
        // "/Uploads/a/b.png"; the following loop repeats until no "//" remains, so "///" ends as
        // "/".
        value = value.Replace('\\', '/');
        if (!value.StartsWith('/')) value = "/" + value;
        while (value.Contains("//")) value = value.Replace("//", "/");
        return value;
    }

    public bool IsFileSessionToken(string token)
    {
        return !string.IsNullOrWhiteSpace(token) && token.StartsWith(TokenPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// 只认未过期、且在最近一次权限变更之后创建的会话；过期的会话在这里删除。
    /// </summary>
    public bool TryGetSession(string token, out FileAccessSessionContext session)
    {
        session = null;
        if (!IsFileSessionToken(token) || !_sessions.TryGetValue(token, out var found)) return false;
        // Expiry and version are both checked here, so a stale session is dropped on first use
        // rather than waiting for RemoveExpired.
        if (found.ExpiresAt <= DateTime.UtcNow || found.PermissionVersion != Interlocked.Read(ref _permissionVersion))
        {
            _sessions.TryRemove(token, out _);
            return false;
        }
        session = found;
        return true;
    }

    /// <summary>
    /// 同一用户、同一权限的现有会话只延长有效期（已授权的路径保留）；否则新建一个会话。
    /// </summary>
    public FileAccessSessionContext CreateOrRefresh(UserInfoModel user, bool isAdmin, string existingSessionToken)
    {
        // If the id does not parse, userId stays 0.
        int.TryParse(user.ui_id, out var userId);
        // Any difference in user, permission id or admin flag falls through to creating a fresh
        // session, so a refreshed session never changes identity.
        if (TryGetSession(existingSessionToken, out var current)
            && current.UserId == userId && current.PermissionId == user.ui_permission_id && current.IsAdmin == isAdmin)
        {
            current.ExpiresAt = DateTime.UtcNow.Add(AbsoluteLifetime);
            return current;
        }

        // Expired entries are pruned only here, when a new session is about to be added.
        RemoveExpired();
        FileAccessSessionContext context;
        // TryAdd fails only on an existing token, so a collision just draws new random bytes.
        do
        {
            context = new FileAccessSessionContext
            {
                SessionToken = TokenPrefix + WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32)),
                UserId = userId,
                UserName = user.ui_name ?? string.Empty,
                PermissionId = user.ui_permission_id,
                IsAdmin = isAdmin,
                PermissionVersion = Interlocked.Read(ref _permissionVersion),
                ExpiresAt = DateTime.UtcNow.Add(AbsoluteLifetime)
            };
        } while (!_sessions.TryAdd(context.SessionToken, context));
        return context;
    }

    public void Remove(string token)
    {
        if (!string.IsNullOrWhiteSpace(token)) _sessions.TryRemove(token, out _);
    }

    public void RemoveByUserId(int userId)
    {
        foreach (var item in _sessions)
        {
            if (item.Value.UserId == userId) _sessions.TryRemove(item.Key, out _);
        }
    }

    /// <summary>
    /// 用户的密码、权限或登录状态变化后，删除该用户的全部文件会话。
    /// </summary>
    public void InvalidateUserSessions(int userId)
    {
        RemoveByUserId(userId);
    }

    /// <summary>
    /// 权限类型、目录权限等影响所有用户的变更后，所有现有会话失效。
    /// </summary>
    public void InvalidateAllSessions()
    {
        // Bumping the version before clearing means a session created with the old version still
        // fails the version check if it is added after the clear.
        Interlocked.Increment(ref _permissionVersion);
        _sessions.Clear();
    }

    /// <summary>
    /// 把路径授权给该用户当前的所有会话。
    /// </summary>
    public void GrantPathsForUser(int userId, IEnumerable<string> paths)
    {
        var list = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        foreach (var item in _sessions)
        {
            // Only sessions existing now receive the paths; sessions created later start without
            // them.
            if (item.Value.UserId == userId) item.Value.GrantPaths(list);
        }
    }

    /// <summary>
    /// 授权文件本身（/Uploads + 目录 + 文件名）和它的缩略图。
    /// </summary>
    public void GrantFilesForUser(int userId, IEnumerable<FileModel> files)
    {
        // Example: f_route "/docs/" and f_files_name "a.pdf" give "/Uploads/docs/a.pdf"; the
        // thumbnail path is used as stored.
        GrantPathsForUser(userId, files.SelectMany(file => new[] { "/Uploads" + file.f_route + file.f_files_name, file.f_files_img }));
    }

    private void RemoveExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var item in _sessions)
        {
            if (item.Value.ExpiresAt <= now) _sessions.TryRemove(item.Key, out _);
        }
    }
}
