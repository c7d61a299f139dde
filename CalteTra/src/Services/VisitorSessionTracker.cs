/*
 * Assigns each visitor a visit id and mirrors that visit into a session store through
 * VisitorSessionBLL, using IMemoryCache markers to keep store calls rare. The id comes from a
 * cookie, from a cached id keyed by a hashed identity key, or is newly generated and written as a
 * cookie. EnsureSession creates the stored row, UpdateActivity throttles activity writes, and
 * BindIdentity and RestoreIdentity keep a cached user snapshot so later requests without a user on
 * the same visit can recover it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using CalteTra.BLL;
using CalteTra.Model;

namespace CalteTra.Services;

public sealed class VisitorSessionTracker
{
    private readonly IMemoryCache _cache;
    private readonly VisitorAuditOptions _options;

    public VisitorSessionTracker(IMemoryCache cache, IOptions<VisitorAuditOptions> options)
    {
        _cache = cache;
        _options = options.Value;
    }

    public const string CookieName = "ObsaRixVisit";
    /// <summary>
    /// Static, so every tracker instance shares this one lock, whichever cache it holds.
    /// </summary>
    private static readonly object s_gate = new();

    public string GetOrCreateVisitId(HttpContext http, string? identityKey)
    {
        // Only a 32-hex-digit GUID without dashes is accepted; any other cookie value falls
        // through and is replaced.
        if (http.Request.Cookies.TryGetValue(CookieName, out var existing) &&
            Guid.TryParseExact(existing, "N", out _))
        {
            return existing;
        }

        if (!string.IsNullOrWhiteSpace(identityKey))
        {
            // No cookie is written on this path, so the id survives only while this cache entry
            // keeps being read within its sliding window.
            var key = "visitor:visit:" + Hash(identityKey);
            return _cache.GetOrCreate(key, ent => CreateVisitId(ent));
        }

        var visitId = Guid.NewGuid().ToString("N");
        http.Response.Cookies.Append(CookieName, visitId, new CookieOptions
        {
            HttpOnly = true,
            Secure = http.Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            Path = "/",
            MaxAge = TimeSpan.FromDays(30),
            IsEssential = true
        });
        return visitId;
    }

    public void EnsureSession(VisitorSessionBLL bll, VisitorRequestContext ctx, string route)
    {
        var key = "visitor:session:" + ctx.VisitId;
        if (_cache.TryGetValue(key, out _)) return;

        lock (s_gate)
        {
            // Rechecked under the lock so two concurrent first requests for a visit cannot both
            // insert a row.
            if (_cache.TryGetValue(key, out _)) return;

            var existing = bll.GetByVisitId(ctx.VisitId);
            if (existing is null)
            {
                var nowStr = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz");
                bll.Insert(new VisitorSessionModel
                {
                    vs_visit_id = ctx.VisitId,
                    vs_user_id = ctx.UserId,
                    vs_user_name = Clip(ctx.UserName, 100),
                    vs_ip = ctx.IpAddress,
                    vs_ip_hash = Hash(ctx.IpAddress),
                    vs_ip_source = (int)ctx.IpSource,
                    vs_access_type = (int)ctx.AccessType,
                    vs_client_type = (int)ctx.ClientType,
                    vs_auth_type = (int)ctx.AuthType,
                    vs_user_agent = Clip(ctx.UserAgent, 1000),
                    vs_last_route_group = Clip(route, 200),
                    vs_first_seen_utc = nowStr,
                    vs_last_seen_utc = nowStr,
                    vs_request_count = 0
                });
            }

            // The marker expires a fixed SessionIdleMinutes after being set; the next call then
            // queries the store again but inserts nothing if the row exists.
            _cache.Set(key, true, TimeSpan.FromMinutes(_options.SessionIdleMinutes));
        }
    }

    public void UpdateActivity(VisitorSessionBLL bll, VisitorRequestContext ctx, string route, long bytesIn, long bytesOut)
    {
        var key = "visitor:activity:" + ctx.VisitId;
        if (_cache.TryGetValue(key, out _)) return;
        // Set before writing, so at most one activity update per visit reaches the store every ten
        // seconds from this cache; calls in between are dropped, not queued.
        _cache.Set(key, true, TimeSpan.FromSeconds(10));

        bll.UpdateActivity(
            ctx.VisitId,
            DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz"),
            Clip(route, 200),
            bytesIn,
            bytesOut,
            0);
    }

    public void BindIdentity(VisitorSessionBLL bll, VisitorRequestContext ctx)
    {
        if (ctx.UserId is null) return;

        var key = $"visitor:bind:{ctx.VisitId}:{ctx.UserId}";
        if (!_cache.TryGetValue(key, out _))
        {
            bll.BindUser(ctx.VisitId, ctx.UserId.Value, Clip(ctx.UserName, 100), (int)ctx.AuthType);
            _cache.Set(key, true, TimeSpan.FromMinutes(_options.SessionIdleMinutes));
        }

        // Refreshed on every call, even when the bind write above was skipped.
        _cache.Set("visitor:identity:" + ctx.VisitId,
            new CachedIdentity(ctx.UserId.Value, Clip(ctx.UserName, 100), ctx.AuthType),
            TimeSpan.FromMinutes(_options.SessionIdleMinutes));
    }

    public void RestoreIdentity(VisitorSessionBLL bll, VisitorRequestContext ctx)
    {
        if (ctx.UserId is not null) return;

        // Cache first, then the store; a store hit is cached again for later requests.
        if (_cache.TryGetValue("visitor:identity:" + ctx.VisitId, out CachedIdentity? snap) && snap is not null)
        {
            ctx.UserId = snap.UserId;
            ctx.UserName = snap.UserName;
            ctx.AuthType = snap.AuthType;
            return;
        }

        var existing = bll.GetByVisitId(ctx.VisitId);
        if (existing?.vs_user_id is not null)
        {
            ctx.UserId = existing.vs_user_id.Value;
            ctx.UserName = existing.vs_user_name;
            ctx.AuthType = (VisitorAuthType)existing.vs_auth_type;
            _cache.Set("visitor:identity:" + ctx.VisitId,
                new CachedIdentity(ctx.UserId.Value, ctx.UserName, ctx.AuthType),
                TimeSpan.FromMinutes(_options.SessionIdleMinutes));
        }
    }

    public static string Hash(string value)
    {
        // Null becomes empty, so Hash(null) equals Hash(""); the result is 64 lowercase hex
        // characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// A 250-character route with max 200 keeps its first 200 characters; null or empty input
    /// yields an empty string.
    /// </summary>
    private static string Clip(string? v, int max) => string.IsNullOrEmpty(v) ? string.Empty : v[..Math.Min(v.Length, max)];

    private string CreateVisitId(ICacheEntry ent)
    {
        // Sliding expiration keeps the id alive as long as the same identity key returns within
        // each idle window.
        ent.SlidingExpiration = TimeSpan.FromMinutes(_options.SessionIdleMinutes);
        return Guid.NewGuid().ToString("N");
    }

    private sealed record CachedIdentity(int UserId, string UserName, VisitorAuthType AuthType);
}
