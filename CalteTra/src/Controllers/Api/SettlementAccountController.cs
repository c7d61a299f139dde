/*
 * Provides a POST endpoint to list, create, update and delete the settlement accounts that belong
 * to the caller identified by the bearer token. Post stores the body in _request, clears RET and
 * dispatches on Act to one of four handlers. Each handler builds its result step by step under a
 * succeeded flag: it re-checks Act, validates input, resolves the user with
 * UserInfoBLL.ValidateToken, calls SettlementAccountBLL with that user's id and serializes a
 * response into RET. ArgumentException text from the business layer is shown to the client. Any
 * other exception is logged with the user id and replaced by a generic message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class SettlementAccountController : BearerControllerBase
    {
        private readonly SettlementAccountBLL _bll;
        private readonly UserInfoBLL _userInfoBLL;
        private readonly ILogger<SettlementAccountController> _logger;
        /// <summary>
        /// Shared between Post and the handlers; Create and Update also overwrite its Act before
        /// passing it to Save.
        /// </summary>
        private SettlementAccountRequest _request;
        /// <summary>
        /// Cleared at the start of each Post so the returned string comes only from the handler run
        /// for this call.
        /// </summary>
        private string RET = string.Empty;

        /// <summary>
        /// Both business objects are built over the same injected helper.
        /// </summary>
        public SettlementAccountController(DataHelper20251029 helper, ILogger<SettlementAccountController> logger)
        {
            _bll = new SettlementAccountBLL(helper);
            _userInfoBLL = new UserInfoBLL(helper);
            _logger = logger;
        }


        [HttpPost]
        public string Post([FromBody] SettlementAccountRequest req)
        {
            _request = req;
            RET = string.Empty;
            // Because of the null-conditional access, a null body matches none of the acts and
            // ends in the "Action is unknown." branch.
            if (req?.Act == "Get")
            {
                GetList();
            }
            else if (req?.Act == "Create")
            {
                Create();
            }
            else if (req?.Act == "Update")
            {
                Update();
            }
            else if (req?.Act == "Delete")
            {
                Delete();
            }
            else
            {
                JsonBaseResponse response = new JsonBaseResponse();
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "Action is unknown.";
                RET = JsonConvert.SerializeObject(response);
            }
            return RET;
        }

        /// <summary>
        /// Returns every settlement account that SettlementAccountBLL.GetList yields for the
        /// authenticated user's id, in a JsonDataResponse.
        /// </summary>
        private void GetList()
        {
            JsonDataResponse<SettlementAccountModel> response = new JsonDataResponse<SettlementAccountModel>();
            response.Status = ApiStatusCode.Status_Err;
            // Stays as the reply message when the Act re-check fails, together with Status_Err.
            string message = "Action is unknown.";
            response.Message = message;

            bool succeeded = true;
            UserInfoModel user = null;
            List<SettlementAccountModel> list = null;
            // A missing token becomes an empty string, so ValidateToken always receives a non-null
            // value and reports the failure itself.
            string token = BearerToken ?? string.Empty;

            if (_request == null || _request.Act != "Get")
            {
                succeeded = false;
            }

            if (succeeded)
            {
                string errMsg2;
                string errMsg;
                bool isAdmin;
                // Called with -1 as its first argument; isAdmin is not used here. The call fails
                // when no user comes back or when errMsg is filled.
                user = _userInfoBLL.ValidateToken(-1, token, out isAdmin, out errMsg2, out errMsg);
                if (user == null || !string.IsNullOrEmpty(errMsg))
                {
                    succeeded = false;
                    // errMsg2 is used as the status code itself when present; otherwise the status
                    // falls back to Status_Token_Err, with a generic timeout message if errMsg is
                    // also empty.
                    response.Status = string.IsNullOrEmpty(errMsg2) ? ApiStatusCode.Status_Token_Err : errMsg2;
                    string innerMsg = string.IsNullOrEmpty(errMsg) ? "Request invalid or login timeout." : errMsg;
                    message = innerMsg;
                }
            }

            if (succeeded)
            {
                try
                {
                    // The user id is converted with Convert.ToInt32, so the list is scoped to that
                    // one user.
                    list = _bll.GetList(Convert.ToInt32(user.ui_id));
                }
                catch (ArgumentException argEx)
                {
                    succeeded = false;
                    message = argEx.Message;
                }
                catch (Exception ex)
                {
                    succeeded = false;
                    _logger.LogError(ex, "Failed to operate the settlement account. User's id: {Id}", user.ui_id);
                    message = "Operation failed.";
                }
            }

            if (succeeded)
            {
                response.Data = list;
                response.Status = ApiStatusCode.Status_Success;
                message = "操作成功";
            }

            // Assigned last, so the reply carries the message from the step that failed, or the
            // success text.
            response.Message = message;
            RET = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Adds an account for the authenticated user after validating the name, and returns the
        /// saved item in obj.
        /// </summary>
        private void Create()
        {
            JsonDetailResponse<SettlementAccountModel> response = new JsonDetailResponse<SettlementAccountModel>();
            response.Status = ApiStatusCode.Status_Err;
            string message = "Action is unknown.";
            response.Message = message;

            bool succeeded = true;
            UserInfoModel user = null;
            // Validation runs on a trimmed copy; a null name becomes an empty string and is
            // rejected by the length check.
            string name = _request?.Name?.Trim() ?? string.Empty;
            SettlementAccountModel item = null;
            string token = BearerToken ?? string.Empty;

            if (_request == null || _request.Act != "Create")
            {
                succeeded = false;
            }

            if (succeeded)
            {
                // Input is checked before the token, so a bad name is reported with Status_Err
                // without contacting the user store. For example, "   " trims to empty, a
                // 51-character name is too long, and a name containing a tab fails the
                // control-character test.
                if (name.Length == 0 || name.Length > 50 || name.Any(char.IsControl))
                {
                    succeeded = false;
                    message = "The name must be between 1 and 50 characters without control characters.";
                }
            }

            // Compared after trimming, so surrounding spaces do not get around this reserved
            // value.
            if (succeeded && name == "通配符")
            {
                succeeded = false;
                message = "The name cannot be \"通配符\".";
            }

            if (succeeded)
            {
                string errMsg2;
                string errMsg;
                bool isAdmin;
                user = _userInfoBLL.ValidateToken(-1, token, out isAdmin, out errMsg2, out errMsg);
                if (user == null || !string.IsNullOrEmpty(errMsg))
                {
                    succeeded = false;
                    response.Status = string.IsNullOrEmpty(errMsg2) ? ApiStatusCode.Status_Token_Err : errMsg2;
                    string innerMsg = string.IsNullOrEmpty(errMsg) ? "Request invalid or login timeout." : errMsg;
                    message = innerMsg;
                }
            }

            if (succeeded)
            {
                try
                {
                    // Because this mutates the shared request, _request.Act no longer reads
                    // "Create" after this point.
                    _request.Act = "Add"; // SettlementAccountBLL.Save 的Act为 Add、Change、Delete
                    item = _bll.Save(_request, Convert.ToInt32(user.ui_id));
                    // A null result from Save is reported as Status_NoData rather than as an
                    // exception.
                    if (item == null)
                    {
                        succeeded = false;
                        response.Status = ApiStatusCode.Status_NoData;
                        message = "Failed to operate.";
                    }
                }
                catch (ArgumentException argEx)
                {
                    succeeded = false;
                    message = argEx.Message;
                }
                catch (Exception ex)
                {
                    succeeded = false;
                    _logger.LogError(ex, "Failed to operate the settlement account. User's id: {Id}", user.ui_id);
                    message = "Operation failed.";
                }
            }

            if (succeeded)
            {
                response.obj = item;
                response.Status = ApiStatusCode.Status_Success;
                message = "操作成功";
            }

            response.Message = message;
            RET = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Follows the same steps as Create, with an extra Id check first, and saves with Act
        /// "Change".
        /// </summary>
        private void Update()
        {
            JsonDetailResponse<SettlementAccountModel> response = new JsonDetailResponse<SettlementAccountModel>();
            response.Status = ApiStatusCode.Status_Err;
            string message = "Action is unknown.";
            response.Message = message;

            bool succeeded = true;
            UserInfoModel user = null;
            string name = _request?.Name?.Trim() ?? string.Empty;
            SettlementAccountModel item = null;
            string token = BearerToken ?? string.Empty;

            if (_request == null || _request.Act != "Update")
            {
                succeeded = false;
            }

            // An Id of 0 or less is rejected before the name is looked at, so the reply says "Id
            // is invalid." even if the name is also bad.
            if (succeeded && _request.Id <= 0)
            {
                succeeded = false;
                message = "Id is invalid.";
            }

            if (succeeded)
            {
                if (name.Length == 0 || name.Length > 50 || name.Any(char.IsControl))
                {
                    succeeded = false;
                    message = "The name must be between 1 and 50 characters without control characters.";
                }
            }

            if (succeeded && name == "通配符")
            {
                succeeded = false;
                message = "The name cannot be \"通配符\".";
            }

            if (succeeded)
            {
                string errMsg2;
                string errMsg;
                bool isAdmin;
                user = _userInfoBLL.ValidateToken(-1, token, out isAdmin, out errMsg2, out errMsg);
                if (user == null || !string.IsNullOrEmpty(errMsg))
                {
                    succeeded = false;
                    response.Status = string.IsNullOrEmpty(errMsg2) ? ApiStatusCode.Status_Token_Err : errMsg2;
                    string innerMsg = string.IsNullOrEmpty(errMsg) ? "Request invalid or login timeout." : errMsg;
                    message = innerMsg;
                }
            }

            if (succeeded)
            {
                try
                {
                    // This rewrites the shared request, as in Create, so the business layer
                    // receives its own act name for an edit.
                    _request.Act = "Change"; // SettlementAccountBLL.Save 的Act为 Add、Change、Delete
                    item = _bll.Save(_request, Convert.ToInt32(user.ui_id));
                    if (item == null)
                    {
                        succeeded = false;
                        response.Status = ApiStatusCode.Status_NoData;
                        message = "Failed to operate.";
                    }
                }
                catch (ArgumentException argEx)
                {
                    succeeded = false;
                    message = argEx.Message;
                }
                catch (Exception ex)
                {
                    succeeded = false;
                    _logger.LogError(ex, "Failed to operate the settlement account. User's id: {Id}", user.ui_id);
                    message = "Operation failed.";
                }
            }

            if (succeeded)
            {
                response.obj = item;
                response.Status = ApiStatusCode.Status_Success;
                message = "操作成功";
            }

            response.Message = message;
            RET = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Has no name validation; it only needs a positive Id and a valid token. The request is
        /// passed to Save unchanged, because its Act "Delete" is already one of the values Save
        /// handles.
        /// </summary>
        private void Delete()
        {
            JsonDetailResponse<SettlementAccountModel> response = new JsonDetailResponse<SettlementAccountModel>();
            response.Status = ApiStatusCode.Status_Err;
            string message = "Action is unknown.";
            response.Message = message;

            bool succeeded = true;
            UserInfoModel user = null;
            SettlementAccountModel item = null;
            string token = BearerToken ?? string.Empty;

            if (_request == null || _request.Act != "Delete")
            {
                succeeded = false;
            }

            // Rejects an Id of 0 or less before any token lookup or database call.
            if (succeeded && _request.Id <= 0)
            {
                succeeded = false;
                message = "Id is invalid.";
            }

            if (succeeded)
            {
                string errMsg2;
                string errMsg;
                bool isAdmin;
                user = _userInfoBLL.ValidateToken(-1, token, out isAdmin, out errMsg2, out errMsg);
                if (user == null || !string.IsNullOrEmpty(errMsg))
                {
                    succeeded = false;
                    response.Status = string.IsNullOrEmpty(errMsg2) ? ApiStatusCode.Status_Token_Err : errMsg2;
                    string innerMsg = string.IsNullOrEmpty(errMsg) ? "Request invalid or login timeout." : errMsg;
                    message = innerMsg;
                }
            }

            if (succeeded)
            {
                try
                {
                    // The Act is not rewritten here; the item returned by Save is echoed back in
                    // obj on success.
                    item = _bll.Save(_request, Convert.ToInt32(user.ui_id));
                    if (item == null)
                    {
                        succeeded = false;
                        response.Status = ApiStatusCode.Status_NoData;
                        message = "Failed to operate.";
                    }
                }
                catch (ArgumentException argEx)
                {
                    succeeded = false;
                    message = argEx.Message;
                }
                catch (Exception ex)
                {
                    succeeded = false;
                    _logger.LogError(ex, "Failed to operate the settlement account. User's id: {Id}", user.ui_id);
                    message = "Operation failed.";
                }
            }

            if (succeeded)
            {
                response.obj = item;
                response.Status = ApiStatusCode.Status_Success;
                message = "操作成功";
            }

            response.Message = message;
            RET = JsonConvert.SerializeObject(response);
        }
    }
}
