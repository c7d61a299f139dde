/*
 * Provides one POST endpoint for business categories that dispatches on Act to listing, adding,
 * changing, deleting and reordering. Post stores the request in req, each handler reads it, and
 * the serialized reply is left in returnMsg for Post to return; that reply is empty for an
 * unrecognised Act. Every handler first validates the bearer token through UserInfoBLL. On failure
 * it returns the token check's status and message; otherwise it passes the request and the
 * caller's user id to JobsBLL.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 业务分类接口控制器，处理业务类型的增删改查
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class JobsController : BearerControllerBase
    {
        /// <summary>
        /// Reply for the current request; the handler that runs overwrites it.
        /// </summary>
        private string returnMsg = string.Empty;
        /// <summary>
        /// Set by Post before dispatch so the parameterless handlers can read the request.
        /// </summary>
        private JobsRequest req = null;
        private JobsBLL _bll;
        private UserInfoBLL _userBll;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;

        public JobsController(Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;            
            _bll = new JobsBLL(_dataHelper);
            _userBll = new UserInfoBLL(_dataHelper);
        }

        [HttpPost()]
        public string Post([FromBody] JobsRequest req)
        {
            this.req = req;
            if (req.Act == "GetList")
            {
                GetList();
            }            
            else if (req.Act == "Add")
            {
                Add();
            }
            else if(req.Act=="Change")
            {
                Change();
            }
            else if (req.Act == "Del")
            {
                Del();
            }            
            else if (req.Act == "UpdateSort")
            {
                UpdateSort();
            }            
            return returnMsg;
        }
        
        public void Add()
        {
            JsonDetailResponse<JobsModel> resp = new JsonDetailResponse<JobsModel>();
            bool isSub = true;
            string msg = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                // A non-empty msg means the token failed; otherwise IsAdmin is recorded on the
                // reply.
                user = _userBll.ValidateToken(-1,BearerToken, out isAdmin,out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }

            }
            if (isSub)
            {
                // resp is replaced by the object JobsBLL.Insert returns, so only what that call
                // fills in reaches the client.
                resp = _bll.Insert(req, Convert.ToInt32(user.ui_id));                
            }            
            returnMsg = JsonConvert.SerializeObject(resp);
        }

        public void Del()
        {
            JsonBaseResponse resp = new JsonBaseResponse();
            bool isSub = true;
            string msg = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                user = _userBll.ValidateToken(-1,BearerToken, out isAdmin,out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }

            }
            if (isSub)
            {               
 
                // The caller's id goes with the request, and the result object from JobsBLL.Del
                // becomes the whole reply.
                resp = _bll.Del(req, Convert.ToInt32(user.ui_id));
            }
            returnMsg = JsonConvert.SerializeObject(resp);
        }

        public void UpdateSort()
        {
            JsonBaseResponse resp = new JsonBaseResponse();
            
            bool isSub = true;
            string msg = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                user = _userBll.ValidateToken(-1,BearerToken, out isAdmin,out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }

            }          
            
            if (isSub)
            {              
                
                // Reordering is delegated with the request and caller id, and JobsBLL.UpdateSort's
                // response replaces the local reply.
                resp = _bll.UpdateSort(req, Convert.ToInt32(user.ui_id));
            }
            
            returnMsg = JsonConvert.SerializeObject(resp);
        }
        public void Change()
        {
            JsonBaseResponse resp = new JsonBaseResponse();
            
            bool isSub = true;
            string msg = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                user = _userBll.ValidateToken(-1,BearerToken, out isAdmin,out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }

            }          
            
            if (isSub)
            {
                   
                // JobsBLL.Change's response replaces the local reply, including its status and
                // message.
                resp = _bll.Change(req, Convert.ToInt32(user.ui_id));
            }
            
            returnMsg = JsonConvert.SerializeObject(resp);
        }

        public void GetList()
        {
            JsonDataResponse<JobsModel> resp = new JsonDataResponse<JobsModel>();
            bool isSub = true;
            string msg = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                user = _userBll.ValidateToken(-1,BearerToken, out isAdmin,out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }

            }
            if (isSub)
            {
                // Success is reported whatever the BLL returns, including an empty list, whereas
                // the folder listing reports NoData in that case.
                resp.Data = _bll.GetList(Convert.ToInt32(user.ui_id));
                resp.Status = ApiStatusCode.Status_Success;
                resp.Message = "success";
            }
            returnMsg = JsonConvert.SerializeObject(resp);
        }
    }
}
