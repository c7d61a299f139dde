/*
 * Audits selected controller actions by wrapping their execution. It takes the first non-string
 * action argument that has an "scode" property as the request model, maps the controller, route
 * action and scode to an audit record, and lets unmapped actions run without auditing. For mapped
 * actions, an exception is recorded as a high-risk failure and rethrown. Otherwise the response
 * body is read as JSON, and success is judged from the status code and its "failReason" field.
 * Login outcomes also bind the user on success, or count failures per unique code and remote
 * address in the memory cache and escalate after repeated failures.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Filters;

public sealed class SecurityAuditActionFilter : IAsyncActionFilter
{
    private readonly SecurityAuditService _audit;
    private readonly UserInfoBLL _userBLL;
    private readonly IMemoryCache _cache;

    public SecurityAuditActionFilter(SecurityAuditService audit, UserInfoBLL userBLL, IMemoryCache cache)
    {
        _audit = audit;
        _userBLL = userBLL;
        _cache = cache;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // HasProperty looks names up case-sensitively, so only arguments exposing exactly "scode"
        // qualify. When none does, requestModel is null and every GetValue call below yields an
        // empty string.
        var requestModel = context.ActionArguments.Values.FirstOrDefault(v =>
            v != null && !(v is string) && HasProperty(v, "scode"));
        // Strips the suffix from the type name, for example "HomeController" becomes "Home".
        var controller = context.Controller.GetType().Name.Replace("Controller", string.Empty, StringComparison.Ordinal);
        var action = context.ActionDescriptor.RouteValues.TryGetValue("action", out var actionName)
            ? actionName ?? string.Empty
            : string.Empty;
        var scode = GetValue(requestModel, "scode");
        // An explicit "id" action argument wins even when it is null, which gives an empty string.
        // Otherwise the first non-blank identity property of the request model is used.
        var targetId = context.ActionArguments.TryGetValue("id", out var inputTargetId)
            ? inputTargetId?.ToString() ?? string.Empty
            : RequestIdentity(requestModel);
        // A null source means the action is not audited at all.
        var source = ResolveAuditSource(controller, action, scode);
        if (source is null)
        {
            await next();
            return;
        }

        ActionExecutedContext executed;
        try
        {
            executed = await next();
        }
        catch
        {
            // On the exception path the status is fixed at 500 and the risk at High, whatever the
            // record's default risk.
            _audit.Record(source.EventType, source.ResourceType, AuditResult.Failure, source.ActionName,
                targetId, RequestKeyword(requestModel), "action_exception", AuditRiskLevel.High, 500);
            throw;
        }

        var body = ResultText(executed.Result);
        var failReason = ResultField(body, "failReason");
        var message = ResultField(body, "rs_msg");
        var statusCode = executed.HttpContext.Response.StatusCode;
        // Success needs a status below 400 and a failReason that is blank or "0". For example,
        // status 200 with failReason "1" counts as a failure.
        var successful = statusCode < 400 && (string.IsNullOrWhiteSpace(failReason) || failReason == "0");
        // Successful enterprise queries are not recorded; only their failures reach Record.
        if (source.EventType == AuditEventType.EnterpriseQuery && successful)
        {
            return;
        }

        // A failure with status 401 or 403 becomes Denied, which also raises the risk to High.
        var result = successful
            ? AuditResult.Success
            : (statusCode == 401 || statusCode == 403 ? AuditResult.Denied : AuditResult.Failure);
        var risk = result == AuditResult.Denied ? AuditRiskLevel.High : source.RiskLevel;

        if (source.EventType == AuditEventType.Login)
        {
            var uniqueCode = GetValue(requestModel, "uiid");
            if (successful)
            {
                // A successful login binds the audit session to the user found by uiid, but only
                // when that user's ui_id parses as an int.
                var login = _userBLL.GetTop1Model(uniqueCode);
                if (login is not null && int.TryParse(login.ui_id, out var loginUserId))
                {
                    _audit.BindUser(loginUserId, login.ui_name ?? uniqueCode, VisitorAuthType.EnterpriseUser);
                }
            }
            else
            {
                source = source with { EventType = AuditEventType.LoginFailure, ActionName = "login_failure" };
                // Hashing the unique code together with the remote IP keeps one failure count per
                // account and address pair.
                var attemptKey = "login_fail:" + VisitorSessionTracker.Hash(uniqueCode + "|" + executed.HttpContext.Connection.RemoteIpAddress);
                var attempts = _cache.TryGetValue(attemptKey, out int count) ? count + 1 : 1;
                // Each Set restarts the ten-minute expiry, so the count survives as long as
                // failures keep arriving less than ten minutes apart.
                _cache.Set(attemptKey, attempts, TimeSpan.FromMinutes(10));
                // For example, the fifth failure within the window gives attempts 5, which raises
                // the risk to Critical and relabels the event as suspicious login failures.
                if (attempts >= 5)
                {
                    risk = AuditRiskLevel.Critical;
                    source = source with { EventType = AuditEventType.SuspiciousLoginFailures, ActionName = "suspicious_login_failures" };
                }
            }
        }

        _audit.Record(source.EventType, source.ResourceType, result, source.ActionName, targetId,
            RequestKeyword(requestModel), Trim(message), risk, statusCode,
            new { controller, scode });
    }

    static bool HasProperty(object value, string name)
    {
        return value.GetType().GetProperty(name) is not null;
    }
    /// <summary>
    /// Uses a case-insensitive public instance property lookup. A null model, a missing property or
    /// a null value all give an empty string.
    /// </summary>
    static string GetValue(object? value, string name)
    {
        return value?.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(value)?.ToString() ?? string.Empty;
    }
    /// <summary>
    /// The array order sets the priority, and the first non-blank match is trimmed to 100
    /// characters.
    /// </summary>
    static string RequestIdentity(object? value)
    {
        foreach (var name in new[] { "id", "uiid", "ui_id", "ent_id", "scene_id", "project_id", "userId", "ev_id", "ev_ui_id", "scode" })
        {
            var identity = GetValue(value, name);
            if (!string.IsNullOrWhiteSpace(identity)) return Trim(identity);
        }
        return string.Empty;
    }
    static string RequestKeyword(object? value)
    {
        foreach (var name in new[] { "keyword", "searchKey", "searchkey", "ui_account", "logAccount", "scene_name", "eval_title_match", "eval_spec_title_match", "person_name", "user_name" })
        {
            var next = GetValue(value, name);
            if (!string.IsNullOrWhiteSpace(next)) return Trim(next, 500);
        }
        return string.Empty;
    }
    /// <summary>
    /// ResultField can only find fields when this text is a JSON object, for example a JObject
    /// value whose ToString renders JSON.
    /// </summary>
    static string ResultText(IActionResult? result)
    {
        return result switch
        {
            ObjectResult objectResult => objectResult.Value?.ToString() ?? string.Empty,
            ContentResult content => content.Content ?? string.Empty,
            JsonResult json => json.Value?.ToString() ?? string.Empty,
            _ => string.Empty,
        };
    }
    /// <summary>
    /// Unparsable or empty text returns empty, which the caller treats as having no failReason.
    /// </summary>
    static string ResultField(string text, string key)
    {
        try
        {
            return JObject.Parse(text)[key]?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
    static string Trim(string text)
    {
        return Trim(text, 100);
    }
    static string Trim(string text, int size)
    {
        // Keeps the first size characters, for example 150 characters with size 100 leaves 100.
        return !string.IsNullOrEmpty(text) ? text.Substring(0, Math.Min(text.Length, size)) : string.Empty;
    }
    /// <summary>
    /// Matching is exact and case-sensitive. Home routes are told apart by scode, UBInfo by the
    /// route action name.
    /// </summary>
    static AuditRecord? ResolveAuditSource(string controller, string action, string scode)
    {
        if (controller == "Home" && scode == "login")
        {
            return new AuditRecord(AuditEventType.Login, "login", AuditResourceType.User);
        }
        if (controller == "Home" && scode == "LoginOut")
        {
            return new AuditRecord(AuditEventType.Logout, "logout", AuditResourceType.User);
        }
        if (controller == "UBInfo" && action == "LoginIn")
        {
            return new AuditRecord(AuditEventType.EnterpriseLogin, "enterprise_portal_login", AuditResourceType.Enterprise);
        }
        return null;
    }
    /// <summary>
    /// RiskLevel defaults to Low, which is the level all three records built above use.
    /// </summary>
    sealed record AuditRecord(
        AuditEventType EventType,
        string ActionName,
        AuditResourceType ResourceType,
        AuditRiskLevel RiskLevel = AuditRiskLevel.Low);
}
