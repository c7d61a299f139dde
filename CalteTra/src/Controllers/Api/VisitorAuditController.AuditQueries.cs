/*
 * Exposes admin-only read endpoints over visitor sessions and the security audit log. Each action
 * calls RequireAdmin first and returns its result when non-null, so no query runs for a caller
 * with no token, an invalid token or no admin rights. Summary counts visits inside a clamped day
 * window, while Sessions and Events page through filtered rows and project chosen columns into
 * anonymous objects. PageVisits returns page-visit summaries filtered by IP, and VerifyChain
 * reports the chain check result. Each body carries status "200" alongside the HTTP result.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalteTra.BLL;
using CalteTra.Controllers;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    [Route("Api/VisitorAudit")]
    [ApiController]
    public sealed class VisitorAuditController : BearerControllerBase
    {
        private readonly UserInfoBLL userBLL;
        private readonly VisitorSessionBLL visitorBLL;
        private readonly SecurityAuditLogBLL auditBLL;

        public VisitorAuditController(UserInfoBLL userBLL, VisitorSessionBLL visitorBLL, SecurityAuditLogBLL auditBLL)
        {
            this.userBLL = userBLL;
            this.visitorBLL = visitorBLL;
            this.auditBLL = auditBLL;
        }

        [HttpGet("Summary")]
        public IActionResult Summary([FromQuery] int days = 7)
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            // Keeps the window within 1 to 365 days: 0 becomes 1 and 1000 becomes 365.
            days = Math.Clamp(days, 1, 365);
            // The cutoff is passed as a round-trip ISO 8601 UTC string; with days = 7 it is the
            // moment seven days before now.
            var summary = visitorBLL.GetSummary(DateTimeOffset.UtcNow.AddDays(-days).ToString("O"));
            // audits comes from Count() with no cutoff, unlike the windowed visit figures.
            return Ok(new
            {
                status = "200",
                data = new
                {
                    visits = summary["Visits"],
                    remoteVisits = summary["RemoteVisits"],
                    riskVisits = summary["RiskVisits"],
                    users = summary["Users"],
                    audits = auditBLL.Count(),
                    days
                }
            });
        }

        [HttpGet("Sessions")]
        public IActionResult Sessions([FromQuery] int page = 1, [FromQuery] int pageSize = 30,
            [FromQuery] int? userId = null, [FromQuery] string? ip = null, [FromQuery] int? accessType = null,
            [FromQuery] int? riskLevel = null)
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            // Only the listed columns are returned; page, pageSize and filters are passed through
            // unchanged.
            var rows = visitorBLL.GetPage(page, pageSize, userId, ip, accessType, riskLevel).Select(x => new
                {
                    x.vs_id, x.vs_visit_id, x.vs_user_id, x.vs_user_name, x.vs_ip,
                    x.vs_ip_source, x.vs_access_type, x.vs_client_type, x.vs_auth_type, x.vs_user_agent,
                    x.vs_last_route_group, x.vs_first_seen_utc, x.vs_last_seen_utc,
                    x.vs_request_count, x.vs_bytes_in, x.vs_bytes_out, x.vs_status, x.vs_risk_level
                });
            // total comes from Count() called without the filters, so it is not narrowed by them,
            // and page and pageSize are echoed as received.
            return Ok(new { status = "200", data = rows, total = visitorBLL.Count(), page, pageSize });
        }

        [HttpGet("Events")]
        public IActionResult Events([FromQuery] int page = 1, [FromQuery] int pageSize = 30,
            [FromQuery] string? visitId = null, [FromQuery] int? userId = null,
            [FromQuery] int? eventType = null, [FromQuery] int? riskLevel = null)
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            var rows = auditBLL.GetPage(page, pageSize, visitId, userId, eventType, riskLevel).Select(x => new
                {
                    x.sal_id, x.sal_event_id, x.sal_visit_id, x.sal_user_id, x.sal_user_name, x.sal_ip,
                    x.sal_access_type, x.sal_client_type, x.sal_auth_type, x.sal_event_type, x.sal_action,
                    x.sal_resource_type, x.sal_resource_id, x.sal_resource_name,
                    x.sal_result, x.sal_reason_code, x.sal_http_status, x.sal_risk_level,
                    x.sal_request_id, x.sal_detail_json, x.sal_event_time_utc
                });
            // As in Sessions, total ignores the filters applied to the page.
            return Ok(new { status = "200", data = rows, total = auditBLL.Count(), page, pageSize });
        }

        [HttpGet("PageVisits")]
        public IActionResult PageVisits([FromQuery] int page = 1, [FromQuery] int pageSize = 30,
            [FromQuery] string? ip = null)
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            var rows = auditBLL.GetPageVisitSummary(page, pageSize, ip);
            // The echoed paging is normalized: page 0 is reported as 1 and pageSize 500 as 100.
            return Ok(new { status = "200", data = rows, page = Math.Max(1, page), pageSize = Math.Clamp(pageSize, 1, 100) });
        }

        [HttpGet("VerifyChain")]
        public IActionResult VerifyChain()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            var result = auditBLL.VerifyChain();
            // Item1, Item2 and Item3 are mapped to valid, checkedRows and brokenId in that order.
            return Ok(new { status = "200", data = new { valid = result.Item1, checkedRows = result.Item2, brokenId = result.Item3 } });
        }

        /// <summary>
        /// Returns null when the caller may proceed. A blank token gets 401 without validation, and
        /// a token that yields no user gets 401. A valid user who is not an admin, or any non-empty
        /// token message, gets 403.
        /// </summary>
        private IActionResult? RequireAdmin()
        {
            if (string.IsNullOrWhiteSpace(BearerToken)) return Unauthorized(new { status = "1", message = "请先登录" });
            UserInfoModel? adminInfo = userBLL.ValidateToken(1, BearerToken, out bool isAdmin, out string authTokenStatus, out string authTokenMessage);
            if (adminInfo == null) return Unauthorized(new { status = "1", message = "登录状态无效" });
            // A non-empty token message refuses access even when isAdmin is true.
            if (!isAdmin || !string.IsNullOrWhiteSpace(authTokenMessage))
                return StatusCode(403, new { status = "403", message = "只有管理员可以查看安全审计" });
            return null;
        }
    }
}
