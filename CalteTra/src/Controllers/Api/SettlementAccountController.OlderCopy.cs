/*
 * Serves one POST endpoint that lists or saves the caller's settlement accounts, after checking
 * the bearer token. The token check runs first, and any failure returns an error JSON before
 * accounts are touched. An Act of "GetList" returns the user's list; any other Act falls through
 * to Save, and a null result from Save is reported as no data. Argument exceptions return their
 * own message, while other exceptions are logged with the user id and replaced by a fixed message.
 * Every reply is serialized to a JSON string.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.Controllers;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class SettlementAccountController : BearerControllerBase
    {
        private readonly SettlementAccountBLL accounts;
        private readonly UserInfoBLL users;
        private readonly ILogger<SettlementAccountController> logger;

        /// <summary>
        /// Both business objects are built over the same injected helper instance.
        /// </summary>
        public SettlementAccountController(DataHelper20251029 helper, ILogger<SettlementAccountController> logger)
        {
            accounts = new SettlementAccountBLL(helper);
            users = new UserInfoBLL(helper);
            this.logger = logger;
        }

        [HttpPost]
        public string Post([FromBody] SettlementAccountRequest request)
        {
            UserInfoModel userInfo = users.ValidateToken(-1, BearerToken, out _, out string tokenStatus, out string tokenMessage);
            // A user can come back and still be refused when a token message is set; an empty
            // status or message falls back to the token-error code and a login prompt.
            if (userInfo == null || !string.IsNullOrEmpty(tokenMessage))
                return JsonConvert.SerializeObject(new JsonBaseResponse
                {
                    Status = string.IsNullOrEmpty(tokenStatus) ? ApiStatusCode.Status_Token_Err : tokenStatus,
                    Message = string.IsNullOrEmpty(tokenMessage) ? "请先登录" : tokenMessage
                });

            // This conversion sits outside the try block, so a failure here is not handled by the
            // catches below.
            int userId = Convert.ToInt32(userInfo.ui_id);
            try
            {
                // The comparison is case-sensitive, so "getlist" is treated as a save.
                if (request.Act == "GetList")
                    return JsonConvert.SerializeObject(new JsonDataResponse<SettlementAccountModel>
                    {
                        Status = "200",
                        Message = "success",
                        Data = accounts.GetList(userId)
                    });

                SettlementAccountModel saved = accounts.Save(request, userId);
                return JsonConvert.SerializeObject(new JsonDetailResponse<SettlementAccountModel>
                {
                    Status = saved == null ? ApiStatusCode.Status_NoData : "200",
                    Message = saved == null ? "账户不存在或已删除" : "success",
                    obj = saved
                });
            }
            catch (ArgumentException ex)
            {
                // The exception text goes to the client verbatim and is not logged.
                return JsonConvert.SerializeObject(new JsonBaseResponse
                {
                    Status = ApiStatusCode.Status_Err,
                    Message = ex.Message
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "结算账户操作失败，用户{UserId}", userId);
                return JsonConvert.SerializeObject(new JsonBaseResponse
                {
                    Status = ApiStatusCode.Status_Err,
                    Message = "账户操作失败，请稍后重试；升级后请重启WPF程序"
                });
            }
        }
    }
}
