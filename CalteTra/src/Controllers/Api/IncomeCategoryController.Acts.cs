/*
 * Handles income-category requests on one POST endpoint whose Act field picks the operation. The
 * bearer token is validated through UserInfoBLL first. "GetList" returns the user's categories,
 * and any other Act is passed to IncomeCategoryBLL.Save. Replies are serialized with Newtonsoft
 * and returned as the action's string result.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;


namespace CalteTra.Controllers.Api
{

    [Route("Api/[controller]")]
    [ApiController]
    public class IncomeCategoryController : BearerControllerBase
    {
        private readonly IncomeCategoryBLL _mIncomeCategoryBLLCategory;
        private readonly UserInfoBLL _mUserInfoBLLUser;

        /// <summary>
        /// Both BLL objects are built from the injected helper for each controller instance rather
        /// than injected themselves.
        /// </summary>
        public IncomeCategoryController(DataHelper20251029 helper)
        {
            _mIncomeCategoryBLLCategory = new IncomeCategoryBLL(helper);
            _mUserInfoBLLUser = new UserInfoBLL(helper);
        }

        [HttpPost]
        public string Post([FromBody] LedgerCategoryRequest request)
        {
            // Starts as a parameter error. Only the branches below overwrite it, so the fallback
            // reply at the end keeps Status_Err.
            var response = new JsonDataResponse<IncomeCategoryModel>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误"
            };

            UserInfoModel ui = _mUserInfoBLLUser.ValidateToken(
                -1,
                BearerToken,
                out bool isAdmin,
                out string status,
                out string error);
            // A refused user is treated like an invalid one. When no status or message is given,
            // Status_Token_Err and the account-or-password message are used.
            if (ui == null || !string.IsNullOrEmpty(error))
            {
                response.Status = string.IsNullOrEmpty(status)
                    ? ApiStatusCode.Status_Token_Err
                    : status;
                response.Message = string.IsNullOrEmpty(error)
                    ? "账号或密码错误"
                    : error;
                return JsonConvert.SerializeObject(response);
            }

            int uid = Convert.ToInt32(ui.ui_id);

            try
            {
                if (request.Act == "GetList")
                {
                    response.Data = _mIncomeCategoryBLLCategory.GetList(uid);
                    response.IsAdmin = isAdmin ? "1" : "0";
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                    return JsonConvert.SerializeObject(response);
                }

                // Any Act other than "GetList", including a missing one, is saved. When
                // RestoreRequired is set, the status is still success, but the message asks
                // whether to restore the deleted category of the same name.
                LedgerCategorySaveResponse saveResponse =
                    _mIncomeCategoryBLLCategory.Save(request, uid);
                saveResponse.Status = ApiStatusCode.Status_Success;
                saveResponse.Message = saveResponse.RestoreRequired
                    ? "存在已删除的同名分类，是否恢复原分类？"
                    : "success";
                saveResponse.IsAdmin = isAdmin ? "1" : "0";
                return JsonConvert.SerializeObject(saveResponse);
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is turned into a reply, with its message replacing the
                // default; other exceptions propagate.
                response.Message = ex.Message;
            }

            return JsonConvert.SerializeObject(response);
        }
    }
}
