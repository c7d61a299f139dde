/*
 * Handles POST requests for permission types by dispatching on the request's Act value to list,
 * add, edit or delete handlers backed by a business-logic object. Each handler serializes its
 * result into the shared res field, which Post returns. An unmatched Act leaves res empty.
 * Successful edits and deletes clear every session in the file-access session store. Listing first
 * checks the bearer token and admin status before reading data.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.DAL;
using CalteTra.Services;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 权限类型管理
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PermissionListController : BearerControllerBase
    {
        /// <summary>
        /// Set by Post before dispatch; the handlers read this field instead of taking a parameter.
        /// </summary>
        PermissionListRequest req;
        PermissionListBLL bll;
        UserInfoBLL userInfoBLL;
        private readonly IWebHostEnvironment _env;
        private readonly FileAccessSessionStore _fileAccessSessionStore;
        CalteTra.DAL.DataHelper20251029 dataHelper;
        /// <summary>
        /// Stays empty when Act matches no branch, so Post then returns an empty string.
        /// </summary>
        string res = string.Empty;

        public PermissionListController(IWebHostEnvironment env, CalteTra.DAL.DataHelper20251029 _dataHelper, FileAccessSessionStore fileAccessSessionStore)
        {
            _env = env;
            _fileAccessSessionStore = fileAccessSessionStore;
            dataHelper = _dataHelper;
            // Both business-logic objects share the same injected data helper.
            bll = new PermissionListBLL(dataHelper);
            userInfoBLL = new UserInfoBLL(dataHelper);
        }

        [HttpPost]
        public string Post([FromBody] PermissionListRequest req)
        {
            // The parameter shadows the field, so this assignment is what makes the request
            // visible to the handlers.
            this.req = req;
            // Matching is exact and case-sensitive; for example "GetList" matches no branch.
            if (req.Act == "getlist")
            {
                GetList();
            }
            else if (req.Act == "add")
            {
                Add();
            }
            else if (req.Act == "edit")
            {
                Edit();
            }
            else if (req.Act == "del")
            {
                Delete();
            }
            return res;
        }

        public void Add()
        {
            var jsonRes = bll.Add(req);
            res = JsonConvert.SerializeObject(jsonRes);
        }
        public void Delete()
        {
            // The returned Status alone decides whether sessions are cleared.
            var jsonRes = bll.Del(req);
            // 如果删除成功，失效所有已登录的用户session
            if (jsonRes.Status == ApiStatusCode.Status_Success)
            {
                // Clears all sessions, not only those of affected users.
                _fileAccessSessionStore.InvalidateAllSessions();
            }
            res = JsonConvert.SerializeObject(jsonRes);
        }
        public void Edit()
        {
            // Follows the same success-then-invalidate rule as Delete.
            var jsonRes = bll.Change(req);
            // 如果编辑成功，失效所有已登录的用户session
            if (jsonRes.Status == ApiStatusCode.Status_Success)
            {
                _fileAccessSessionStore.InvalidateAllSessions();
            }
            res = JsonConvert.SerializeObject(jsonRes);
        }

        public void GetList()
        {
            JsonDataResponse<PermissionListModel> jsonRes = new JsonDataResponse<PermissionListModel>();
            // Starts as an authentication failure; each later stage overwrites the status and
            // message when it runs.
            jsonRes.Status = ApiStatusCode.Status_Err;
            jsonRes.Message = "鉴权失败!";

            // Acts as a gate: each stage runs only while earlier stages passed, so the first
            // failing stage's status and message are the ones returned.
            bool isSi = true;
            string msg = string.Empty;
            UserInfoModel userInfo = null;
            string status = string.Empty;
            bool isAmin;
            if (isSi)
            {
                // A null user means the token failed; a non-null user with a non-empty msg is a
                // different failure whose code comes back in status.
                userInfo = userInfoBLL.ValidateToken(1, this.BearerToken, out isAmin, out status, out msg);
                if (userInfo == null)
                {
                    isSi = false;
                    jsonRes.Status = ApiStatusCode.Status_Token_Err;
                    jsonRes.Message = "请先登录!";
                }
                else
                {
                    if (msg == string.Empty)
                    {
                        jsonRes.IsAdmin = isAmin ? "有删除权限" : "没有删除权限";
                    }
                    else
                    {
                        isSi = false;
                        jsonRes.Status = status;
                        jsonRes.Message = msg;
                    }
                }
            }
            if (isSi)
            {
                // 先检查删除权限（非管理员直接返回权限错误）
                if (jsonRes.IsAdmin == "没有删除权限")
                {
                    isSi = false;
                    jsonRes.Status = ApiStatusCode.Status_NoPermission;
                    jsonRes.Message = "没有权限!";
                }
            }

            if (isSi)
            {
                var resData = bll.GetList();
                // An empty list gives NoData rather than success and leaves Data unset.
                if (resData.Count > 0)
                {
                    jsonRes.Data = resData;
                    jsonRes.Status = ApiStatusCode.Status_Success;
                    jsonRes.Message = "获取成功!";
                }
                else
                {
                    jsonRes.Status = ApiStatusCode.Status_NoData;
                    jsonRes.Message = "暂无数据!";
                }
            }
            res = JsonConvert.SerializeObject(jsonRes);
        }
    }
}
