/*
 * Guards every request whose raw path is "/uploads/…", exactly "/api/upload/list" or
 * "/api/poster/…" and lets all other requests straight through. A request is allowed in one of
 * three ways, tried in order: a shared-file session found by bearer token or cookie, a TV access
 * session when there is no bearer token, or a user token checked by UserInfoBLL, with a per-file
 * ownership or permission check for "/uploads/" paths. Denied and successful file accesses are
 * written to the security audit, and a memory-cache key built from the visit id, event kind and
 * path keeps each one from being recorded again for ten minutes. Request-scoped services come in
 * as InvokeAsync parameters, while the next delegate and configuration are held by the instance.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using System.Text.Json;
using CalteTra.BLL;
using CalteTra.Filters;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Middleware
{
    /// <summary>
    /// Holds only the next delegate and configuration, so per-request state lives in the
    /// InvokeAsync parameters and locals.
    /// </summary>
    public sealed class UploadsAuthorizationMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Read on each request for PosterSettings:RequireAuth.
        /// </summary>
        private readonly IConfiguration _configuration;

        public UploadsAuthorizationMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            _configuration = configuration;
        }

        /// <summary>
        /// Every branch either ends the response itself or calls _next once, and the audit after a
        /// successful access runs after _next so it can record the final status code.
        /// </summary>
        public async Task InvokeAsync(
            HttpContext context,
            UserInfoBLL userInfoBLL,
            FileBLL fileBLL,
            FloderListBLL floderListBLL,
            FileAccessSessionStore sessionStore,
            TvAccessSessionStore tvAccessSessionStore,
            SecurityAuditService auditService,
            IMemoryCache memoryCache,
            VisitorRequestContext visitorContext)
        {
            var path = context.Request.Path.Value ?? string.Empty;
            // The path is unescaped only once and backslashes become slashes, so a segment that
            // still holds '%' was encoded twice in the request.
            var normalizedPath = Uri.UnescapeDataString(path).Replace('\\', '/');
            var normalizedSegments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var containsDotSegment = normalizedSegments.Any(segment => segment == "." || segment == "..");
            var containsEncodedSeparator = normalizedSegments.Any(segment => segment.Contains('%'));
            // A 404 is sent only when both hold. For example, "/uploads/../%2541" unescapes to
            // "/uploads/../%41", which has a ".." segment and a '%' segment; a path with ".."
            // alone does not trigger this.
            if (containsDotSegment && containsEncodedSeparator)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // These checks use the raw path, not the unescaped one, and ignore case; the list
            // endpoint must match exactly.
            var isUploadListRequest = path.Equals("/api/upload/list", StringComparison.OrdinalIgnoreCase);
            var isPosterRequest = path.StartsWith("/api/poster/", StringComparison.OrdinalIgnoreCase);
            var isUploadsRequest = path.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase);
            if (!isUploadsRequest && !isUploadListRequest && !isPosterRequest)
            {
                await _next(context);
                return;
            }

            // A missing setting counts as true, so poster uploads need auth unless the setting is
            // explicitly false.
            var requireAuth = _configuration.GetValue<bool?>("PosterSettings:RequireAuth") ?? true;
            // Only "/uploads/poster/" paths skip auth here; "/api/poster/" paths still go through
            // the checks below.
            if (!requireAuth && IsPosterUploadPath(path))
            {
                await _next(context);
                return;
            }

            var bearerToken = BearerTokenReader.GetToken(context.Request);
            string? cookieToken = null;
            FileAccessSessionContext? session = null;
            // The bearer token is tried first as a shared-file session; the cookie is only read
            // when that gives no session, so cookieToken stays null whenever the bearer matched.
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                sessionStore.TryGetSession(bearerToken, out session);
            }

            if (session == null)
            {
                context.Request.Cookies.TryGetValue(SharedFileCookieNames.FileSession, out cookieToken);
                if (!string.IsNullOrWhiteSpace(cookieToken))
                {
                    sessionStore.TryGetSession(cookieToken, out session);
                }
            }

            if (session != null)
            {
                // When the session does not already allow the path, the file record is looked up
                // and checked against the session's user id, permission id and admin flag.
                if (!session.CanAccessPath(path))
                {
                    // Drops the 8-character "/uploads" prefix, so "/uploads/a/b.jpg" gives
                    // "/a/b.jpg" as the upload path key.
                    var sharedIdentifier = path.Substring(8);
                    var sharedModel = fileBLL.GetModelByUploadPath(sharedIdentifier);
                    if (sharedModel == null)
                    {
                        await WriteNotFoundAsync(context);
                        return;
                    }

                    if (!CanAccessByPermission(session, sharedModel))
                    {
                        AuditAccessOnce(
                            memoryCache,
                            auditService,
                            visitorContext.VisitId + ":UnauthorizedResourceAttempt:" + path,
                            AuditEventType.ResourceAccessDenied,
                            "UnauthorizedResourceAttempt",
                            AuditResult.Failed,
                            path,
                            "PermissionDenied",
                            AuditRiskLevel.Medium,
                            StatusCodes.Status403Forbidden,
                            string.Empty);
                        await WriteForbiddenAsync(context, "PermissionDenied", "权限不对！");
                        return;
                    }

                    // After the permission check passes, the approved path is passed to the
                    // session's GrantPaths.
                    session.GrantPaths(path);
                }

                await _next(context);
                // Poster uploads are served without an audit entry; other paths are audited with
                // the raw path as the resource id.
                if (!IsPosterUploadPath(path))
                {
                    var sourceHeader = context.Request.Headers["Authorization"].ToString();
                    // An empty Authorization header or the literal text "null" is recorded as a
                    // push; anything else counts as direct website access.
                    var isSharedPushRequest = string.IsNullOrWhiteSpace(sourceHeader) || sourceHeader == "null";
                    AuditAccessOnce(
                        memoryCache,
                        auditService,
                        visitorContext.VisitId + ":ExternalAccess:" + path,
                        isSharedPushRequest ? AuditEventType.ExternalPushComplete : AuditEventType.ExternalDirectAccess,
                        isSharedPushRequest ? "PushDirectory" : "WebsiteDirectAccess",
                        AuditResult.Succeeded,
                        path,
                        string.Empty,
                        AuditRiskLevel.Low,
                        context.Response.StatusCode,
                        string.Empty);
                }

                return;
            }

            // No session was found. If the bearer token is recognized by the store as a
            // file-session token, or only a cookie was sent, the shared-file session is treated as
            // expired rather than the user being unauthenticated.
            var isFileSessionMissing = sessionStore.IsFileSessionToken(bearerToken)
                || (!string.IsNullOrWhiteSpace(cookieToken) && string.IsNullOrWhiteSpace(bearerToken));
            if (isFileSessionMissing)
            {
                // Clears both the stored session and the browser cookie so the stale cookie is not
                // sent again.
                RemoveSessionCookie(context, sessionStore, cookieToken);
                await WriteUnauthorizedAsync(context, "SharedFileSessionRequired", "共享分组验证已失效，请重新验证访问密码");
                return;
            }

            var token = bearerToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                // Without any bearer token, a valid TV access session only reaches
                // ServePosterAsync, which applies visibility rules instead of user permissions.
                if (tvAccessSessionStore.TryValidate(context))
                {
                    await ServePosterAsync(context, fileBLL, floderListBLL, path);
                    return;
                }

                AuditAccessOnce(
                    memoryCache,
                    auditService,
                    visitorContext.VisitId + ":UnauthenticatedAttempt:" + path,
                    AuditEventType.ResourceAccessUnauthenticated,
                    "UnauthenticatedAttempt",
                    AuditResult.Failed,
                    path,
                    "NoToken",
                    AuditRiskLevel.Medium,
                    StatusCodes.Status401Unauthorized,
                    string.Empty);
                await WriteUnauthorizedAsync(context, "NoToken", "用户未登录或无权限访问！");
                return;
            }

            // A null user means the token is invalid; a user with a non-empty error message is
            // refused with 403 below.
            var currentUser = userInfoBLL.ValidateToken(-1, token, out var isAdmin, out var validateErrorCode, out var validateErrorMessage);
            if (currentUser == null)
            {
                // A stale shared-file cookie sent alongside an invalid bearer token is cleared as
                // well.
                RemoveSessionCookie(context, sessionStore, cookieToken);
                AuditAccessOnce(
                    memoryCache,
                    auditService,
                    visitorContext.VisitId + ":InvalidTokenAttempt:" + path,
                    AuditEventType.ResourceAccessUnauthenticated,
                    "InvalidTokenAttempt",
                    AuditResult.Failed,
                    path,
                    "InvalidToken",
                    AuditRiskLevel.Medium,
                    StatusCodes.Status401Unauthorized,
                    string.Empty);
                await WriteUnauthorizedAsync(context, "AuthenticationRequired", "用户未登录或无权限访问！");
                return;
            }

            if (!string.IsNullOrWhiteSpace(validateErrorMessage))
            {
                await WriteForbiddenAsync(context, validateErrorCode, validateErrorMessage);
                return;
            }

            // Once the user token is valid, the list endpoint and "/api/poster/" paths pass with
            // no per-file check.
            if (!isUploadsRequest)
            {
                await _next(context);
                return;
            }

            // Same 8-character prefix strip as in the session branch.
            var fileIdentifier = path.Substring(8);
            var targetFileModel = fileBLL.GetModelByUploadPath(fileIdentifier);
            if (targetFileModel == null)
            {
                await WriteNotFoundAsync(context);
                return;
            }

            // Admins, the file's owner, or users whose permission id is in the file's permission
            // list may read it.
            var hasPermission = CanAccessFile(currentUser, targetFileModel, isAdmin);
            if (!hasPermission)
            {
                AuditAccessOnce(
                    memoryCache,
                    auditService,
                    visitorContext.VisitId + ":UnauthorizedResourceAttempt:" + path,
                    AuditEventType.ResourceAccessDenied,
                    "UnauthorizedResourceAttempt",
                    AuditResult.Failed,
                    path,
                    "PermissionDenied",
                    AuditRiskLevel.Medium,
                    StatusCodes.Status403Forbidden,
                    string.Empty);
                await WriteForbiddenAsync(context, "PermissionDenied", "权限不对！");
                return;
            }

            await _next(context);
            var authorizationHeader = context.Request.Headers["Authorization"].ToString();
            bool isPushRequest = string.IsNullOrWhiteSpace(authorizationHeader) || authorizationHeader == "null";
            // Unlike the session branch, this entry records the file id and stored file name
            // rather than the path.
            AuditAccessOnce(
                memoryCache,
                auditService,
                visitorContext.VisitId + ":ExternalAccess:" + path,
                isPushRequest ? AuditEventType.ExternalPushComplete : AuditEventType.ExternalDirectAccess,
                isPushRequest ? "PushDirectory" : "WebsiteDirectAccess",
                AuditResult.Succeeded,
                targetFileModel.f_id,
                string.Empty,
                AuditRiskLevel.Low,
                context.Response.StatusCode,
                targetFileModel.f_files_name);
        }

        /// <summary>
        /// Records an audit event unless the same key was recorded in the last ten minutes. For
        /// example, a visitor who fetches the same denied path five times in a minute produces one
        /// entry.
        /// </summary>
        private static void AuditAccessOnce(
            IMemoryCache memoryCache,
            SecurityAuditService auditService,
            string auditKey,
            AuditEventType eventType,
            string action,
            AuditResult result,
            string resourceId,
            string detail,
            AuditRiskLevel riskLevel,
            int httpStatusCode,
            string targetFileName)
        {
            string cacheKey = "audit:" + auditKey;
            if (memoryCache.TryGetValue(cacheKey, out _))
            {
                return;
            }

            // The cache key is set before Record is called, so a Record that throws still leaves
            // the key in place and the event is not retried within the window.
            memoryCache.Set(cacheKey, true, TimeSpan.FromMinutes(10));
            auditService.Record(
                eventType,
                action,
                result,
                AuditResourceType.File,
                resourceId,
                targetFileName,
                detail,
                riskLevel,
                httpStatusCode,
                null);
        }

        /// <summary>
        /// Serves a poster to a TV session when it is public: first as a file record found by
        /// upload path, otherwise as a folder poster found by the full path. Either must be not
        /// deleted ("0"), shown ("1") and stored under a route starting with "/static/", with exact
        /// ordinal matches.
        /// </summary>
        private async Task ServePosterAsync(HttpContext context, FileBLL fileBLL, FloderListBLL floderListBLL, string posterPath)
        {
            string fileIdentifier = posterPath.Substring(8);
            FileModel model = fileBLL.GetModelByUploadPath(fileIdentifier);
            if (model != null)
            {
                bool isVisibleResource = string.Equals(model.f_deleted, "0", StringComparison.Ordinal)
                    && string.Equals(model.f_show, "1", StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(model.f_route)
                    && model.f_route.StartsWith("/static/", StringComparison.Ordinal);
                if (!isVisibleResource)
                {
                    await WriteForbiddenAsync(context, "ResourceUnavailable", "文件未公开，禁止访问！");
                    return;
                }

                await _next(context);
                return;
            }

            // Reached only when no file record matches; a folder lookup miss is a 404.
            FloderListModel floderListModel = floderListBLL.GetModelByPosterPath(posterPath);
            if (floderListModel == null)
            {
                await WriteNotFoundAsync(context);
                return;
            }

            bool isVisiblePoster = string.Equals(floderListModel.fl_deleted, "0", StringComparison.Ordinal)
                && string.Equals(floderListModel.fl_show, "1", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(floderListModel.fl_path)
                && floderListModel.fl_path.StartsWith("/static/", StringComparison.Ordinal);
            if (!isVisiblePoster)
            {
                await WriteForbiddenAsync(context, "ResourceUnavailable", "海报未公开，禁止访问！");
                return;
            }

            await _next(context);
        }

        /// <summary>
        /// A user id that is not an integer denies access even for admins, because the admin check
        /// happens later.
        /// </summary>
        private static bool CanAccessFile(UserInfoModel user, FileModel fileModel, bool isAdmin)
        {
            if (!int.TryParse(user.ui_id, out int currentUserId))
            {
                return false;
            }

            return CanAccessByPermission(currentUserId, user.ui_permission_id, isAdmin, fileModel);
        }

        private static bool CanAccessByPermission(FileAccessSessionContext user, FileModel fileModel)
        {
            return CanAccessByPermission(user.UserId, user.PermissionId, user.IsAdmin, fileModel);
        }

        /// <summary>
        /// Checks run in order: admin, owner, then the file's permission list, stored as a JSON
        /// array of ints. For "[2,5]" and permissionId 5 the result is true; an empty or blank
        /// list, JSON "null", or text that does not parse as an int array all give false.
        /// </summary>
        private static bool CanAccessByPermission(int userId, int permissionId, bool isAdmin, FileModel fileModel)
        {
            if (isAdmin) return true;
            if (fileModel.f_user_id == userId) return true;

            if (string.IsNullOrWhiteSpace(fileModel.f_permission_ids)) return false;

            try
            {
                var allowedIds = JsonSerializer.Deserialize<List<int>>(fileModel.f_permission_ids);
                return allowedIds?.Contains(permissionId) ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Covers only "/uploads/poster/", not "/api/poster/".
        /// </summary>
        private static bool IsPosterUploadPath(string path)
        {
            return path.StartsWith("/uploads/poster/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing without a cookie token. The delete uses Path "/" because a browser only
        /// drops a cookie whose path matches the one it was set with.
        /// </summary>
        private static void RemoveSessionCookie(
            HttpContext context,
            FileAccessSessionStore sessionStore,
            string cookieToken)
        {
            if (string.IsNullOrWhiteSpace(cookieToken))
            {
                return;
            }

            sessionStore.Remove(cookieToken);
            context.Response.Cookies.Delete(
                SharedFileCookieNames.FileSession,
                new CookieOptions { Path = "/" });
        }

        /// <summary>
        /// Always sends the same "NotFound" JSON body with status 404.
        /// </summary>
        private static async Task WriteNotFoundAsync(HttpContext context)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsJsonAsync(new { errorCode = "NotFound", message = "文件不存在！" });
        }

        /// <summary>
        /// The body's errorCode is always "1"; the specific reason goes in the error_reason header,
        /// and WWW-Authenticate is set to Bearer.
        /// </summary>
        private static async Task WriteUnauthorizedAsync(HttpContext context, string errorCode, string message)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Bearer";
            context.Response.Headers["error_reason"] = errorCode;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsJsonAsync(new { errorCode = "1", message });
        }

        /// <summary>
        /// Unlike the 401 writer, the given error code is placed in the JSON body itself.
        /// </summary>
        private static async Task WriteForbiddenAsync(HttpContext context, string errorCode, string message)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsJsonAsync(new { errorCode, message });
        }
    }
}
