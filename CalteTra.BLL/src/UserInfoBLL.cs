/*
 * Applies the account rules on top of UserInfoDAL and PermissionListDAL: it sets a user's
 * permission, resets or changes a password, and deletes a user, plus pass-throughs for login,
 * logout and lookups. The admin operations run a chain of checks guarded by isContinue, where the
 * first failing check sets Status and Message and every later step is skipped, so the response
 * reports only that first failure. Each one resolves the caller through ValidateToken with
 * permission id 1 before acting. ResetPwd and ChangePwd return the response serialized to JSON,
 * while SetPermission and Delete return the object itself.
 */
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace CalteTra.BLL;
public class UserInfoBLL {
    private DataHelper20251029 dataHelper;
    private UserInfoDAL mUserInfoDAL;
    private PermissionListDAL mPermissionListDAL;
    public UserInfoBLL(DataHelper20251029 mdataHelper)
    {
        dataHelper = mdataHelper;
        mUserInfoDAL = new UserInfoDAL(dataHelper);
        mPermissionListDAL = new PermissionListDAL(dataHelper);
    }


    public int Add(UserInfoModel mUserInfoModel) {
        return mUserInfoDAL.Add(mUserInfoModel);
    }
    /// <summary>
    /// Gives a non-administrator user a non-administrator permission; on success Status is Success,
    /// otherwise Status and Message describe the first check that failed.
    /// </summary>
    public JsonBaseResponse SetPermission(UserInfoRequest request) {
        bool isContinue = true;
        JsonBaseResponse tempResponse = new JsonBaseResponse();

        if (isContinue) {
            if (request.UserId <= 0) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "请选择用户";
            }
        }
        if (isContinue) {
            if (request.PermissionId <= 0) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "请选择权限";
            }
        }
        String ErrStatus = "";String ErrMessage = "";
        bool tempIsAdmin = true;
        if (isContinue) {
            // The out arguments bind by position to ValidateToken's ErrStatus and then ErrMessage,
            // so the local ErrStatus receives the message text, which is empty only when the
            // access check passed and is shown as Message otherwise.
            if (ValidateToken(1, request.BearerToken,out tempIsAdmin
                ,out ErrMessage,out ErrStatus) == null) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Token_Err;
                tempResponse.Message = "账号或密码错误";
            } else if (ErrStatus == "") {
                tempResponse.IsAdmin = tempIsAdmin ? "1" : "0";
            } else {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = ErrStatus;
            }
        }
        UserInfoModel targetModel = null;
        if (isContinue) {
            targetModel = this.mUserInfoDAL.GetModelWithId(request.UserId);
            if (targetModel == null) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "设置的用户不存在";
            } else {
                // ui_id is a string; "1" is the administrator id that ValidateToken also uses to
                // set IsAdmin.
                if (targetModel.ui_id == "1") {
                    isContinue = false;
                    tempResponse.Status = ApiStatusCode.Status_Err;
                    tempResponse.Message = "不能给管理员设置权限！";
                }
            }
        }
        PermissionListModel perModel = null;
        if (isContinue) {
            perModel = this.mPermissionListDAL.GetModel(request.PermissionId);
            if (perModel == null) {
                 
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "权限信息不存在";
            } else {
                // Permission id 1 is the one ValidateToken(1, …) requires, so assigning it would
                // let this user pass that check.
                if (perModel.pl_id == 1) {
                    isContinue = false;
                    tempResponse.Status = ApiStatusCode.Status_Err;
                    tempResponse.Message = "禁止设置为管理员权限";
                }
            }
        }
        if (isContinue) {
            // A zero row count from the DAL is the only failure reported at this step; converting
            // the string ui_id throws if it is not numeric.
            if (this.mUserInfoDAL.SetPermission(System.Convert.ToInt32(targetModel.ui_id), perModel.pl_id) == 0) {
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "设置用户权限失败";
            } else {
                tempResponse.Status = ApiStatusCode.Status_Success;
                tempResponse.Message = "设置成功";                

            }
        }
        return tempResponse;
    }
    /// <summary>
    /// 管理员重置用户密码（重置为默认密码 a123456）
    /// 只允许管理员操作，防止非授权用户重置他人密码
    /// </summary>
    public string ResetPwd(UserInfoRequest request) {
        int userId = request.UserId;
        JsonBaseResponse ret = new JsonBaseResponse();
        ret.Status = ApiStatusCode.Status_Err;
        ret.Message = "参数错误";

        bool isContinue = true;
        // 1. 校验参数
        if (userId <= 0) {
            isContinue = false;
            ret.Status = ApiStatusCode.Status_Err;
            ret.Message = "用户ID不正确";
        } else if (this.mUserInfoDAL.GetModelWithId(userId) == null) {
            isContinue = false;
            ret.Status = ApiStatusCode.Status_Err;
            ret.Message = "用户不存在";
        }

        // 2. 验证操作者身份（必须是管理员）
        String ErrStatus = "";
        String ErrMessage = "";
        bool tempIsAdmin = true;
        if (isContinue) {
            if (ValidateToken(1, request.BearerToken, out tempIsAdmin, out ErrMessage, out ErrStatus) == null) {
                isContinue = false;
                ret.Status = ApiStatusCode.Status_Token_Err;
                ret.Message = "账号或密码错误";
            } else if (ErrStatus == "") {
                ret.IsAdmin = tempIsAdmin ? "1" : "0";
            } else {
                isContinue = false;
                ret.Status = ApiStatusCode.Status_Err;
                ret.Message = ErrStatus;
            }
        }

        // 3. 只允许管理员操作
        if (isContinue && ret.IsAdmin == "0") {
            isContinue = false;
            ret.Status = ApiStatusCode.Status_NoPermission;
            ret.Message = "无权操作";
        }

        // 4. 执行重置
        if (isContinue) {
            string defaultPwd = "a123456";
            // 创建JiaMi工具类实例以访问其Pwd方法
            JiaMi jiaMiInstance = new JiaMi();
            // The default goes through the same JiaMi.Pwd transform that ChangePwd applies to the
            // old password before Login, so ChangePwd can later verify it.
            string encryptedPwd = jiaMiInstance.Pwd(defaultPwd);
            int affected = this.mUserInfoDAL.ResetPwd(userId, encryptedPwd);
             
            if (affected > 0) {
                ret.Status = ApiStatusCode.Status_Success;
                ret.Message = "success";                
            } else {
                ret.Status = ApiStatusCode.Status_Err;
                // Both out values are empty once the token check has passed, so a failed update
                // returns an error status with an empty message.
                ret.Message = ErrMessage;
            }
        }
        return JsonConvert.SerializeObject(ret);
    }

    /// <summary>
    /// Returns an empty string when the password is acceptable, otherwise the message to show: 6–20
    /// characters with at least one ASCII letter and one \d digit; e.g. "abc123" passes, "abcdef"
    /// fails the pattern and "a1b2" fails on length.
    /// </summary>
    public static string ValidateNewPassword(string password) {
        if (string.IsNullOrEmpty(password)) return "新密码不能为空。";
        if (password.Length < 6 || password.Length > 20) return "新密码长度需为6–20位。";
        return Regex.IsMatch(password, @"^(?=.*[a-zA-Z])(?=.*\d).+$")
            ? ""
            : "新密码必须同时包含字母和数字。";
    }

    /// <summary>
    /// 修改密码
    /// 修改用户密码
    /// </summary>
    public string ChangePwd(UserInfoRequest request) {
        int userId = request.UserId;

        JsonBaseResponse ret = new JsonBaseResponse();
        ret.Status = ApiStatusCode.Status_Err;
        ret.Message = "参数错误";
        bool isContinue = true;
        if (isContinue && string.IsNullOrEmpty(request.OldPwd)) {
            isContinue = false;
            ret.Status = ApiStatusCode.Status_Err;
            ret.Message = "旧密码不能为空";
        }
        if (isContinue) {
            var passwordValidationMessage = ValidateNewPassword(request.NewPwd);
            if (passwordValidationMessage.Length != 0) {
                isContinue = false;
                ret.Message = passwordValidationMessage;
            }
        }
        string ErrMessage = "";
        UserInfoModel userModel = null;
        if (isContinue) {
            string tempPwd = request.OldPwd;
            // 验证旧密码
            JiaMi jiaMiInstance = new JiaMi(); // 创建JiaMi工具类实例以访问其Pwd方法
            tempPwd = jiaMiInstance.Pwd(tempPwd);
            // The old password is checked by logging in with request.Name, the transformed value
            // and an empty token; request.UserId is not used, and the account changed below is the
            // one Login returns.
            userModel = this.mUserInfoDAL.Login(request.Name, tempPwd, "");
            if (userModel == null) {
                isContinue = false;
                ret.Status = ApiStatusCode.Status_Token_Err;
                ret.Message = "旧密码不正确";                
            }
        }
        if (isContinue) {
            string tempPwd = request.NewPwd;
            JiaMi jiaMiInstance = new JiaMi();
            tempPwd = jiaMiInstance.Pwd(tempPwd);
            if (this.mUserInfoDAL.ResetPwd(System.Convert.ToInt32(userModel.ui_id), tempPwd) > 0) {
                ret.Status = ApiStatusCode.Status_Success;
                ret.Message = "success";                
            } else {
                ret.Status = ApiStatusCode.Status_Err;
                ret.Message = ErrMessage;
            }
        }
        return JsonConvert.SerializeObject(ret);
    }
    public JsonBaseResponse Delete(UserInfoRequest request) {
        bool isContinue = true;
        JsonBaseResponse tempResponse = new JsonBaseResponse();
        if (isContinue) {
            if (request.UserId <= 0) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "用户ID不能为空";
            }
        }
        // The administrator account id 1 is refused before any token check.
        if (isContinue && request.UserId == 1) {
            isContinue = false;
            tempResponse.Status = ApiStatusCode.Status_Err;
            tempResponse.Message = "禁止删除管理员账号";
        }
        String ErrStatus = "";String ErrMessage = "";
        bool tempIsAdmin = true;
        if (isContinue) {
            if (ValidateToken(1, request.BearerToken, out tempIsAdmin
                , out ErrMessage, out ErrStatus) == null) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Token_Err;
                tempResponse.Message = "账号或密码错误";
            } else if (ErrStatus == "") {
                tempResponse.IsAdmin = tempIsAdmin ? "1" : "0";
            } else {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = ErrStatus;
            }
        }
        // Deleting needs both permission id 1 from ValidateToken and the administrator ui_id "1".
        if (isContinue && tempResponse.IsAdmin == "0") {
            isContinue = false;
            tempResponse.Status = ApiStatusCode.Status_NoPermission;
            tempResponse.Message = "无权操作";
        }
        if (isContinue) {
            var deleteUser = this.mUserInfoDAL.GetModelWithId(request.UserId);
            if (deleteUser == null) {
                isContinue = false;
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "删除的用户不存在";
            }
        }
        if (isContinue) {
            if (this.mUserInfoDAL.Delete(System.Convert.ToInt32(request.UserId)) == 0) {
                tempResponse.Status = ApiStatusCode.Status_Err;
                tempResponse.Message = "删除用户失败";
            } else {
                tempResponse.Status = ApiStatusCode.Status_Success;
                tempResponse.Message = "sucess";

            }
        }
        return tempResponse;
    }

    public int ResetManagerCount(string name, String pwd, string token) {
        return mUserInfoDAL.ResetManagerCount(name, pwd, token);
    }
    public UserInfoModel GetTop1Model(String ui_name="") {
        return mUserInfoDAL.GetTop1Model(ui_name);
    }

    /// <summary>
    /// 按 ui_id 查找用户。
    /// </summary>
    public UserInfoModel GetModelWithId(int userId) {
        return mUserInfoDAL.GetModelWithId(userId);
    }

    /// <summary>
    /// 获取本电脑绑定的管理员账号。
    /// </summary>
    public UserInfoModel GetAdminModel() {
        return mUserInfoDAL.GetAdminModel();
    }

    /// <summary>
    /// ChangePwd calls Login with a password that has already been through JiaMi.Pwd.
    /// </summary>
    public UserInfoModel Login(String ui_name, String ui_pwd, String ui_token) {
        return mUserInfoDAL.Login( ui_name,  ui_pwd,  ui_token);
    }
    public int LoginOut(String ui_token) {
        return mUserInfoDAL.LoginOut(ui_token);
    }
    public UserInfoModel GetModel(String Token) {
        return mUserInfoDAL.GetModel(Token);
    }
    public List<UserInfoModel> GetList() {
        return mUserInfoDAL.GetList();
    }
    /// <summary>
    /// Resolves Token to a user and grades access: no user gives a token error, permission 2 is
    /// always refused, and a positive PermissionId must equal the user's permission exactly, while
    /// 0 or less skips that check. The user is returned even when access is refused, so callers
    /// must test ErrStatus as well as null; e.g. a user with permission 3 called with PermissionId
    /// 1 comes back non-null with NoPermission.
    /// </summary>
    public UserInfoModel ValidateToken(int PermissionId, String Token, out bool IsAdmin,
                                            out String ErrStatus, out String ErrMessage) {
        IsAdmin = false;
        ErrStatus = "";
        ErrMessage = "";

        if (string.IsNullOrEmpty(Token))
            Token = "";
        UserInfoModel userModel = GetModel(Token);
        if (userModel == null) {
            ErrStatus = ApiStatusCode.Status_Token_Err;
            ErrMessage = "请登录后操作 错误码：1003";                
        } else {
            if (userModel.ui_id == "1") {
                IsAdmin = true;
            }
            if (userModel.ui_permission_id == 2) {
                ErrStatus = ApiStatusCode.Status_NoPermission;
                ErrMessage = "无权访问";
            } else if (PermissionId > 0 && userModel.ui_permission_id != PermissionId) {
                ErrStatus = ApiStatusCode.Status_NoPermission;
                ErrMessage = "无权访问";
            }
        }
        return userModel;        
    }
    /// <summary>
    /// 是否有"正在生效期内"的匿名语音写手 token
    /// </summary>
    public bool HasActiveVoiceWrite()
    {
        return mUserInfoDAL.HasActiveVoiceWrite();
    }

}
