/*
 * Sends device requests as JSON POSTs to one controller and turns each reply into either a status
 * string or a typed confirmation. Each request method checks its inputs before any network use and
 * throws ArgumentException there. It then links the caller's token with a 20-second deadline, so
 * an expired deadline comes back as a time-error status while a caller's cancellation is rethrown.
 * A reply is first unwrapped if it arrives as a quoted JSON string, then parsed strictly:
 * duplicate keys, too much nesting and trailing content are rejected. Its fields are then compared
 * with the stored identity, and any mismatch is raised as JsonException inside the try and
 * returned as an unconfirmed failure. All calls share the single ApiHelper, which Dispose
 * releases.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Utils;

/// <summary>
/// 捕获设备身份经过登录验证的 HTTP/JSON 访问。
/// 示例：await client.RegisterAsync(token, Guid.NewGuid(), "客厅电脑")。
/// </summary>
public sealed class RemoteDeviceCloudClient : IDisposable
{
    /// <summary>
    /// Every act goes to this one controller name; the server tells requests apart only by the Act
    /// field in the serialized body.
    /// </summary>
    private const string ApiControllerName = "RemoteDevice";
    /// <summary>
    /// Deadline in seconds for every request. It is applied with CancelAfter on a token source
    /// linked to the caller's token, and each catch filter separates the two causes by testing the
    /// caller's own token.
    /// </summary>
    internal const int RequestTimeoutSeconds = 20;
    // Names the desktop window uses for this client's statuses, acts and endpoint rules
    // (RemoteDeviceUtil.ReadReportEndpoints: kind 1 is an IPv6 address, at most four; kind 2 a
    // hostname).
    public static string SuccessStatus => ApiStatusCode.Status_Success;
    public static string FailedStatus => ApiStatusCode.Status_Err;
    public const string UnbindActName = "Unbind";
    public const string EnableDiscoveryActName = "EnableDiscovery";
    public const int IpEndpointKind = 1;
    public const int HostnameEndpointKind = 2;
    public const int MaxPublicAddresses = 4;
    public const string PhysicalFailureMessage = "本机设备记录读取失败，请检查存储后重试。";

    /// <summary>
    /// One helper carries every request of this client; it is built once in the constructor from
    /// the supplied handler and released in Dispose.
    /// </summary>
    private readonly ApiHelper mApiHelper;

    /// <summary>
    /// The default handler turns off automatic redirects and cookies, so a 3xx reply reaches this
    /// code unchanged. RegisterAsync, the report sends and UnbindAsync each turn such a reply into
    /// an unconfirmed error instead of following it.
    /// </summary>
    public RemoteDeviceCloudClient() : this(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
    }

    /// <summary>
    /// A null handler throws before the helper is built, so a constructed client always holds a
    /// helper.
    /// </summary>
    internal RemoteDeviceCloudClient(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        mApiHelper = new ApiHelper(handler);
    }

    public void Dispose()
    {
        mApiHelper.Dispose();
    }

    /// <summary>
    /// Returns the server's Message only when it is a non-blank JSON string. A missing field, a
    /// number, a JSON null or whitespace such as "  " all yield the fallback text instead.
    /// </summary>
    private static string GetServerMessage(JObject obj, string fallback)
    {
        var messageToken = obj["Message"];
        var message = messageToken?.Type == JTokenType.String ? ((string)obj["Message"]!) : null;
        return string.IsNullOrWhiteSpace(message) ? fallback : message;
    }

    /// <summary>
    /// 刷新或结束设备的云端在线记录。
    /// 请求超时后返回超时状态；调用方保留本地信息。
    /// </summary>
    /// <param name="identity">原设备的保存身份，包括授权版本和心跳序号。</param>
    /// <param name="act">StartPresence、Heartbeat 或 ReportOffline。</param>
    /// <param name="token">云端登录信息；调用者不得读取或保存明文。</param>
    /// <param name="cancellationToken">本次请求和退出等待的取消令牌。</param>
    /// <returns>云端确认成功，或原始的云端状态字符串。</returns>
    /// <exception cref="ArgumentException">原设备、心跳序号或操作无效。不会联系云端。</exception>
    /// <exception cref="ArgumentNullException"><paramref name="identity"/> 为 <see langword="null"/>。</exception>
    public async Task<string> SendPresenceAsync(
        RemoteDeviceIdentityStore.Identity identity,
        string act,
        string token,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Rejects an identity without a device id, with a presence generation of zero or less, a
        // revoked one, or one still waiting on a rebind version. It also rejects any act outside
        // the three names, and does all of this before the token is looked at.
        if (identity.DeviceId is not { } deviceId
            || identity.PresenceGeneration <= 0
            || identity.Revoked
            || identity.RebindExpectedAuthorizationVersion != null
            || (act != "StartPresence" && act != "Heartbeat" && act != "ReportOffline"))
        {
            throw new ArgumentException("心跳身份或操作无效。");
        }
        // The token is checked after the identity, so when both are bad the identity error is the
        // one thrown.
        ValidateCloudToken(token);

        var request = new RemoteDeviceRequest
        {
            Act = act,
            DeviceId = deviceId,
            Token = token,
            ExpectedAuthorizationVersion = identity.AuthorizationVersion,
            PresenceGeneration = identity.PresenceGeneration
        };
        // The linked source fires on caller cancellation or after 20 seconds; only the second case
        // is turned into the time-error status by the filter below.
        using var mCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        mCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
        var json = JsonConvert.SerializeObject(request);
        try
        {
            // Only the HTTP status and the body of the helper's tuple are used; the middle element
            // is ignored.
            var (httpStatus, _, result) = await mApiHelper.PostStringAsync(
                ApiControllerName, json, mCancellationTokenSource.Token).ConfigureAwait(false);
            // An empty or whitespace body gives the generic error status and is not raised as an
            // exception.
            if (string.IsNullOrWhiteSpace(result)) { return ApiStatusCode.Status_Err; }
            // Quoted-string replies are unescaped first; a null from UnwrapResponse throws
            // JsonException, which the last catch maps to the error status.
            using var contentReader = new StringReader(UnwrapResponse(result));
            // Depth is capped at 8 and date-like strings are left as text, so a timestamp field is
            // never silently converted during loading.
            using var jsonReader = new JsonTextReader(contentReader)
            {
                MaxDepth = 8,
                DateParseHandling = DateParseHandling.None
            };
            // A repeated property name makes Load throw a JsonReaderException, which is a
            // JsonException and ends in the error status.
            var obj = JObject.Load(jsonReader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            // Any token left after the first object means the body had more than one value, and
            // that is reported as an error rather than ignored.
            if (jsonReader.Read()) { return ApiStatusCode.Status_Err; }
            // Status and Act must both be strings, and Act must echo the request. For example,
            // sending Heartbeat and getting back Act "StartPresence" gives the error status.
            if (obj["Status"]?.Type != JTokenType.String
                || obj["Act"]?.Type != JTokenType.String
                || obj["Act"]!.Value<string>() != act)
            { return ApiStatusCode.Status_Err; }
            var status = obj["Status"]!.Value<string>()!;
            // A success status counts only inside a 2xx reply, so success wrapped in a 500 becomes
            // the error status. A non-success status is passed through whatever the HTTP code.
            if (status == ApiStatusCode.Status_Success
                && ((int)httpStatus < 200 || (int)httpStatus >= 300))
            { return ApiStatusCode.Status_Err; }
            // Returns the server's own status string, so callers compare it with the ApiStatusCode
            // values themselves.
            return status;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { return ApiStatusCode.Status_Time_Err; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        { return ApiStatusCode.Status_Err; }
    }

    /// <summary>
    /// 将本机安装标识注册为设备，或在本机重新安装时重新绑定。
    /// 示例：await client.RegisterAsync(token, identity.InstallationId, "书房音箱")。
    /// </summary>
    /// <param name="token">云端登录信息；调用者保留其生命周期。</param>
    /// <param name="installationId">无恒定性制造标识的非空本机安装身份。</param>
    /// <param name="deviceName">1～100字符且不含控制字符的名称。</param>
    /// <param name="rebind">重新绑定原设备时为 <see langword="true"/>。</param>
    /// <param name="deviceId">重新绑定时原设备身份；普通登记必须为 <see langword="null"/>。</param>
    /// <param name="expectedAuthorizationVersion">仅重新绑定原设备时使用的前提版本。</param>
    /// <returns>由已确认持久登记组成的结果。</returns>
    /// <exception cref="ArgumentException">令牌、安装ID或名称无效。不会联系云端。</exception>
    /// <exception cref="ArgumentNullException">令牌或安装ID为 <see langword="null"/>。</exception>
    public async Task<JsonDetailResponse<RegistrationData>> RegisterAsync(
        string token,
        Guid installationId,
        string deviceName,
        CancellationToken cancellationToken = default,
        int computerId = 0,
        bool rebind = false,
        Guid? deviceId = default,
        long? expectedAuthorizationVersion = default)
    {
        // A caller that has already cancelled gets an exception here, before validation or any
        // request.
        cancellationToken.ThrowIfCancellationRequested();
        // A null or blank token, an empty installation id, or a bad device name throws
        // ArgumentException from ValidateRegistration; a null name counts as blank.
        ValidateRegistration(token, installationId, deviceName);
        // A rebind needs a non-empty device id and an expected version above zero. Missing either
        // returns the invalid-state status without contacting the server.
        if (rebind && (deviceId is null || deviceId == Guid.Empty || expectedAuthorizationVersion is null or <= 0))
        {
            return Failure(ApiStatusCode.Status_Err_Status, "重新绑定前请确认设备及其授权版本。");
        }
        // Runs after the rebind check, so a bad rebind together with computerId 0 reports the
        // rebind problem rather than the missing computer authorization.
        if (computerId <= 0)
        {
            return Failure(ApiStatusCode.Status_NoPermission,
                "请先完成本机电脑授权。");
        }

        // The Act sent here is also the Act the reply must echo in ParseRegistrationForAct.
        var request = new RemoteDeviceRequest
        {
            Act = rebind ? "Rebind" : "Register",
            Token = token,
            InstallationId = installationId,
            RegComputerId = computerId,
            DeviceName = deviceName
        };
        // The device id and expected version are copied only for a rebind, so a plain registration
        // never sends them even when the caller passed values.
        if (rebind)
        {
            request.DeviceId = deviceId;
            request.ExpectedAuthorizationVersion = expectedAuthorizationVersion;
        }

        // The deadline covers both the send and reading the body; it fires as the time-error
        // failure below.
        using var mCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        mCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
        var json = JsonConvert.SerializeObject(request);
        try
        {
            var (statusCode, _, rT) = await mApiHelper.PostStringAsync(
                ApiControllerName, json, mCancellationTokenSource.Token).ConfigureAwait(false);
            var httpStatus = (int)statusCode;
            // A redirect is reported before the body is read, because the handler never follows
            // one and its body would not be the registration reply.
            if (httpStatus >= 300 && httpStatus < 400)
            {
                return Failure(ApiStatusCode.Status_Err, "设备登记接口发生跳转，请检查服务器部署。");
            }
            // Empty or whitespace bodies can't be parsed, so they return a failure instead of
            // reaching the parser.
            if (string.IsNullOrWhiteSpace(rT))
            {
                return Failure(ApiStatusCode.Status_Err, "设备登记接口未返回有效JSON，请检查服务器部署。");
            }
            var result = UnwrapResponse(rT);
            // The 2xx test is handed on rather than applied here. A non-success status is returned
            // with the server's message whatever the HTTP code, while a success status is accepted
            // only with 2xx.
            return ParseRegistrationForAct(
                result, httpStatus >= 200 && httpStatus < 300, rebind ? "Rebind" : "Register");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the internal deadline reaches this branch. The registration may or may not have
            // been stored by the server, so the result is reported as unknown rather than failed.
            return Failure(ApiStatusCode.Status_Time_Err,
                "设备登记超时，结果尚未确认；重试时请保留原安装ID及重新绑定版本。");
        }
        catch (HttpRequestException)
        {
            return Failure(ApiStatusCode.Status_Err,
                "无法连接星桥服务器，登记结果尚未确认，请检查网络后重试。");
        }
        catch (IOException)
        {
            return Failure(ApiStatusCode.Status_Err, "设备登记响应读取失败，登记结果尚未确认。");
        }
        catch (JsonException)
        {
            return Failure(ApiStatusCode.Status_Err, "设备登记响应格式不正确，登记结果尚未确认。");
        }
    }

    /// <summary>
    /// 发送在 <paramref name="identity"/> 中持久保存的待发报告。
    /// 不会为当前设备状态新建或合并行。
    /// </summary>
    /// <param name="identity">已登记设备及最近确认的序号。</param>
    /// <param name="token">云端登录信息；调用者保留其生命周期。</param>
    /// <param name="cancellationToken">本次请求的取消令牌；超时无法证明结果。</param>
    /// <returns>一致的回执，且只有成功的网关响应能更新确认序号。</returns>
    /// <exception cref="ArgumentException"><paramref name="identity"/> 缺少待发回执或失去原设备身份。</exception>
    public async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> SendPendingReportAsync(
        RemoteDeviceIdentityStore.Identity identity,
        string token,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(identity);
        // The report must already be stored on the identity; nothing is built from the device's
        // current state here.
        var pendingReport = identity.PendingReport
            ?? throw new ArgumentException("请先持久保存待发上报。", nameof(identity));
        // The pending sequence must be exactly one past the last confirmed one, so confirmed 41
        // needs pending 42. long.MaxValue is rejected before that comparison, so the +1 can't
        // overflow. Revoked identities, pending unbinds and a missing owner or installation id are
        // refused too.
        if (identity.OwnerUserId <= 0
            || identity.InstallationId == Guid.Empty
            || identity.DeviceId is not { } pendingDeviceId
            || pendingDeviceId == Guid.Empty
            || identity.Revoked
            || identity.UnbindPending
            || identity.ReportSequence == long.MaxValue
            || pendingReport.ReportSequence != identity.ReportSequence + 1
            || pendingReport.ReportSequence <= 0)
        {
            throw new ArgumentException("设备身份、待发序号或撤销状态不正确，请检查本地记录。", nameof(identity));
        }
        // Endpoints are read from the stored JSON before the token is checked, so a bad stored
        // template fails ahead of a bad token.
        var endpoints = RemoteDeviceUtil.ReadReportEndpoints(
            pendingReport.Act, pendingReport.RemoteEnabled, pendingReport.EndpointsJson);
        ValidateCloudToken(token);
        // ReportSnapshot and EnableDiscovery carry endpoints; every other stored act falls through
        // to DisableDiscovery.
        if (pendingReport.Act == "ReportSnapshot")
        {
            return await ReportSnapshot(identity, pendingReport, endpoints, token, cancellationToken)
                .ConfigureAwait(false);
        }
        if (pendingReport.Act == "EnableDiscovery")
        {
            return await EnableDiscovery(identity, pendingReport, endpoints, token, cancellationToken)
                .ConfigureAwait(false);
        }
        return await DisableDiscovery(identity, pendingReport, token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the snapshot request from stored values only. The sequence comes from the pending
    /// report and the authorization version from the identity, and the remote flag, endpoints and,
    /// when stored, the MAC list are added.
    /// </summary>
    private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> ReportSnapshot(
        RemoteDeviceIdentityStore.Identity identity,
        RemoteDeviceIdentityStore.PendingReport pendingReport,
        JArray endpoints,
        string token,
        CancellationToken cancellationToken)
    {
        var request = new RemoteDeviceRequest
        {
            Act = "ReportSnapshot",
            DeviceId = identity.DeviceId,
            ReportSequence = pendingReport.ReportSequence,
            Token = token,
            ExpectedAuthorizationVersion = identity.AuthorizationVersion,
            RemoteEnabled = pendingReport.RemoteEnabled,
            Endpoints = endpoints
        };
        if (pendingReport.MacAddressListJson != null)
        {
            // This runs before SendReportRequestAsync's try block, so malformed stored MAC JSON
            // throws to the caller instead of becoming a failure result.
            request.MacAddressList = JsonConvert.DeserializeObject<string[]>(pendingReport.MacAddressListJson);
        }
        return SendReportRequestAsync(request, identity, pendingReport, cancellationToken);
    }

    /// <summary>
    /// Like the snapshot but without RemoteEnabled in the request; ParseReportConfirmation still
    /// requires the reply's remote_enabled to equal the pending report's flag.
    /// </summary>
    private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> EnableDiscovery(
        RemoteDeviceIdentityStore.Identity identity,
        RemoteDeviceIdentityStore.PendingReport pendingReport,
        JArray endpoints,
        string token,
        CancellationToken cancellationToken)
    {
        var request = new RemoteDeviceRequest
        {
            Act = "EnableDiscovery",
            DeviceId = identity.DeviceId,
            ReportSequence = pendingReport.ReportSequence,
            Token = token,
            ExpectedAuthorizationVersion = identity.AuthorizationVersion,
            Endpoints = endpoints
        };
        if (pendingReport.MacAddressListJson != null)
        {
            request.MacAddressList = JsonConvert.DeserializeObject<string[]>(pendingReport.MacAddressListJson);
        }
        return SendReportRequestAsync(request, identity, pendingReport, cancellationToken);
    }

    /// <summary>
    /// Sends only identity, sequence and version, with no endpoints or MAC list.
    /// </summary>
    private Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> DisableDiscovery(
        RemoteDeviceIdentityStore.Identity identity,
        RemoteDeviceIdentityStore.PendingReport pendingReport,
        string token,
        CancellationToken cancellationToken)
    {
        var request = new RemoteDeviceRequest
        {
            Act = "DisableDiscovery",
            DeviceId = identity.DeviceId,
            ReportSequence = pendingReport.ReportSequence,
            Token = token,
            ExpectedAuthorizationVersion = identity.AuthorizationVersion
        };
        return SendReportRequestAsync(request, identity, pendingReport, cancellationToken);
    }

    /// <summary>
    /// The shared send and parse path for the three report acts. Every failure result is labelled
    /// with the pending act so callers can match it to the stored report.
    /// </summary>
    private async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> SendReportRequestAsync(
        RemoteDeviceRequest request,
        RemoteDeviceIdentityStore.Identity identity,
        RemoteDeviceIdentityStore.PendingReport pendingReport,
        CancellationToken cancellationToken)
    {
        using var mCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        mCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
        var json = JsonConvert.SerializeObject(request);
        try
        {
            var (statusCode, _, rT) = await mApiHelper.PostStringAsync(
                ApiControllerName, json, mCancellationTokenSource.Token).ConfigureAwait(false);
            var httpStatus = (int)statusCode;
            // A redirect or an empty body leaves the outcome unknown, so it returns an error
            // result rather than a definite rejection.
            if ((httpStatus >= 300 && httpStatus < 400) || string.IsNullOrWhiteSpace(rT))
            {
                return ReportFailure(pendingReport.Act, ApiStatusCode.Status_Err,
                    "设备更新接口跳转或未返回有效JSON，结果尚未确认。");
            }
            var result = UnwrapResponse(rT);
            // Checks the linked token again after reading, so a deadline that passed during the
            // read becomes a timeout result instead of being parsed.
            mCancellationTokenSource.Token.ThrowIfCancellationRequested();
            // Whether the reply was 2xx is passed along, because only a success status needs it.
            return ParseReportConfirmation(
                result, httpStatus >= 200 && httpStatus < 300, identity, pendingReport);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ReportFailure(pendingReport.Act, ApiStatusCode.Status_Time_Err,
                "设备更新超时，结果尚未确认，请保留原待发序号和内容。");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            return ReportFailure(pendingReport.Act, ApiStatusCode.Status_Err,
                "设备更新结果尚未确认，请保留原待发记录并检查网络或服务器。");
        }
    }

    /// <summary>
    /// 在不使用本机缓存的情况下，向云端重新核实当前账号的会员状态。
    /// </summary>
    /// <param name="token">云端登录信息；调用者保留其生命周期。</param>
    /// <returns>原始云端状态及安全的响应消息；不暴露任何云端令牌。</returns>
    /// <exception cref="ArgumentException"><paramref name="token"/> 为空白或过长。</exception>
    public async Task<JsonBaseResponse> CheckMembershipAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        // Caller cancellation is thrown before validation, as in the other request methods.
        cancellationToken.ThrowIfCancellationRequested();
        ValidateCloudToken(token);
        var request = new RemoteDeviceRequest
        {
            Act = "CheckMembership",
            Token = token
        };
        using var mCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        mCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
        var json = JsonConvert.SerializeObject(request);
        try
        {
            // Also hands the helper a predicate that is false for the five codes named in
            // IsMembershipTemporarilyUnavailable.
            var (statusCode, _, result) = await mApiHelper.PostStringAsync(
                ApiControllerName, json, mCancellationTokenSource.Token,
                status => !IsMembershipTemporarilyUnavailable(status)).ConfigureAwait(false);
            // Codes such as 503 return the time-error status, with the number in the message,
            // before the body is examined.
            if (IsMembershipTemporarilyUnavailable(statusCode))
            {
                return new JsonBaseResponse
                {
                    Act = "CheckMembership",
                    Status = ApiStatusCode.Status_Time_Err,
                    Message = $"会员验证服务暂时不可用（HTTP {(int)statusCode}），请稍后重试。"
                };
            }
            // An empty body is raised as JsonException so that it ends in the error-status branch
            // below.
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new JsonException();
            }

            var obj = ReadResponseObject(UnwrapResponse(result));
            mCancellationTokenSource.Token.ThrowIfCancellationRequested();
            // A missing or non-string Status is treated as a malformed reply.
            if (obj["Status"]?.Type != JTokenType.String) { throw new JsonException(); }
            var status = obj["Status"]!.Value<string>()!;
            var message = GetServerMessage(obj, "会员状态尚未确认，请稍后重试。");
            // Any string status is returned as the server sent it, with no 2xx check, unlike
            // presence and registration.
            return new JsonBaseResponse { Act = "CheckMembership", Status = status, Message = message };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new JsonBaseResponse
            {
                Act = "CheckMembership",
                Status = ApiStatusCode.Status_Time_Err,
                Message = "会员核验超时，请稍后重试。"
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // If the caller cancelled, a network or IO failure is rethrown as cancellation rather
            // than reported as an outage.
            cancellationToken.ThrowIfCancellationRequested();
            return new JsonBaseResponse
            {
                Act = "CheckMembership",
                Status = ApiStatusCode.Status_Time_Err,
                Message = "暂时无法连接会员验证服务，请检查网络后重试。"
            };
        }
        catch (JsonException)
        {
            return new JsonBaseResponse
            {
                Act = "CheckMembership",
                Status = ApiStatusCode.Status_Err,
                Message = "会员状态尚未确认，请检查服务器版本、登录及网络后重试。"
            };
        }
    }

    /// <summary>
    /// 在没有本地假设的情况下，读取当前云端是否真的有原设备记录，
    /// 并在确认无法读取时维持未知状态。
    /// </summary>
    /// <param name="identity">已持久化的设备身份。</param>
    /// <param name="token">云端登录信息。</param>
    /// <param name="cancellationToken">本次只读请求的取消令牌。</param>
    /// <exception cref="ArgumentException">无本地身份。不会联系云端。</exception>
    public async Task<JsonDetailResponse<RegistrationData>> ReadDeviceStateAsync(
        RemoteDeviceIdentityStore.Identity identity,
        string token, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(identity);
        ValidateCloudToken(token);
        // Only a device id is needed; revoked identities and those with a pending unbind may still
        // read their state.
        if (identity.DeviceId is null || identity.DeviceId == Guid.Empty)
        {
            throw new ArgumentException("尚无原设备身份。", nameof(identity));
        }

        var request = new RemoteDeviceRequest
        {
            Act = "GetMine",
            DeviceId = identity.DeviceId.Value,
            Token = token
        };
        using var mCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        mCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
        var json = JsonConvert.SerializeObject(request);
        try
        {
            var (statusCode, _, rT) = await mApiHelper.PostStringAsync(
                ApiControllerName, json, mCancellationTokenSource.Token).ConfigureAwait(false);
            // The HTTP code is not checked on this path; it appears only in the message when the
            // body is empty.
            if (string.IsNullOrWhiteSpace(rT))
            {
                return StateReadFailure(ApiStatusCode.Status_Err,
                    $"云端状态读取失败（HTTP {(int)statusCode}），未返回有效JSON。");
            }
            var result = UnwrapResponse(rT);
            mCancellationTokenSource.Token.ThrowIfCancellationRequested();
            var obj = ReadResponseObject(result);
            if (obj["Status"]?.Type != JTokenType.String) { throw new JsonException(); }
            var status = obj["Status"]!.Value<string>()!;
            var message = GetServerMessage(obj, "尚未取得同一设备的云端状态；原操作保留。");
            if (status == ApiStatusCode.Status_Token_Err)
            {
                // 身份错误是显式失败，绝不能与"尚无原记录"
                // 这种良性分支混淆。
                return StateReadFailure(status, message);
            }
            // Only success, no-permission and invalid-state may carry a device record. Any other
            // string status is returned with the server's message, and nothing is parsed.
            if (status != ApiStatusCode.Status_Success
                && status != ApiStatusCode.Status_NoPermission
                && status != ApiStatusCode.Status_Err_Status)
            {
                return StateReadFailure(status, message);
            }
            // A permitted status without an object payload is returned as a failure rather than
            // treated as malformed.
            if (obj["obj"] is not JObject data)
            {
                return StateReadFailure(status, message);
            }
            // The payload must be protocol 1 and name the same device in "D" form; a different
            // device id throws and is reported as an unconfirmed error.
            if (data["protocol_version"]?.Type != JTokenType.Integer
                || data["protocol_version"]!.ToString() != "1"
                || data["device_id"]?.Type != JTokenType.String
                || !Guid.TryParseExact(data["device_id"]!.Value<string>(), "D", out var acknowledgedDeviceId)
                || acknowledgedDeviceId != identity.DeviceId
                || data["remote_enabled"]?.Type != JTokenType.Boolean
                || data["revoked"]?.Type != JTokenType.Boolean)
            { throw new JsonException(); }
            var remoteEnabled = data["remote_enabled"]!.Value<bool>();
            var revoked = data["revoked"]!.Value<bool>();
            // Status and flags must agree. Revoked needs remote_enabled false and the
            // no-permission status, not revoked rules out no-permission, and success needs
            // remote_enabled true. For example, revoked true together with success throws.
            if ((revoked && (remoteEnabled || status != ApiStatusCode.Status_NoPermission))
                || (!revoked && status == ApiStatusCode.Status_NoPermission)
                || (!remoteEnabled && status == ApiStatusCode.Status_Success))
            { throw new JsonException(); }
            // Each counter must be a JSON integer written without a sign, so a negative value
            // throws.
            var reportSequence = ReadNonNegativeInt64(data, "report_sequence");
            var endpointVersion = ReadNonNegativeInt64(data, "endpoint_version");
            var authorizationVersion = ReadNonNegativeInt64(data, "authorization_version");
            var serverTimeValue = data["server_time"]?.Type == JTokenType.String
                ? data["server_time"]!.Value<string>() : null;
            // Cloud counters may not fall below the stored ones, so stored sequence 10 against
            // cloud 9 throws. server_time must be UTC ending in Z, hold at most seven fraction
            // digits, fit in 40 characters and not parse to the default value.
            if (reportSequence < identity.ReportSequence
                || endpointVersion < identity.EndpointVersion
                || authorizationVersion < identity.AuthorizationVersion
                || serverTimeValue is null || serverTimeValue.Length > 40
                || !DateTimeOffset.TryParseExact(
                    serverTimeValue,
                    "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                        | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var serverTime)
                || serverTime == default)
            { throw new JsonException(); }
            // Status is always success once the checks pass, even when the server said
            // no-permission or invalid-state; the real state is carried by the revoked and remote
            // flags.
            return new JsonDetailResponse<RegistrationData>
            {
                Act = "GetMine",
                Status = ApiStatusCode.Status_Success,
                Message = message,
                obj = new RegistrationData(
                    acknowledgedDeviceId, reportSequence, endpointVersion, authorizationVersion,
                    remoteEnabled, revoked, serverTime)
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return StateReadFailure(ApiStatusCode.Status_Time_Err,
                "云端状态读取超时；原操作保留，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            return StateReadFailure(ApiStatusCode.Status_Err,
                "未取得有效的同设备云端状态；原操作保留，请检查网络或服务器。");
        }
    }

    /// <summary>
    /// Sets only Act, Status and Message, so a failed read carries no device record.
    /// </summary>
    private static JsonDetailResponse<RegistrationData> StateReadFailure(
        string status, string message) => new()
    {
        Act = "GetMine", Status = status, Message = message
    };

    /// <summary>
    /// 请求云端撤销原设备。请先可靠保存一份带解绑
    /// 意图的身份；本次调用要么确认云端解绑完成，要么
    /// 报告一个必须重试的未知结果。
    /// </summary>
    /// <param name="identity">原设备和解绑标记的持久化身份。</param>
    /// <param name="token">云端登录信息。</param>
    public async Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>> UnbindAsync(
        RemoteDeviceIdentityStore.Identity identity, string token,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ValidateCloudToken(token);
        // The unbind intent must already be stored on the identity, so a revoke is only sent for
        // an identity that records it.
        if (!identity.UnbindPending || identity.DeviceId is null || identity.DeviceId == Guid.Empty)
        {
            throw new ArgumentException("请先可靠保存原设备解绑意图。", nameof(identity));
        }

        var request = new RemoteDeviceRequest
        {
            Act = "Unbind",
            // 由持久身份决定：任何过期的界面状态都无权重定向此次撤销。
            DeviceId = identity.DeviceId.Value,
            Token = token
        };
        using var mCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        mCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
        var json = JsonConvert.SerializeObject(request);
        try
        {
            var (statusCode, _, rT) = await mApiHelper.PostStringAsync(
                ApiControllerName, json, mCancellationTokenSource.Token).ConfigureAwait(false);
            var httpStatus = (int)statusCode;
            // A redirect or an empty body leaves the revoke unconfirmed, and the caller is told to
            // retry.
            if ((httpStatus >= 300 && httpStatus < 400) || string.IsNullOrWhiteSpace(rT))
            {
                return ReportFailure("Unbind", ApiStatusCode.Status_Err,
                    "解绑结果尚未确认，请重试解绑。");
            }
            var result = UnwrapResponse(rT);
            mCancellationTokenSource.Token.ThrowIfCancellationRequested();
            var obj = ReadResponseObject(result);
            if (obj["Status"]?.Type != JTokenType.String) { throw new JsonException(); }
            var status = obj["Status"]!.Value<string>()!;
            // A non-success status is returned with the server's message whatever the HTTP code;
            // only success is checked further.
            if (status != ApiStatusCode.Status_Success)
            {
                return ReportFailure("Unbind", status,
                    GetServerMessage(obj, "云端尚未确认解绑，请稍后重试。"));
            }
            // Success is accepted only with a 2xx code and a matching Act, protocol 1 and the same
            // device id, plus remote_enabled false and revoked true; anything else falls through
            // to the throw below.
            if (httpStatus >= 200 && httpStatus < 300
                && obj["Act"]?.Type == JTokenType.String
                && obj["Act"]!.Value<string>() == "Unbind"
                && obj["obj"] is JObject data
                && data["protocol_version"]?.Type == JTokenType.Integer
                && data["protocol_version"]!.ToString() == "1"
                && data["device_id"]?.Type == JTokenType.String
                && Guid.TryParseExact(data["device_id"]!.Value<string>(), "D", out var deviceId)
                && deviceId == identity.DeviceId
                && data["remote_enabled"]?.Type == JTokenType.Boolean
                && !data["remote_enabled"]!.Value<bool>()
                && data["revoked"]?.Type == JTokenType.Boolean
                && data["revoked"]!.Value<bool>())
            {
                // 这个单一的已提交边界带来序号、版本和
                // 撤销标记。
                var reportSequence = ReadNonNegativeInt64(data, "report_sequence");
                // The counters come from the same reply that confirmed the revoke.
                var endpointVersion = ReadNonNegativeInt64(data, "endpoint_version");
                var authorizationVersion = ReadNonNegativeInt64(data, "authorization_version");
                var serverTimeValue = data["server_time"]?.Type == JTokenType.String
                    ? data["server_time"]!.Value<string>()
                    : null;
                // As with state reads, counters may not go backwards and server_time must be a
                // bounded UTC Z timestamp; a failure here is reported as unconfirmed, not as
                // success.
                if (reportSequence < identity.ReportSequence
                    || endpointVersion < identity.EndpointVersion
                    || authorizationVersion < identity.AuthorizationVersion
                    || serverTimeValue is null || serverTimeValue.Length > 40
                    || !DateTimeOffset.TryParseExact(
                        serverTimeValue,
                        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal
                            | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var serverTime)
                    || serverTime == default)
                { throw new JsonException(); }
                // The flags are fixed to not-enabled and revoked, because the checks above
                // required exactly those values.
                return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
                {
                    Act = "Unbind",
                    Status = ApiStatusCode.Status_Success,
                    Message = "云端解绑已确认。",
                    obj = new RemoteDeviceIdentityStore.ReportConfirmation(
                        deviceId, reportSequence, endpointVersion, authorizationVersion,
                        false, true, serverTime)
                };
            }
            // Reached when a success status fails any check; the catch turns it into the
            // unconfirmed error result.
            throw new JsonException();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ReportFailure("Unbind", ApiStatusCode.Status_Time_Err,
                "解绑超时，结果待确认；请重试解绑，不会自动开启。");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
            or FormatException)
        {
            // This path also catches FormatException, and maps it to the same unconfirmed result
            // as network and JSON failures.
            return ReportFailure("Unbind", ApiStatusCode.Status_Err,
                "解绑结果待确认；请重试解绑，不会自动开启。");
        }
    }

    /// <summary>
    /// 按本地地址更新所用的同一种 EndpointsJSON 报告形状校验端点。
    /// </summary>
    /// <param name="remoteEnabled">更新标志的值。</param>
    /// <param name="endpointsJson">待校验的端点JSON。</param>
    /// <exception cref="JsonException">整体无效时抛出。</exception>
    public static void ValidateReportTemplate(string act, bool remoteEnabled, string endpointsJson)
    {
        // Runs the same endpoint reader that SendPendingReportAsync uses and discards its result,
        // so a template can be checked without sending anything.
        RemoteDeviceUtil.ReadReportEndpoints(act, remoteEnabled, endpointsJson);
    }

    private static void ValidateRegistration(string token, Guid installationId, string deviceName)
    {
        ValidateCloudToken(token);
        if (installationId == Guid.Empty)
        {
            throw new ArgumentException("请先保存有效的安装ID。", nameof(installationId));
        }
        // Length counts UTF-16 chars, so names of 1 to 100 pass. A tab or newline anywhere in the
        // name rejects it, and so does a blank name.
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName.Length > 100
            || deviceName.Any(char.IsControl))
        {
            throw new ArgumentException("设备名称应为1～100字符，且不能包含控制字符。", nameof(deviceName));
        }
    }

    private static void ValidateCloudToken(string token)
    {
        // A null, blank, or over-4096-character token throws ArgumentException; the token's text
        // is never put into the message.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
        {
            throw new ArgumentException("请提供有效的云端登录信息。", nameof(token));
        }
    }

    private static JsonDetailResponse<RegistrationData> ParseRegistration(string json, bool httpSuccess)
    {
        // Always expects the Register act, so a rebind reply would fail the Act check if parsed
        // through this overload.
        return ParseRegistrationForAct(json, httpSuccess, "Register");
    }

    private static JsonDetailResponse<RegistrationData> ParseRegistrationForAct(
        string json, bool httpSuccess, string expectedAct)
    {
        var obj = ReadResponseObject(json);
        // A non-string Status raises JsonException, which RegisterAsync reports as a malformed
        // reply.
        if (obj["Status"]?.Type != JTokenType.String) { throw new JsonException("设备状态格式不正确。"); }
        var status = obj["Status"]!.Value<string>()!;
        if (status != ApiStatusCode.Status_Success)
        {
            // 无权限等非成功状态属于明确的失败结果，
            // 直接返回而不是抛出异常。
            return Failure(status, GetServerMessage(obj, "设备登记未成功，请稍后重试。"));
        }
        // A success status needs a 2xx reply, the same Act as the request and an object payload;
        // otherwise the registration counts as unconfirmed.
        if (!httpSuccess || obj["Act"]?.Type != JTokenType.String
            || obj["Act"]!.Value<string>() != expectedAct
            || obj["obj"] is not JObject data)
        {
            throw new JsonException("设备登记确认不完整。");
        }
        // server_time is parsed loosely here and then must have a zero offset and end in Z. There
        // is no 40-character cap and no comparison with stored counters, since this method
        // receives no identity.
        if (data["protocol_version"]?.Type != JTokenType.Integer || data["protocol_version"]!.ToString() != "1"
            || data["device_id"]?.Type != JTokenType.String
            || !Guid.TryParseExact(data["device_id"]!.Value<string>(), "D", out var deviceId)
            || deviceId == Guid.Empty
            || data["remote_enabled"]?.Type != JTokenType.Boolean
            || data["revoked"]?.Type != JTokenType.Boolean
            || data["server_time"]?.Type != JTokenType.String
            || !DateTimeOffset.TryParse(data["server_time"]!.Value<string>(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var serverTime) || serverTime.Offset != TimeSpan.Zero
            || !data["server_time"]!.Value<string>()!.EndsWith("Z", StringComparison.Ordinal))
        {
            throw new JsonException("设备登记确认字段不正确。");
        }

        // Counters are taken as the server sends them; a fresh registration has nothing local to
        // compare them with.
        var reportSequence = ReadNonNegativeInt64(data, "report_sequence");
        var endpointVersion = ReadNonNegativeInt64(data, "endpoint_version");
        var authorizationVersion = ReadNonNegativeInt64(data, "authorization_version");

        return new JsonDetailResponse<RegistrationData>
        {
            Act = expectedAct, Status = ApiStatusCode.Status_Success, Message = "设备登记已确认。",
            obj = new RegistrationData(deviceId, reportSequence, endpointVersion, authorizationVersion,
                data["remote_enabled"]!.Value<bool>(), data["revoked"]!.Value<bool>(), serverTime)
        };
    }

    /// <summary>
    /// 已验证的设备登记回执。
    /// </summary>
    public sealed class RegistrationData : RemoteDeviceIdentityStore.ReportConfirmation
    {
        /// <summary>
        /// The constructor is internal, so code outside this assembly gets one only from this
        /// client's parsers.
        /// </summary>
        internal RegistrationData(Guid deviceId, long reportSequence, long endpointVersion,
            long authorizationVersion, bool remoteEnabled, bool revoked, DateTimeOffset serverTime)
            : base(deviceId, reportSequence, endpointVersion, authorizationVersion,
                remoteEnabled, revoked, serverTime)
        {
        }
    }

    private static string UnwrapResponse(string result)
    {
        // Text that does not start with a quote after leading whitespace is returned unchanged and
        // parsed as an object.
        if (!result.TrimStart().StartsWith("\"", StringComparison.Ordinal)) { return result; }
        // ASP.NET webapi/webapp routes return strings as quoted JSON and require
        // standard unescaping before the actual DTO can be parsed.
        var unwrapped = JsonConvert.DeserializeObject<string>(result);
        // A null result is thrown as JsonException so that every caller's JSON-failure branch
        // handles it.
        return unwrapped ?? throw new JsonException("设备接口返回内容为空。");
    }

    /// <summary>
    /// True for 408, 500, 502, 503 and 504; CheckMembershipAsync reports these as temporary rather
    /// than as a failed check.
    /// </summary>
    private static bool IsMembershipTemporarilyUnavailable(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout
            or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;

    private static JObject ReadResponseObject(string json)
    {
        using var reader = new StringReader(json);
        // Allows a depth of 16 where the presence parse allows 8; dates stay as strings so that
        // server_time can be checked against its exact format.
        using var jsonReader = new JsonTextReader(reader)
        {
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 16
        };
        var obj = JObject.Load(jsonReader, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });
        // A second value after the object, such as {}{}, throws rather than being ignored.
        if (jsonReader.Read()) { throw new JsonException("设备响应包含多段内容。"); }
        return obj;
    }

    private static JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> ParseReportConfirmation(
        string json, bool httpSuccess, RemoteDeviceIdentityStore.Identity identity,
        RemoteDeviceIdentityStore.PendingReport pendingReport)
    {
        var obj = ReadResponseObject(json);
        if (obj["Status"]?.Type != JTokenType.String) { throw new JsonException(); }
        var status = obj["Status"]!.Value<string>()!;
        if (status != ApiStatusCode.Status_Success)
        {
            // Other non-success statuses skip this check and are returned as they arrive.
            if (status == ApiStatusCode.Status_Ipv6_Member_Required)
            {
                // 会员要求状态只有在 HTTP 成功且操作一致时才可信。
                if (!httpSuccess || obj["Act"]?.Type != JTokenType.String
                    || obj["Act"]!.Value<string>() != pendingReport.Act)
                {
                    return ReportFailure(pendingReport.Act, ApiStatusCode.Status_Err,
                        "地址上报的会员核验响应无效。");
                }
            }
            // Any non-success status is returned with the server's message, so the pending report
            // stays stored for a retry.
            var pendingMessage = obj["Message"]?.Type == JTokenType.String ? obj["Message"]!.Value<string>() : null;
            return ReportFailure(pendingReport.Act, status,
                string.IsNullOrWhiteSpace(pendingMessage) ? "设备更新未确认成功；原待发记录保留。" : pendingMessage);
        }
        // A success status needs a 2xx reply, the pending act echoed back and an object payload.
        if (!httpSuccess || obj["Act"]?.Type != JTokenType.String
            || obj["Act"]!.Value<string>() != pendingReport.Act
            || obj["obj"] is not JObject)
        {
            throw new JsonException("设备上报回执缺少本次操作的确认数据。");
        }

        // Keeps only Act, Status and obj and converts them to JsonDetailResponse<JObject>, so
        // other top-level fields are dropped before the data checks.
        var confirmation = new JObject
        {
            ["Act"] = obj["Act"],
            ["Status"] = obj["Status"],
            ["obj"] = obj["obj"]
        }.ToObject<JsonDetailResponse<JObject>>() ?? throw new JsonException("设备上报回执无法解析。");
        var data = confirmation.obj;
        // The device id must match the identity, remote_enabled must equal the pending flag and
        // revoked must be false, so a revoked reply is never confirmed as a report.
        if (data["protocol_version"]?.Type != JTokenType.Integer || data["protocol_version"]!.ToString() != "1"
            || data["device_id"]?.Type != JTokenType.String
            || !Guid.TryParseExact(data["device_id"]!.Value<string>(), "D", out var deviceId)
            || deviceId != identity.DeviceId
            || data["remote_enabled"]?.Type != JTokenType.Boolean
            || data["revoked"]?.Type != JTokenType.Boolean
            || data["remote_enabled"]!.Value<bool>() != pendingReport.RemoteEnabled
            || data["revoked"]!.Value<bool>()) { throw new JsonException(); }

        var reportSequence = ReadNonNegativeInt64(data, "report_sequence");
        var endpointVersion = ReadNonNegativeInt64(data, "endpoint_version");
        var authorizationVersion = ReadNonNegativeInt64(data, "authorization_version");
        var serverTimeValue = data["server_time"]?.Type == JTokenType.String
            ? data["server_time"]!.Value<string>() : null;
        // The sequence must equal the pending one and the authorization version must be unchanged,
        // while the endpoint version may only stay or grow. For example, pending 42 with a reply
        // of 43 throws.
        if (reportSequence != pendingReport.ReportSequence
            || endpointVersion < identity.EndpointVersion
            || authorizationVersion != identity.AuthorizationVersion
            || serverTimeValue is null || serverTimeValue.Length > 40
            || !DateTimeOffset.TryParseExact(
                serverTimeValue,
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var serverTime)
            || serverTime == default)
        { throw new JsonException(); }

        // Revoked is fixed to false and the remote flag comes from the pending report, both
        // already matched against the reply above.
        return new JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>
        {
            Act = pendingReport.Act,
            Status = ApiStatusCode.Status_Success,
            Message = "云端设备更新已确认，仍需保存本机确认；不代表外网可达。",
            obj = new RemoteDeviceIdentityStore.ReportConfirmation(
                deviceId, reportSequence, endpointVersion, authorizationVersion,
                pendingReport.RemoteEnabled, false, serverTime)
        };
    }

    /// <summary>
    /// Sets only Act, Status and Message; the act passed in labels the failure.
    /// </summary>
    private static JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> ReportFailure(
        string act, string status, string message) => new()
    {
        Act = act, Status = status, Message = message
    };

    private static long ReadNonNegativeInt64(JObject data, string propertyName)
    {
        var property = data[propertyName];
        // NumberStyles.None rejects a sign, so -1 fails. A value above long.MaxValue also fails
        // TryParse, and both throw JsonException.
        if (property?.Type != JTokenType.Integer
            || !long.TryParse(property.ToString(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var digits))
        { throw new JsonException("设备确认序号或版本不正确。"); }
        return digits;
    }

    /// <summary>
    /// Labels every failure with Act Register, including the failures of a rebind.
    /// </summary>
    private static JsonDetailResponse<RegistrationData> Failure(string status, string message)
    {
        return new JsonDetailResponse<RegistrationData>
        {
            Act = "Register", Status = status, Message = message
        };
    }
}
