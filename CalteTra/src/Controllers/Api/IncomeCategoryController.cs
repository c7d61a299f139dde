/*
 * Provides one POST endpoint for income categories that authenticates the bearer token first and
 * replies with a token error if that fails. An Act of GetList returns the caller's categories, and
 * any other Act passes the whole request to IncomeCategoryBLL.Save, whose response is returned
 * marked as success. An ArgumentException from either call becomes an error reply carrying its
 * message.
 */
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
        private readonly IncomeCategoryBLL _incomeCategoryBll;
        private readonly UserInfoBLL _userBll;

        public IncomeCategoryController(DataHelper20251029 helper)
        {
            _incomeCategoryBll = new IncomeCategoryBLL(helper);
            _userBll = new UserInfoBLL(helper);
        }

        [HttpPost()]
        public string Post([FromBody] LedgerCategoryRequest request)
        {
            var resp = new JsonDataResponse<IncomeCategoryModel>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "db err"
            };

            string msg = string.Empty;
            string status = string.Empty;
            bool isAdmin = false;
            var user = _userBll.ValidateToken(-1, BearerToken, out isAdmin, out status, out msg);
            // Failure is either a null user or a non-empty msg. When the check supplies no status
            // or message, Status_Token_Err and "user is invalid" are used instead.
            if (user == null || !string.IsNullOrEmpty(msg))
            {
                resp.Status = string.IsNullOrEmpty(status) ? ApiStatusCode.Status_Token_Err : status;
                resp.Message = string.IsNullOrEmpty(msg) ? "user is invalid" : msg;
                return JsonConvert.SerializeObject(resp);
            }

            int userId = Convert.ToInt32(user.ui_id);
            try
            {
                if (request.Act == "GetList")
                {
                    resp.Data = _incomeCategoryBll.GetList(userId);
                    resp.IsAdmin = isAdmin ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                    resp.Status = ApiStatusCode.Status_Success;
                    resp.Message = "select ok";
                    return JsonConvert.SerializeObject(resp);
                }

                var saveResp = _incomeCategoryBll.Save(request, userId);
                saveResp.Status = ApiStatusCode.Status_Success;
                // Save's response is always marked success. When RestoreRequired is set, the
                // message asks the user to confirm restoring a deleted category instead of saying
                // "save ok".
                saveResp.Message = saveResp.RestoreRequired ? "需要用户确认恢复已删除分类" : "save ok";
                saveResp.IsAdmin = isAdmin ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                return JsonConvert.SerializeObject(saveResp);
            }
            catch (ArgumentException argEx)
            {
                // Only ArgumentException is caught, and the reply keeps Status_Err with the
                // exception's message.
                resp.Message = argEx.Message;
            }

            return JsonConvert.SerializeObject(resp);
        }
    }
}
