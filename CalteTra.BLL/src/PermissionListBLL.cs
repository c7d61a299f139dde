/*
 * Creates, renames, lists and deletes identity records that carry permissions. Add, Change and Del
 * each pass the request to ValidateData with an operation code: 1 for add, 2 for rename, 0 for
 * delete. ValidateData checks the input, loads or builds the model, and then requires a valid
 * bearer token that belongs to an admin. Only after that does the DAL write happen. A successful
 * delete also moves files, folders and users that referenced the removed record onto fixed ids.
 */
using System.Collections.Generic;
using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.DAL;
namespace CalteTra.BLL
{
    public class PermissionListBLL
    {
        /// <summary>
        /// Shared data access helper; the constructor hands it to every DAL and BLL this class
        /// creates.
        /// </summary>
        DataHelper20251029 dataHelper;
        PermissionListDAL mPermissionListDAL;
        /// <summary>
        /// This field, mFloderListDAL and mUserInfoDAL are used only by Del, to move references
        /// away from a deleted record.
        /// </summary>
        FileDAL mFileDAL;
        FloderListDAL mFloderListDAL;
        UserInfoDAL mUserInfoDAL;
        /// <summary>
        /// Used by ValidateData to check the request's bearer token and read whether the caller is
        /// an admin.
        /// </summary>
        UserInfoBLL mUserInfoBLL;

        /// <summary>
        /// Every helper is built over the same mdataHelper, so they all work against one data
        /// source.
        /// </summary>
        public PermissionListBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
            mPermissionListDAL = new PermissionListDAL(dataHelper);
            mFileDAL = new FileDAL(dataHelper);
            mFloderListDAL = new FloderListDAL(dataHelper);
            mUserInfoDAL = new UserInfoDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
        }

        /// <summary>
        /// Validates with code 1 and inserts only when validation passes. If validation fails, the
        /// response from ValidateData is returned unchanged.
        /// </summary>
        public JsonBaseResponse Add(PermissionListRequest request)
        {
            JsonBaseResponse m_JsonBaseResponse = new JsonBaseResponse();
            PermissionListModel mPermissionListModel;
            // The out parameter replaces the response created above. On success,
            // mPermissionListModel holds a new model whose pl_name is request.name.
            if (ValidateData(1, request, out m_JsonBaseResponse, out mPermissionListModel))
            {
                int oResult = mPermissionListDAL.Add(mPermissionListModel);
                // A DAL result of 0 means no row was inserted.
                if (oResult == 0)
                {
                    m_JsonBaseResponse.Message = "添加失败";
                    m_JsonBaseResponse.Status = ApiStatusCode.Status_Err;
                }
                else
                {
                    m_JsonBaseResponse.Message = "添加成功";
                    m_JsonBaseResponse.Status = ApiStatusCode.Status_Success;
                }
            }
            return m_JsonBaseResponse;
        }

