/*
 * Records security audit entries for a chosen set of controller actions by wrapping each action's
 * execution. Before the action runs, it takes the first argument that has an Act property as the
 * request, strips "Controller" from the controller type name, reads the route action, and maps
 * these to an AuditDescriptor. Actions that do not map pass through with no entry. Afterwards, it
 * reads Status and Message from the result, sorts the outcome into success, denied or failure, and
 * adjusts the risk. For logins it binds the user on success or counts failures in the memory
 * cache, then writes one entry through SecurityAuditService. Reflection helpers read request
 * properties by name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using System.Linq;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Filters
{
    public sealed class SecurityAuditActionFilter : IAsyncActionFilter
    {
        private readonly SecurityAuditService audit;
        private readonly UserInfoBLL userBLL;
        /// <summary>
        /// Used only for the per-name-and-address login failure counters.
        /// </summary>
        private readonly IMemoryCache cache;
        public SecurityAuditActionFilter(SecurityAuditService audit, UserInfoBLL userBLL, IMemoryCache cache)
        {
            this.audit = audit; this.userBLL = userBLL; this.cache = cache;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // HasProperty is a case-sensitive lookup; when no argument has an Act property,
            // request stays null and every GetString on it yields "".
            var request = context.ActionArguments.Values.FirstOrDefault(v => v != null && HasProperty(v, "Act"));
            // Replace removes every occurrence, ordinal and case-sensitive, so
            // "UserInfoController" becomes "UserInfo".
            var controller = context.Controller.GetType().Name.Replace("Controller", "", StringComparison.Ordinal);
            // A missing or null action route value becomes "".
            var actionName = context.ActionDescriptor.RouteValues.TryGetValue("action", out var a) ? a ?? "" : "";
            var act = GetString(request, "Act");
            // An action argument named exactly uploadId takes priority over the request's
            // properties; if it is present but null, the id is "".
            var actionResourceId = context.ActionArguments.TryGetValue("uploadId", out var uploadId)
                ? uploadId?.ToString() ?? ""
                : GetResourceId(request);
            var descriptor = Map(controller, actionName, act);
            // No descriptor means the action runs with no audit entry.
            if (descriptor is null) { await next(); return; }
            ActionExecutedContext executed;
            // A thrown exception is logged as a high-risk failure with status 500 and then
            // rethrown unchanged, so the pipeline's own error handling still runs. The action's
            // own exception comes back on the executed context, is logged the same way and left
            // there for the pipeline.
            try { executed = await next(); }
            catch
            {
                audit.Record(descriptor.EventType, descriptor.Action, AuditResult.Failure, descriptor.ResourceType,
                    actionResourceId, GetResourceName(request), "UnhandledException", AuditRiskLevel.High, 500, null);
                throw;
            }
            // Only an exception the pipeline has not marked handled is recorded here; a handled
            // one falls through to the normal status classification.
            if (executed.Exception is not null && !executed.ExceptionHandled)
            {
                audit.Record(descriptor.EventType, descriptor.Action, AuditResult.Failure, descriptor.ResourceType,
                    actionResourceId, GetResourceName(request), "UnhandledException", AuditRiskLevel.High, 500, null);
                return;
            }

            // GetResourceName is read only after the action, from the same request object, so
            // changes the action makes to it show up in the entry.
            var response = GetResponseText(executed.Result);
            // Status and Message are found only when the result text parses as a JSON object;
            // otherwise both are "".
            var status = GetJsonValue(response, "Status");
            var message = GetJsonValue(response, "Message");
            // The action result has not run yet, so its own status code (401, 403 …) comes first.
            var statusCode = (executed.Result as Microsoft.AspNetCore.Mvc.Infrastructure.IStatusCodeActionResult)?.StatusCode ?? executed.HttpContext.Response.StatusCode;
            // For example, 200 with Status "401" counts as failure, 200 with a blank Status as
            // success, and any 404 as failure.
            var ok = statusCode < 400 && (string.IsNullOrWhiteSpace(status) || status == "200");
            // Successful polling requests leave no entry; only failed ones are recorded.
            if (descriptor.EventType == AuditEventType.HttpPollingAbused && ok) return;

            // 401 and 403 become Denied; any other failure, such as 500, becomes Failure.
            var result = ok ? AuditResult.Success : statusCode is 401 or 403 ? AuditResult.Denied : AuditResult.Failure;
            // A denial is always High, even overriding a Critical mapping such as DeleteRecord
            // Delete.
            var risk = result == AuditResult.Denied ? AuditRiskLevel.High : descriptor.Risk;
            if (descriptor.EventType == AuditEventType.LoginSucceeded)
            {
                var name = GetString(request, "Name");
                if (ok)
                {
                    // The user is bound only when found and ui_id parses as an int; otherwise the
                    // entry is still recorded, just unbound.
                    var user = userBLL.GetTop1Model(name);
                    if (user is not null && int.TryParse(user.ui_id, out var uid))
                        audit.BindUser(uid, user.ui_name ?? name, VisitorAuthType.Password);
                }
                else
                {
                    // Login is mapped as LoginSucceeded up front and renamed here on failure; with
                    // makes a modified copy of the record.
                    descriptor = descriptor with
                    {
                        EventType = AuditEventType.LoginFailed,
                        Action = "LoginFailed"
                    };
                    // The key hashes the name together with the remote address, so counts are kept
                    // per pair; a null address leaves just "name|".
                    var key = "LoginFailures:" + VisitorSessionTracker.Hash(name + "|" + executed.HttpContext.Connection.RemoteIpAddress?.ToString());
                    var count = cache.TryGetValue<int>(key, out var old) ? old + 1 : 1;
                    // Each failure resets a 10-minute expiry from now, so the window slides. Five
                    // failures, each within 10 minutes of the previous one, reach the threshold,
                    // and a successful login leaves the counter in place.
                    cache.Set(key, count, TimeSpan.FromMinutes(10));
                    // From the fifth failure onward the entry becomes Critical
                    // RepeatedLoginFailures; earlier 401 failures stay High, because they are
                    // denials.
                    if (count >= 5) { risk = AuditRiskLevel.Critical; descriptor = descriptor with { EventType = AuditEventType.RepeatedLoginFailures, Action = "RepeatedLoginFailures" }; }
                }
            }
            // The extra details carry act from the request, not the route action name.
            audit.Record(descriptor.EventType, descriptor.Action, result, descriptor.ResourceType,
                actionResourceId, GetResourceName(request), CleanReason(message), risk, statusCode,
                new { Controller = controller, Action = act });
        }

        /// <summary>
        /// UserInfo, FilesManage, FloderList, DeleteRecord, SystemInfo and PermissionList match on
        /// act, case-sensitively, so PermissionList needs lowercase values. DesktopLogin and
        /// TvAccess match on the route action name, and FileUpload matches any action name starting
        /// with Complete, ignoring case. Any other combination returns null.
        /// </summary>
        private static AuditDescriptor? Map(string controller, string actionName, string act) => controller switch
        {
            "UserInfo" => act switch
            {
                "Login" => new(AuditEventType.LoginSucceeded, "Login", AuditResourceType.User),
                "LoginOut" => new(AuditEventType.Logout, "Logout", AuditResourceType.User),
                "Add" or "Reg" => new(AuditEventType.UserCreated, act, AuditResourceType.User, AuditRiskLevel.Notice),
                "Delete" => new(AuditEventType.UserDeleted, act, AuditResourceType.User, AuditRiskLevel.High),
                "SetPermission" => new(AuditEventType.UserPermissionChanged, act, AuditResourceType.Permission, AuditRiskLevel.High),
                "ResetPwd" or "ChangePwd" => new(AuditEventType.PasswordReset, act, AuditResourceType.User, AuditRiskLevel.High),
                _ => null
            },
            "DesktopLogin" => actionName switch
            {
                "CreateTicket" => new(AuditEventType.DesktopTicketCreated, "DesktopTicketCreated", AuditResourceType.System),
                "Exchange" => new(AuditEventType.DesktopTicketExchanged, "DesktopTicketExchanged", AuditResourceType.System),
                _ => null
            },
            "FilesManage" => act switch
            {
                "Delete" => new(AuditEventType.FileDeleted, act, AuditResourceType.File, AuditRiskLevel.Notice),
                "DeleteSomeFiles" => new(AuditEventType.FilesBatchDeleted, act, AuditResourceType.File, AuditRiskLevel.High),
                "SetPermission" => new(AuditEventType.UserPermissionChanged, "FilePermissionChanged", AuditResourceType.Permission, AuditRiskLevel.Notice),
                "Rename" or "MoveFile" or "ShowOrHide" => new(AuditEventType.FileUpdated, act, AuditResourceType.File),
                "GetInfoForTV" => new(AuditEventType.HttpPollingAbused, "TvFileListRequest", AuditResourceType.File, AuditRiskLevel.Notice),
                _ => null
            },
            "FloderList" => act switch
            {
                "Add" => new(AuditEventType.FolderCreated, "Create", AuditResourceType.Folder),
                "Del" => new(AuditEventType.FolderDeleted, "Delete", AuditResourceType.Folder, AuditRiskLevel.Notice),
                "SetPermission" => new(AuditEventType.UserPermissionChanged, "FolderPermissionChanged", AuditResourceType.Permission, AuditRiskLevel.Notice),
                "Rename" or "ShowOrHide" => new(AuditEventType.FileUpdated, act, AuditResourceType.Folder),
                "GetListForTV" => new(AuditEventType.HttpPollingAbused, "TvFolderListRequest", AuditResourceType.Folder, AuditRiskLevel.Notice),
                _ => null
            },
            "DeleteRecord" => act switch
            {
                "Restore" => new(AuditEventType.RecycleBinRestored, act, AuditResourceType.File),
                "Delete" => new(AuditEventType.PermanentlyDeleted, act, AuditResourceType.File, AuditRiskLevel.Critical),
                "Clear" => new(AuditEventType.PermanentlyDeleted, act, AuditResourceType.File, AuditRiskLevel.Critical),
                _ => null
            },
            "SystemInfo" => act switch
            {
                "S" => new(AuditEventType.Shutdown, "Shutdown", AuditResourceType.System, AuditRiskLevel.Critical),
                "FR" => new(AuditEventType.RegistrationForbidden, "ForbiddenReg", AuditResourceType.System, AuditRiskLevel.High),
                _ => null
            },
            "PermissionList" => act switch
            {
                "add" => new(AuditEventType.UserPermissionChanged, "PermissionCreated", AuditResourceType.Permission, AuditRiskLevel.High),
                "edit" => new(AuditEventType.UserPermissionChanged, "PermissionEdited", AuditResourceType.Permission, AuditRiskLevel.High),
                "del" => new(AuditEventType.UserPermissionChanged, "PermissionDeleted", AuditResourceType.Permission, AuditRiskLevel.Critical),
                _ => null
            },
            "FileUpload" when actionName.StartsWith("Complete", StringComparison.OrdinalIgnoreCase) =>
                new(AuditEventType.FileUploaded, "UploadComplete", AuditResourceType.File),
            "TvAccess" when actionName == "CreateSession" =>
                new(AuditEventType.HttpPollingAbused, "TvSessionRequest", AuditResourceType.System, AuditRiskLevel.Notice),
            _ => null
        };

        private static bool HasProperty(object value, string name) => value.GetType().GetProperty(name) is not null;
        /// <summary>
        /// Lookup is public, instance and case-insensitive, so "name" finds Name; a null object,
        /// missing property or null value gives "".
        /// </summary>
        private static string GetString(object? value, string name) => value?.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance)?.GetValue(value)?.ToString() ?? "";
        private static string GetResourceId(object? value)
        {
            // The first non-blank value in this order wins; for example, FileId "" and Id "7" give
            // "7", cut to 100 characters.
            foreach (var name in new[] { "FileId", "FolderId", "FloderId", "UserId", "Id", "uploadId" })
            {
                var v = GetString(value, name); if (!string.IsNullOrWhiteSpace(v)) return Limit(v, 100);
            }
            return "";
        }
        private static string GetResourceName(object? value)
        {
            // Same first-non-blank rule as GetResourceId, with names cut to 500 characters.
            foreach (var name in new[] { "FileName", "FolderName", "FloderName", "Name", "NewName" })
            {
                var v = GetString(value, name); if (!string.IsNullOrWhiteSpace(v)) return Limit(v, 500);
            }
            return "";
        }
        /// <summary>
        /// Only these three result types yield text, taken from the value's ToString; any other
        /// result gives "".
        /// </summary>
        private static string GetResponseText(IActionResult? result) => result switch
        {
            ObjectResult o => o.Value?.ToString() ?? "",
            ContentResult c => c.Content ?? "",
            JsonResult j => j.Value?.ToString() ?? "",
            _ => ""
        };
        private static string GetJsonValue(string json, string key)
        {
            // Empty or non-object text makes Parse throw and returns ""; a missing key also gives
            // "".
            try { return JObject.Parse(json)[key]?.ToString() ?? ""; }
            catch { return ""; }
        }
        private static string CleanReason(string value) => Limit(value, 100);
        /// <summary>
        /// Keeps the first max characters, so a 150-character value with max 100 keeps 100; null or
        /// empty gives "".
        /// </summary>
        private static string Limit(string value, int max) => string.IsNullOrEmpty(value) ? "" : value[..Math.Min(value.Length, max)];
        /// <summary>
        /// Risk defaults to Normal for entries that omit it, such as Login, Logout and FileUpdated.
        /// </summary>
        private sealed record AuditDescriptor(AuditEventType EventType, string Action, AuditResourceType ResourceType, AuditRiskLevel Risk = AuditRiskLevel.Normal);
    }
}
