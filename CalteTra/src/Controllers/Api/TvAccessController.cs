/*
 * Issues a temporary session for a browser on the same local network. A POST to Api/TV/Session is
 * refused with 403 unless LanNetworkChecker accepts the caller. Otherwise TvAccessSessionStore
 * creates a session tied to the reported client address, and its id is returned.
 */
using Microsoft.AspNetCore.Mvc;
using CalteTra.Services;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 局域网电视会话控制器
    /// </summary>
    [Route("Api/TV")]
    [ApiController]
    public sealed class TvAccessController : BearerControllerBase
    {
        private readonly TvAccessSessionStore _sessionStore;

        /// <summary>
        /// 初始化电视访问控制器
        /// </summary>
        /// <param name="sessionStore">临时会话存储</param>
        public TvAccessController(TvAccessSessionStore sessionStore)
        {
            _sessionStore = sessionStore;
        }

        /// <summary>
        /// 创建可用于电视浏览器访问的临时会话
        /// </summary>
        [HttpPost("Session")]
        public IActionResult CreateSession()
        {
            // The no-store header keeps caches from retaining the session id returned in the body.
            Response.Headers["Cache-Control"] = "no-store";

            // clientIp comes out of the network check and is only used when the check succeeds.
            if (!LanNetworkChecker.IsSameLocalNetwork(HttpContext, out var clientIp))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new
                {
                    Status = "PublicNetwork",
                    Message = "局域网电视会话只能在内网环境下创建"
                });
            }

            var sessionId = _sessionStore.Create(clientIp);

            return Ok(new
            {
                Status = "Success",
                Message = "临时访问会话已创建",
                SessionId = sessionId,
                ExpiresIn = 43200
            });
        }
    }
}