        /// <summary>
        /// Returns true only if every check for DoType passes and the token belongs to an admin. On
        /// false, response carries the status and message of the first failed check. For code 1 the
        /// out model is a new unsaved model; for codes 0 and 2 it is the stored row. It stays null
        /// when validation stops before it is loaded or built.
        /// </summary>
        public bool ValidateData(int DoType, PermissionListRequest request, out JsonBaseResponse response, out PermissionListModel mPermissionListModel)
        {

            StringManage sm = new StringManage();
            response = new JsonBaseResponse();
            mPermissionListModel = null;
            bool bResult = true;
            if (DoType == 1)
            {
                // Each check is guarded by bResult, so later checks are skipped once one fails and
                // the first failure's message is the one kept.
                if (bResult && string.IsNullOrEmpty(request.name))
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "身份不能为空";
                    bResult = false;
                }

                if (bResult)
                {
                    // The two built-in identity names compared here can never be created again
                    // through Add.
                    if (request.name == "游客" || request.name == "管理员")
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "无权添加";
                        bResult = false;
                    }
                }
                // GetModelForAdd looks the record up by name; a non-null result means the name is
                // already taken.
                if (bResult && mPermissionListDAL.GetModelForAdd(request.name) != null)
                {
                    bResult = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "已存在此身份";
                    bResult = false;
                }
                if (bResult)
                {
                    mPermissionListModel = new PermissionListModel();
                    mPermissionListModel.pl_name = request.name;
                }
            }
            if (DoType == 0)
            {
                if (bResult)
                {
                    // An Id of 0 or less is treated as missing.
                    if (request.Id <= 0)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "删除ID不能为空";
                        bResult = false;
                    }
                }
                if (bResult)
                {
                    mPermissionListModel = mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "删除的记录不存在";
                        bResult = false;
                    }
                }
                if (bResult)
                {
                    // Rows with either built-in name cannot be deleted; the message puts the
                    // stored name in front of the fixed text.
                    if (mPermissionListModel.pl_name == "管理员" || mPermissionListModel.pl_name == "游客")
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = mPermissionListModel.pl_name + "不能删除";
                        bResult = false;
                    }
                }
                if (bResult)
                {
                    // Reloads the same Id and repeats the null check. The out model therefore
                    // stays the stored row that Del later reads pl_id from.
                    mPermissionListModel = mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未找到要删除的记录";
                        bResult = false;
                    }
                }
            }

            if (DoType == 2)
            {
                if (bResult)
                {
                    if (request.Id <= 0)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "修改ID不能为空";
                        bResult = false;
                    }
                }
                if (bResult)
                {
                    mPermissionListModel = mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "修改的记录不存在";
                        bResult = false;
                    }
                }
                if (bResult)
                {
                    // Built-in rows keep their names, so a rename of them is rejected before the
                    // new name is even read.
                    if (mPermissionListModel.pl_name == "管理员" || mPermissionListModel.pl_name == "游客")
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = mPermissionListModel.pl_name + "不能修改名称";
                        bResult = false;
                    }
                }

                // The new name must be non-empty, checked the same way as in the add branch.
                if (bResult && string.IsNullOrEmpty(request.name))
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "身份不能为空";
                    bResult = false;
                }

                if (bResult)
                {
                    // Reloads the row so the stored name can be compared with the requested one.
                    mPermissionListModel = mPermissionListDAL.GetModel(request.Id);
                    if (mPermissionListModel == null)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未找到要修改的记录";
                        bResult = false;
                    }
                    else if (mPermissionListModel.pl_name == request.name)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未修改任何内容";
                        bResult = false;
                    }
                }
            }

            string erMsg = "";
            string tokenState = "";
            bool isAdmin = false;
            // The token is validated only after the input checks pass. Input errors are therefore
            // reported before token errors, and bad input never reaches the token lookup.
            if (bResult)
            {

                // A null result means the token was not accepted. A non-null result with a
                // non-empty erMsg is a token state error, reported with tokenState as its status.
                if (mUserInfoBLL.ValidateToken(1, request.BearerToken, out isAdmin, out tokenState, out erMsg) == null)
                {
                    bResult = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = "账号或密码错误";
                }
                else
                {
                    if (erMsg == "")
                    {
                        // IsAdmin is only set here, on a clean token result, as the string "1" or
                        // "0".
                        response.IsAdmin = isAdmin ? "1" : "0";
                    }
                    else
                    {
                        bResult = false;
                        response.Status = tokenState;
                        response.Message = erMsg;
                    }
                }
            }

            // A valid token that is not an admin's still fails, with the no-permission status.
            if (bResult && response.IsAdmin == "0")
            {
                bResult = false;
                response.Status = ApiStatusCode.Status_NoPermission;
                response.Message = "无权操作";
            }
            return bResult;
        }
        /// <summary>
        /// Rename flow: validate with code 2, then reject a name already used by another row, then
        /// update by Id.
        /// </summary>
        public JsonBaseResponse Change(PermissionListRequest request)
        {
            StringManage sm = new StringManage();
            PermissionListModel mPermissionListModel = null;
            JsonBaseResponse m_JsonBaseResponse = new JsonBaseResponse();
            m_JsonBaseResponse.Status = ApiStatusCode.Status_Err;
            m_JsonBaseResponse.Message = "参数错误";

            bool bResult = ValidateData(2, request, out m_JsonBaseResponse, out mPermissionListModel);
            // ValidateData already rejected the row's own current name, so a hit here means a
            // different record holds request.name.
            if (bResult && mPermissionListDAL.GetModelForAdd(request.name) != null)
            {
                m_JsonBaseResponse.Status = ApiStatusCode.Status_Err;
                m_JsonBaseResponse.Message = "身份已存在";
                bResult = false;
            }

            if (bResult)
            {
                // A result greater than 0 means at least one row was updated.
                int iResult = mPermissionListDAL.Change(request.Id, request.name);
                if (iResult > 0)
                {
                    m_JsonBaseResponse.Status = ApiStatusCode.Status_Success;
                    m_JsonBaseResponse.Message = "success";
                }
                else
                {
                    m_JsonBaseResponse.Status = ApiStatusCode.Status_Err;
                    m_JsonBaseResponse.Message = "更新失败";
                }
            }
            return m_JsonBaseResponse;
        }

        /// <summary>
        /// Returns every record straight from the DAL, with no token or admin check.
        /// </summary>
        public List<PermissionListModel> GetList()
        {
            return mPermissionListDAL.GetList();
        }
        /// <summary>
        /// Deletes a record by Id after validation with code 0, then moves everything that pointed
        /// at it onto fixed ids.
        /// </summary>
        public JsonBaseResponse Del(PermissionListRequest request)
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            PermissionListModel mPermissionListModel = null;
            if (ValidateData(0, request, out response, out mPermissionListModel))
            {
                // The follow-up reassignments run only when the delete reported affected rows.
                int iResult = mPermissionListDAL.Del(request.Id);
                if (iResult > 0)
                {
                    // Files and folders that referenced the deleted pl_id get the single-item list
                    // { 1 } as their permission list.
                    List<int> pl_idList = new List<int> { 1 };
                    mFileDAL.SetSomeFilesPermission(mPermissionListModel.pl_id, pl_idList);
                    mFloderListDAL.SetPermission(mPermissionListModel.pl_id, pl_idList);
                    // Users holding the deleted pl_id are moved to permission id 2. The results of
                    // these three calls do not affect the response.
                    mUserInfoDAL.UpdatePermissionId(mPermissionListModel.pl_id, 2);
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
    }
}
