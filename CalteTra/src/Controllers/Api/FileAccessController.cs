/*
 * Issues and clears a cookie-backed file-access session for a caller who presents a bearer login
 * token. CreateSession validates the token through UserInfoBLL and asks FileAccessSessionStore to
 * create or refresh a session, passing the token from an existing cookie. It then sets the session
 * token as a cookie and also returns it in the JSON body. DeleteSession removes the cookie's
 * session. It also removes either the bearer token itself, when that is a file-session token, or
 * every session of the user the login token belongs to.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public sealed class FileAccessController : BearerControllerBase
    {
        /// <summary>
        /// Cookie name that CreateSession writes and DeleteSession reads and deletes.
        /// </summary>
        private const string SessionCookieName = "ObsaRixFileSession";

        private readonly UserInfoBLL _userInfoBLL;
        private readonly FileAccessSessionStore _sessionStore;

        public FileAccessController(
            UserInfoBLL userInfoBLL,
            FileAccessSessionStore sessionStore)
        {
            _userInfoBLL = userInfoBLL;
            _sessionStore = sessionStore;
        }

        [HttpPost("Session")]
        public IActionResult CreateSession()
        {
            string bearerToken = BearerToken;
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                return CreateJsonDetailResponse<FileAccessSessionResponseModel>(
                    "1",
                    "缺少Bearer Token",
                    null,
                    401);
            }

            // A null user means the token did not validate (401). A user returned together with a
            // non-empty error message is treated as known but refused (403) below.
            UserInfoModel user = _userInfoBLL.ValidateToken(
                -1,
                bearerToken,
                out bool isAdmin,
                out string errorStatus,
                out string errorMessage);
            if (user == null)
            {
                return CreateJsonDetailResponse<FileAccessSessionResponseModel>(
                    "1",
                    "登录状态无效",
                    null,
                    401);
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return CreateJsonDetailResponse<FileAccessSessionResponseModel>(
                    errorStatus,
                    errorMessage,
                    null,
                    403);
            }

            // If the cookie is missing, existingSessionToken is null and the store receives null.
            Request.Cookies.TryGetValue(SessionCookieName, out string existingSessionToken);
            FileAccessSessionContext context = _sessionStore.CreateOrRefresh(
                user,
                isAdmin,
                existingSessionToken);

            // Secure follows the incoming scheme, so over plain HTTP the cookie is still set.
            // SameSite Strict keeps it off cross-site requests and HttpOnly keeps it out of
            // script. Path "/" matches the path DeleteSession uses to delete it.
            Response.Cookies.Append(
                SessionCookieName,
                context.SessionToken,
                new CookieOptions
                {
                    HttpOnly = true,
                    Secure = Request.IsHttps,
                    SameSite = SameSiteMode.Strict,
                    Path = "/",
                    MaxAge = TimeSpan.FromHours(8),
                    IsEssential = true
                });

            // ExpiresInSeconds reports the store's fixed AbsoluteLifetime, not the time left until
            // ExpiresAt. ExpiresAt uses the round-trip "O" format.
            FileAccessSessionResponseModel response = new FileAccessSessionResponseModel
            {
                SessionToken = context.SessionToken,
                ExpiresAt = context.ExpiresAt.ToString("O"),
                ExpiresInSeconds = Convert.ToInt64(FileAccessSessionStore.AbsoluteLifetime.TotalSeconds).ToString()
            };

            return CreateJsonDetailResponse<FileAccessSessionResponseModel>(
                "200",
                "文件访问会话创建成功",
                response,
                200);
        }

        [HttpDelete("Session")]
        public IActionResult DeleteSession()
        {
            // The cookie's session is removed first, whatever bearer token came with the request.
            if (Request.Cookies.TryGetValue(SessionCookieName, out string cookieSessionToken))
            {
                _sessionStore.Remove(cookieSessionToken);
            }

            string bearerToken = BearerToken;
            // A bearer token that is itself a file-session token is removed directly. Any other
            // non-empty token is validated as a login token, and all file sessions of that user
            // are dropped. The validation status and message are discarded, so a user returned
            // with an error message still loses its sessions. A ui_id that does not parse as int
            // removes nothing.
            if (_sessionStore.IsFileSessionToken(bearerToken))
            {
                _sessionStore.Remove(bearerToken);
            }
            else if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                UserInfoModel user = _userInfoBLL.ValidateToken(
                    -1,
                    bearerToken,
                    out _,
                    out _,
                    out _);
                if (user != null && int.TryParse(user.ui_id, out int userId))
                {
                    _sessionStore.RemoveByUserId(userId);
                }
            }

            // The reply is 200 whether or not any session existed.
            Response.Cookies.Delete(
                SessionCookieName,
                new CookieOptions { Path = "/" });
            // Passing "" makes T string, so obj is serialized as an empty string.
            return CreateJsonDetailResponse("200", "文件访问会话已清除", "", 200);
        }

        /// <summary>
        /// Wraps status, message and payload into JsonDetailResponse and serializes it with
        /// Newtonsoft. The body status string and the HTTP status code are set independently, as in
        /// the 401 and 403 replies above.
        /// </summary>
        private static ContentResult CreateJsonDetailResponse<T>(
            string status,
            string message,
            T obj = default,
            int httpStatusCode = 200)
        {
            JsonDetailResponse<T> response = new JsonDetailResponse<T>
            {
                Status = status,
                Message = message,
                obj = obj
            };

            return new ContentResult
            {
                StatusCode = httpStatusCode,
                ContentType = "application/json; charset=utf-8",
                Content = JsonConvert.SerializeObject(response)
            };
        }
    }
}
