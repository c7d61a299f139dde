/*
 * Exposes a POST endpoint for two data source operations chosen by the request's Act: an
 * availability query through TryGetAvailable and an import through TryImport. The constructor
 * gives WebsiteDatasourceBLL a named HttpClient and an optional cloud URL from configuration. Both
 * operations run the same sequence: start from an error response, check the request, and validate
 * the bearer token. They then call the BLL inside a try block that logs failures with the request
 * trace id, mark success, and serialize the response into mJsonString for Post to return.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 数据源接口。
    /// 通过 POST 请求 Body 的 Act 字段区分操作：
    ///   - WebSite_DataSource_Available  探测各数据源可用性
    ///   - WebSite_DataSource_Import     一键把数据导入当前数据库
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class WebsiteDatasourceController : BearerControllerBase
    {
        private readonly WebsiteDatasourceBLL wdsBLL;
        private readonly UserInfoBLL uiBLL;
        private readonly ILogger<WebsiteDatasourceController> _logger;

        /// <summary>
        /// Replaced by Post on every request; the initial instance only keeps the field non-null
        /// before Post runs.
        /// </summary>
        private WebsiteDatasourceRequest req = new WebsiteDatasourceRequest();
        private string mJsonString = string.Empty;

        public WebsiteDatasourceController(
            DataHelper20251029 mDataHelper20251029,
            IHttpClientFactory mIHttpClientFactory,
            ILogger<WebsiteDatasourceController> mILogger, IConfiguration configuration)
        {
            wdsBLL = new WebsiteDatasourceBLL(mDataHelper20251029, mIHttpClientFactory.CreateClient("WebsiteDatasource"));
            // If the configuration key is absent the indexer yields null and the BLL keeps its own
            // CloudUrl.
            wdsBLL.CloudUrl = configuration["WebsiteDatasource:CloudUrl"] ?? wdsBLL.CloudUrl;
            uiBLL = new UserInfoBLL(mDataHelper20251029);
            _logger = mILogger;
        }

        /// <summary>
        /// 统一入口，根据 Body 的 Act 分发到具体方法
        /// </summary>
        [HttpPost]
        public string Post([FromBody] WebsiteDatasourceRequest req)
        {
            this.req = req;
            mJsonString = string.Empty;

            // A null body or an unknown Act falls through to the error branch below, which answers
            // with Status_Err.
            if (req != null && req.Act == "WebSite_DataSource_Available")
            {
                Available();
            }
            else if (req != null && req.Act == "WebSite_DataSource_Import")
            {
                Import();
            }
            else
            {
                var r = new JsonBaseResponse
                {
                    Status = ApiStatusCode.Status_Err,
                    Message = "不支持的操作Act"
                };
                mJsonString = JsonConvert.SerializeObject(r);
            }

            return mJsonString;
        }

        #region Available 探测各数据源可用性

        private void Available()
        {
            var r = new JsonDetailResponse<WebsiteDatasourceAvailabilityModel>();
            r.Status = ApiStatusCode.Status_Err;
            string message = "未知错误，可能是参数错误";
            r.Message = message;

            //整体是否继续执行
            bool b = true;

            //执行用的用户信息实体
            UserInfoModel ump = null;

            // A missing bearer token is passed to ValidateToken as an empty string rather than
            // null.
            string token64 = BearerToken ?? string.Empty;

            WebsiteDatasourceAvailabilityModel availability = null;

            // Repeats the routing check so this method on its own rejects a null or mismatched
            // request before token validation.
            if (req == null || req.Act != "WebSite_DataSource_Available")
            {
                b = false;
                message = "请求类型错误";
            }

            string status1 = string.Empty, message2 = string.Empty;
            if (b)
            {
                bool isAdmin;
                ump = uiBLL.ValidateToken(-1, token64, out isAdmin, out status1, out message2);
                // Either a null user or a non-blank message counts as failure; a blank status or
                // message from validation falls back to Status_Token_Err and a generic login
                // error.
                if (ump == null || !string.IsNullOrWhiteSpace(message2))
                {
                    b = false;
                    r.Status = string.IsNullOrWhiteSpace(status1) ? ApiStatusCode.Status_Token_Err : status1;
                    message = string.IsNullOrWhiteSpace(message2) ? "登陆身份验证错误" : message2;
                }
            }

            if (b)
            {
                try
                {
                    // The BLL's return value decides b, and its status and message are copied even
                    // when it reports failure, so the client sees the BLL's reason.
                    b = wdsBLL.TryGetAvailable(Convert.ToInt32(ump.ui_id), out availability, out status1, out message);
                    r.Status = status1;
                }
                catch (Exception innerExp)
                {
                    b = false;
                    r.Status = ApiStatusCode.Status_Err;
                    message = "查询数据源可用性时发生错误";
                    // Only a generic message reaches the client; the exception itself is logged
                    // with the user id and TraceIdentifier for matching against server logs.
                    _logger.LogError(innerExp, "WebsiteDatasource Available 发生异常, user_id: {userId}, TraceId: {traceId}", ump.ui_id, HttpContext.TraceIdentifier);
                }
            }

            if (b)
            {
                r.obj = availability;
                // Success status is set here regardless of the status the BLL reported.
                r.Status = ApiStatusCode.Status_Success;
            }

            // Message is assigned last so it carries whichever step last set it: the default, a
            // validation error, the BLL message or the catch block's message.
            r.Message = message;
            mJsonString = JsonConvert.SerializeObject(r);
        }

        #endregion

        #region Import 一键把数据导入当前数据库

        private void Import()
        {
            var r = new JsonDetailResponse<WebsiteDatasourceImportResultModel>();
            r.Status = ApiStatusCode.Status_Err;
            string message = "未知错误，可能是参数错误";
            r.Message = message;

            //整体是否继续执行
            bool b = true;

            //执行用的用户信息实体
            UserInfoModel ump = null;

            string token64 = BearerToken ?? string.Empty;
            // JobId carries the source type; a null request gives 0, and any value of 0 or less is
            // rejected below, so JobId -1 gets the incomplete-parameter message without the token
            // being checked.
            int sourceType = req?.JobId ?? 0;

            WebsiteDatasourceImportResultModel result = null;

            if (req == null || req.Act != "WebSite_DataSource_Import" || sourceType <= 0)
            {
                b = false;
                message = "参数不完整或切换类型错误";
            }

            string status1 = string.Empty, message2 = string.Empty;
            if (b)
            {
                bool isAdmin;
                ump = uiBLL.ValidateToken(-1, token64, out isAdmin, out status1, out message2);
                if (ump == null || !string.IsNullOrWhiteSpace(message2))
                {
                    b = false;
                    r.Status = string.IsNullOrWhiteSpace(status1) ? ApiStatusCode.Status_Token_Err : status1;
                    message = string.IsNullOrWhiteSpace(message2) ? "登陆身份验证错误" : message2;
                }
            }

            if (b)
            {
                try
                {
                    // As in Available, the BLL's boolean drives success and its status and message
                    // are passed through; the source type is forwarded unchanged.
                    b = wdsBLL.TryImport(Convert.ToInt32(ump.ui_id), sourceType, out result, out status1, out message);
                    r.Status = status1;
                }
                catch (Exception innerExp)
                {
                    b = false;
                    r.Status = ApiStatusCode.Status_Err;
                    message = "导入数据时发生错误";
                    _logger.LogError(innerExp, "WebsiteDatasource Import 发生异常, user_id: {userId}, sourceType: {sourceType}, TraceId: {traceId}", ump.ui_id, sourceType, HttpContext.TraceIdentifier);
                }
            }

            if (b)
            {
                r.obj = result;
                r.Status = ApiStatusCode.Status_Success;
            }

            r.Message = message;
            mJsonString = JsonConvert.SerializeObject(r);
        }

        #endregion
    }
}
