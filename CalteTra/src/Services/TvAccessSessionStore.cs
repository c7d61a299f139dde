/*
 * In-memory store of tokens for TV clients, each bound to the LAN address it was issued for and
 * valid for 12 hours. Create issues a token; TryValidate accepts a request only from the same
 * local network, with the token in the header, unexpired, and from that same address. Sessions do
 * not survive a restart.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace CalteTra.Services;

public sealed class TvAccessSessionStore
{
    public const string HeaderName = "X-ObsaRix-TV-Session";
    public const int LifetimeSeconds = 12 * 60 * 60;
    private readonly ConcurrentDictionary<string, SessionEntry> _sessions = new();

    public string Create(string remoteAddress)
    {
        // Expired sessions are purged only here and when a stale token is presented.
        RemoveExpired();
        string token;
        do
        {
            // 32 random bytes encode to a 43-character URL-safe string; the loop retries if TryAdd
            // finds the token already present.
            token = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        } while (!_sessions.TryAdd(token, new SessionEntry(
            remoteAddress, DateTimeOffset.UtcNow.AddSeconds(LifetimeSeconds))));
        return token;
    }

    public bool TryValidate(HttpContext context)
    {
        if (!LanNetworkChecker.IsSameLocalNetwork(context, out var remote))
        {
            return false;
        }
        var token = context.Request.Headers[HeaderName].ToString().Trim();
        if (string.IsNullOrWhiteSpace(token) || !_sessions.TryGetValue(token, out var session))
        {
            return false;
        }
        if (session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _sessions.TryRemove(token, out _);
            return false;
        }
        // Ordinal compare of the normalised IPv4 text, so a token presented from another LAN host
        // is rejected.
        return string.Equals(session.RemoteAddress, remote, StringComparison.Ordinal);
    }

    private void RemoveExpired()
    {
        var now = DateTimeOffset.UtcNow;
        // Removing entries while enumerating a ConcurrentDictionary is permitted and does not
        // throw.
        foreach (var item in _sessions)
        {
            if (item.Value.ExpiresAt <= now)
            {
                _sessions.TryRemove(item.Key, out _);
            }
        }
    }

    private sealed record SessionEntry(string RemoteAddress, DateTimeOffset ExpiresAt);
}
