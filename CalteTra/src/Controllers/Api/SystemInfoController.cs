/*
 * Serves one POST endpoint that reads an Act code from the request body and hands it to one
 * handler per code: paid-membership check, service-token comparison, remote device identity, NAS
 * MAC list, system info, shutdown, registration and image-recognition switches, and thumbnail
 * requests. Post stores the request in QData and clears responseJsonString. The chosen handler
 * then reads QData, builds its result and writes the serialized JSON into responseJsonString,
 * which Post returns. Each handler starts from an error result, clears isSuccess at the first
 * failed check, and fills the success fields only when every check passed. Membership checks are
 * serialized across all requests by a static semaphore, and their result is stored in
 * IMemoryCache.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// ASP.NET Core creates a controller per request by default, so QData and responseJsonString
    /// act as per-call state shared between Post and the handler it calls, while _vipLock is shared
    /// by every request.
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class SystemInfoController : BearerControllerBase
    {
        private readonly ILogger<SystemInfoController> _logger;
        private readonly IMemoryCache _memoryCache;
        private readonly IHttpClientFactory _httpClientFactory;
        private UserInfoBLL userInfoBLL;
        private SystemInfoBLL systemInfoBLL;
        private DataHelper20251029 dataHelper = null;
        /// <summary>
        /// Static with a count of one, so at most one membership check runs in the process at a
        /// time; other callers are turned away rather than queued, because the lock is taken with
        /// Wait(0).
        /// </summary>
        private static readonly SemaphoreSlim _vipLock = new SemaphoreSlim(1, 1);
        private string responseJsonString = string.Empty;
        private SystemInfoRequest QData = null;
        public SystemInfoController(DataHelper20251029 _dataHelper, ILogger<SystemInfoController> logger, IMemoryCache memoryCache, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            this._logger = logger;
            this._memoryCache = memoryCache;
            this._httpClientFactory = httpClientFactory;
            this.dataHelper = _dataHelper;
            // Both BLL objects are built over the same injected data helper. MembershipServiceUrl
            // is replaced only when the MembershipService:Url configuration key has a value;
            // otherwise the BLL keeps its own default.
            this.systemInfoBLL = new CalteTra.BLL.SystemInfoBLL(this.dataHelper);
            this.systemInfoBLL.MembershipServiceUrl = configuration["MembershipService:Url"] ?? this.systemInfoBLL.MembershipServiceUrl;
            this.userInfoBLL = new CalteTra.BLL.UserInfoBLL(this.dataHelper);
        }
        /// <summary>
        /// Bound to both Api/SystemInfo and Api/SystemInfo/CheckPaidMembership, and the request
        /// body is capped at 32 * 1024 = 32768 bytes.
        /// </summary>
        [HttpPost]
        [HttpPost("CheckPaidMembership")]
        [RequestSizeLimit(32 * 1024)]
        public string Post([FromBody] SystemInfoRequest req)
        {
            // A missing body or a blank Act is answered before QData is set, so handlers reached
            // through Post never see a null request.
            if (req == null || string.IsNullOrWhiteSpace(req.Act))
            {
                return JsonConvert.SerializeObject(new JsonBaseResponse
                {
                    Status = ApiStatusCode.Status_Err,
                    Message = "请求参数错误"
                });
            }
            QData = req;
            // Starts empty, so an Act that matches no branch below returns an empty string rather
            // than JSON.
            responseJsonString = string.Empty;
            // On the path /System/CheckPaidMembership (compared case-insensitively) only Act VIP
            // is accepted, and any other Act gets an address-mismatch error; requests on other
            // paths may use any Act.
            if (Request.Path.Equals(new PathString("/System/CheckPaidMembership"), StringComparison.OrdinalIgnoreCase)
                && req.Act != "VIP")
            {
                JsonBaseResponse errB = new JsonBaseResponse();
                errB.Status = ApiStatusCode.Status_Err;
                errB.Message = "接口地址不匹配";
                return JsonConvert.SerializeObject(errB);
            }

            // Act is compared exactly and case-sensitively. IR and ICD share one handler, which
            // reads QData.Act again to tell them apart.
            if (req.Act == "VIP")
            {
                CheckPaidMembership();
            }
            else if (req.Act == "CST")
            {
                CompareServiceToken();
            }
            else if (req.Act == "RDI")
            {
                GetRemoteDeviceIdentity();
            }
            else if (req.Act == "NML")
            {
                GetNasMacAddressList();
            }
            else if (req.Act == "GI")
            {
                GetInfo();
            }
            else if (req.Act == "S")
            {
                Shutdown();
            }
            else if (req.Act == "FR")
            {
                ForbiddenReg();
            }
            else if (req.Act == "IR" || req.Act == "ICD")
            {
                SetAdminSwitch();
            }
            else if (req.Act == "TN")
            {
                GetThumbnail();
            }
            return responseJsonString;
        }
        /// <summary>
        /// NonAction keeps this from being routed on its own, so it is reached only through Post
        /// with Act VIP. It asks SystemInfoBLL to check the paid membership over a named HttpClient
        /// and, on success, caches the returned expiration under vip_status.
        /// </summary>
        [NonAction]
        public void CheckPaidMembership()
        {            
            string status = string.Empty;
            string errMsg = string.Empty;

            var result = new JsonBaseResponse
            {
                Status = ApiStatusCode.Status_Err,
                Message = "生成失败"
            };
            bool isSuccess = true;
            
            // no-store keeps clients and proxies from caching the membership answer.
            Response.Headers.CacheControl = "no-store";
            Response.ContentType = "application/json; charset=utf-8";
            // Guards direct calls that arrive without a VIP request, even though Post has already
            // dispatched on Act.
            if (QData == null || QData.Act != "VIP") isSuccess = false;
            if (isSuccess)
            {
                // Wait(0) never blocks: if another request holds the lock, this one fails at once
                // with a try-later message.
                bool lockTaken = _vipLock.Wait(0);
                if (!lockTaken)
                {
                    isSuccess = false;
                    result.Message = "请稍后再试";
                }
                else
                {
                    try
                    {
                        // The client comes from the factory under a fixed name and is disposed
                        // when the try block ends.
                        using var HttpClient2 = _httpClientFactory.CreateClient("ObsaRixDataProbe");

                        // On failure, the status and message from the BLL replace the default
                        // error fields.
                        if (!systemInfoBLL.CheckPaidMembership(HttpClient2, out var vipExpiration, out status, out errMsg))
                        {
                            isSuccess = false;
                            result.Status = status;
                            result.Message = errMsg;
                        }
                        // 只有成功才写缓存
                        if (isSuccess)
                        {
                            // The stored value is the expiration plus one day, kept for 30 minutes
                            // from now; an expiration at time T is cached as T plus 24 hours until
                            // 30 minutes after this call.
                            _memoryCache.Set(
                                "vip_status",
                                vipExpiration.AddDays(1d),
                                TimeSpan.FromMinutes(30)
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        isSuccess = false;
                        result.Message = "处理失败，请稍后重试。";
                        // Only the exception type name is logged, not its message or stack trace.
                        _logger.LogError("CheckPaidMembership failed: {ExceptionType}", ex.GetType().Name);
                    }
                    finally
                    {
                        // Released in finally so an exception cannot leave the count at zero,
                        // which would turn away every later check.
                        _vipLock.Release();
                    }
                }
            }
           
            // The success status overwrites whatever was set before, so the BLL's own status
            // reaches the client only on failure.
            if (isSuccess)
            {
                result.Status = ApiStatusCode.Status_Success;
                result.Message = "成功";
            }
            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// 对比服务端 token
        /// </summary>
        [NonAction]
        public void CompareServiceToken()
        {
            // The checks run in a fixed order, and each runs only while isSuccess is still true.
            // They are: token format, the optional device GUID format, private-network origin when
            // a MAC is given, MAC presence in the NAS list, device GUID match, the BLL token
            // comparison, and finally the admin user with id 1. Each failing check sets its own
            // status and message.
            var result = new JsonDetailResponse<UserInfoModel>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "生成失败"
            };

            bool isSuccess = true;
            string errMsg = "生成失败";

            // A null request or token becomes an empty string, which then goes through the format
            // check.
            string serviceToken = QData?.ServiceToken ?? string.Empty;
            // The device and MAC checks are optional and run only when their field is non-null; an
            // empty device id still counts as present and fails parsing.
            string? expectedDeviceId = QData?.ExpectedDeviceId;
            string? expectedMacAddress = QData?.ExpectedMacAddress;
            Guid expectedDeviceGuid = Guid.Empty;
            UserInfoModel? adminModel = null;

            Response.Headers.CacheControl = "no-store";
            Response.Headers.Pragma = "no-cache";
            Response.ContentType = "application/json; charset=utf-8";

            if (!SystemInfoBLL.IsValidServiceToken(serviceToken))
            {
                isSuccess = false;
                result.Status = ApiStatusCode.Status_Token_Err;
                errMsg = "serviceToken 格式错误";
            }

            if (isSuccess && expectedDeviceId != null)
            {
                // Guid.Empty is rejected along with text that does not parse.
                if (!Guid.TryParse(expectedDeviceId, out expectedDeviceGuid) || expectedDeviceGuid == Guid.Empty)
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_NoThisDevice;
                    errMsg = "未识别当前设备";
                }
            }

            // The format checks above sit outside the try; the calls into the BLL and the user
            // store are inside, so any exception from them ends in a generic error with
            // Status_Err.
            try
            {
                // A MAC may be checked only from a private or loopback client address; a public
                // client that sends one gets no-permission.
                if (isSuccess && expectedMacAddress != null && !IsPrivateClient())
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_NoPermission;
                    errMsg = "无权限";
                }

                if (isSuccess && expectedMacAddress != null)
                {
                    // The expected MAC must pass the NAS MAC format check and also appear in the
                    // freshly read list, compared ordinally, so letter case must match exactly.
                    var activeMacAddresses = systemInfoBLL.ReadNasMacAddresses();
                    if (!SystemInfoBLL.IsNasMacAddress(expectedMacAddress)
                        || !activeMacAddresses.Contains(expectedMacAddress, StringComparer.Ordinal))
                    {
                        isSuccess = false;
                        result.Status = ApiStatusCode.Status_NoThisDevice;
                        errMsg = "未识别当前设备";
                    }
                }

                if (isSuccess && expectedDeviceId != null)
                {
                    // The stored remote device id is parsed and compared as a GUID value, so brace
                    // or letter-case differences in the text do not matter.
                    if (!Guid.TryParse(systemInfoBLL.GetRemoteDeviceId(), out var remoteDeviceGuid)
                        || expectedDeviceGuid != remoteDeviceGuid)
                    {
                        isSuccess = false;
                        result.Status = ApiStatusCode.Status_NoThisDevice;
                        errMsg = "未识别当前设备";
                    }
                }

                if (isSuccess && !systemInfoBLL.CompareServiceToken(serviceToken, out string fsMessageStatus, out string fsMessageErrMsg))
                {
                    isSuccess = false;
                    result.Status = fsMessageStatus;
                    errMsg = fsMessageErrMsg;
                }

                if (isSuccess)
                {
                    // The admin account is loaded by id 1. It must have ui_id "1" and a token that
                    // passes the same format check, and a user with permission id 2 is refused.
                    adminModel = userInfoBLL.GetModelWithId(1);
                    if (adminModel == null
                        || adminModel.ui_id != "1"
                        || !SystemInfoBLL.IsValidServiceToken(adminModel.ui_token))
                    {
                        isSuccess = false;
                        result.Status = ApiStatusCode.Status_Token_Err;
                        errMsg = "serviceToken 格式错误";
                    }
                    else if (adminModel.ui_permission_id == 2)
                    {
                        isSuccess = false;
                        result.Status = ApiStatusCode.Status_NoPermission;
                        errMsg = "无权限";
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                result.Status = ApiStatusCode.Status_Err;
                errMsg = "处理失败，请稍后重试。";
                _logger.LogError("CompareServiceToken failed: {ExceptionType}", ex.GetType().Name);
            }
            

            // adminModel is non-null here, because every path that leaves it null also clears
            // isSuccess. Only four of its fields are copied into the response.
            if (isSuccess)
            {
                result.obj = new UserInfoModel
                {
                    ui_id = adminModel.ui_id,
                    ui_name = adminModel.ui_name,
                    ui_token = adminModel.ui_token,
                    ui_permission_id = adminModel.ui_permission_id
                };
                result.IsAdmin = "1";
                result.Status = ApiStatusCode.Status_Success;
                errMsg = "成功";
            }
            // Message is set last from errMsg, so each exit path reports exactly one message.
            result.Message = errMsg;
            responseJsonString = JsonConvert.SerializeObject(result);
        }


        /// <summary>
        /// Handles IR and ICD, and Kw must be "1" or "0". For IR, Kw "1" enables image recognition.
        /// For ICD, the value is inverted, so Kw "1" calls SetForbiddenReg(false) and Kw "0" calls
        /// SetForbiddenReg(true). The caller must hold a valid admin bearer token, and on success
        /// the refreshed system info row is returned.
        /// </summary>
        private void SetAdminSwitch()
        {
            var result = new JsonDetailResponse<SystemInfoModel>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "生成失败"
            };

            var isSuccess = true;
            var errMsg = "生成失败";
            var action = QData?.Kw ?? string.Empty;
            // A missing bearer token is passed to validation as an empty string.
            var token = BearerToken ?? string.Empty;
            UserInfoModel user = null;
            var isAdmin = false;
            SystemInfoModel info = null;

            if (QData == null || (QData.Act != "IR" && QData.Act != "ICD") || (action != "1" && action != "0"))
            {
                isSuccess = false;
                errMsg = "参数错误";
            }

            if (isSuccess)
            {
                var message = string.Empty;
                var status = string.Empty;
                user = userInfoBLL.ValidateToken(1, token, out isAdmin, out status, out message);
                // Any non-empty message from ValidateToken counts as failure even when a user is
                // returned. An empty status or message falls back to Status_Token_Err or a generic
                // parameter-error text.
                if (user == null || !string.IsNullOrEmpty(message))
                {
                    isSuccess = false;
                    result.Status = string.IsNullOrEmpty(status) ? ApiStatusCode.Status_Token_Err : status;
                    errMsg = string.IsNullOrEmpty(message) ? "参数错误" : message;
                }
                else if (!isAdmin)
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_NoPermission;
                    errMsg = "无权限";
                }
            }

            if (isSuccess)
            {
                var enabled = action == "1";
                var rows = QData.Act == "IR"
                    ? systemInfoBLL.SetImageRecognitionEnabled(enabled)
                    : systemInfoBLL.SetForbiddenReg(!enabled);

                // Zero or negative affected rows counts as failure, and the system info row is
                // then not read back.
                if (rows <= 0)
                {
                    isSuccess = false;
                    errMsg = "操作失败";
                }

                if (isSuccess)
                {
                    info = systemInfoBLL.GetTop1Model();
                }
            }

            if (isSuccess)
            {
                result.obj = info;
                result.Status = ApiStatusCode.Status_Success;
                errMsg = "成功";
            }

            result.Message = errMsg;
            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Sets the wait-for-thumbnail flag through the BLL. It reads no request fields and checks
        /// no token, and the result depends only on the row count being positive.
        /// </summary>
        public void GetThumbnail()
        {
            var result = new JsonBaseResponse
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误"
            };

            int rows = systemInfoBLL.SetWaitGetThumbnail(true);
            if (rows > 0)
            {
                result.Status = ApiStatusCode.Status_Success;
                result.Message = "成功";
            }
            else
            {
                result.Status = ApiStatusCode.Status_Err;
                result.Message = "失败";
            }

            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Flips the registration switch: a stored si_forbidden_reg of "1" leads to
        /// SetForbiddenReg(false), and any other value leads to SetForbiddenReg(true). The bearer
        /// token is validated with 1 as the first argument, and IsAdmin in the response reports
        /// whether the caller is an admin.
        /// </summary>
        public void ForbiddenReg()
        {
            var result = new JsonBaseResponse
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误"
            };

            bool isSuccess = true;
            string message = string.Empty;
            string status = string.Empty;

            if (isSuccess)
            {
                userInfoBLL.ValidateToken(1, BearerToken, out bool isAdmin, out status, out message);
                // Validation is judged only by an empty message. On failure, the validator's
                // status and message are returned unchanged.
                if (message == string.Empty)
                {
                    result.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    result.Status = status;
                    result.Message = message;
                }
            }
            if (isSuccess)
            {
                SystemInfoModel model = systemInfoBLL.GetTop1Model();
                var isForbiddenReg = true;
                if (model.si_forbidden_reg == "1")
                {
                    isForbiddenReg = false;
                }
                var rows = systemInfoBLL.SetForbiddenReg(isForbiddenReg);
                if (rows > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "成功";
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "失败";
                }
            }

            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Requests a shutdown by writing 1 through SetShutDown. The token is validated with -1 as
        /// the first argument, and a caller the validator does not mark as admin gets
        /// no-permission.
        /// </summary>
        public void Shutdown()
        {
            var result = new JsonBaseResponse
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误"
            };

            bool isSuccess = true;
            string message = string.Empty;
            string status = string.Empty;

            if (isSuccess)
            {
                userInfoBLL.ValidateToken(-1, BearerToken, out bool isAdmin, out status, out message);
                if (message == string.Empty)
                {
                    result.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    result.Status = status;
                    result.Message = message;
                }
            }

            // Once validation has succeeded, IsAdmin holds "0" or "1", so this test reads the
            // validator's admin flag.
            if (isSuccess && result.IsAdmin == "0")
            {
                isSuccess = false;
                result.Status = ApiStatusCode.Status_NoPermission;
                result.Message = "无权";
            }

            if (isSuccess)
            {
                int rows = systemInfoBLL.SetShutDown(1);
                if (rows > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "成功";
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "失败";
                }
            }
            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// 获取远程访问设备标识符
        /// </summary>
        [NonAction]
        public void GetRemoteDeviceIdentity()
        {
            // Returns the stored remote device id re-formatted as a GUID in "B" form, which wraps
            // it in braces. Text that does not parse, or parses to Guid.Empty, yields
            // Status_NoData.
            var result = new JsonDetailResponse<string>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "生成失败"
            };

            bool isSuccess = true;
            string errMsg = "生成失败";
            string remoteDeviceIdentity = string.Empty;
            Guid remoteDeviceGuid = Guid.Empty;

            Response.Headers.CacheControl = "no-store";
            Response.Headers.Pragma = "no-cache";
            Response.ContentType = "application/json; charset=utf-8";

            // Without an RDI request the result keeps its default error status and message.
            if (QData == null || QData.Act != "RDI")
            {
                isSuccess = false;
            }

            if (isSuccess)
            {
                remoteDeviceIdentity = systemInfoBLL.GetRemoteDeviceId();
                if (!Guid.TryParse(remoteDeviceIdentity, out remoteDeviceGuid)
                    || remoteDeviceGuid == Guid.Empty)
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_NoData;
                    errMsg = "暂无数据";
                }
            }

            if (isSuccess)
            {
                result.obj = remoteDeviceGuid.ToString("B");
                result.Status = ApiStatusCode.Status_Success;
                errMsg = "成功";
            }
            result.Message = errMsg;
            responseJsonString = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 判断访问客户端是否来自私有网段或本机回环
        /// </summary>
        private bool IsPrivateClient()
        {
            // A missing remote address becomes an empty string, and the answer then comes entirely
            // from ClientIpResolver.IsPrivateOrLoopback.
            string clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
            return ClientIpResolver.IsPrivateOrLoopback(clientIp);
        }

        /// <summary>
        /// 获取 NAS 网卡 MAC 地址列表
        /// </summary>
        [NonAction]
        public void GetNasMacAddressList()
        {
            // Returns the NAS MAC addresses only to private or loopback clients.
            // CompareServiceToken checks an expected MAC against this same BLL list.
            var result = new JsonDetailResponse<string[]>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "生成失败"
            };

            bool isSuccess = true;
            string requestAct = QData?.Act ?? string.Empty;

            Response.Headers.CacheControl = "no-store";
            Response.ContentType = "application/json; charset=utf-8";

            if (requestAct != "NML")
            {
                isSuccess = false;
            }

            if (isSuccess && !IsPrivateClient())
            {
                isSuccess = false;
                result.Status = ApiStatusCode.Status_NoPermission;
                result.Message = "无权限";
            }

            if (isSuccess)
            {
                result.obj = systemInfoBLL.ReadNasMacAddresses();
                result.Status = ApiStatusCode.Status_Success;
                result.Message = "成功";
            }
            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Returns the first system info row with success status and no token check. If the row is
        /// null, obj is serialized as null and the status is still success.
        /// </summary>
        public void GetInfo()
        {
            var result = new JsonDetailResponse<SystemInfoModel>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误"
            };
            SystemInfoModel infoData = systemInfoBLL.GetTop1Model();
            result.obj = infoData;
            result.Status = ApiStatusCode.Status_Success;
            result.Message = "成功";
            responseJsonString = JsonConvert.SerializeObject(result);
        }
    }
}
