/*
 * Handles user accounts on top of UserInfoDAL and PermissionListDAL. SetPermission, ResetPwd and
 * Delete each run a chain of checks through a success flag: the first check that fails writes
 * Status and Message, and every later step is skipped. ValidateToken is the gate these three
 * share. It loads the user by token, marks the account with ui_id "1" as admin, and refuses
 * permission 2 or any permission other than the one requested. ChangePwd identifies the caller by
 * Name and old password through Login rather than by token. The remaining methods forward straight
 * to the DAL.
 */
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    /// <summary>
    /// 用户信息BLL
    /// </summary>
    public class UserInfoBLL
    {
        private DataHelper20251029 dataHelper;
        private UserInfoDAL mUserInfoDAL;
        private PermissionListDAL mPermissionListDAL;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="mdataHelper"></param>

        public UserInfoBLL(DataHelper20251029 mdataHelper)
        {
            // Both DAL objects below are built on this same DataHelper instance, so user and
            // permission lookups made in one call go through the same data access entry.
            this.dataHelper = mdataHelper;
            mUserInfoDAL = new UserInfoDAL(dataHelper);
            mPermissionListDAL = new PermissionListDAL(dataHelper);
        }


        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="mUserInfoModel">用户模型</param>
        /// <returns></returns>
        public int Add(UserInfoModel mUserInfoModel)
        {
            // Passes the model straight to UserInfoDAL.Add with no validation at this layer; the
            // int returned is whatever the DAL reports.
            return mUserInfoDAL.Add(mUserInfoModel);
        }

        /// <summary>
        /// 设定权限
        /// </summary>
        /// <param name="request">请求参数（UserId为需要设置的用户ID，PermissionId为需要设置成为的权限ID）</param>
        public JsonBaseResponse SetPermission(UserInfoRequest request)
        {
            // is_submit_success gates every later block, so the response carries only the first
            // error found. For example, UserId 0 with PermissionId 0 returns just "请选择用户".
            bool is_submit_success = true;
            JsonBaseResponse mData = new JsonBaseResponse();
            //参数校验
            if (is_submit_success && request.UserId <= 0)
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "请选择用户";
            }
            if (is_submit_success && request.PermissionId <= 0)
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "请选择权限";
            }
            //校验token
            string errStatus = "";
            // The out arguments are positional. errMessage receives ValidateToken's ErrStatus and
            // errStatus receives its ErrMessage, so the test below looks at the message text and,
            // when that text is set, copies it into Message.
            string errMessage = "";
            bool isAdmin = true;
            UserInfoModel mUserInfoModel;
            if (is_submit_success)
            {
                // PermissionId 1 makes ValidateToken accept only callers whose ui_permission_id is
                // 1. A missing or unknown token returns null, and that is reported here as a token
                // error with this method's own message.
                mUserInfoModel = ValidateToken(1, request.BearerToken, out isAdmin, out errMessage, out errStatus);
                if (mUserInfoModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Token_Err;
                    mData.Message = "账号或密码错误";
                }
                else
                {
                    if (errStatus == "")
                    {
                        // IsAdmin is "1" only for the account with ui_id "1". This method does not
                        // test it afterwards, so any caller passing the token check continues.
                        mData.IsAdmin = isAdmin ? "1" : "0";
                    }
                    else
                    {
                        is_submit_success = false;
                        mData.Status = ApiStatusCode.Status_Err;
                        mData.Message = errStatus;
                    }
                }
            }
            UserInfoModel mSetUserModel = null;
            if (is_submit_success)
            {
                // The target user is loaded only after the caller is verified, so a bad token is
                // reported before the target is looked up.
                mSetUserModel = mUserInfoDAL.GetModelWithId(request.UserId);
                if (mSetUserModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "设置的用户不存在";
                }
                else if (mSetUserModel.ui_id == "1")
                {
                    // The account with ui_id "1" is the one ValidateToken treats as admin, and its
                    // permission cannot be changed here.
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "不能给管理员设置权限！";
                }
            }
            PermissionListModel mSetPermissionModel = null;
            if (is_submit_success)
            {
                mSetPermissionModel = mPermissionListDAL.GetModel(request.PermissionId);
                if (mSetPermissionModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "权限信息不存在";
                }
                else if (mSetPermissionModel.pl_id == 1)
                {
                    // Permission 1 is the one every caller of this method must hold, because
                    // ValidateToken is called with 1, so no user can be given it through this
                    // method.
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "禁止设置为管理员权限";
                }
            }
            if (is_submit_success)
            {
                // ui_id is held as a string and converted to int for the DAL. A result of 0
                // affected rows is reported as failure, and any other count as success.
                if (mUserInfoDAL.SetPermission(Convert.ToInt32(mSetUserModel.ui_id), mSetPermissionModel.pl_id) == 0)
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "设置用户权限失败";
                }
                else
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "设置成功";
                }
            }

            return mData;
        }

        /// <summary>
        /// 重置当前的用户密码为默认密码 a123456
        /// </summary>
        public string ResetPwd(UserInfoRequest request)
        {
            // Unlike SetPermission, the target user's existence is checked before the token. An
            // unknown user ID is therefore reported even to a caller without a valid token.
            int userId = request.UserId;
            JsonBaseResponse mData = new JsonBaseResponse();
            mData.Status = ApiStatusCode.Status_Err;
            mData.Message = "参数错误";

            bool is_submit_success = true;
            //参数校验
            if (userId <= 0)
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "用户ID不正确";
            }
            else if (mUserInfoDAL.GetModelWithId(userId) == null)
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "用户不存在";
            }
            //校验token
            string errStatus = "";
            string errMessage = "";
            bool isAdmin = true;
            UserInfoModel mUserInfoModel;
            if (is_submit_success)
            {
                mUserInfoModel = ValidateToken(1, request.BearerToken, out isAdmin, out errMessage, out errStatus);
                if (mUserInfoModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Token_Err;
                    mData.Message = "账号或密码错误";
                }
                else
                {
                    if (errStatus == "")
                    {
                        mData.IsAdmin = isAdmin ? "1" : "0";
                    }
                    else
                    {
                        is_submit_success = false;
                        mData.Status = ApiStatusCode.Status_Err;
                        mData.Message = errStatus;
                    }
                }
            }

            // Holding permission 1 is not enough here: the caller must also be the account with
            // ui_id "1". For example, user 5 with permission 1 passes ValidateToken but gets
            // Status_NoPermission at this check.
            if (is_submit_success && mData.IsAdmin == "0")
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_NoPermission;
                mData.Message = "无权操作";
            }
            if (is_submit_success)
            {
                // The default password is passed through JiaMi.Pwd before it is stored, the same
                // transform ChangePwd applies to the passwords it compares and saves.
                string pwd = "a123456";
                JiaMi jiami = new JiaMi();
                pwd = jiami.Pwd(pwd);
                // The DAL returns the affected row count, and only a count above 0 is reported as
                // success.
                int i = mUserInfoDAL.ResetPwd(userId, pwd);
                if (i > 0)
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "success";
                }
                else
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = errStatus;
                }
            }

            // Unlike SetPermission and Delete, this response is serialized to a JSON string with
            // Newtonsoft.Json before it is returned.
            string json = JsonConvert.SerializeObject(mData);
            return json;
        }

        /// <summary>
        /// 更改当前的用户密码
        /// </summary>
        public string ChangePwd(UserInfoRequest request)
        {
            int userId = request.UserId;
            JsonBaseResponse mData = new JsonBaseResponse();
            mData.Status = ApiStatusCode.Status_Err;
            mData.Message = "参数错误";

            bool is_submit_success = true;
            //参数校验
            if (is_submit_success && string.IsNullOrEmpty(request.OldPwd))
            {
                // Both passwords must be non-empty. No token is checked in this method; the caller
                // is identified by request.Name and the old password instead.
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "旧密码不能为空";
            }
            if (is_submit_success && string.IsNullOrEmpty(request.NewPwd))
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "新密码不能为空";
            }

            string tmp = "";
            UserInfoModel mUserInfoModel = null;
            if (is_submit_success)
            {
                //判断旧密码
                string oldPwd = request.OldPwd;
                JiaMi jiami = new JiaMi();
                // The old password goes through the same JiaMi.Pwd transform used when passwords
                // are stored. Login then receives Name, the transformed value and an empty token,
                // and a null result is reported as a wrong old password.
                oldPwd = jiami.Pwd(oldPwd);
                mUserInfoModel = mUserInfoDAL.Login(request.Name, oldPwd, "");
                if (mUserInfoModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Token_Err;
                    mData.Message = "旧密码不正确";
                }
            }

            if (is_submit_success)
            {
                string newPwd = request.NewPwd;
                JiaMi jiami = new JiaMi();
                newPwd = jiami.Pwd(newPwd);
                // The row updated is the ui_id of the user Login returned, not request.UserId, so
                // the new password is written to the account whose name and old password matched.
                int i = mUserInfoDAL.ResetPwd(Convert.ToInt32(mUserInfoModel.ui_id), newPwd);
                if (i > 0)
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "success";
                }
                else
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = tmp;
                }
            }

            string json = JsonConvert.SerializeObject(mData);
            return json;
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="request">请求参数（UserId为需要删除的用户ID）</param>
        public JsonBaseResponse Delete(UserInfoRequest request)
        {
            // Follows the same first-failure pattern as SetPermission. User ID 1 is refused before
            // the token is checked, so deleting that account fails even with a valid token.
            bool is_submit_success = true;
            JsonBaseResponse mData = new JsonBaseResponse();
            //参数校验
            if (is_submit_success && request.UserId <= 0)
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "用户ID不能为空";
            }
            if (is_submit_success && request.UserId == 1)
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "禁止删除管理员账号";
            }
            //校验token
            string errStatus = "";
            string errMessage = "";
            bool isAdmin = true;
            UserInfoModel mUserInfoModel;
            if (is_submit_success)
            {
                mUserInfoModel = ValidateToken(1, request.BearerToken, out isAdmin, out errMessage, out errStatus);
                if (mUserInfoModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Token_Err;
                    mData.Message = "账号或密码错误";
                }
                else
                {
                    if (errStatus == "")
                    {
                        mData.IsAdmin = isAdmin ? "1" : "0";
                    }
                    else
                    {
                        is_submit_success = false;
                        mData.Status = ApiStatusCode.Status_Err;
                        mData.Message = errStatus;
                    }
                }
            }
            // Only the account with ui_id "1" may delete users; a caller with permission 1 but a
            // different ID is stopped here.
            if (is_submit_success && mData.IsAdmin == "0")
            {
                is_submit_success = false;
                mData.Status = ApiStatusCode.Status_NoPermission;
                mData.Message = "无权操作";
            }

            if (is_submit_success)
            {
                // A user that is not found is reported here as "删除的用户不存在". If the user exists but
                // Delete affects 0 rows, the failure message below is used instead.
                UserInfoModel mDelUserModel = mUserInfoDAL.GetModelWithId(request.UserId);
                if (mDelUserModel == null)
                {
                    is_submit_success = false;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "删除的用户不存在";
                }
            }
            if (is_submit_success)
            {
                if (mUserInfoDAL.Delete(Convert.ToInt32(request.UserId)) == 0)
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "删除用户失败";
                }
                else
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "sucess";
                }
            }

            return mData;
        }

        /// <summary>
        /// 清空管理员的账号密码校对码
        /// </summary>
        /// <param name="name"></param>
        /// <param name="pwd"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public int ResetManagerCount(string name, string pwd, string token)
        {
            return mUserInfoDAL.ResetManagerCount(name, pwd, token);
        }

        /// <summary>
        /// 获得最新的用户模型
        /// </summary>
        /// <param name="ui_name">账号</param>
        /// <returns></returns>
        public UserInfoModel GetTop1Model(string ui_name = "")
        {
            // ui_name defaults to an empty string; what an empty name selects is decided by the
            // DAL.
            return mUserInfoDAL.GetTop1Model(ui_name);
        }

        /// <summary>
        /// 获得管理员模型
        /// </summary>
        /// <returns></returns>
        public UserInfoModel GetAdminModel()
        {
            return mUserInfoDAL.GetAdminModel();
        }

        /// <summary>
        /// 用户登录
        /// </summary>
        /// <param name="ui_name">账号</param>
        /// <param name="ui_pwd">密码</param>
        /// <param name="ui_token">token</param>
        /// <returns></returns>
        public UserInfoModel Login(string ui_name, string ui_pwd, string ui_token)
        {
            return mUserInfoDAL.Login(ui_name, ui_pwd, ui_token);
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="ui_token">token</param>
        /// <returns></returns>
        public int LoginOut(string ui_token)
        {
            return mUserInfoDAL.LoginOut(ui_token);
        }

        /// <summary>
        /// 根据token 获取用户信息
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public UserInfoModel GetModel(string Token)
        {
            return mUserInfoDAL.GetModel(Token);
        }

        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <returns></returns>
        public List<UserInfoModel> GetList()
        {
            return mUserInfoDAL.GetList();
        }

        /// <summary>
        /// 校验TOKEN
        /// </summary>
        /// <param name="Token">token值</param>
        /// <param name="PermissionId">接口要校验的权限ID，大于0时会检测是否有此权限调用</param>
        /// <param name="ErrStatus">status 预留的错误状态码</param>
        /// <param name="ErrMessage">message预留的错误信息</param>
        /// <returns></returns>
        public UserInfoModel ValidateToken(int PermissionId, string Token, out bool IsAdmin, out string ErrStatus, out string ErrMessage)
        {
            // Every output is reset first, so IsAdmin stays false and both error strings stay
            // empty unless a check below sets them.
            IsAdmin = false;
            ErrStatus = "";
            ErrMessage = "";
            // A null token is replaced by an empty string before the lookup, so GetModel never
            // receives null from this method.
            if (string.IsNullOrEmpty(Token))
                Token = "";
            // GetModel finds the user by token. A null result is returned together with
            // Status_Token_Err, and callers test for that null.
            UserInfoModel mUserInfoModel = GetModel(Token);
            if (mUserInfoModel == null)
            {
                ErrStatus = ApiStatusCode.Status_Token_Err;
                ErrMessage = "请登录后操作 错误码：1003";
            }
            else
            {
                if (mUserInfoModel.ui_id == "1")
                    IsAdmin = true;
                if (mUserInfoModel.ui_permission_id == 2)
                {
                    // Admin status comes only from ui_id "1". Permission 2 is denied whatever
                    // PermissionId is asked for. Otherwise a positive PermissionId must equal the
                    // user's permission: with PermissionId 1, a user holding 3 is denied, and
                    // PermissionId 0 skips this test.
                    ErrStatus = ApiStatusCode.Status_NoPermission;
                    ErrMessage = "无权访问";
                }
                else if (PermissionId > 0 && PermissionId != Convert.ToInt32(mUserInfoModel.ui_permission_id))
                {
                    ErrStatus = ApiStatusCode.Status_NoPermission;
                    ErrMessage = "无权访问";
                }
            }
            // On a permission denial the user model is still returned, so callers must check the
            // error outputs as well as null.
            return mUserInfoModel;
        }
    }
}
