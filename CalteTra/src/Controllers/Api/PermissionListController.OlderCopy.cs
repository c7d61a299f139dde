/*
 * Serves the permission list at api/PermissionList, dispatching each JSON post on its Act string.
 * Add, Edit and Delete hand the whole request to PermissionListBLL and serialize the
 * JsonBaseResponse it returns, with no token check in this controller. GetList validates
 * request.Token, then refuses callers flagged as non-admin before returning the full list.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Collections.Generic;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class PermissionListController : ControllerBase
    {
        private PermissionListRequest request;
        private PermissionListBLL mPermissionListBLL;
        private UserInfoBLL mUserInfoBLL;

        private readonly IWebHostEnvironment _env;
        DataHelper20251029 mDataHelper;
        string res = "";

        public PermissionListController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;

            mDataHelper = _dataHelper;
            mPermissionListBLL = new PermissionListBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }



        [HttpPost]
        public string Post([FromBody] PermissionListRequest req)
        {
            request = req;
            // Act is compared exactly; an unmatched value leaves res empty and that empty string
            // is returned.
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "Add")
            {
                Add();
            }
            else if (req.Act == "Edit")
            {
                Edit();
            }
            else if (req.Act == "Delete")
            {
                Delete();
            }

            return res;
        }

        #region 添加权限
        public void Add()
        {
            // The response, including its status and message, is built entirely by the BLL.
            JsonBaseResponse jr = mPermissionListBLL.Add(request);

            res = JsonConvert.SerializeObject(jr);
        }
        #endregion


        #region 删除权限
        public void Delete()
        {
            JsonBaseResponse jr = mPermissionListBLL.Del(request);
            res = JsonConvert.SerializeObject(jr);

        }

        #endregion


        #region 修改权限
        public void Edit()
        {
            JsonBaseResponse jr = mPermissionListBLL.Change(request);

            res = JsonConvert.SerializeObject(jr);
        }
        #endregion



        #region 获取权限列表
        public void GetList()
        {
            JsonDataResponse<PermissionListModel> jr = new JsonDataResponse<PermissionListModel>();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误";

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                // Unlike the journal and category endpoints, the first argument here is 1 rather
                // than -1.
                user = mUserInfoBLL.ValidateToken(1, request.Token, out isAdmin, out err_msg, out token);
                if (user == null)
                {
                    flag = false;
                    jr.Status = ApiStatusCode.Status_Token_Err;
                    jr.Message = "账号或密码错误";
                }
                else if (token == "")
                {
                    jr.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    jr.Status = err_msg;
                    jr.Message = token;
                }

            }

            // IsAdmin is set only on the accepted-token path, so this check applies to a validated
            // caller; a non-admin gets Status_NoPermission.
            if (flag && jr.IsAdmin == "0")
            {
                flag = false;
                jr.Status = ApiStatusCode.Status_NoPermission;
                jr.Message = "无权操作";
            }

            if(flag)
            {
                List<PermissionListModel> kc = mPermissionListBLL.GetList();
                // An empty list is reported as no data here, whereas the journal and category
                // lists treat only null that way.
                if (kc.Count>0)
                {
                    jr.Data = kc;
                    jr.Status = ApiStatusCode.Status_Success;
                    jr.Message = "success" ;
                }
                else
                {
                    jr.Status = ApiStatusCode.Status_NoData;
                    jr.Message = "no data" ;
                }
            }

            res = JsonConvert.SerializeObject(jr);
        }
        #endregion



    }
}
