/*
 * Gates HTTP requests that arrive from global unicast IPv6 addresses, and answers a fixed probe
 * path itself. InvokeAsync wraps probe requests and global-IPv6 requests in an operation scope
 * whose id is echoed in a response header and logged at begin, end and failure; other requests go
 * straight to HandleRequestAsync. HandleRequestAsync serves the probe, passes non-global or
 * same-address traffic on, and otherwise admits a request only when the stored remote device id
 * parses as a non-empty Guid or the caller is an address of this machine. Rejections are written
 * as a JSON body.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Middleware
{
    public sealed class Ipv6RemoteAccessMiddleware
    {
        private readonly RequestDelegate _next;
        public Ipv6RemoteAccessMiddleware(RequestDelegate next) { _next = next; }

        public async Task InvokeAsync(HttpContext context, SystemInfoBLL systemInfoBLL)
        {
            bool isProbe = context.Request.Path == AppPaths.Ipv6ProbePath;
            // A non-probe request from a non-global address skips logging and the scope, and
            // HandleRequestAsync then hands it to the next middleware.
            if (!isProbe && !IsGlobalUnicastIPv6(context.Connection.RemoteIpAddress))
            {
                await HandleRequestAsync(context, systemInfoBLL);
                return;
            }
            // The operation id header value, or an empty string when the header is absent, is
            // passed to BeginOperation, and the scope's current id is echoed back so the client
            // can match log lines.
            using (Ipv6Utils.BeginOperation(context.Request.Headers["X-Ipv6-Operation-Id"].ToString()))
            {
                context.Response.Headers["X-Ipv6-Operation-Id"] = Ipv6Utils.CurrentOperationId;
                Ipv6Utils.LogInfo(AppPaths.Ipv6LogTag, "request_begin", $"kind={(isProbe ? "probe" : "direct")} local={context.Connection.LocalIpAddress}:{context.Connection.LocalPort} remote={context.Connection.RemoteIpAddress} method={context.Request.Method}");
                try
                {
                    await HandleRequestAsync(context, systemInfoBLL);
                    Ipv6Utils.LogInfo(AppPaths.Ipv6LogTag, "request_end", $"status={context.Response.StatusCode} aborted={context.RequestAborted.IsCancellationRequested}");
                }
                catch (Exception ex)
                {
                    Ipv6Utils.LogInfo(AppPaths.Ipv6LogTag, "request_failed", Ipv6Utils.ExceptionSummary(ex));
                    // The failure is only logged here and is rethrown unchanged to outer handlers.
                    throw;
                }
            }
        }

        private async Task HandleRequestAsync(HttpContext context, SystemInfoBLL systemInfoBLL)
        {
            if (context.Request.Path == AppPaths.Ipv6ProbePath)
            {
                var value = context.Request.Query["v"].ToString();
                // A probe must be a GET with exactly one query parameter, v, holding 32 hex
                // digits. A second parameter, a missing v or 31 characters gives 400.
                if (!HttpMethods.IsGet(context.Request.Method) || context.Request.Query.Count != 1 || value.Length != 32 || value.Any(c => !Uri.IsHexDigit(c)))
                {
                    Ipv6Utils.LogInfo(AppPaths.Ipv6LogTag, AppPaths.Ipv6ProbeRejectedEvent, "probe_invalid");
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                context.Response.Headers.CacheControl = AppPaths.Ipv6NoStoreHeader;
                context.Response.Headers[AppPaths.Ipv6InteropHeader] = AppPaths.Ipv6ProbeSupportValue;
                context.Response.ContentType = "application/octet-stream";
                // The body is the known prefix, the echoed value, then 16384 '0' characters, so it
                // is 16416 characters longer than the prefix.
                await context.Response.WriteAsync(AppPaths.Ipv6KnownLargeBodyPrefix + value + new string('0', 16 * 1024), context.RequestAborted);
                Ipv6Utils.LogInfo(AppPaths.Ipv6LogTag, "probe_served", "probe_ok");
                return;
            }
            var remoteIp = context.Connection.RemoteIpAddress;
            // The null-forgiving operator holds because IsGlobalUnicastIPv6 rejects null. A remote
            // address equal to the local endpoint address passes without the device-id check.
            if (!IsGlobalUnicastIPv6(remoteIp) || remoteIp!.Equals(context.Connection.LocalIpAddress))
            {
                await _next(context);
                return;
            }
            bool matched = false;
            bool lookupFailed = false;
            // Admission needs the stored id to parse in the configured Guid format and to be
            // non-zero. An exception from the lookup is recorded as a failure, not as a denial.
            try { matched = Guid.TryParseExact(systemInfoBLL.GetRemoteDeviceId(), AppPaths.PublicIpv6ConfigIdFormat, out var id) && id != Guid.Empty; }
            catch (Exception) { lookupFailed = true; }
            if (lookupFailed)
            {
                // When the lookup fails, only local-machine addresses continue, and every other
                // caller gets 503.
                if (!IsLocalMachineAddress(remoteIp, context.Connection.LocalIpAddress))
                {
                    await WriteErrorAsync(context, StatusCodes.Status503ServiceUnavailable, AppPaths.DatabaseErrorMessage);
                    return;
                }
                await _next(context);
                return;
            }
            // The lookup worked but no valid id is stored, so a caller that is not this machine
            // gets 403.
            if (!matched && !IsLocalMachineAddress(remoteIp, context.Connection.LocalIpAddress))
            {
                await WriteErrorAsync(context, StatusCodes.Status403Forbidden, AppPaths.PublicIpNotUsedMessage);
                return;
            }
            await _next(context);
        }

        private static Task WriteErrorAsync(HttpContext context, int statusCode, string message) {
            Ipv6Utils.LogInfo(AppPaths.Ipv6LogTag, AppPaths.Ipv6RejectedEvent, $"reject status={statusCode} reason={message}");
            context.Response.StatusCode = statusCode;
            context.Response.Headers.CacheControl = AppPaths.Ipv6NoStoreHeader;
            context.Response.ContentType = AppPaths.JsonContentType;
            JsonBaseResponse response = new JsonBaseResponse();
            // Both the 403 and the 503 paths report Status_NoPermission in the JSON body, and they
            // differ only in HTTP status and message.
            response.Status = ApiStatusCode.Status_NoPermission;
            response.Message = message;
            return context.Response.WriteAsync(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Tests for 2000::/3, where the top three bits of the first byte are 001, so that byte
        /// must fall in 0x20–0x3F. For example, 2001:db8:: passes, while fe80:: (0xFE) and fd00::
        /// fail. IPv4-mapped addresses are excluded.
        /// </summary>
        internal static bool IsGlobalUnicastIPv6(IPAddress? address) => address?.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv4MappedToIPv6 && (address.GetAddressBytes()[0] & 0b11100000) == 0b00100000;
        private static bool IsLocalMachineAddress(IPAddress address, IPAddress? localAddress) {
            if (address.Equals(localAddress) || IPAddress.IsLoopback(address)) return true;
            // Counts an address only on interfaces that are up, and only when its
            // duplicate-address-detection state is Preferred. Enumeration errors are swallowed and
            // give false.
            try { foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) if (networkInterface.OperationalStatus == OperationalStatus.Up) foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses) if (addressInfo.Address.Equals(address) && addressInfo.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred) return true; }
            catch (Exception) { }
            return false;
        }
    }
}
