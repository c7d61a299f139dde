/*
 * Exposes one POST endpoint that adds, updates or returns a website record stored as a JSON
 * string. Post keeps the request body, replaces its Token with the bearer token, and dispatches on
 * Act to Add, GetData or UpdateData. Each handler validates the token through UserInfoBLL, calls
 * WebsiteRecordBLL on success, and serializes its response into the res field, which Post returns.
 * An Act matching none of the three leaves res at its empty-string initial value, so the caller
 * gets an empty body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class WebsiteRecordController : BearerControllerBase
    {
        /// <summary>
        /// Set by Post before any handler runs; the handlers read Token and JsonStr from here
        /// instead of taking parameters.
        /// </summary>
        WebsiteRecordReqeust request;
        private readonly IWebHostEnvironment _env;
        private readonly UserInfoBLL mUserInfoBLL;
        private readonly WebsiteRecordBLL mWebsiteRecordBLL;
        private readonly DataHelper20251029 mDataHelper;
        /// <summary>
        /// Output slot shared with the handlers: each one overwrites it with its serialized
        /// response, and Post returns whatever it holds.
        /// </summary>
        string res = "";
        /// <summary>
        /// Both business-logic objects are built over the single injected data helper instance.
        /// </summary>
        public WebsiteRecordController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
            mWebsiteRecordBLL = new WebsiteRecordBLL(mDataHelper);
        }

        [HttpPost]
        public string Post([FromBody] WebsiteRecordReqeust req)
        {
            request = req;
            req.Token = BearerToken; // the token comes as Authorization: Bearer (Token is not read from the body)
            // Act is matched with exact, case-sensitive equality, so for example "add" reaches no
            // handler.
            if (req.Act == "Add") Add();
            else if (req.Act == "GetData") GetData();
            else if(req.Act == "UpdateData") UpdateData();
            return res;
        }
        public void UpdateData()
        {
            var jsonResult = new JsonBaseResponse();
            // Starts as a failure with a generic parameter-error message, so a path that never
            // reaches a later assignment still reports an error.
            jsonResult.Status = ApiStatusCode.Status_Err;
            jsonResult.Message = "参数错误";

            bool ok = true;
            string sysErrorMsg = "";
            string validateErrorCode = "";
            UserInfoModel userInfoModel = null;
            bool isAdmin = false;
            //验证token
            if (ok)
            {
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out validateErrorCode, out sysErrorMsg);
                // Here success is decided only by an empty sysErrorMsg; there is no separate null
                // check on the returned user model as in Add and GetData.
                if (sysErrorMsg == "")
                {
                    jsonResult.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    ok = false;
                    // On failure the status and message come straight from ValidateToken's out
                    // values, replacing the defaults.
                    jsonResult.Status = validateErrorCode;
                    jsonResult.Message = sysErrorMsg;
                }
            }
            if (ok)
            {
                WebsiteRecordModel model = new WebsiteRecordModel();
                // Only wr_json is set on the model; an Update result above zero counts as success,
                // zero or below as failure.
                model.wr_json = request.JsonStr;
                var id = mWebsiteRecordBLL.Update(model);
                if (id > 0)
                {
                    jsonResult.Status = ApiStatusCode.Status_Success;
                    jsonResult.Message = "success";
                }
                else
                {
                    jsonResult.Status = ApiStatusCode.Status_Err;
                    jsonResult.Message = "添加失败";
                }
            }
            res = JsonConvert.SerializeObject(jsonResult);
        }
        public void Add()
        {
            var jsonResult = new JsonBaseResponse();
            jsonResult.Status = ApiStatusCode.Status_Err;
            jsonResult.Message = "参数错误";
            bool ok = true;
            string sysErrorMsg = "";
            string validateErrorCode = "";
            UserInfoModel userInfoModel = null;
            bool isAdmin = false;
            //验证token
            if (ok)
            {
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out validateErrorCode, out sysErrorMsg);
                // A null user is reported as a token error with a fixed message, whatever
                // ValidateToken put in its error outputs.
                if (userInfoModel == null)
                {
                    ok = false;
                    jsonResult.Status = ApiStatusCode.Status_Token_Err;
                    jsonResult.Message = "账号或密码错误";
                }
                else if (sysErrorMsg == "")
                {
                    jsonResult.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    ok = false;
                    jsonResult.Status = validateErrorCode;
                    jsonResult.Message = sysErrorMsg;
                }
            }
            if (ok)
            {
                WebsiteRecordModel model = new WebsiteRecordModel();
                model.wr_json = request.JsonStr;
                // Insert's return is treated as the new id: for example 5 gives success, 0 gives
                // the failure message.
                var id = mWebsiteRecordBLL.Insert(model);
                if (id > 0)
                {
                    jsonResult.Status = ApiStatusCode.Status_Success;
                    jsonResult.Message = "success";
                }
                else
                {
                    jsonResult.Status = ApiStatusCode.Status_Err;
                    jsonResult.Message = "添加失败";
                }
            }
            res = JsonConvert.SerializeObject(jsonResult);
        }

        public void GetData()
        {
            var jsonResult = new JsonDetailResponse<WebsiteRecordModel>();
            jsonResult.Status = ApiStatusCode.Status_Err;
            jsonResult.Message = "参数错误";
            bool ok = true;
            string sysErrorMsg = "";
            string validateErrorCode = "";
            UserInfoModel userInfoModel = null;
            bool isAdmin = true;
            //验证token
            if (ok)
            {
                // isAdmin is an out argument, so its initial true is always replaced by
                // ValidateToken's value.
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out validateErrorCode, out sysErrorMsg);
                if (userInfoModel == null)
                {
                    ok = false;
                    jsonResult.Status = ApiStatusCode.Status_Token_Err;
                    jsonResult.Message = "账号或密码错误";
                }
                else if (sysErrorMsg == "")
                {
                    jsonResult.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    ok = false;
                    jsonResult.Status = validateErrorCode;
                    jsonResult.Message = sysErrorMsg;
                }
            }
            if (ok)
            {
                var data = mWebsiteRecordBLL.GetData();
                // A null result is reported as an error saying no data has been added; any
                // non-null record is returned in obj.
                if (data != null)
                {
                    jsonResult.obj = data;
                    jsonResult.Status = ApiStatusCode.Status_Success;
                    jsonResult.Message = "success";
                }
                else
                {
                    jsonResult.Status = ApiStatusCode.Status_Err;
                    jsonResult.Message = "未添加数据";
                }
            }
            res = JsonConvert.SerializeObject(jsonResult);
        }
    }
}
