/*
 * Manages user identity roles through PermissionListDAL: adding, renaming, listing and deleting
 * them. Add, Change and Del each first call ValidateData with an operation code (1 add, 2 rename,
 * 0 delete). ValidateData checks the request and loads or builds the model. It then validates the
 * caller's bearer token through UserInfoBLL and requires an admin. The DAL write happens only when
 * it returns true. Deleting a role also resets file and folder permissions for that role id and
 * moves its users to role id 2.
 */
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public class PermissionListBLL
    {
        /// <summary>
        /// Shared data helper; every DAL and the UserInfoBLL below are built on this same instance.
        /// </summary>
        DataHelper20251029 dataHelper;

        private PermissionListDAL mPermissionListDAL;
        private FileDAL mFileDAL;
        private FloderListDAL mFloderListDAL;
        private UserInfoDAL mUserInfoDAL;
        private UserInfoBLL mUserInfoBLL;

        public PermissionListBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mPermissionListDAL = new PermissionListDAL(this.dataHelper);
            this.mFileDAL = new FileDAL(this.dataHelper);
            this.mFloderListDAL = new FloderListDAL(this.dataHelper);
            this.mUserInfoDAL = new UserInfoDAL(this.dataHelper);
            this.mUserInfoBLL = new UserInfoBLL(this.dataHelper);
        }

        #region 添加

        /// <summary>
        /// When validation fails, returns the response from ValidateData unchanged. Otherwise it
        /// sets success or failure from the DAL's insert count, where 0 means nothing was added.
        /// </summary>
        public JsonBaseResponse Add(PermissionListRequest request)
        {
            JsonBaseResponse response = new JsonBaseResponse();

            // On success the validator has built a model with only pl_name set, taken from
            // request.name.
            if (this.ValidateData(1, request, out response, out PermissionListModel mPermissionListModel))
            {
                int iR = this.mPermissionListDAL.Add(mPermissionListModel);
                if (iR == 0)
                {
                    response.Message = "添加失败";
                    response.Status = ApiStatusCode.Status_Err;
                }
                else
                {
                    response.Message = "添加成功";
                    response.Status = ApiStatusCode.Status_Success;
                }
            }

            return response;
        }

        #endregion

        #region 验证数据

        /// <summary>
        /// Validates a request for the operation in DoType (1 add, 0 delete, 2 rename) and then the
        /// caller's admin token. Each check runs only while bFlag is still true, so the response
        /// carries the first failure found. On success mPermissionListModel is the new model for an
        /// add, or the stored record for a delete or rename. Any other DoType skips straight to the
        /// token check.
        /// </summary>
        public bool ValidateData(int DoType, PermissionListRequest request, out JsonBaseResponse response, out PermissionListModel mPermissionListModel)
        {
            StringManage mStringManage = new StringManage();

            response = new JsonBaseResponse();
            mPermissionListModel = null;
            bool bFlag = true;

            #region 添加

            // Add checks, in order: the name is present, it is not one of the two reserved roles,
            // and no existing role has it. Example: name "管理员" fails the second check with "无权添加"
            // before any database lookup.
            if (DoType == 1)
            {
                if (bFlag && string.IsNullOrEmpty(request.name))
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "身份不能为空";
                    bFlag = false;
                }

                if (bFlag && (request.name == "游客" || request.name == "管理员"))
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "无权添加";
                    bFlag = false;
                }

                if (bFlag && this.mPermissionListDAL.GetModelForAdd(request.name) != null)
                {
                    bFlag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "已存在此身份";
                    bFlag = false;
                }

                if (bFlag)
                {
                    mPermissionListModel = new PermissionListModel();
                    mPermissionListModel.pl_name = request.name;
                }
            }

            #endregion

            #region 删除

            // Delete needs a positive Id that resolves to a record whose name is not a reserved
            // role. The record must be loaded by Id before the reserved-name check can run.
            if (DoType == 0 && bFlag)
            {
                if (request.Id <= 0)
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "删除ID不能为空";
                    bFlag = false;
                }

                if (bFlag)
                {
                    mPermissionListModel = this.mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "删除的记录不存在";
                        bFlag = false;
                    }
                }

                if (bFlag)
                {
                    // Reserved roles are recognised by their stored name, not by id.
                    if (mPermissionListModel.pl_name == "管理员" || mPermissionListModel.pl_name == "游客")
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = mPermissionListModel.pl_name + "不能删除";
                        bFlag = false;
                    }
                }

                if (bFlag)
                {
                    mPermissionListModel = this.mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未找到要删除的记录";
                        bFlag = false;
                    }
                }
            }

            #endregion

            #region 修改

            // Rename requires a positive Id, an existing non-reserved record, a non-empty new
            // name, and a new name that differs from the stored one.
            if (DoType == 2 && bFlag)
            {
                if (request.Id <= 0)
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "修改ID不能为空";
                    bFlag = false;
                }

                if (bFlag)
                {
                    mPermissionListModel = this.mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "删除的记录不存在";
                        bFlag = false;
                    }
                }

                if (bFlag)
                {
                    if (mPermissionListModel.pl_name == "管理员" || mPermissionListModel.pl_name == "游客")
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = mPermissionListModel.pl_name + "不能修改名称";
                        bFlag = false;
                    }
                }

                if (bFlag && string.IsNullOrEmpty(request.name))
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "身份不能为空";
                    bFlag = false;
                }

                if (bFlag)
                {
                    // Reloads the record and compares its stored name with request.name; equal
                    // names end validation with "未修改任何内容".
                    mPermissionListModel = this.mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未找到要修改的记录";
                        bFlag = false;
                    }
                    else if (mPermissionListModel.pl_name == request.name)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未修改任何内容";
                        bFlag = false;
                    }
                }
            }

            #endregion

            #region 检查是否为管理员

            // Token validation runs only when the data checks passed, so a bad request never
            // reaches UserInfoBLL.
            string message = "";
            string retStatus = "";
            bool IsAdminFromToken = true;
            if (bFlag)
            {
                // ValidateToken reports whether the token belongs to an admin through
                // IsAdminFromToken, and reports problems through retStatus and message. A null
                // user maps to Status_Token_Err.
                UserInfoModel? tUserInfoModel = this.mUserInfoBLL.ValidateToken(1, request.BearerToken, out IsAdminFromToken, out retStatus, out message);
                if (tUserInfoModel == null)
                {
                    bFlag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = "账号或密码错误";
                }
                else
                {
                    // An empty message means the token is valid; the admin flag is then written
                    // into the response as "1" or "0".
                    if (message == "")
                    {

                        response.IsAdmin = (IsAdminFromToken == true) ? "1" : "0";
                    }
                    else
                    {
                        bFlag = false;
                        response.Status = retStatus;
                        response.Message = message;
                    }
                }
            }

            // A valid token that is not an admin's ends with Status_NoPermission.
            if (bFlag && response.IsAdmin == "0")
            {
                bFlag = false;
                response.Status = ApiStatusCode.Status_NoPermission;
                response.Message = "无权操作";
            }

            #endregion

            return bFlag;
        }

        #endregion

        #region 修改

        /// <summary>
        /// Renames role request.Id to request.name after ValidateData with DoType 2 and a check
        /// that no role already has the new name. A DAL change count above 0 counts as success.
        /// </summary>
        public JsonBaseResponse Change(PermissionListRequest request)
        {
            StringManage mStringManage = new StringManage();

            PermissionListModel? mPermissionListModel = null;

            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool bFlag = this.ValidateData(2, request, out response, out mPermissionListModel);

            // GetModelForAdd finds a role by name; a hit means the new name is already taken.
            if (bFlag && this.mPermissionListDAL.GetModelForAdd(request.name) != null)
            {
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "身份已存在";
                bFlag = false;
            }

            if (bFlag)
            {
                if ((this.mPermissionListDAL.Change(request.Id, request.name)) > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "更新失败";
                }
            }

            return response;
        }

        #endregion

        #region 得到列表

        /// <summary>
        /// Returns every role from the DAL; no token check is made here.
        /// </summary>
        public List<PermissionListModel> GetList()
        {
            List<PermissionListModel> mPermissionListModelList = this.mPermissionListDAL.GetList();
            return mPermissionListModelList;
        }

        #endregion

        #region 删除用户身份

        /// <summary>
        /// Deletes role request.Id, then resets file and folder permissions for its pl_id and moves
        /// its users to id 2. These follow-up steps run only when the DAL delete reports more than
        /// 0 rows.
        /// </summary>
        public JsonBaseResponse Del(PermissionListRequest request)
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            if (this.ValidateData(0, request, out response, out PermissionListModel mPermissionListModel))
            {
                if ((this.mPermissionListDAL.Del(request.Id)) > 0)
                {
                    // Files and folders that used the deleted role are given a permission list
                    // holding the single value 1.
                    List<int> ListShowPls = new List<int>();
                    ListShowPls.Add(1);

                    //重新设置文件权限
                    this.mFileDAL.SetSomeFilesPermission(mPermissionListModel.pl_id, ListShowPls);
                    //重新设置文件夹权限
                    this.mFloderListDAL.SetPermission(mPermissionListModel.pl_id, ListShowPls);
                    //将拥有此套权限id的设置为游客 游客权限id为2
                    this.mUserInfoDAL.UpdatePermissionId(mPermissionListModel.pl_id, 2);

                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "删除失败";
                }
            }

            return response;
        }

        #endregion
    }
}
