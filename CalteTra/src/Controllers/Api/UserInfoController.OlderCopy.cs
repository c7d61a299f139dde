/*
 * Handles the user-account JSON API. A single POST endpoint reads the Act string and sends the
 * call to a handler for login, logout, registration, admin-only user creation and listing,
 * password reset and change, background reset, profile lookup, permission setting or deletion.
 * Post stores the body in the request field before calling a handler, and the handler leaves its
 * serialized reply in res, which Post returns. Handlers that need a signed-in user first call
 * UserInfoBLL.ValidateToken and treat a null user or a non-empty message as failure. The handlers
 * built here start from a generic error reply and pass through a chain of if (flag) stages, so
 * once a check fails the later stages are skipped.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using Newtonsoft.Json;
using CalteTra.Utils;
using Microsoft.AspNetCore.Hosting;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class UserInfoController : ControllerBase
    {

        string basePath = "";
        private readonly IWebHostEnvironment _env;
        UserInfoBLL mUserInfoBLL;
        UserInfoDAL mUserInfoDAL;
        SystemInfoBLL mSystemInfoBLL;
        PermissionListDAL mPermissionListDAL;
        DataHelper20251029 mDataHelper;
        /// <summary>
        /// Post assigns this on every call and the handlers read it. The handlers take no
        /// parameters, so they only work after Post has set this field.
        /// </summary>
        UserInfoRequest request;
        /// <summary>
        /// Reply text for the current call. It stays empty when Act matches no branch, and Post
        /// then returns an empty body.
        /// </summary>
        string res = "";

        /// <summary>
        /// Every business and data-access helper is built around the one injected
        /// DataHelper20251029 instance, so they all work through the same helper.
        /// </summary>
        public UserInfoController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            basePath = Path.Combine(_env.WebRootPath, "uploads"); ;
            mDataHelper = _dataHelper;
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
            mUserInfoDAL = new UserInfoDAL(mDataHelper);
            mPermissionListDAL = new PermissionListDAL(mDataHelper);
            mSystemInfoBLL = new SystemInfoBLL(mDataHelper);
        }

        [HttpPost]
        public string Post([FromBody] UserInfoRequest req)
        {
            request = req;

            // Act is compared exactly and case-sensitively, so a value such as "login" reaches no
            // handler and gets the empty reply.
            if (req.Act == "GetUserInfo")
            {
                GetUserInfo();
            }
            else if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "Add")
            {
                Add();
            }
            else if (req.Act == "ResetPwd")
            {
                ResetPwd();
            }
            else if (req.Act == "ChangePwd")
            {
                ChangePwd();
            }
            else if (req.Act == "Login")
            {
                Login();
            }
            else if (req.Act == "LoginOut")
            {
                LoginOut();
            }
            else if (req.Act == "Reg")
            {
                Reg();
            }
            else if (req.Act == "SetPermission")
            {
                SetPermission();
            }
            else if (req.Act == "Delete")
            {
                Delete();
            }
            else if (req.Act == "ResetBg")
            {
                ResetBg();
            }
            return res;
        }
        /// <summary>
        /// Clears the caller's website background by writing an empty value through SetBg for the
        /// user id from the validated token. A row count above zero is reported as success.
        /// </summary>
        public void ResetBg()
        {
            #region 接口集
            //请求：{"act":"ResetBg","token":""}
            //回复 1：{"Status":"0","IsAdmin":"1/0"}
            //回复 2：{"Status":"401/403/（错误码）","Message":"错误信息"}
            #endregion
            JsonBaseResponse resObj = new JsonBaseResponse();
            resObj.Status = ApiStatusCode.Status_Err;
            resObj.Message = "参数错误";
            bool flag = true;
            string message = "";
            string status = "";
            UserInfoModel userInfoModel = null;
            bool IsAdmin = false;
            if (flag)
            {
                // This check and the ones in GetUserInfo and LoginOut pass -1 as the first
                // argument, while GetList, Add and the voice controller pass 1. A non-empty
                // message is the failure signal, and then the status and message from
                // ValidateToken are copied into the reply.
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out message);
                if (message == "")
                {
                    resObj.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    resObj.Status = status;
                    resObj.Message = message;
                }
            }
            if (flag)
            {
                int n = mUserInfoDAL.SetBg(Convert.ToInt32(userInfoModel.ui_id), "");
                if (n > 0)
                {
                    resObj.Status = ApiStatusCode.Status_Success;
                    resObj.Message = "success";
                }
                else
                {
                    resObj.Status = ApiStatusCode.Status_Err_Status;
                    resObj.Message = "重命名失败";
                }
            }
            res = JsonConvert.SerializeObject(resObj);
        }
        public void GetUserInfo()
        {
            #region 接口集
            //请求：{"act":"GetUserInfo","token":""}
            //回复 1：{"Status":"0","IsAdmin":"1/0"}
            //回复 2：{"Status":"401/403/（错误码）","Message":"错误信息"}
            #endregion
            StringManage stringManage = new StringManage();
            // Returns the caller's profile. When the token resolves to no user, the reply is a
            // token error with no obj, and the client has to log in again.
            JsonDetailResponse<UserInfoModel> resObj = new JsonDetailResponse<UserInfoModel>();
            resObj.Status = ApiStatusCode.Status_Err;
            resObj.Message = "参数错误";
            bool flag = true;
            string message = "";
            string status = "";
            UserInfoModel userInfoModel = null;
            bool IsAdmin = true;
            if (flag)
            {
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out message);
                if(userInfoModel == null)
                {
                    JiaMi jiaMi = new JiaMi();
                    userInfoModel = mUserInfoBLL.GetAdminModel();
                    flag = false;//如果上面userInfoModel为空则需要重新登录
                    resObj.Status = ApiStatusCode.Status_Token_Err;
                    resObj.Message = "账号或密码错误";
                }
                else if (message == "")
                {
                    resObj.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    resObj.Status = status;
                    resObj.Message = message;
                    // Names that look like phone numbers are masked before they are returned:
                    // "13812345678" becomes "138" + "****" + "5678", that is "138****5678".
                    if (stringManage.IsPhone(userInfoModel.ui_name))
                    {
                        userInfoModel.ui_name = userInfoModel.ui_name.Substring(0, 3) + "****" + userInfoModel.ui_name.Substring(7);
                    }
                    resObj.obj = userInfoModel;
                }
            }
            if (flag)
            {
                if (IsAdmin)
                {
                    // Only admins get si_forbidden_reg copied from the first system settings row
                    // onto their profile. Other users' profiles leave that field as loaded.
                    SystemInfoModel systemInfoModel = mSystemInfoBLL.GetTop1Model();
                    userInfoModel.si_forbidden_reg = systemInfoModel.si_forbidden_reg;
                }
            }
            if (flag)
            {
                if (userInfoModel == null)
                {
                    resObj.Status = ApiStatusCode.Status_Token_Err;
                    resObj.Message = "账号或密码错误";
                }
                else
                {
                    if (stringManage.IsPhone(userInfoModel.ui_name))
                    {
                        userInfoModel.ui_name = userInfoModel.ui_name.Substring(0, 3) + "****" + userInfoModel.ui_name.Substring(7);
                    }
                    // The stored background value is turned into a web path by prefixing it:
                    // "/bg1.jpg" becomes "/uploads/bg1.jpg". An empty value leaves
                    // ui_website_bg_path unset.
                    if (!string.IsNullOrEmpty(userInfoModel.ui_website_bg))
                    {
                        userInfoModel.ui_website_bg_path = "/uploads" + userInfoModel.ui_website_bg;
                    }
                    resObj.obj = userInfoModel;
                    // Success here is reported with LoginStatus.LoginSuccess, not the
                    // ApiStatusCode.Status_Success the other handlers use.
                    resObj.Status = LoginStatus.LoginSuccess;
                    resObj.Message = "success";
                }
            }
            res = JsonConvert.SerializeObject(resObj);

        }
        /// <summary>
        /// UserInfoBLL does the password reset and returns the finished JSON reply, which is stored
        /// as is.
        /// </summary>
        public void ResetPwd()
        {
            #region 接口集
            //请求：{"act":"ResetPwd","token":"","user_info":"admin","pwd":""}
            //回复：{"Status":"sef（状态码）","Message":""}
            #endregion
            res = mUserInfoBLL.ResetPwd(request);
        }
        /// <summary>
        /// The password change is likewise handled by the BLL, which returns the reply string.
        /// </summary>
        public void ChangePwd()
        {
            #region 接口集
            //请求：{"act":"ChangePwd","token":"","user_info":"admin","pwd_old":"","pwd_new":""}
            //回复：{"Status":"sef（状态码）","Message":""}
            #endregion
            res = mUserInfoBLL.ChangePwd(request);
        }
        public void GetList()
        {
            #region 接口集
            //请求：{"act":"GetList","token":"","pageindex":"1","pagesize":"15"}
            //回复：{"Status":"sef（状态码）","Message":"","total":"125","obj":[{}]}
            #endregion
            JsonDataResponse<UserInfoModel> resObj = new JsonDataResponse<UserInfoModel>();
            resObj.Status = ApiStatusCode.Status_Err;
            resObj.Message = "参数错误";
            bool flag = true;
            string message = "";
            string status = "";
            UserInfoModel userInfoModel = null;
            bool IsAdmin = true;
            if (flag)
            {
                // The listing is admin-only. IsAdmin text is written only when validation fully
                // succeeds, so the stage below sees either "1" or "0".
                userInfoModel = mUserInfoBLL.ValidateToken(1, request.Token, out IsAdmin, out status, out message);
                if (userInfoModel == null)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Token_Err;
                    resObj.Message = message;
                }
                else if (message == "")
                {
                    resObj.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    resObj.Status = status;
                    resObj.Message = message;
                }
            }
            if (flag)
            {
                // A validated non-admin is refused with Status_NoPermission before any user data
                // is read.
                if (resObj.IsAdmin == "0")
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_NoPermission;
                    resObj.Message = "无权操作";
                }
            }
            if (flag)
            {
                List<UserInfoModel> lst = mUserInfoBLL.GetList();
                resObj.Data = lst;
                resObj.Status = ApiStatusCode.Status_Success;
                resObj.Message = "success";
            }
            res = JsonConvert.SerializeObject(resObj);
        }
        public void Reg()
        {
            #region 接口集
            //请求：{"act":"Reg","initPermission":"0","name":"","pwd":"","remark":""}
            //回复：{"Status":"sef（状态码）","Message":"状态说明"}
            #endregion
            JsonBaseResponse resObj = new JsonBaseResponse();
            resObj.Status = RegStatus.RegFail;
            resObj.Message = "参数错误";
            bool flag = true;
            #region 参数校验
            //不能为空
            if (string.IsNullOrEmpty(request.Name))
            {
                flag = false;
                resObj.Status = RegStatus.AccountErr;
                resObj.Message = "用户名不能为空";
            }
            JiaMi jiaMi = new JiaMi();
            string pwd = "";
            string token = "";
            // The name and password checks both run, so when both are empty the password message,
            // which is set last, is the one returned.
            if (string.IsNullOrEmpty(request.Pwd))
            {
                flag = false;
                resObj.Status = RegStatus.PwdErr;
                resObj.Message = "密码不能为空";
            }
            else
            {
                // The password is stored only in its JiaMi.Pwd form. The new token is 16 random
                // bytes, which Convert.ToHexString turns into 32 uppercase hex characters.
                pwd = jiaMi.Pwd(request.Pwd);
                token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            }

            #endregion


            if (flag)
            {
                // Registration is refused only when the first system settings row has
                // si_forbidden_reg equal to "1". Any other value allows it.
                SystemInfoModel systemInfoModel = mSystemInfoBLL.GetTop1Model();
                //禁止注册
                if (systemInfoModel.si_forbidden_reg == "1")
                {
                    flag = false;
                    resObj.Status = RegStatus.ForbiddenReg;
                    resObj.Message = "禁止注册！请联系管理员开通注册功能！";
                }
            }
            //校验登录用户名是否存在
            if (flag)
            {
                // User names must be unique: any existing user that GetTop1Model finds under the
                // requested name stops the registration.
                UserInfoModel userInfoModel1 = mUserInfoBLL.GetTop1Model(request.Name);
                if (userInfoModel1 != null)
                {
                    flag = false;
                    resObj.Status = RegStatus.AccountErr;
                    resObj.Message = "用户名已存在";
                }
            }
            if (flag)
            {
                List<UserInfoModel> lst = mUserInfoBLL.GetList();
                UserInfoModel userInfoModel1 = new UserInfoModel();
                userInfoModel1.ui_name = request.Name;
                userInfoModel1.ui_token = token;
                userInfoModel1.ui_pwd = pwd;
                //若尚无任何用户则为管理员账户
                if(lst.Count == 0)
                {
                    userInfoModel1.ui_permission_id = 1;
                }
                else
                {
                    userInfoModel1.ui_permission_id = 2;
                }
                // A row count above zero from Add means the user was stored. Zero is reported with
                // RegStatus.AccountErr.
                int n = mUserInfoBLL.Add(userInfoModel1);
                if (n > 0)
                {
                    resObj.Status = ApiStatusCode.Status_Success;
                    resObj.Message = "success";
                }
                else
                {
                    resObj.Status = RegStatus.AccountErr;
                    resObj.Message = "注册失败，请联系管理员 微信:site_support_demo";
                }
            }
            res = JsonConvert.SerializeObject(resObj);
            
        }
        public void Add()
        {
            #region 接口集
            //请求：{"act":"Add","token":"","permission_id":"","name":"","pwd":""}
            //回复：{"Status":"sef（状态码）","Message":"状态说明"}
            #endregion
            JsonBaseResponse resObj = new JsonBaseResponse();
            resObj.Status = ApiStatusCode.Status_Err;
            resObj.Message = "参数错误";
            bool flag = true;
            #region 参数校验
            //不能为空
            if (string.IsNullOrEmpty(request.Name))
            {
                flag = false;
                resObj.Status = ApiStatusCode.Status_Err;
                resObj.Message = "用户名不能为空";
            }
            JiaMi jiaMi = new JiaMi();
            string pwd = "";
            string token = "";
            if (string.IsNullOrEmpty(request.Pwd))
            {
                flag = false;
                resObj.Status = ApiStatusCode.Status_Err;
                resObj.Message = "密码不能为空";
            }
            else if(request.Pwd.Length < 6)
            {
                flag = false;
                resObj.Status = ApiStatusCode.Status_Err;
                resObj.Message = "密码长度必须为6位或以上";
            }
            else if (!Regex.IsMatch(request.Pwd, @"^(?=.*[a-zA-Z])(?=.*\d).+$"))
            {
                flag = false;
                resObj.Status = ApiStatusCode.Status_Err;
                resObj.Message = "密码必须包含字母和数字的组合";
            }

            #endregion
            //校验Token及管理员权限
            if (flag)
            {
                string message = "";
                string status = "";
                bool IsAdmin = false;
                // The token and admin checks run only after input validation, so a malformed
                // request gets the input error even without a valid token.
                UserInfoModel userInfoModel = mUserInfoBLL.ValidateToken(1, request.Token, out IsAdmin, out status, out message);
                if (userInfoModel == null)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Token_Err;
                    resObj.Message = message;
                }
                else if (message != "")
                {
                    flag = false;
                    resObj.Status = status;
                    resObj.Message = message;
                }
                else if (!IsAdmin)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_NoPermission;
                    resObj.Message = "无权操作";
                }
            }
            //校验登录用户名是否存在
            if (flag)
            {
                UserInfoModel userInfoModel1 = mUserInfoBLL.GetTop1Model(request.Name);
                if (userInfoModel1 != null)
                {
                    flag = false;
                    resObj.Status = RegStatus.AccountErr;
                    resObj.Message = "用户名已存在";
                }
            }
            if (flag)
            {
                // Permission id 1 is refused. Together with the existence check below, only ids
                // found in the permission list other than 1 can be assigned.
                if(request.PermissionId == 1)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Err;
                    resObj.Message = "禁止添加管理员账号";
                }
            }
            //校验权限是否存在
            if (flag)
            {
                PermissionListModel PermissionListModel = mPermissionListDAL.GetModel(request.PermissionId);
                if (PermissionListModel == null)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Err;
                    resObj.Message = "权限不存在";
                }
            }
            if (flag)
            {
                // The password form and the random token are produced only after every check has
                // passed. They are made the same way as in Reg.
                pwd = jiaMi.Pwd(request.Pwd);
                token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                List<UserInfoModel> lst = mUserInfoBLL.GetList();
                UserInfoModel userInfoModel1 = new UserInfoModel();
                userInfoModel1.ui_name = request.Name;
                userInfoModel1.ui_token = token;
                userInfoModel1.ui_pwd = pwd;
                userInfoModel1.ui_permission_id = request.PermissionId;
                int n = mUserInfoBLL.Add(userInfoModel1);
                if (n > 0)
                {
                    resObj.Status = ApiStatusCode.Status_Success;
                    resObj.Message = "success";
                }
                else
                {
                    resObj.Status = RegStatus.AccountErr;
                    resObj.Message = "添加失败";
                }
            }
            res = JsonConvert.SerializeObject(resObj);
        }
        /// <summary>
        /// The BLL builds the whole response object for permission changes, and this handler only
        /// serializes it.
        /// </summary>
        public void SetPermission()
        {
            //{"act":"SetPermission","permission_id":"","user_ids":""}
            JsonBaseResponse resObj = mUserInfoBLL.SetPermission(request);
            res = JsonConvert.SerializeObject(resObj);
        }
        /// <summary>
        /// Deletion is handled the same way: the BLL returns the response object and it is
        /// serialized here.
        /// </summary>
        public void Delete()
        {
            //{"act":"Delete","token","user_ids":""}
            JsonBaseResponse resObj = mUserInfoBLL.Delete(request);
            res = JsonConvert.SerializeObject(resObj);
        }
        public void LoginOut()
        {
            #region 接口集
            //请求：{"act":"LoginOut","token":""}
            //回复：{"Status":"sef（状态码）","Message":"状态说明"}
            #endregion
            JsonBaseResponse resObj = new JsonBaseResponse();
            resObj.Status = RegStatus.RegFail;
            resObj.Message = "参数错误";
            bool flag = true;
            string message = "";
            string status = "";
            UserInfoModel userInfoModel = null;
            //校验Token是否存在，是否正确
            bool IsAdmin = true;
            if (flag)
            {
                // Only a null user stops the logout here. A non-empty validation message does not.
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out message);
                if (userInfoModel == null)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Token_Err;
                    resObj.Message = "账号或密码错误";
                }
            }
            if (flag)
            {
                // The raw token goes to UserInfoBLL.LoginOut. Zero affected rows is reported as a
                // failure.
                int n = mUserInfoBLL.LoginOut(request.Token);
                if (n == 0)
                {
                    resObj.Status = ApiStatusCode.Status_Err;
                    resObj.Message = "设置失败";
                }
                else
                {
                    resObj.Status = ApiStatusCode.Status_Success;
                    resObj.Message = "success";
                }
            }
            res = JsonConvert.SerializeObject(resObj);
        }
        public void Login()
        {
            #region 接口集
            //请求：{"act":"Login","name":"","pwd":""}
            //回复：{"Status":"sef（状态码）","Message":"状态说明"}
            #endregion
            JsonDetailResponse<UserInfoModel> resObj = new JsonDetailResponse<UserInfoModel>();
            resObj.Status = RegStatus.RegFail;
            resObj.Message = "参数错误";
            bool flag = true;
            #region 参数校验
            //不能为空
            if (string.IsNullOrEmpty(request.Name))
            {
                resObj.Status = ApiStatusCode.Status_Err;
                resObj.Message = "用户名不能为空";
                flag = false;
            }
            JiaMi jiaMi = new JiaMi();
            string pwd = "";
            string token = "";
            // The password is checked only when the name passed, so the first missing field
            // decides the message.
            if (flag)
            {
                if (string.IsNullOrEmpty(request.Pwd))
                {
                    resObj.Status = ApiStatusCode.Status_Err;
                    resObj.Message = "密码不能为空";
                    flag = false;
                }
                else
                {
                    pwd = jiaMi.Pwd(request.Pwd);
                    // A fresh 32-hex-character token is made before the credentials are checked.
                    // It is passed to UserInfoBLL.Login together with the JiaMi.Pwd form of the
                    // password, never the plain text.
                    token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                }
            }
            #endregion

            UserInfoModel userInfoModel = null;
            if (flag)
            {
                userInfoModel = mUserInfoBLL.Login(request.Name, pwd, token);
                // A null result covers both an unknown name and a wrong password, and the two
                // share one message.
                if (userInfoModel == null)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Err;
                    resObj.Message = "账户或密码错误";
                }
            }
            if (flag)
            {
                CookieOptions cookie = new CookieOptions
                {
                    HttpOnly = true,              // 前端 JS 无法访问
                    Secure = false,                // 允许非 HTTPS 传输
                    SameSite = SameSiteMode.Lax,
                    Expires = DateTimeOffset.UtcNow.AddDays(30) // 设置过期时间
                };

                // The logged-in user model is serialized to JSON and stored in a cookie named
                // UserInfo that expires in 30 days. The same model is also returned in obj.
                Response.Cookies.Append("UserInfo", JsonConvert.SerializeObject(userInfoModel), cookie);
                resObj.obj = userInfoModel;
                resObj.Status = ApiStatusCode.Status_Success;
                resObj.Message = "success";
            }
            res = JsonConvert.SerializeObject(resObj);

        }
        

    }
}
