/*
 * Serves every user-account action through one POST endpoint. Post stores the request in the req
 * field, dispatches on req.Act to one handler, and returns whatever JSON that handler left in
 * _json; an Act with no matching branch returns the initial empty string. Most handlers validate
 * the bearer token through UserInfoBLL.ValidateToken and run checks gated by an isSuccess flag.
 * Each handler serializes one response object at the end. Actions that change passwords,
 * permissions, accounts or login state call FileAccessSessionStore.InvalidateUserSessions for the
 * affected user once they succeed.
 */
using Microsoft.AspNetCore.Mvc;
using CalteTra.Model;
using CalteTra.BLL;
using CalteTra.DAL;
using Newtonsoft.Json;
using CalteTra.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using System.Web;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CalteTra.Services;

/// <summary>
/// 用户控制器
/// </summary>
namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class UserInfoController : BearerControllerBase
    {
        private readonly IWebHostEnvironment _hostingEnvironment;

        private string _uploadPath = string.Empty;
        /// <summary>
        /// Carries the serialized response from the chosen handler back to Post. It starts empty,
        /// so an unmatched Act yields an empty body.
        /// </summary>
        private string _json = string.Empty;

        /// <summary>
        /// The BLL and DAL helpers below are all built in the constructor over the one injected
        /// data helper instance.
        /// </summary>
        private CalteTra.BLL.UserInfoBLL getObjBLL;
        private UserInfoDAL getObjDAL;
        private CalteTra.BLL.SystemInfoBLL systemInfoBLL;
        private PermissionListDAL permissionListDAL;

        private CalteTra.DAL.DataHelper20251029 _dataHelper;
        private readonly FileAccessSessionStore _fileAccessSessionStore;

        /// <summary>
        /// Holds the current request body. Handlers read it from here instead of taking it as a
        /// parameter.
        /// </summary>
        private UserInfoRequest req;


        public UserInfoController(IWebHostEnvironment env, CalteTra.DAL.DataHelper20251029 _dataHelper, FileAccessSessionStore fileAccessSessionStore)
        {
            _hostingEnvironment = env;
            _fileAccessSessionStore = fileAccessSessionStore;
            string wwwPath = _hostingEnvironment.WebRootPath;
            // The Picture folder under the web root matches the /Picture/ prefix that GetUserInfo
            // puts in front of background file names.
            _uploadPath = Path.Combine(wwwPath, "Picture");
            this._dataHelper = _dataHelper;
            getObjBLL = new UserInfoBLL(this._dataHelper);
            getObjDAL = new UserInfoDAL(this._dataHelper);
            permissionListDAL = new PermissionListDAL(this._dataHelper);
            systemInfoBLL = new SystemInfoBLL(this._dataHelper);
        }


        /// <summary>
        /// 请求入口
        /// </summary>
        [HttpPost]
        public string Post([FromBody] UserInfoRequest req)
        {
            // This must be assigned before dispatch, because every handler reads this.req.
            this.req = req;
            if (req.Act == Act.Get)
            {
                GetUserInfo();
            }
            else if (req.Act == Act.GetList)
            {
                GetList();
            }
            else if (req.Act == Act.Add)
            {
                Add();
            }
            else if (req.Act == Act.ResetPwd)
            {
                ResetPwd();
            }
            else if (req.Act == Act.ChangePwd)
            {
                ChangePwd();
            }
            else if (req.Act == Act.Login)
            {
                Login();
            }
            else if (req.Act == Act.LoginOut)
            {
                LoginOut();
            }
            else if (req.Act == Act.Reg)
            {
                Reg();
            }
            else if (req.Act == Act.SetPermission)
            {
                SetPermission();
            }
            else if (req.Act == Act.Delete)
            {
                Delete();
            }
            else if (req.Act == Act.ResetBg)
            {
                ResetBg();
            }
            return _json;
        }

        public void ResetBg()
        {
            // Clears the caller's website background. The token is validated first, then SetBg
            // writes an empty value for the caller's id. A positive row count is reported as
            // success, and zero or less as a reset error.
            JsonBaseResponse getR = new JsonBaseResponse();
            getR.Status = ApiStatusCode.Status_Err;
            getR.Message = "服务器处理出错！";

            bool isSuccess = true;
            string msg = string.Empty;
            UserInfoModel getModel;

            string actionCode = string.Empty;


            getModel = null;

            bool isAdmin = false;

            if (isSuccess == true)
            {
                // ValidateToken reports failure through msg and actionCode. An empty msg is
                // treated as a valid caller, and the admin flag is copied into the response.
                getModel = getObjBLL.ValidateToken(-1, BearerToken, out isAdmin, out actionCode, out msg);
                if (msg == string.Empty)
                {
                    getR.IsAdmin = isAdmin ? Conditions.Yes : Conditions.No;
                }
                else
                {
                    isSuccess = false;
                    getR.Status = actionCode;
                    getR.Message = msg;
                }
            }

            if (isSuccess == true)
            {

                // ui_id is a string on the model, hence the Convert.ToInt32 before the DAL call.
                int i = getObjDAL.SetBg(Convert.ToInt32(getModel.ui_id), string.Empty);
                if (i > 0)
                {
                    getR.Status = ApiStatusCode.Status_Success;
                    getR.Message = "重置成功！";
                }
                else
                {
                    getR.Status = ApiStatusCode.Status_Err_Status;
                    getR.Message = "重置错误！";
                }
            }
            _json = JsonConvert.SerializeObject(getR);

        }

        /// <summary>
        /// 获取管理员数据
        /// </summary>
        public void GetUserInfo()
        {
            // Returns the caller's own profile. A null user from ValidateToken ends in a re-login
            // status. A non-empty msg ends in actionCode and msg, but the masked profile is still
            // placed in obj. On success, admins also get the registration switch from system info,
            // phone-like names are masked, and a background URL is built.
            JsonDetailResponse<UserInfoModel> getR = new JsonDetailResponse<UserInfoModel>();
            getR.Status = ApiStatusCode.Status_Err;
            getR.Message = "服务器处理出错！";

            var getStringManage = new StringManage();

            bool isSuccess = true;
            string msg = string.Empty;
            UserInfoModel getModel;

            string actionCode = ApiStatusCode.Status_Err;

            getModel = null;

            bool isAdmin = true;

            if (isSuccess == true)
            {

                getModel = getObjBLL.ValidateToken(-1, BearerToken, out isAdmin, out actionCode, out msg);

                if (getModel == null)
                {
                    JiaMi getJieMi = new JiaMi();
                    // This fallback lookup runs, but isSuccess becomes false and obj is never set
                    // on this path, so the response carries only the re-login status.
                    getModel = getObjBLL.GetAdminModel();
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_Token_Err;
                    getR.Message = "请重新登录！";
                }
                else
                {
                    if (msg == string.Empty)
                    {
                        getR.IsAdmin = isAdmin ? Conditions.Yes : Conditions.No;
                    }
                    else
                    {
                        isSuccess = false;
                        getR.Status = actionCode;
                        getR.Message = msg;
                        if (getStringManage.IsPhone(getModel.ui_name))
                        {
                            // Masking keeps the first three characters, inserts four asterisks and
                            // resumes at index 7. For example, 12345678901 becomes 123****8901, so
                            // the result always stays the same length as an eleven-character
                            // input.
                            getModel.ui_name = getModel.ui_name.Substring(0, 3) + "****" + getModel.ui_name.Substring(7);
                        }
                        getR.obj = getModel;
                    }
                }
            }
            if (isSuccess == true)
            {
                if (isAdmin == true)
                {
                    SystemInfoModel systemInfo = systemInfoBLL.GetTop1Model();
                    // Only admins receive si_forbidden_reg, so the client can show the
                    // registration switch for them alone.
                    getModel.si_forbidden_reg = systemInfo.si_forbidden_reg;
                }
            }

            if (isSuccess == true)
            {
                if (getModel == null)
                {
                    getR.Status = ApiStatusCode.Status_Token_Err;
                    getR.Message = "请重新登录！";
                }
                else
                {
                    if (getStringManage.IsPhone(getModel.ui_name))
                    {
                        getModel.ui_name = getModel.ui_name.Substring(0, 3) + "****" + getModel.ui_name.Substring(7);
                    }
                    if (!string.IsNullOrEmpty(getModel.ui_website_bg))
                    {
                        // ui_website_bg holds a bare file name. The public path is the Picture
                        // folder that the constructor also resolves under the web root.
                        getModel.ui_website_bg_path = "/Picture/" + getModel.ui_website_bg;
                    }

                    getR.obj = getModel;
                    // The success status here is LoginStatus.LoginSuccess rather than
                    // ApiStatusCode.Status_Success. Clients checking this action must compare
                    // against that value.
                    getR.Status = LoginStatus.LoginSuccess;
                    getR.Message = "获取成功！";
                }

            }
            _json = JsonConvert.SerializeObject(getR);
        }



        /// <summary>
        /// 重置密码
        /// </summary>
        public void ResetPwd()
        {
            // The BLL returns an already serialized response, so success is detected by parsing it
            // back. Only then are the file-access sessions of req.UserId dropped.
            _json = getObjBLL.ResetPwd(req);
            if (IsSuccessResponse(_json))
            {
                _fileAccessSessionStore.InvalidateUserSessions(req.UserId);
            }
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        public void ChangePwd()
        {
            _json = getObjBLL.ChangePwd(req);
            if (IsSuccessResponse(_json))
            {
                // The request carries no user id for this action, so the account is looked up
                // again by req.Name. No sessions are invalidated if that lookup fails or ui_id is
                // not an integer.
                var currentUser = getObjBLL.GetTop1Model(req.Name ?? string.Empty);
                if (currentUser != null && int.TryParse(currentUser.ui_id, out int userId))
                {
                    _fileAccessSessionStore.InvalidateUserSessions(userId);
                }
            }
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        public void GetList()
        {
            // Admin-only listing of all users. A null user yields a token error carrying msg, and
            // a non-empty msg yields actionCode. A valid non-admin gets the no-permission status.
            JsonDataResponse<UserInfoModel> getR = new JsonDataResponse<UserInfoModel>();
            getR.Status = ApiStatusCode.Status_Err;
            getR.Message = "服务器处理出错！";

            bool isSuccess = true;
            string msg = string.Empty;
            UserInfoModel getModel;

            string actionCode = string.Empty;


            getModel = null;

            bool isAdmin = true;
            if (isSuccess == true)
            {
                getModel = getObjBLL.ValidateToken(1, BearerToken, out isAdmin, out actionCode, out msg);
                if (getModel == null)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_Token_Err;
                    getR.Message = msg;
                }
                else
                {
                    if (msg == string.Empty)
                    {
                        getR.IsAdmin = isAdmin ? Conditions.Yes : Conditions.No;
                    }
                    else
                    {
                        isSuccess = false;
                        getR.Status = actionCode;
                        getR.Message = msg;
                    }
                }
            }
            if (isSuccess == true)
            {
                // This relies on IsAdmin having been written in the success branch above. Failure
                // paths skip it through isSuccess.
                if (getR.IsAdmin == Conditions.No)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_NoPermission;
                    getR.Message = "非管理员无权执行此操作！";
                }
            }
            if (isSuccess == true)
            {

                List<UserInfoModel> list = getObjBLL.GetList();
                getR.Data = list;
                getR.Status = ApiStatusCode.Status_Success;
                getR.Message = "获取成功！";

            }
            _json = JsonConvert.SerializeObject(getR);
        }


        /// <summary>
        /// 用户注册
        /// </summary>
        public void Reg()
        {
            // Self-registration needs no token. Checks run in order: name, password, registration
            // switch and duplicate name. The password check still runs after an empty name, so
            // when both are empty the password message overwrites the name message.
            JsonBaseResponse getR = new JsonBaseResponse();
            getR.Status = RegStatus.RegFail;
            getR.Message = "服务器处理出错！";
            bool isSuccess = true;


            if (string.IsNullOrEmpty(req.Name) == true)
            {
                isSuccess = false;
                getR.Status = RegStatus.AccountErr;
                getR.Message = "请输入账户！";
            }

            //获取请求数据模块
            UserInfoModel getModel;
            JiaMi getJieMi = new JiaMi();
            string getTokenMd5Str = string.Empty;
            string getPwdMd5Str = string.Empty;

            if (string.IsNullOrEmpty(req.Pwd) == true)
            {
                isSuccess = false;
                getR.Status = RegStatus.PwdErr;
                getR.Message = "请输入密码！";
            }
            else
            {
                getPwdMd5Str = getJieMi.Pwd(req.Pwd);
                // The new account's token is 16 random bytes rendered as 32 uppercase hex
                // characters.
                getTokenMd5Str = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            }

            if (isSuccess == true)
            {
                SystemInfoModel systemInfo = systemInfoBLL.GetTop1Model();
                // When system info has registration forbidden, the request stops here before any
                // lookup or insert.
                if (systemInfo.si_forbidden_reg == Conditions.Yes)
                {
                    isSuccess = false;
                    getR.Status = RegStatus.ForbiddenReg;
                    getR.Message = "禁止注册！";
                }
            }



            if (isSuccess == true)
            {
                UserInfoModel getModelAddCompare = getObjBLL.GetTop1Model(req.Name);
                if (getModelAddCompare != null)
                {
                    isSuccess = false;
                    getR.Status = RegStatus.AccountErr;
                    getR.Message = "此账户已存在！";
                }
            }



            if (isSuccess == true)
            {

                List<UserInfoModel> list = getObjBLL.GetList();
                getModel = new UserInfoModel();
                getModel.ui_name = req.Name;
                getModel.ui_token = getTokenMd5Str;
                getModel.ui_pwd = getPwdMd5Str;
                // Only the first account ever registered gets permission id 1, and every later one
                // gets 2. With an empty user list the registrant receives 1, which Add below can
                // never assign.
                if (list.Count == 0)
                {
                    getModel.ui_permission_id = 1;
                }
                else
                {
                    getModel.ui_permission_id = 2;
                }

                int getI = getObjBLL.Add(getModel);
                if (getI > 0)
                {
                    getR.Status = ApiStatusCode.Status_Success;
                    getR.Message = "处理完成！";
                }
                else
                {
                    getR.Status = RegStatus.AccountErr;
                    // On insert failure, the message points to the configured admin value when it
                    // is set and falls back to a plain failure message otherwise.
                    var configuration = HttpContext.RequestServices.GetRequiredService<IConfiguration>();
                    var admin = configuration["admin"] ?? string.Empty;
                    getR.Message = string.IsNullOrWhiteSpace(admin) ? "注册失败！" : $"如需协助，请联系{admin}";
                }
            }

            _json = JsonConvert.SerializeObject(getR);
        }


        /// <summary>
        /// 新增
        /// </summary>
        public void Add()
        {
            // Creates an account on behalf of an admin. Unlike Reg, the password must be 6 to 16
            // characters drawn from letters, digits and the symbols in the pattern. The caller
            // must be a valid admin, permission id 1 is refused, and the requested permission must
            // exist.
            JsonBaseResponse getR = new JsonBaseResponse();
            getR.Status = ApiStatusCode.Status_Err;
            getR.Message = "服务器处理出错！";
            bool isSuccess = true;


            if (string.IsNullOrEmpty(req.Name) == true)
            {
                isSuccess = false;
                getR.Status = ApiStatusCode.Status_Err;
                getR.Message = "请输入账户！";
            }

            //获取请求数据模块
            UserInfoModel getModel;
            JiaMi getJieMi = new JiaMi();
            string getTokenMd5Str = string.Empty;
            string getPwdMd5Str = string.Empty;


            if (string.IsNullOrEmpty(req.Pwd) == true)
            {
                isSuccess = false;
                getR.Status = ApiStatusCode.Status_Err;
                getR.Message = "请输入密码！";
            }
            else if (req.Pwd.Length < 6)
            {
                isSuccess = false;
                getR.Status = ApiStatusCode.Status_Err;
                getR.Message = "密码必须为6-16位";
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(req.Pwd, @"^[A-Za-z\d,\.+*!@#$%^&*()_]{6,16}$"))
            {
                isSuccess = false;
                getR.Status = ApiStatusCode.Status_Err;
                getR.Message = "密码只能由数字和字母组成";
            }

            bool isAdmin = false;
            string msg = string.Empty;
            string actionCode = ApiStatusCode.Status_Err;
            if (isSuccess == true)
            {
                // Token validation runs only after input checks pass. A null user, a non-empty msg
                // and a non-admin are reported in that order of precedence.
                UserInfoModel currentUser = getObjBLL.ValidateToken(1, BearerToken, out isAdmin, out actionCode, out msg);
                if (currentUser == null)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_Token_Err;
                    getR.Message = "请重新登录！";
                }
                else if (msg != string.Empty)
                {
                    isSuccess = false;
                    getR.Status = actionCode;
                    getR.Message = msg;
                }
                else if (isAdmin == false)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_NoPermission;
                    getR.Message = "非管理员无权执行此操作！";
                }
            }

            if (isSuccess == true)
            {
                // Duplicate names are checked before the permission checks, so an existing name is
                // reported even when the requested permission is also invalid.
                UserInfoModel getModelAddCompare = getObjBLL.GetTop1Model(req.Name);
                if (getModelAddCompare != null)
                {
                    isSuccess = false;
                    getR.Status = RegStatus.AccountErr;
                    getR.Message = "此账户已存在！";
                }
            }

            if (isSuccess == true && req.PermissionId == 1)
            {
                isSuccess = false;
                getR.Status = ApiStatusCode.Status_Err;
                getR.Message = "不可添加系统管理员！";
            }

            if (isSuccess == true)
            {
                // A missing permission record stops the insert, so only permission ids present in
                // the permission list can be assigned.
                PermissionListModel getPermission = permissionListDAL.GetModel(req.PermissionId);
                if (getPermission == null)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_Err;
                    getR.Message = "未获取到权限信息！";
                }
            }

            if (isSuccess == true)
            {
                // The stored password value and the new token are produced only after every check
                // has passed.
                getPwdMd5Str = getJieMi.Pwd(req.Pwd);
                getTokenMd5Str = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

                List<UserInfoModel> list = getObjBLL.GetList();
                getModel = new UserInfoModel();
                getModel.ui_name = req.Name;
                getModel.ui_token = getTokenMd5Str;
                getModel.ui_pwd = getPwdMd5Str;
                getModel.ui_permission_id = req.PermissionId;

                int getI = getObjBLL.Add(getModel);
                if (getI > 0)
                {
                    getR.Status = ApiStatusCode.Status_Success;
                    getR.Message = "处理完成！";
                }
                else
                {
                    getR.Status = RegStatus.AccountErr;
                    getR.Message = "添加失败！";
                }
            }

            _json = JsonConvert.SerializeObject(getR);
        }

        /// <summary>
        /// 设置权限
        /// </summary>
        public void SetPermission()
        {
            // The BLL builds the response object itself. On success, sessions of req.UserId are
            // invalidated so sessions opened under the previous permission stop being used.
            JsonBaseResponse getR = getObjBLL.SetPermission(req);
            if (getR.Status == ApiStatusCode.Status_Success)
            {
                _fileAccessSessionStore.InvalidateUserSessions(req.UserId);
            }
            _json = JsonConvert.SerializeObject(getR);
        }



        /// <summary>
        /// 删除
        /// </summary>
        public void Delete()
        {
            // Same pattern as SetPermission: after a successful delete, the removed user's
            // file-access sessions are dropped.
            JsonBaseResponse getR = getObjBLL.Delete(req);
            if (getR.Status == ApiStatusCode.Status_Success)
            {
                _fileAccessSessionStore.InvalidateUserSessions(req.UserId);
            }
            _json = JsonConvert.SerializeObject(getR);
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        public void LoginOut()
        {
            // Logs out the bearer token. A zero return from the BLL is reported as failure. On
            // success, the file-access sessions of the validated user are dropped, keyed by that
            // user's ui_id.
            JsonBaseResponse getR = new JsonBaseResponse();
            getR.Status = RegStatus.RegFail;
            getR.Message = "服务器处理出错！";

            bool isSuccess = true;

            //获取请求数据模块
            UserInfoModel model;
            int getI = 0;

            bool isAdmin = true;
            string msg = string.Empty;
            string actionCode = ApiStatusCode.Status_Err;


            model = null;

            if (isSuccess == true)
            {
                // Only a null model stops logout here. A non-empty msg from ValidateToken does not
                // block it.
                model = getObjBLL.ValidateToken(-1, BearerToken, out isAdmin, out actionCode, out msg);
                if (model == null)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_Token_Err;
                    getR.Message = "请重新登录！";
                }
            }

            if (isSuccess == true)
            {

                getI = getObjBLL.LoginOut(BearerToken);

                if (getI == 0)
                {
                    getR.Status = ApiStatusCode.Status_Err;
                    getR.Message = "退出登录失败！";
                }
                else
                {
                    getR.Status = ApiStatusCode.Status_Success;
                    getR.Message = "退出登录成功！";
                    // ui_id is stored as a string. A non-numeric value simply skips session
                    // invalidation while the logout still reports success.
                    if (int.TryParse(model.ui_id, out int userId))
                    {
                        _fileAccessSessionStore.InvalidateUserSessions(userId);
                    }
                }
            }

            _json = JsonConvert.SerializeObject(getR);
        }

        /// <summary>
        /// Reads the Status property from a serialized response. Blank text, unparsable JSON,
        /// non-object JSON and any other status all count as failure.
        /// </summary>
        private static bool IsSuccessResponse(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(payload);
                return json.Value<string>("Status") == ApiStatusCode.Status_Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 登录接口
        /// </summary>
        public void Login()
        {
            // Logs a user in. Name and password are checked in turn, then the password is passed
            // through getJieMi.Pwd and a fresh random token is generated. Both go to the BLL's
            // Login, and a null result is reported as no such user.
            JsonDetailResponse<UserInfoModel> getR = new JsonDetailResponse<UserInfoModel>();

            getR.Status = RegStatus.RegFail;
            getR.Message = "服务器处理出错！";

            bool isSuccess = true;

            if (string.IsNullOrEmpty(req.Name) == true)
            {
                getR.Status = ApiStatusCode.Status_Err;
                getR.Message = "请输入账户！";
                isSuccess = false;
            }

            JiaMi getJieMi = new JiaMi();
            string getPwdMd5Str = string.Empty;
            string getTokenMd5Str = string.Empty;


            if (isSuccess == true)
            {
                if (string.IsNullOrEmpty(req.Pwd) == true)
                {
                    getR.Status = ApiStatusCode.Status_Err;
                    getR.Message = "请输入密码！";
                    isSuccess = false;
                }
                else
                {
                    getPwdMd5Str = getJieMi.Pwd(req.Pwd);
                    getTokenMd5Str = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                }
            }


            //获取请求数据模块
            UserInfoModel getModel = null;
            if (isSuccess == true)
            {
                getModel = getObjBLL.Login(req.Name, getPwdMd5Str, getTokenMd5Str);

                if (getModel == null)
                {
                    isSuccess = false;
                    getR.Status = ApiStatusCode.Status_Err;
                    getR.Message = "无此用户！";
                }
            }

            if (isSuccess == true)
            {
                // On success the whole user model is serialized into an HttpOnly sys_user cookie
                // that lasts 30 days. The same model is also returned in obj.
                Response.Cookies.Append("sys_user", JsonConvert.SerializeObject(getModel), new CookieOptions
                {
                    HttpOnly = true,
                    Secure = false,
                    SameSite = SameSiteMode.Lax,
                    Expires = DateTimeOffset.UtcNow.AddDays(30)
                });
                getR.obj = getModel;
                getR.Status = ApiStatusCode.Status_Success;
                getR.Message = "登录成功！";
            }

            _json = JsonConvert.SerializeObject(getR);
        }

    }
}
