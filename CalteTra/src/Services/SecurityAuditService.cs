/*
 * Writes security audit rows enriched with the current visitor's context. BindUser stores the
 * signed-in user on the shared VisitorRequestContext and, when a visit id exists, on the stored
 * visitor session. Record reads that same context to fill each row, so events recorded after
 * BindUser carry the user. Storage failures in either method are logged rather than thrown to the
 * caller.
 */
using Microsoft.Extensions.Logging;
using CalteTra.BLL;
using CalteTra.Model;

namespace CalteTra.Services;

public sealed class SecurityAuditService
{
    private readonly SecurityAuditLogBLL _auditBLL;
    private readonly VisitorSessionBLL _visitorBLL;
    private readonly VisitorRequestContext _visit;
    private readonly ILogger<SecurityAuditService> _logger;

    public SecurityAuditService(SecurityAuditLogBLL auditBLL, VisitorSessionBLL visitorBLL,
        VisitorRequestContext visit, ILogger<SecurityAuditService> logger)
    {
        _auditBLL = auditBLL;
        _visitorBLL = visitorBLL;
        _visit = visit;
        _logger = logger;
    }

    public void BindUser(int userId, string userName,
        VisitorAuthType authType = VisitorAuthType.Password)
    {
        _visit.UserId = userId;
        // The truncated name is kept on the context so the session record and later audit rows
        // hold the same value.
        _visit.UserName = Sanitize(userName, 100);
        _visit.AuthType = authType;
        // Without a visit id there is no session to update, so only the in-memory context changes.
        if (string.IsNullOrWhiteSpace(_visit.VisitId))
        {
            return;
        }
        try
        {
            _visitorBLL.BindUser(_visit.VisitId, userId, _visit.UserName, (int)authType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "审计会话绑定用户失败 visit={VisitId}", _visit.VisitId);
        }
    }

    public void Record(AuditEventType eventType, string action, AuditResult result,
        AuditResourceType resourceType = AuditResourceType.None,
        string resourceId = "", string resourceName = "", string reasonCode = "",
        AuditRiskLevel risk = AuditRiskLevel.Normal, int httpStatus = 200, object? detail = null)
    {
        // A context without a visit id gets a fresh random id for this one event, so such events
        // cannot be grouped by visit.
        var visitId = string.IsNullOrWhiteSpace(_visit.VisitId)
            ? Guid.NewGuid().ToString("N") : _visit.VisitId;
        try
        {
            // Each row gets its own random event id. Text fields are cut to fixed limits, e.g. the
            // IP to 45 characters, enough for an IPv6 text form. The detail object becomes JSON
            // cut to 4000 characters, and the time is round-trip ISO 8601 UTC text.
            _auditBLL.Insert(new SecurityAuditLogModel
            {
                sal_event_id = Guid.NewGuid().ToString("N"),
                sal_visit_id = visitId,
                sal_user_id = _visit.UserId,
                sal_user_name = Sanitize(_visit.UserName, 100),
                sal_ip = Sanitize(_visit.IpAddress, 45),
                sal_access_type = (int)_visit.AccessType,
                sal_client_type = (int)_visit.ClientType,
                sal_auth_type = (int)_visit.AuthType,
                sal_event_type = (int)eventType,
                sal_action = Sanitize(action, 100),
                sal_resource_type = (int)resourceType,
                sal_resource_id = Sanitize(resourceId, 100),
                sal_resource_name = Sanitize(resourceName, 500),
                sal_result = (int)result,
                sal_reason_code = Sanitize(reasonCode, 100),
                sal_http_status = httpStatus,
                sal_risk_level = (int)risk,
                sal_request_id = Sanitize(_visit.RequestId, 64),
                sal_detail_json = detail == null ? "" :
                    Sanitize(Newtonsoft.Json.JsonConvert.SerializeObject(detail), 4000),
                sal_event_time_utc = DateTimeOffset.UtcNow.ToString("O")
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记录安全审计失败 event={EventType} action={Action}", eventType, action);
        }
    }

    private static string Sanitize(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // Drops characters below 32 and DEL (127), which removes newlines and tabs, then
        // truncates; "a\nbc" with limit 2 becomes "ab".
        var cleaned = new string(value.Where(c => c >= 32 && c != 127).ToArray());
        return cleaned.Substring(0, Math.Min(cleaned.Length, maxLength));
    }
}
