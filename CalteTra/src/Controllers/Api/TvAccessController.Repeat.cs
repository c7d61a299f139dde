/*
 * Issues TV access tokens only to clients on the same local network as the server. The LAN check
 * runs before any session exists, and the client IP it yields is handed to the store, which
 * creates the token.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalteTra.BLL;
using CalteTra.Controllers;
using CalteTra.Services;

namespace CalteTra.Controllers.Api
{
    [Route("Api/TV")]
    [ApiController]
    public sealed class TvAccessController : BearerControllerBase
    {
        private readonly TvAccessSessionStore _sessionStore;

        public TvAccessController(TvAccessSessionStore sessionStore)
        {
            _sessionStore = sessionStore;
        }

        [HttpPost("Session")]
        public IActionResult CreateSession()
        {
            // no-store keeps the returned token out of caches.
            Response.Headers.CacheControl = "no-store";

            if (!LanNetworkChecker.IsSameLocalNetwork(HttpContext, out string clientIp))
                return StatusCode(StatusCodes.Status403Forbidden, new
                {
                    status = "403",
                    message = "TV访问仅允许使用NAS内网IP，并且电视必须与NAS处于同一局域网"
                });

            string token = _sessionStore.Create(clientIp);
            // expiresIn is fixed here at 43,200 seconds (12 hours), not read from the store.
            return Ok(new
            {
                status = "200",
                message = "TV临时会话创建成功",
                accessToken = token,
                expiresIn = 12 * 60 * 60
            });
        }
    }
}
