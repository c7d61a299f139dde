/*
 * Decides whether a request under /Uploads may read the file it names, and passes every other path
 * straight to the next delegate. A file-access session is tried first, from the bearer token and
 * then from the ObsaRixFileSession cookie. With no session and no token, a TV access session is
 * tried next. Otherwise the bearer token is validated as a login token and the file's owner and
 * permission list are checked. Both the session branch and the login branch apply the same rule
 * through the CanAccessFile overloads. Audit entries go through the memory cache, so each visit,
 * outcome and path is recorded at most once in ten minutes, and every refusal ends the request
 * with a JSON body and a 401, 403 or 404 status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using CalteTra.BLL;
using CalteTra.Filters;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Middleware
{
    public sealed class UploadsAuthorizationMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _configuration;

        public UploadsAuthorizationMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            _configuration = configuration;
        }

        /// <summary>
        /// The per-request services arrive as InvokeAsync parameters, not through the constructor,
        /// so each request resolves its own instances.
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
            var requestPath = context.Request.Path.Value ?? "";
            // Only an exact "/Uploads" or a "/Uploads/" prefix counts, so a path such as
            // "/UploadsX/a.jpg" is passed through untouched.
            var uploadsPath = requestPath.Equals("/Uploads", StringComparison.OrdinalIgnoreCase)
                              || requestPath.StartsWith("/Uploads/", StringComparison.OrdinalIgnoreCase);
            if (!uploadsPath)
            {
                await _next(context);
                return;
            }

            // A missing setting means thumbnails are checked too; only an explicit false lets
            // /Uploads/SmallPic/ through unchecked.
            var enableThumbnailAuthorization = _configuration.GetValue<bool?>(
                "FileAccess:EnableThumbnailAuthorization") ?? true;
            if (!enableThumbnailAuthorization
                && requestPath.StartsWith("/Uploads/SmallPic/", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // The bearer token takes precedence over the cookie. The cookie is read only when the
            // token is absent or does not resolve to a session, so fileSessionCookie stays null
            // whenever the token's session was found.
            var token = BearerTokenReader.GetToken(context.Request);
            string fileSessionCookie = null;
            FileAccessSessionContext fileSession = null;
            if (!string.IsNullOrWhiteSpace(token))
            {
                sessionStore.TryGetSession(token, out fileSession);
            }

            if (fileSession == null)
            {
                context.Request.Cookies.TryGetValue("ObsaRixFileSession", out fileSessionCookie);
                if (!string.IsNullOrWhiteSpace(fileSessionCookie))
                {
                    sessionStore.TryGetSession(fileSessionCookie, out fileSession);
                }
            }

            if (fileSession != null)
            {
                // A path the session has not been granted yet is checked against the file's
                // database record. If access is allowed, the path is added to the session so later
                // requests for it skip the lookup.
                if (!fileSession.CanAccessPath(requestPath))
                {
                    // Stripping the prefix turns "/Uploads/a/b.jpg" into "/a/b.jpg", which is the
                    // form GetModelByUploadPath is given.
                    var fileSessionPath = requestPath.Substring("/Uploads".Length);
                    var fileSessionModel = fileBLL.GetModelByUploadPath(fileSessionPath);
                    if (fileSessionModel == null)
                    {
                        await WriteNotFoundAsync(context);
                        return;
                    }

                    if (!CanAccessFile(fileSession, fileSessionModel))
                    {
                        RecordOnce(memoryCache, auditService, visitorContext.VisitId + ":upload-forbidden:" + requestPath,
                            AuditEventType.AccessDenied, "FileAccessDenied",
                            AuditResult.Denied, requestPath, "SessionPathNotGranted", AuditRiskLevel.Suspicious, StatusCodes.Status403Forbidden);
                        await WriteForbiddenAsync(context, "3", "无权访问该文件");
                        return;
                    }

                    fileSession.GrantPaths(new[] { requestPath });
                }

                // Auditing happens after the rest of the pipeline has run, so the recorded status
                // is the one actually sent.
                await _next(context);
                if (!IsThumbnailPath(requestPath))
                {
                    var secFetch = context.Request.Headers["Sec-Fetch-Dest"].ToString();
                    // An empty Sec-Fetch-Dest or "document" counts as a download. Any other value,
                    // such as "image" or "video", counts as a preview.
                    var isDownload = string.IsNullOrWhiteSpace(secFetch) || secFetch == "document";
                    RecordOnce(memoryCache, auditService, visitorContext.VisitId + ":upload-ok:" + requestPath,
                        isDownload ? AuditEventType.FileDownloaded : AuditEventType.FilePreviewed,
                        isDownload ? "FileDownloaded" : "FilePreviewed", AuditResult.Success, requestPath, "", AuditRiskLevel.Normal,
                        context.Response.StatusCode);
                }
                return;
            }

            // Reached only when no file session was found. A token the store recognizes as a
            // file-session token, or a cookie sent without any token, is answered as an expired
            // file session and is never tried as a login token.
            var isFileSessionToken = sessionStore.IsFileSessionToken(token)
                                     || (!string.IsNullOrWhiteSpace(fileSessionCookie) && string.IsNullOrWhiteSpace(token));
            if (isFileSessionToken)
            {
                // This clears only a cookie-held session; a bearer token by itself leaves
                // ClearInvalidSession nothing to remove.
                ClearInvalidSession(context, sessionStore, fileSessionCookie);
                await WriteUnauthorizedAsync(context, "FileSessionExpired", "文件访问Session已失效");
                return;
            }

            var effectiveToken = token;
            // With no bearer token, a valid TV session is the only remaining way to reach the
            // file.
            if (string.IsNullOrWhiteSpace(effectiveToken))
            {
                if (tvAccessSessionStore.TryValidate(context))
                {
                    await HandleTvFileRequestAsync(context, fileBLL, floderListBLL, requestPath);
                    return;
                }

                RecordOnce(memoryCache, auditService, visitorContext.VisitId + ":upload-denied:" + requestPath,
                    AuditEventType.InvalidAuthentication, "UploadsUnauthorized",
                    AuditResult.Denied, requestPath, "MissingAuthentication", AuditRiskLevel.Suspicious, StatusCodes.Status401Unauthorized);
                await WriteUnauthorizedAsync(context, "MissingAuthentication", "请登录后访问文件");
                return;
            }

            // A null user means the token itself is invalid. A user returned together with a
            // failure message is refused below with 403 and the status that ValidateToken
            // supplied.
            var user = userInfoBLL.ValidateToken(-1, effectiveToken, out var isAdmin, out var failureStatus, out var failureMessage);
            if (user == null)
            {
                ClearInvalidSession(context, sessionStore, fileSessionCookie);
                RecordOnce(memoryCache, auditService, visitorContext.VisitId + ":upload-invalid:" + requestPath,
                    AuditEventType.InvalidAuthentication, "UploadsInvalidToken",
                    AuditResult.Denied, requestPath, "InvalidToken", AuditRiskLevel.Suspicious, StatusCodes.Status401Unauthorized);
                await WriteUnauthorizedAsync(context, "LoginTokenInvalid", "登录状态已失效");
                return;
            }

            if (!string.IsNullOrWhiteSpace(failureMessage))
            {
                await WriteForbiddenAsync(context, failureStatus, failureMessage);
                return;
            }

            // The database record decides access here: an unregistered path is answered with 404
            // even when the file exists on disk.
            var uploadPath = requestPath.Substring("/Uploads".Length);
            var file = fileBLL.GetModelByUploadPath(uploadPath);
            if (file == null)
            {
                await WriteNotFoundAsync(context);
                return;
            }

            var canAccess = CanAccessFile(user, file, isAdmin);
            if (!canAccess)
            {
                RecordOnce(memoryCache, auditService, visitorContext.VisitId + ":upload-forbidden:" + requestPath,
                    AuditEventType.AccessDenied, "FileAccessDenied",
                    AuditResult.Denied, requestPath, "PermissionDenied", AuditRiskLevel.Suspicious, StatusCodes.Status403Forbidden);
                await WriteForbiddenAsync(context, "3", "无权访问该文件");
                return;
            }

            await _next(context);
            var secFetchDest = context.Request.Headers["Sec-Fetch-Dest"].ToString();
            var isDownloadRequest = string.IsNullOrWhiteSpace(secFetchDest) || secFetchDest == "document";
            // Unlike the session branch, this branch also audits thumbnails, and it identifies the
            // resource by f_id and file name instead of by request path.
            RecordOnce(memoryCache, auditService, visitorContext.VisitId + ":upload-ok:" + requestPath,
                isDownloadRequest ? AuditEventType.FileDownloaded : AuditEventType.FilePreviewed,
                isDownloadRequest ? "FileDownloaded" : "FilePreviewed", AuditResult.Success, file.f_id,
                "", AuditRiskLevel.Normal, context.Response.StatusCode, file.f_files_name);
        }

        /// <summary>
        /// Records an audit event only if its key has not been seen in the last ten minutes.
        /// Because the key starts with the visit id, one visitor fetching the same path repeatedly
        /// leaves one entry per outcome kind. The expiry is counted from the first record and is
        /// not extended by repeats.
        /// </summary>
        private static void RecordOnce(
            IMemoryCache cache,
            SecurityAuditService audit,
            string key,
            AuditEventType eventType,
            string action,
            AuditResult result,
            string resourceId,
            string reason,
            AuditRiskLevel risk,
            int httpStatus,
            string resourceName = "")
        {
            var cacheKey = "AuditOnce:" + key;
            if (cache.TryGetValue(cacheKey, out _)) return;
            cache.Set(cacheKey, true, TimeSpan.FromMinutes(10));
            audit.Record(eventType, action, result, AuditResourceType.File, resourceId, resourceName, reason, risk,
                httpStatus: httpStatus);
        }

        /// <summary>
        /// A TV session may read only a file that is not deleted (f_deleted "0"), is shown (f_show
        /// "1") and has a route under "/视频/". When no file record matches, the path is looked up as
        /// a folder poster and the same three rules are applied to the folder's fields.
        /// </summary>
        private async Task HandleTvFileRequestAsync(HttpContext context, FileBLL fileBLL, FloderListBLL floderListBLL, string requestPath)
        {
            var uploadPath = requestPath.Substring("/Uploads".Length);
            var file = fileBLL.GetModelByUploadPath(uploadPath);
            if (file != null)
            {
                var isTvPublicFile = string.Equals(file.f_deleted, "0", StringComparison.Ordinal)
                                     && string.Equals(file.f_show, "1", StringComparison.Ordinal)
                                     && !string.IsNullOrWhiteSpace(file.f_route)
                                     && file.f_route.StartsWith("/视频/", StringComparison.Ordinal);
                if (!isTvPublicFile)
                {
                    await WriteForbiddenAsync(context, "403", "该文件不属于TV公开内容");
                    return;
                }
                await _next(context);
                return;
            }

            // The poster lookup uses the full request path including "/Uploads", while the file
            // lookup above uses the stripped path.
            var folder = floderListBLL.GetModelByPosterPath(requestPath);
            if (folder == null)
            {
                await WriteNotFoundAsync(context);
                return;
            }

            var isTvPublicFolder = string.Equals(folder.fl_deleted, "0", StringComparison.Ordinal)
                                   && string.Equals(folder.fl_show, "1", StringComparison.Ordinal)
                                   && !string.IsNullOrWhiteSpace(folder.fl_path)
                                   && folder.fl_path.StartsWith("/视频/", StringComparison.Ordinal);
            if (!isTvPublicFolder)
            {
                await WriteForbiddenAsync(context, "403", "该文件夹海报不属于TV公开内容");
                return;
            }

            await _next(context);
        }

        /// <summary>
        /// A ui_id that does not parse as an integer is refused before the admin flag is consulted,
        /// so even an admin is denied in that case.
        /// </summary>
        private static bool CanAccessFile(UserInfoModel user, FileModel file, bool isAdmin)
        {
            if (!int.TryParse(user.ui_id, out var userId))
            {
                return false;
            }

            return CanAccessFile(userId, user.ui_permission_id, isAdmin, file);
        }

        private static bool CanAccessFile(FileAccessSessionContext session, FileModel file)
        {
            return CanAccessFile(session.UserId, session.PermissionId, session.IsAdmin, file);
        }

        /// <summary>
        /// The checks run in order: admin, then owner, then the permission list. f_permission_ids
        /// is read as a JSON integer array; for example "[2,5]" grants permission id 5. A blank
        /// value, the literal null or malformed JSON denies access.
        /// </summary>
        private static bool CanAccessFile(int userId, int permissionId, bool isAdmin, FileModel file)
        {
            if (isAdmin)
            {
                return true;
            }

            if (file.f_user_id == userId)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(file.f_permission_ids))
            {
                return false;
            }

            try
            {
                var values = JsonSerializer.Deserialize<List<int>>(file.f_permission_ids);
                return values?.Contains(permissionId) == true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsThumbnailPath(string requestPath)
        {
            return requestPath.StartsWith("/Uploads/SmallPic/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The cookie is deleted with Path "/" because a delete only matches a cookie set on the
        /// same path.
        /// </summary>
        private static void ClearInvalidSession(HttpContext context, FileAccessSessionStore sessionStore, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            sessionStore.Remove(sessionId);
            context.Response.Cookies.Delete("ObsaRixFileSession", new CookieOptions
            {
                Path = "/"
            });
        }

        /// <summary>
        /// The X-ObsaRix-Auth-Reason header carries a machine-readable reason, and the body carries
        /// a readable message with status "1".
        /// </summary>
        private static async Task WriteUnauthorizedAsync(HttpContext context, string reason, string message)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Bearer";
            context.Response.Headers["X-ObsaRix-Auth-Reason"] = reason;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(new { status = "1", message = message });
        }

        private static async Task WriteForbiddenAsync(HttpContext context, string status, string message)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(new { status = status, message = message });
        }

        /// <summary>
        /// The status values in JSON bodies are "1" for authentication, "2" for not found and "3"
        /// for a forbidden file; the TV branch sends "403".
        /// </summary>
        private static async Task WriteNotFoundAsync(HttpContext context)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(new { status = "2", message = "文件不存在或未登记" });
        }
    }
}
