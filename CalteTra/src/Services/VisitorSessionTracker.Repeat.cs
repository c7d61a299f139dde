/*
 * Gives each visitor a visit id and keeps a visitor-session row and the visitor's identity in step
 * with it, using the memory cache to limit database reads and writes. The id comes from a
 * well-formed cookie, or is derived from an identity key and cached under its hash, or is newly
 * created and set as a cookie. EnsureSession inserts the row at most once per idle window and
 * UpdateActivity writes at most once per ten seconds. BindIdentity and RestoreIdentity carry a
 * signed-in user over to later anonymous requests on the same visit id.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using CalteTra.BLL;
using CalteTra.Model;

namespace CalteTra.Services
{
    public sealed class VisitorSessionTracker
    {
        public const string CookieName = "ObsaRixVisit";
        /// <summary>
        /// The lock object is static, so all instances in the process share it, and EnsureSession's
        /// check and insert cannot run twice at once for the same visit.
        /// </summary>
        private static readonly object Gate = new();
        private readonly IMemoryCache cache;
        private readonly VisitorAuditOptions options;

        public VisitorSessionTracker(IMemoryCache cache, IOptions<VisitorAuditOptions> options)
        {
            this.cache = cache;
            this.options = options.Value;
        }

        public string GetOrCreateVisitId(HttpContext http, string identityKey)
        {
            // The cookie is accepted only in the 32-hex-digit "N" GUID format; anything else falls
            // through to the next source.
            if (http.Request.Cookies.TryGetValue(CookieName, out string cookie)
                && Guid.TryParseExact(cookie, "N", out _))
            {
                return cookie;
            }

            // Requests with the same identity key get the same id for as long as they arrive
            // within SessionIdleMinutes of each other (a sliding expiry); no cookie is set in this
            // branch.
            if (!string.IsNullOrWhiteSpace(identityKey))
            {
                var cacheKey = "VisitorIdentity:" + Hash(identityKey);
                return cache.GetOrCreate(cacheKey, entry =>
                {
                    entry.SlidingExpiration = TimeSpan.FromMinutes(options.SessionIdleMinutes);
                    return Guid.NewGuid().ToString("N");
                });
            }

            var id = Guid.NewGuid().ToString("N");
            // The cookie lasts 30 days and is HttpOnly; it is marked Secure only when the request
            // came over HTTPS.
            http.Response.Cookies.Append(CookieName, id, new CookieOptions
            {
                HttpOnly = true,
                Secure = http.Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Path = "/",
                MaxAge = TimeSpan.FromDays(30),
                IsEssential = true
            });
            return id;
        }

        public void EnsureSession(VisitorSessionBLL bll, VisitorRequestContext ctx, string route)
        {
            var cacheKey = "VisitorKnown:" + ctx.VisitId;
            if (cache.TryGetValue(cacheKey, out _)) return;

            lock (Gate)
            {
                // The second check inside the lock stops a request that waited on the lock from
                // inserting a row that another request has just added.
                if (cache.TryGetValue(cacheKey, out _)) return;
                var existing = bll.GetByVisitId(ctx.VisitId);
                if (existing == null)
                {
                    var now = DateTimeOffset.UtcNow.ToString("O");
                    bll.Insert(new VisitorSessionModel
                    {
                        vs_visit_id = ctx.VisitId,
                        vs_user_id = ctx.UserId,
                        vs_user_name = Limit(ctx.UserName, 100),
                        vs_ip = ctx.IpAddress,
                        vs_ip_hash = Hash(ctx.IpAddress),
                        vs_ip_source = (int)ctx.IpSource,
                        vs_access_type = (int)ctx.AccessType,
                        vs_client_type = (int)ctx.ClientType,
                        vs_auth_type = (int)ctx.AuthType,
                        vs_user_agent = Limit(ctx.UserAgent, 1000),
                        vs_last_route_group = Limit(route, 200),
                        vs_first_seen_utc = now,
                        vs_last_seen_utc = now,
                        vs_request_count = 0
                    });
                }
                // The flag is set whether the row already existed or was just inserted. Its expiry
                // is absolute, so the database is checked again once per idle window.
                cache.Set(cacheKey, true, TimeSpan.FromMinutes(options.SessionIdleMinutes));
            }
        }

        public void UpdateActivity(VisitorSessionBLL bll, VisitorRequestContext ctx, string route, long bytesIn, long bytesOut)
        {
            var cacheKey = "VisitorWrite:" + ctx.VisitId;
            if (cache.TryGetValue(cacheKey, out _)) return;
            // Only one write per visit reaches the database in any ten-second window; requests in
            // between are skipped, including their byte counts.
            cache.Set(cacheKey, true, TimeSpan.FromSeconds(10));
            bll.UpdateActivity(ctx.VisitId, DateTimeOffset.UtcNow.ToString("O"), Limit(route, 200), bytesIn, bytesOut, 0);
        }

        public void BindIdentity(VisitorSessionBLL bll, VisitorRequestContext ctx)
        {
            if (ctx.UserId == null) return;
            var cacheKey = $"VisitorUser:{ctx.VisitId}:{ctx.UserId.Value}";
            // The key includes the user id, so a different user on the same visit id is bound
            // again.
            if (!cache.TryGetValue(cacheKey, out _))
            {
                bll.BindUser(ctx.VisitId, ctx.UserId.Value, Limit(ctx.UserName, 100), (int)ctx.AuthType);
                cache.Set(cacheKey, true, TimeSpan.FromMinutes(options.SessionIdleMinutes));
            }

            // The identity entry is rewritten on every call, which keeps it alive while the user
            // stays active.
            cache.Set("VisitorIdentityContext:" + ctx.VisitId,
                new StoredIdentity(ctx.UserId.Value, Limit(ctx.UserName, 100), ctx.AuthType),
                TimeSpan.FromMinutes(options.SessionIdleMinutes));
        }

        public void RestoreIdentity(VisitorSessionBLL bll, VisitorRequestContext ctx)
        {
            // Fills only an anonymous context, looking first in the cache and then in the stored
            // session row, which is then cached.
            if (ctx.UserId != null) return;

            if (cache.TryGetValue("VisitorIdentityContext:" + ctx.VisitId, out StoredIdentity cachedIdentity)
                && cachedIdentity != null)
            {
                ctx.UserId = cachedIdentity.UserId;
                ctx.UserName = cachedIdentity.UserName;
                ctx.AuthType = cachedIdentity.AuthType;
                return;
            }

            var session = bll.GetByVisitId(ctx.VisitId);
            if (session?.vs_user_id != null)
            {
                ctx.UserId = session.vs_user_id;
                ctx.UserName = session.vs_user_name;
                ctx.AuthType = (VisitorAuthType)session.vs_auth_type;
                cache.Set("VisitorIdentityContext:" + ctx.VisitId,
                    new StoredIdentity(session.vs_user_id.Value, ctx.UserName, ctx.AuthType),
                    TimeSpan.FromMinutes(options.SessionIdleMinutes));
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 text; null is hashed as
        /// if it were empty.
        /// </summary>
        public static string Hash(string value)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? ""));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Keeps at most the first length characters; for example, a 1500-character user agent is
        /// cut to 1000. Null or empty input becomes "".
        /// </summary>
        private static string Limit(string value, int length)
        {
            return string.IsNullOrEmpty(value) ? "" : value[..Math.Min(value.Length, length)];
        }

        private sealed record StoredIdentity(int UserId, string UserName, VisitorAuthType AuthType);
    }
}
