/*
 * Records a visitor session around each request, except probe and asset paths. It fills the scoped
 * VisitorRequestContext with address, agent and client kind. It then picks one identity source by
 * a fixed priority and asks VisitorSessionTracker for a visit id and session before the rest of
 * the pipeline runs. After the pipeline returns it reports byte counts and, for successful write
 * requests, adds a security audit entry. Tracker failures are logged and do not stop the request.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Linq;
using CalteTra.BLL;
using CalteTra.Filters;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Middleware;

public sealed partial class VisitorTrackingMiddleware
{
    private readonly RequestDelegate _next;
    public VisitorTrackingMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext http, VisitorRequestContext visit, ClientIpResolver ipResolver,
        VisitorSessionTracker tracker, VisitorSessionBLL visitorBLL, UserInfoBLL userBLL,
        FileAccessSessionStore fileSessions, TvAccessSessionStore tvSessions, ILogger<VisitorTrackingMiddleware> logger)
    {
        var path = http.Request.Path.Value ?? "/";
        // Probe and asset paths pass straight through; visit stays unfilled and no session,
        // activity or audit is written for them.
        if (CrawlerPath(path))
        {
            await _next(http);
            return;
        }

        visit.IpAddress = ipResolver.Resolve(http, out var ipSource);
        visit.IpSource = ipSource;
        visit.UserAgent = http.Request.Headers.UserAgent.ToString();
        visit.RequestId = http.TraceIdentifier;
        // Loopback or private addresses count as LAN; a TV or internal-delay match below can
        // override this.
        visit.AccessType = ClientIpResolver.IsPrivateOrLoopback(visit.IpAddress) ? VisitorAccessType.Lan : VisitorAccessType.Remote;
        visit.ClientType = ClientType(visit.UserAgent);

        var token = CalteTra.Filters.BearerTokenReader.GetToken(http.Request);
        var authSource = string.Empty;

        // Identity sources are tried in order and only the first match applies: file-session
        // bearer, native bearer, file cookie, TV session, loopback delay call. A bearer token that
        // is a file-session token but has no live session skips the native check and falls through
        // to the cookie branch.
        if (!string.IsNullOrWhiteSpace(token) && fileSessions.TryGetSession(token, out var fileSession) && fileSession is not null)
        {
            visit.AuthType = VisitorAuthType.Bearer;
            authSource = "file:" + token;
            visit.UserId = fileSession.UserId;
            visit.UserName = fileSession.UserName;
        }
        else if (!string.IsNullOrWhiteSpace(token) && !fileSessions.IsFileSessionToken(token))
        {
            visit.AuthType = VisitorAuthType.Bearer;
            authSource = "native:" + token;
            // The user is only set when validation returns no error and ui_id parses as an int;
            // otherwise the request stays anonymous but is still marked Bearer.
            var user = userBLL.ValidateToken(-1, token, out _, out _, out var err);
            if (user is not null && string.IsNullOrWhiteSpace(err) && int.TryParse(user.ui_id, out var uid))
            {
                visit.UserId = uid;
                visit.UserName = user.ui_name ?? string.Empty;
            }
        }
        else if (http.Request.Cookies.TryGetValue(AppCookies.FileAccessToken, out var fileToken) && fileSessions.TryGetSession(fileToken, out var cookieFileSession) && cookieFileSession is not null)
        {
            visit.AuthType = VisitorAuthType.FileCookie;
            authSource = "file:" + fileToken;
            visit.UserId = cookieFileSession.UserId;
            visit.UserName = cookieFileSession.UserName;
        }
        else if (tvSessions.TryValidate(http))
        {
            visit.AuthType = VisitorAuthType.TvSession;
            visit.AccessType = VisitorAccessType.Tv;
            visit.ClientType = VisitorClientType.Tv;
            authSource = "tv:" + (http.Request.Headers["X-Tv-Code"].ToString());
        }
        else if (path.StartsWith("/api/delay/", StringComparison.OrdinalIgnoreCase) && System.Net.IPAddress.TryParse(visit.IpAddress, out var ipDelay) && System.Net.IPAddress.IsLoopback(ipDelay))
        {
            visit.AuthType = VisitorAuthType.InternalDelay;
            visit.AccessType = VisitorAccessType.DesktopLocal;
            visit.ClientType = VisitorClientType.WindowsDesktop;
            authSource = "internal:InternalDelay";
        }

        // authSource stays empty when no branch matched and is passed to the tracker together with
        // the request.
        visit.VisitId = tracker.GetOrCreateVisitId(http, authSource);
        var entryPath = EntryPath(path);
        try
        {
            tracker.EnsureSession(visitorBLL, visit, entryPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Visitor session bootstrap failed: {VisitId}", visit.VisitId);
        }
        try
        {
            // Known users are bound to the session; anonymous writes call RestoreIdentity instead,
            // and anonymous reads do neither.
            if (visit.UserId.HasValue) tracker.BindIdentity(visitorBLL, visit);
            else if (IsWrite(http.Request.Method, path)) tracker.RestoreIdentity(visitorBLL, visit);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Visitor identity bind failed: {VisitId}", visit.VisitId);
        }
        // Request size is taken before the pipeline runs; a missing Content-Length counts as 0,
        // and Math.Max keeps the figure non-negative.
        var requestBytes = Math.Max(0L, http.Request.ContentLength ?? 0L);
        await _next(http);
        // Read after the pipeline so the handler has had the chance to set it; a response without
        // a declared length counts as 0.
        var responseBytes = Math.Max(0L, http.Response.ContentLength ?? 0L);

        // Only write requests record a last path, so reads pass an empty string.
        var lastPath = IsWrite(http.Request.Method, path) ? NormalizePath(path) : string.Empty;
        try
        {
            tracker.UpdateActivity(visitorBLL, visit, lastPath, requestBytes, responseBytes);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Visitor session activity update failed: {VisitId}", visit.VisitId);
        }

        // Only successful writes (status below 400) are audited; resource comes from the overload
        // with the out parameter.
        if (http.Response.StatusCode < StatusCodes.Status400BadRequest && IsWrite(http.Request.Method, path, out var resource))
        {
            var audit = http.RequestServices.GetRequiredService<SecurityAuditService>();
            audit.Record(AuditEventType.DataChanged, "写接口访问", AuditResult.Success, AuditResourceType.Api, NormalizePath(path), resource, string.Empty, AuditRiskLevel.Normal, http.Response.StatusCode, new { visitorId = resource });
        }
    }

    private static bool IsWrite(string method, string path) => IsWrite(method, path, out _);

    /// <summary>
    /// POST、PUT、PATCH、DELETE 是写请求。resource 是接口名，例如 "/Api/UserInfo" 为 "UserInfo"，其他路径取第一段。
    /// </summary>
    private static bool IsWrite(string method, string path, out string resource)
    {
        // For "/" parts is empty and resource becomes empty; for "/files/a" resource is "files".
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        resource = parts.Length > 1 && parts[0].Equals("api", StringComparison.OrdinalIgnoreCase) ? parts[1]
            : parts.Length > 0 ? parts[0] : string.Empty;
        return HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsPatch(method) || HttpMethods.IsDelete(method);
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "/";
        // Trailing slashes are trimmed, e.g. "/files/" becomes "/files", while "/" is returned as
        // is.
        return path.Length <= 1 ? path : path.TrimEnd('/');
    }

    private static bool CrawlerPath(string path) => path.StartsWith("/.well-known/", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/robots.txt", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/sitemap", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/api/health", StringComparison.OrdinalIgnoreCase)
        || path.Contains("/ping/", StringComparison.OrdinalIgnoreCase);
    private static string EntryPath(string path)
    {
        // Every path with a case-insensitive "/api" prefix, including "/apix", collapses to the
        // single entry "/api".
        if (path.StartsWith("/api", StringComparison.OrdinalIgnoreCase)) return "/api";
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Keeps at most three segments: "/files/a/b/c.txt" becomes "/files/a/b", and a path with
        // no segments becomes "/".
        return "/" + string.Join('/', parts.Take(Math.Min(parts.Length, 3)));
    }
    private static VisitorClientType ClientType(string userAgent)
    {
        // okhttp is checked first, so an agent string containing both tokens counts as Tv.
        if (userAgent.Contains("okhttp", StringComparison.OrdinalIgnoreCase)) return VisitorClientType.Tv;
        if (userAgent.Contains("mobile", StringComparison.OrdinalIgnoreCase)) return VisitorClientType.Mobile;
        return VisitorClientType.Web;
    }
}
