/*
 * Read-only admin endpoints over visitor sessions and the security audit log. They return summary
 * counts for a day window, paged session and event lists with optional filters, per-page visit
 * summaries, and an integrity check of the audit chain. Each action first calls
 * RequireVisitorAuditAdmin. It returns a ready error result for a missing, invalid or non-admin
 * bearer token, and null when the caller may proceed. The three BLL objects come from dependency
 * injection and are only queried here.
 */
using Microsoft.AspNetCore.Mvc;
using CalteTra.BLL;

namespace CalteTra.Controllers.Api;

[Route("Api/VisitorAudit")]
[ApiController]
public sealed class VisitorAuditController : BearerControllerBase
{
    private readonly UserInfoBLL users;
    private readonly VisitorSessionBLL visitors;
    private readonly SecurityAuditLogBLL audits;

    public VisitorAuditController(UserInfoBLL userBLL, VisitorSessionBLL visitorBLL, SecurityAuditLogBLL auditBLL)
    {
        users = userBLL;
        visitors = visitorBLL;
        audits = auditBLL;
    }

    [HttpGet("Summary")]
    public IActionResult Summary([FromQuery] int days = 7)
    {
        var denied = RequireVisitorAuditAdmin();
        if (denied != null)
        {
            return denied;
        }

        // Clamps the window, e.g. 0 becomes 1 and 1000 becomes 365. The start is a UTC round-trip
        // ("O") ISO-8601 string that GetSummary receives as text.
        days = Math.Clamp(days, 1, 365);
        var since = DateTimeOffset.UtcNow.AddDays(-days).ToString("O");
        var visitorSummary = visitors.GetSummary(since);
        // Only the four named summary entries are copied out. auditCount comes from audits.Count()
        // with no arguments, so the time window does not apply to it.
        return Ok(new
        {
            status = "ok",
            data = new
            {
                visitSessions = visitorSummary["visitSessions"],
                uniqueIps = visitorSummary["uniqueIps"],
                uniqueVisitors = visitorSummary["uniqueVisitors"],
                suspiciousSessions = visitorSummary["suspiciousSessions"],
                auditCount = audits.Count(),
                days,
            }
        });
    }

    [HttpGet("Sessions")]
    public IActionResult Sessions(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] int? userId = null,
        [FromQuery] string? ip = null,
        [FromQuery] int? accessType = null,
        [FromQuery] int? riskLevel = null)
    {
        var denied = RequireVisitorAuditAdmin();
        if (denied != null)
        {
            return denied;
        }

        // page and pageSize reach GetPage unchanged. total is visitors.Count() without the
        // filters, so it is the overall count, not the filtered one.
        var list = visitors.GetPage(page, pageSize, userId, ip, accessType, riskLevel);
        return Ok(new
        {
            status = "ok",
            data = list.Select(x => new
            {
                x.vs_id,
                x.vs_visit_id,
                x.vs_user_id,
                x.vs_ip,
                x.vs_ua,
                x.vs_country,
                x.vs_region,
                x.vs_city,
                x.vs_isp,
                x.vs_first_time,
                x.vs_last_time,
                x.vs_last_page,
                x.vs_access_type,
                x.vs_risk_level,
                x.vs_file_count,
                x.vs_viewed_bytes,
                x.vs_fail_count,
            }),
            total = visitors.Count(),
            page,
            pageSize,
        });
    }

    [HttpGet("Events")]
    public IActionResult Events(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] string? visitId = null,
        [FromQuery] int? userId = null,
        [FromQuery] int? eventType = null,
        [FromQuery] int? riskLevel = null)
    {
        var denied = RequireVisitorAuditAdmin();
        if (denied != null)
        {
            return denied;
        }

        // Same shape as Sessions: raw paging values go to GetPage, and total counts all audit rows
        // regardless of filters.
        var list = audits.GetPage(page, pageSize, visitId, userId, eventType, riskLevel);
        return Ok(new
        {
            status = "ok",
            data = list.Select(x => new
            {
                x.aal_id,
                x.aal_visit_id,
                x.aal_log_time,
                x.aal_ui_code,
                x.aal_ua,
                x.aal_ui_id,
                x.aal_resource_type,
                x.aal_resource_id,
                x.aal_event_type,
                x.aal_result,
                x.aal_risk_level,
                x.aal_fail_reason,
                x.aal_request_method,
                x.aal_request_path,
                x.aal_range_header,
                x.aal_status_code,
                x.aal_duration_ms,
                x.aal_response_bytes,
                x.aal_file_name,
                x.aal_resource_uuid,
            }),
            total = audits.Count(),
            page,
            pageSize,
        });
    }

    [HttpGet("PageVisits")]
    public IActionResult PageVisits(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] string? ip = null)
    {
        var denied = RequireVisitorAuditAdmin();
        if (denied != null)
        {
            return denied;
        }

        // Raw page values reach GetPageVisitSummary. The echoed values are clamped, e.g. page 0 is
        // echoed as 1 and pageSize 500 as 100.
        var list = audits.GetPageVisitSummary(page, pageSize, ip);
        return Ok(new
        {
            status = "ok",
            data = list,
            page = Math.Max(1, page),
            pageSize = Math.Clamp(pageSize, 1, 100),
        });
    }

    [HttpGet("VerifyChain")]
    public IActionResult VerifyChain()
    {
        var denied = RequireVisitorAuditAdmin();
        if (denied != null)
        {
            return denied;
        }

        var result = audits.VerifyChain();
        // @checked escapes the C# keyword so the JSON property is named "checked". firstBadId
        // identifies where the chain check failed.
        return Ok(new { status = "ok", data = new { intact = result.intact, @checked = result.@checked, firstBadId = result.firstBadId } });
    }

    /// <summary>
    /// Returns null when the caller is an admin with a clean token, otherwise the 401 or 403 result
    /// the action should return as-is.
    /// </summary>
    private IActionResult? RequireVisitorAuditAdmin()
    {
        // A blank token is rejected before any validation call.
        if (string.IsNullOrWhiteSpace(BearerToken))
        {
            return Unauthorized(new { status = "token_err", error = "请重新登录" });
        }

        var user = users.ValidateToken(1, BearerToken, out var isAdmin, out _, out var message);
        if (user == null)
        {
            return Unauthorized(new { status = "token_err", error = "请重新登录" });
        }

        // A valid user who is not an admin, or whose validation produced a message, gets 403
        // rather than 401.
        if (!isAdmin || !string.IsNullOrWhiteSpace(message))
        {
            return StatusCode(403, new { status = "permission_denied", error = "需要管理员权限" });
        }

        return null;
    }
}
