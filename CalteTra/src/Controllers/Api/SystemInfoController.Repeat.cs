/*
 * Handles system-level settings through one POST endpoint that routes on Act to four handlers:
 * reading the settings row, requesting a shutdown, changing the registration flag, and setting the
 * wait-for-thumbnail state. Every handler starts from Status_Err with "参数错误" and replaces that as
 * each step succeeds or fails. It then serializes the response into the shared res field, which
 * Post returns. The token-checked handlers call ValidateToken on UserInfoBLL first and treat an
 * empty errcode as acceptance. Settings are read and written through SystemInfoBLL; both business
 * objects are built on the injected data helper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Net.Http;
using System.Web;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class SystemInfoController : ControllerBase
    {
        private readonly IWebHostEnvironment _env;
        UserInfoBLL mUserInfoBLL;
        SystemInfoBLL mSystemInfoBLL;
        DataHelper20251029 mDataHelper;
        /// <summary>
        /// Holds the current body for the handlers, which read Token from it. Post must assign it
        /// before dispatching.
        /// </summary>
        BaseRequest request;
        /// <summary>
        /// Stays empty unless a handler runs, so an unrecognised Act returns an empty string.
        /// </summary>
        string res = "";
		public SystemInfoController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            mSystemInfoBLL = new SystemInfoBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
		}
        [HttpPost]
        public string Post([FromBody] BaseRequest req)
        {
            request = req;
            if (req.Act == "GetInfo")
            {
                GetInfo();
             }
            else if (req.Act == "Shutdown")
            {
                Shutdown();
             }
            else if (req.Act == "ForbiddenReg")
            {
                ForbiddenReg();
             }
            else if (req.Act == "GetThumbnail")
            {
                GetThumbnail();
            }
            return res;
        }
        #region 获取图集缩略图
        public void GetThumbnail()
        {
            JsonBaseResponse resEntity = new JsonBaseResponse();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
            if (isValidate)
            {
                // Any positive count from the BLL means success. Zero or a negative count yields
                // "设置失败".
                int r = mSystemInfoBLL.SetWaitGetThumbnail(true);
                if (r > 0)
                {
                    resEntity.Status = ApiStatusCode.Status_Success;
                    resEntity.Message = "success";
                }
                else
                {
                    resEntity.Status = ApiStatusCode.Status_Err;
                    resEntity.Message = "设置失败";
                }
            }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion
        #region 开关 禁止注册
        public void ForbiddenReg()
        {
            JsonBaseResponse resEntity = new JsonBaseResponse();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
            string errcode = "";
            string errmsg = "";
            UserInfoModel userinfo = null;
            bool isMaster = false;
            if (isValidate)
            {
                //第一步，验证token是否有效
                userinfo = mUserInfoBLL.ValidateToken(1, request.Token, out isMaster, out errmsg, out errcode);
                // An empty errcode means the token was accepted, and IsAdmin becomes "1" or "0"
                // from isMaster. Otherwise isValidate blocks the later steps, and the BLL's error
                // values replace the response status and message.
                if (errcode == "")
                {
                    resEntity.IsAdmin = isMaster ? "1" : "0";
                }
                else
                {
                    isValidate = false;
                    resEntity.Status = errmsg;
                    resEntity.Message = errcode;
                }
            }
            if (isValidate)
            {
                // Reads the current registration flag. isOpen ends false only when
                // si_forbidden_reg is exactly "1", and stays true for any other value, including
                // null. This expects GetTop1Model to return a row, because modelSys is
                // dereferenced without a check.
                SystemInfoModel modelSys = mSystemInfoBLL.GetTop1Model();
                bool isOpen = true; 
                if(modelSys.si_forbidden_reg == "1")
                {
                    isOpen=false;
                }
                
                // Same rule as the other setters: a positive return means the update took effect.
                int r = mSystemInfoBLL.SetForbiddenReg(isOpen);
                if (r > 0)
                {
                    resEntity.Status = ApiStatusCode.Status_Success;
                    resEntity.Message = "success";
                }
                else
                {
                    resEntity.Status = ApiStatusCode.Status_Err;
                    resEntity.Message = "设置失败";
                }
            }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion

        #region 设置关机
        public void Shutdown()
        {
            JsonBaseResponse resEntity = new JsonBaseResponse();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
            string errcode = "";
            string errmsg = "";
            UserInfoModel userinfo = null;
            bool isMaster = false;
            if (isValidate)
            {
                //第一步，验证token是否有效
                userinfo = mUserInfoBLL.ValidateToken(-1, request.Token, out isMaster, out errmsg, out errcode);
                if (errcode == "")
                {
                    resEntity.IsAdmin = isMaster ? "1" : "0";
                }
                else
                {
                    isValidate = false;
                    resEntity.Status = errmsg;
                    resEntity.Message = errcode;
                }
            }
            // Rejects a valid token whose user is not a master. The check sits behind isValidate
            // because IsAdmin is only assigned after a successful token check.
            if (isValidate && resEntity.IsAdmin == "0")
            {
                isValidate = false;
                resEntity.Status = ApiStatusCode.Status_NoPermission;
                resEntity.Message = "无权操作";
            }
            if (isValidate)
            {
                // Passes 1 to the BLL. Success again depends on a positive return count.
                int r = mSystemInfoBLL.SetShutDown(1);
                if (r > 0)
                {
                    resEntity.Status = ApiStatusCode.Status_Success;
                    resEntity.Message = "success";
                }
                else
                {
                    resEntity.Status = ApiStatusCode.Status_Err;
                    resEntity.Message = "设置失败";
                }
            }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion

        #region 获取系统设置信息
        public void GetInfo()
        {
            JsonDetailResponse<SystemInfoModel> resEntity = new JsonDetailResponse<SystemInfoModel>();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
             // The row is fetched before validation and attached as it is, so the response reports
             // success even if the model comes back null.
             SystemInfoModel model = mSystemInfoBLL.GetTop1Model ();
            if (isValidate)
            {
                resEntity.obj = model;
                resEntity.Status = ApiStatusCode.Status_Success;
                resEntity.Message = "success";
            }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion
    }
}
