/*
 * Manages folder records keyed by a slash-delimited relative path such as "/a/b/", keeping the
 * database rows, the directories under an uploads root and the file records in step. Creation
 * derives the parent id from the path prefix. Renaming moves the physical directory first and
 * moves it back if the row update fails. Deletion writes a delete record, removes the folder rows,
 * marks each contained file deleted under a newly generated name, then renames those files on
 * disk. Permission changes and deletions run their database steps in one ambient TransactionScope
 * that is completed only when every checked step returned a positive count, while most other
 * methods pass straight through to the folder DAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public class FloderListBLL
    {
        /// <summary>
        /// Shared data helper; the constructor hands this same instance to every DAL and BLL it
        /// builds.
        /// </summary>
        DataHelper20251029 dataHelper;
        FloderListDAL mFloderListDAL;
        DeleteRecordDAL mDeleteRecordDAL;
        FileDAL mFileDAL;
        UserInfoBLL mUserInfoBLL;

        public FloderListBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;

            mFloderListDAL = new FloderListDAL(dataHelper);
            mDeleteRecordDAL = new DeleteRecordDAL(dataHelper);
            mFileDAL = new FileDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
        }

        public int Insert(FloderListModel m)
        {
            return mFloderListDAL.Insert(m);
        }

        /// <summary>
        /// Static, so it serialises Insert(string, int) across all instances in the process; the
        /// existence check and the insert both happen under it, so two concurrent calls cannot both
        /// see the same path as new.
        /// </summary>
        private static readonly object _folderInsertLock = new object();

        /// <summary>
        /// Returns an empty string on success, or a message when the path already has a row or the
        /// insert affects no rows; relativeDirectory is expected to start and end with "/".
        /// </summary>
        public string Insert(string relativeDirectory, int userId)
        {
            LogUtils.LogInfo("1 向数据库添加文件夹:" + relativeDirectory, LogType.Debug);
            string ErrMessage_Insert = "";
            lock (_folderInsertLock)
            {
                if (GetId(relativeDirectory) > 0)
                {
                    ErrMessage_Insert = "文件夹已存在(" + relativeDirectory + ")";
                    LogUtils.LogInfo("--->文件夹已存在", LogType.Debug);
                }
                else
                {
                    LogUtils.LogInfo("--->文件夹不存在", LogType.Debug);
                }

                if (ErrMessage_Insert == "")
                {
                    // For "/a/b/" the name is "b"; appending "/" gives "b/" (2 chars), and cutting
                    // that many characters off the 5-char path leaves the parent path "/a/".
                    string folder_name = new System.IO.DirectoryInfo(relativeDirectory).Name;
                    string folder_name_Has_Line = folder_name + "/";

                    string FolderPath_Start = relativeDirectory.Substring(0, relativeDirectory.Length - folder_name_Has_Line.Length);
                    int FolderPreID = 0;
                    // A top-level folder such as "/b/" leaves "/" and keeps parent id 0; GetId
                    // also yields 0 when the parent path has no row.
                    if (FolderPath_Start != "/")
                    {
                        FolderPreID = GetId(FolderPath_Start);
                    }
                    FloderListModel fm = new FloderListModel();
                    fm.fl_path = relativeDirectory;
                    fm.fl_userId = userId;
                    fm.fl_name = folder_name;
                    fm.fl_preId = FolderPreID.ToString();
                    int r = mFloderListDAL.Insert(fm);

                    if (r == 0)
                    {
                        ErrMessage_Insert = "添加文件夹信息失败";
                        LogUtils.LogInfo("--->写入文件夹信息失败", LogType.Debug);
                    }
                    else
                    {
                        LogUtils.LogInfo("--->写入文件夹信息成功", LogType.Debug);
                    }
                }
            }
            return ErrMessage_Insert;
        }

        /// <summary>
        /// 根据PATH取Model
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public FloderListModel GetModelForPath(string path)
        {
            return mFloderListDAL.GetModelForPath(path);
        }

        public FloderListModel GetModelForPathUpdate(string path)
        {
            return mFloderListDAL.GetModelForPathUpdate(path);
        }

        /// <summary>
        /// Returns 0 when no row has that path, so callers treat any value above 0 as "exists".
        /// </summary>
        public int GetId(string fl_path)
        {
            int r = 0;
            FloderListModel fm = mFloderListDAL.GetModelForPath(fl_path);
            if (fm != null)
            {
                r = System.Convert.ToInt32(fm.fl_id);
            }
            return r;
        }

        /// <summary>
        /// 2023-05-15 GetPreIdMoveData
        /// </summary>
        /// <param name="fl_path"></param>
        /// <returns></returns>
        public string GetPreIdMoveData(string fl_path)
        {
            return mFloderListDAL.GetPreIdMoveData(fl_path);
        }

        public List<FloderListModel> GetSubFolderList(string fl_path, string Kw, int ui_id, int ui_permission_id, bool IsAdmin, bool ForUser)
        {
            return mFloderListDAL.GetSubFolderList(fl_path, Kw, ui_id, ui_permission_id, IsAdmin, ForUser);
        }

        public int SetShowOrHide(int id, string name)
        {
            return mFloderListDAL.SetShowOrHide(id, name);
        }

        public int SetNoDelete(int fl_id)
        {
            return mFloderListDAL.SetNoDelete(fl_id);
        }

        /// <summary>
        /// 设置文件夹权限
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonBaseResponse SetFolderPermission(FloderListRequest request)
        {
            JsonBaseResponse Response = new JsonBaseResponse();

            // Each check runs only while bContinue is still true, so the first failure decides
            // Status and Message and the later checks are skipped.
            bool bContinue = true;
            if (bContinue)
            {
                if (request.Id <= 0)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "请选择要设置的文件夹";
                }
            }
            if (bContinue)
            {
                // An empty array is rejected, and the list must include permission id 1, so that
                // id can never be removed from a folder here.
                if (request.PermissionIds.Length == 0)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "请选择要设置的权限";
                }
                else
                {
                    if (!request.PermissionIds.Contains(1))
                    {
                        bContinue = false;
                        Response.Status = ApiStatusCode.Status_Err;
                        Response.Message = "管理员有绝对控制权，不能取消";
                    }
                }
            }

            string sErrMsg = "";
            string StatusCode = "";
            bool IsAdmin = false;
            if (bContinue)
            {
                // On a token error the validator's own status code and message are returned; on
                // success the caller's admin flag is echoed as "1" or "0".
                mUserInfoBLL.ValidateToken(1, request.BearerToken,
                    out IsAdmin,
                    out StatusCode, out sErrMsg);
                if (sErrMsg == "")
                {
                    Response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    bContinue = false;
                    Response.Status = StatusCode;
                    Response.Message = sErrMsg;
                }
            }
            FloderListModel mo = null;
            if (bContinue)
            {
                mo = mFloderListDAL.GetModel(request.Id, false);
                if (mo == null)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "文件夹不存在";
                }
                else
                {
                    // The requested ids are converted to the string form used by
                    // fl_permission_ids; an identical string means nothing would change, and the
                    // request is refused.
                    string toChangePermissionStrs =
                        CalteTra.Utils.PermissionUtil.GetIntStr(new List<int>(request.PermissionIds));
                    if (mo.fl_permission_ids == toChangePermissionStrs)
                    {
                        bContinue = false;
                        Response.Status = ApiStatusCode.Status_Err;
                        Response.Message = "未做任何修改";
                    }
                }
            }
            if (bContinue)
            {
                int iResult = 1;
                TransactionOptions transactionOption = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // The folder update and the file update share this scope, so leaving it without
                // Complete discards the work enlisted in it.
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required,
                           transactionOption))
                {
                    if (iResult > 0)
                    {
                        iResult = mFloderListDAL.SetFolderPermission(mo.fl_path, new List<int>(request.PermissionIds));
                        if (iResult == 0)
                        {
                            Response.Status = ApiStatusCode.Status_Err;
                            Response.Message = "设置文件夹权限失败";
                        }
                    }

                    if (iResult > 0)
                    {
                        // Only the folder update's count decides whether the scope is completed;
                        // this call's return value is written to the console.
                        System.Console.WriteLine(mFileDAL.SetPermissionWithRoute(mo.fl_path,
                            new List<int>(request.PermissionIds)));
                    }

                    if (iResult > 0)
                    {
                        transactionScope.Complete();
                    }
                }

                if (iResult > 0)
                {
                    Response.Status = ApiStatusCode.Status_Success;
                    Response.Message = "success";
                }
                else
                {
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "设置失败";
                }
            }

            return Response;
        }

        /// <summary>
        /// Returns 1 with an empty ErrMessage on success, or 0 with a message. For fl_path "/a/b/"
        /// renamed to "c", the 3-char "/b/" is cut off to leave "/a", and the new path is "/a/c/";
        /// a top-level "/b/" gives "" and "/c/".
        /// </summary>
        public int Rename(string WebSitePath, int id, string new_name, out string ErrMessage)
        {
            int iResult = 1;
            ErrMessage = "";

            string PhyRootPath = WebSitePath + "\\" + "uploads" + "\\";

            FloderListModel fm = mFloderListDAL.GetModel(id, false);
            if (fm == null)
            {
                iResult = 0;
                ErrMessage = "文件夹不存在";
            }

            if (iResult > 0)
            {
                string fl_path = fm.fl_path;

                string fl_name = fm.fl_name;
                string sOldFolderNameHasLine = ("/" + fl_name + "/");
                string FolderPath_Start = fl_path.Substring(0, fl_path.Length - sOldFolderNameHasLine.Length);
                string new_folder_path = FolderPath_Start + "/" + new_name + "/";
                string new_folder_name = new_name;


                // The comparison is ordinal and case-sensitive, so a change of letter case alone
                // passes this check.
                if (fl_name == new_folder_name)
                {
                    iResult = 0;
                    ErrMessage = "修改名称不能和原来一样";
                }

                if (iResult > 0)
                {
                    //ROOT PATH
                    string new_folder_phy_path =
                        PhyRootPath + fl_path.Substring(1, fl_path.Length - 1).Replace("/", "\\");
                    string new_folder_phy_path2 =
                        PhyRootPath + new_folder_path.Substring(1, new_folder_path.Length - 1).Replace("/", "\\");


                    // The target is normalised and must stay strictly inside the uploads root, so
                    // a name that resolves elsewhere through ".." or separators is refused before
                    // anything on disk changes.
                    if (!IsInsideFolder(PhyRootPath, new_folder_phy_path2))
                    {
                        iResult = 0;
                        ErrMessage = "文件夹名称不正确";
                    }

                    if (iResult > 0 && !System.IO.Directory.Exists(new_folder_phy_path))
                    {
                        iResult = 0;
                        ErrMessage = ("文件夹 '" + fl_name + "' 不存在");
                    }

                    if (iResult > 0 && (System.IO.Directory.Exists(new_folder_phy_path2)))
                    {
                        iResult = 0;
                        ErrMessage = ("文件夹 '" + new_folder_name + "' 已存在");
                    }

                    // The directory is moved before the database is touched; Directory.Move throws
                    // on I/O errors instead of setting ErrMessage.
                    if (iResult > 0)
                    {
                        System.IO.Directory.Move(new_folder_phy_path, new_folder_phy_path2);
                    }
                }

                if (iResult > 0)
                {
                    // If the row update reports 0, the directory is moved back so that disk and
                    // database keep the old name; on success the subfolder rows are updated from
                    // the old path to the new one.
                    iResult = mFloderListDAL.Rename(id, new_folder_path, new_folder_name);
                    if (iResult == 0)
                    {
                        iResult = 0;
                        ErrMessage = "文件夹命名失败";
                        // 数据库未修改，将磁盘文件夹移回原名称
                        System.IO.Directory.Move(PhyRootPath + new_folder_path.Substring(1, new_folder_path.Length - 1).Replace("/", "\\"),
                            PhyRootPath + fl_path.Substring(1, fl_path.Length - 1).Replace("/", "\\"));
                    }
                    else
                    {
                        mFloderListDAL.RenameSubFolder(fl_path, new_folder_path);
                    }
                }

                if (iResult > 0)
                {
                    // File records get their route changed from the old folder path to the new one
                    // only after the folder row was renamed.
                    mFileDAL.ResetRouteForRenameFolder(fl_path, new_folder_path);
                }
            }

            return iResult;
        }

        private static bool IsInsideFolder(string basePath, string path)
        {
            string baseFull = System.IO.Path.GetFullPath(basePath).TrimEnd('\\', '/');
            string full = System.IO.Path.GetFullPath(path);
            return full.Length > baseFull.Length
                   && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)
                   && (full[baseFull.Length] == '\\' || full[baseFull.Length] == '/');
        }

        /// <summary>
        /// Deletes a folder for a token-validated user: records the folder and its subfolder paths
        /// in a delete record, removes the folder rows, marks each contained file deleted under a
        /// new name, and renames those files on disk once all database steps succeed.
        /// </summary>
        public JsonBaseResponse Delete(string WebsiteUploadsPath, FloderListRequest request)
        {
            // One timestamp is shared by the delete record and every file delete, so they carry
            // the same time.
            string now_time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            int pid_int = request.Id;
            bool bContinue = true;
            FloderListModel fm = null;
            List<FileModel> fileModels = null;
            JsonBaseResponse Response = new JsonBaseResponse();
            // Starts as an error response; each failing step replaces the message, and only full
            // success overwrites it with the success status.
            Response.Status = ApiStatusCode.Status_Err;
            Response.Message = "参数错误";

            string sErrMsg = "";
            string StatusCode = "";

            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (bContinue)
            {
                userInfo = mUserInfoBLL.ValidateToken(-1, request.BearerToken,
                    out IsAdmin,
                    out StatusCode, out sErrMsg);
                if (sErrMsg == "")
                {
                    Response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    bContinue = false;
                    Response.Status = StatusCode;
                    Response.Message = sErrMsg;
                }
            }
            if (bContinue)
            {
                fm = mFloderListDAL.GetModel(pid_int, false);
                if (fm == null)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "文件夹不存在或已删除";
                }
                else if (userInfo.ui_permission_id != 1)
                {
                    // Users whose permission id is not 1 may only delete folders whose owner id,
                    // compared as a string, matches their own.
                    if (fm.fl_userId.ToString() != userInfo.ui_id)
                    {
                        bContinue = false;
                        Response.Status = ApiStatusCode.Status_Err;
                        Response.Message = "无权操作";
                    }
                }
            }

            if (bContinue)
            {
                TransactionOptions transactionOption = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required,
                           transactionOption))
                {
                    int ii_Result = 1;
                    if (ii_Result > 0)
                    {
                        //进行关键词搜索之后，删除文件夹之前需要获取完整路径
                        string PreIds = fm.fl_path;
                        // PreIds becomes the folder path followed by each subfolder path,
                        // comma-separated, for example "/a/,/a/b/,/a/c/", and is stored as the
                        // record's sub-path list.
                        List<FloderListModel> SubFoldersTemp =
                            mFloderListDAL.GetSubFolderListForDelete(fm.fl_path, System.Convert.ToInt32(fm.fl_userId),
                                System.Convert.ToInt32(userInfo.ui_permission_id));
                        foreach (FloderListModel fmTemp in SubFoldersTemp)
                        {
                            PreIds += "," + fmTemp.fl_path;
                        }

                        CalteTra.Utils.JiaMi jm = new CalteTra.Utils.JiaMi();
                        DeleteRecordModel drm = new DeleteRecordModel();
                        drm.dr_name = fm.fl_name;
                        drm.dr_path = fm.fl_path;
                        drm.dr_sub_path_list = PreIds;
                        drm.dr_files_img = "";
                        drm.dr_md5_name = "";
                        drm.dr_type = "folder";
                        drm.dr_delete_time = now_time;
                        drm.dr_pur_id = fm.fl_id;
                        drm.dr_delete_user_id = userInfo.ui_id.ToString();
                        // The record is written first; if it fails, no folder or file row is
                        // touched and the scope ends without Complete.
                        ii_Result = mDeleteRecordDAL.Insert(drm);
                        if (ii_Result <= 0)
                        {
                            Response.Status = ApiStatusCode.Status_Err;
                            Response.Message = "添加删除记录失败";
                        }
                    }

                    if (ii_Result > 0)
                    {
                        ii_Result = mFloderListDAL.DeleteSubFolder(fm.fl_path, System.Convert.ToInt32(userInfo.ui_id),
                            System.Convert.ToInt32(userInfo.ui_permission_id), false);
                        if (ii_Result <= 0)
                        {
                            Response.Status = (ApiStatusCode.Status_Err);
                            Response.Message = ("删除数据库文件夹记录 " + fm.fl_path + " 失败");
                        }
                    }

                    if (ii_Result > 0)
                    {
                        fileModels = mFileDAL.GetListWithFolderPath(fm.fl_path, false);
                        if (fileModels.Count > 0)
                        {
                            CalteTra.Utils.JiaMi jm = new CalteTra.Utils.JiaMi();
                            foreach (FileModel fModel in fileModels)
                            {
                                int f_id = System.Convert.ToInt32(fModel.f_id);
                                string f_files_rel_name = fModel.f_files_rel_name;
                                // The new stored name is "z_" plus JiaMi.Pwd of the user id, the
                                // original name and the current second, plus the original
                                // extension. It is kept on fModel so the disk rename below uses
                                // the same value.
                                string f_md5_name = ("z_" + jm.Pwd(Convert.ToString(userInfo.ui_id) + fModel.f_files_rel_name + System.DateTime.Now.ToString("yyyyMMddHHmmss")) + fModel.f_file_extensions);
                                fModel.f_md5_name = f_md5_name;
                                ii_Result = mFileDAL.Delete(f_id,
                                    f_files_rel_name, f_md5_name, now_time,
                                    System.Convert.ToInt32(userInfo.ui_id),
                                    System.Convert.ToInt32(userInfo.ui_permission_id));
                                if (ii_Result <= 0)
                                {
                                    Response.Status = (ApiStatusCode.Status_Err);
                                    Response.Message = "设置文件为已删除失败";
                                    // The first failed file delete stops the loop and leaves the
                                    // scope uncompleted.
                                    break;
                                }
                            }
                        }
                    }

                    if (ii_Result > 0)
                    {
                        // Complete is called before the disk renames, so files are moved only when
                        // every database step succeeded; files not present on disk are skipped.
                        transactionScope.Complete();

                        //rename
                        if (fileModels.Count > 0)
                        {
                            foreach (FileModel fModel in fileModels)
                            {
                                string sPathRelativeWebSite = "";
                                string sPathRelativeWebSite2 = "";

                                // Each path is WebsiteUploadsPath plus the file's route with "\"
                                // separators, followed by the old or the new file name.
                                sPathRelativeWebSite = (WebsiteUploadsPath + fModel.f_route.Replace("/", "\\") + fModel.f_files_rel_name);
                                sPathRelativeWebSite2 = (WebsiteUploadsPath + fModel.f_route.Replace("/", "\\") + fModel.f_md5_name);
                                if (System.IO.File.Exists(sPathRelativeWebSite))
                                {
                                    System.IO.File.Move(sPathRelativeWebSite, sPathRelativeWebSite2);
                                }
                            }
                        }

                        Response.Status = (ApiStatusCode.Status_Success);
                        Response.Message = "删除成功";
                    }
                }
            }

            return Response;
        }
    }
}
