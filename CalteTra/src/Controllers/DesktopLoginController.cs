/*
 * Issues short-lived login tickets to a desktop program and redeems them in a browser on the same
 * machine. CreateTicket validates the caller's Bearer token through UserInfoBLL, stores that token
 * in DesktopLoginTicketStore and returns a ticket for it. Exchange, called afterwards by the
 * browser, turns the ticket back into the stored token and sets a marker cookie from
 * DesktopHostBrowserMarker. Index serves the page that performs the exchange. Both API entries
 * accept loopback callers only, and every entry sends no-store headers first.
 */
using Microsoft.AspNetCore.Mvc;
using CalteTra.Filters;
using CalteTra.BLL;
using CalteTra.Services;

namespace CalteTra.Controllers
{
    /// <summary>
    /// 桌面程序免登录专用的一次性票据接口。只暴露票据申请、票据兑换和兑换页面三个入口，
    /// 不额外开放其他后端能力；兑换仍然使用原有登录 Token，因此不会扩大接口权限。
    /// </summary>
    [ApiController]
    public sealed class DesktopLoginController : Controller
    {
        private readonly UserInfoBLL _userInfoBLL;
        private readonly DesktopLoginTicketStore _ticketStore;
        private readonly DesktopHostBrowserMarker _desktopHostBrowserMarker;

        public DesktopLoginController(UserInfoBLL userInfoBLL, DesktopLoginTicketStore ticketStore, DesktopHostBrowserMarker desktopHostBrowserMarker)
        {
            _userInfoBLL = userInfoBLL;
            _ticketStore = ticketStore;
            _desktopHostBrowserMarker = desktopHostBrowserMarker;
        }

        [HttpGet("/DesktopLogin")]
        public IActionResult Index()
        {
            // The page takes part in the ticket exchange, so it is marked uncacheable like the API
            // responses.
            SetNoStoreHeaders();
            return View();
        }

        /// <summary>
        /// 桌面程序只能把票据申请连同自己拥有的登录 Token 发到本机。
        /// 这里继续校验该 Token 对应用户权限，免登录不但不会绕过权限，还会让浏览器身份和桌面端身份保持一致。
        /// </summary>
        [HttpPost("/Api/DesktopLogin/Ticket")]
        public IActionResult CreateTicket()
        {
            SetNoStoreHeaders();
            // The loopback check runs before the token is read, so a non-local caller gets 403
            // without any token validation taking place.
            if (!IsLoopbackRequest()) return StatusCode(403, new { Status = "403", Message = "只允许桌面程序在本机申请登录票据" });

            var token = BearerTokenReader.GetToken(Request);
            if (string.IsNullOrWhiteSpace(token)) return Unauthorized(new { Status = "401", Message = "缺少Bearer Token" });
            // Passes -1 as the first argument; only the permission flag gates the ticket, and the
            // second out value is discarded.
            var userModel = _userInfoBLL.ValidateToken(-1, token, out bool permission, out _, out var error);
            // A null user or any non-blank error both reject with the same 401.
            if (userModel is null || !string.IsNullOrWhiteSpace(error)) return Unauthorized(new { Status = "401", Message = "登录状态无效" });
            if (!permission) return StatusCode(403, new { Status = "403", Message = "只有管理员可以免登录打开网页" });

            // The ticket stands for the raw token, which Exchange later hands back unchanged.
            var ticket = _ticketStore.Create(token);
            // ExpiresInSeconds is a literal reported to the caller, not a value read from the
            // store.
            return Ok(new { Status = "200", Ticket = ticket, ExpiresInSeconds = 30 });
        }

        /// <summary>
        /// 浏览器只能带着票据本身在本机访问兑换入口，不能再次提交 Token。
        /// 兑换成功后写入桌面宿主浏览器标记 Cookie，并返回原有登录 Token，后续仍沿用原有权限判断。
        /// </summary>
        [HttpPost("/Api/DesktopLogin/Exchange")]
        public IActionResult Exchange([FromBody] DesktopLoginExchangeRequest request)
        {
            SetNoStoreHeaders();
            string? token = null;
            if (!IsLoopbackRequest()) return StatusCode(403, new { Status = "403", Message = "只允许在NAS本机兑换登录票据" });
            // A null body, a failed redemption and a blank redeemed token all give the same 401,
            // so the caller cannot tell them apart.
            if (request is null || !_ticketStore.TryRedeem(request.Ticket, out token) || string.IsNullOrWhiteSpace(token))
                return Unauthorized(new { Status = "401", Message = "登录票据无效或已经过期" });
            // The cookie lives 30 days through MaxAge, far longer than the ticket, and Strict
            // SameSite keeps browsers from sending it on cross-site requests.
            Response.Cookies.Append("ObsaRixDesktopHostSession", _desktopHostBrowserMarker.CreateCookieValue(), new CookieOptions
            {
                HttpOnly = true,
                // Kestrel直接收到本机HTTPS请求；反向代理场景下则由APP的HTTPS感知逻辑提供准确判断。
                Secure = Request.IsHttps,
                SameSite = SameSiteMode.Strict,
                IsEssential = true,
                Path = "/",
                MaxAge = TimeSpan.FromDays(30)
            });
            return Ok(new { Status = "200", Token = token });
        }

        private bool IsLoopbackRequest()
        {
            var remoteAddress = HttpContext.Connection.RemoteIpAddress;
            if (remoteAddress is null) return false;
            if (remoteAddress.IsIPv4MappedToIPv6) remoteAddress = remoteAddress.MapToIPv4();
            return System.Net.IPAddress.IsLoopback(remoteAddress);
        }

        private void SetNoStoreHeaders()
        {
            Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate";
            Response.Headers["Pragma"] = "no-cache";
            Response.Headers["Expires"] = "0";
        }
    }

    public sealed class DesktopLoginExchangeRequest
    {
        /// <summary>
        /// Defaults to an empty string, so a body without a Ticket field reaches TryRedeem with ""
        /// rather than null.
        /// </summary>
        public string Ticket { get; set; } = "";
    }
}
