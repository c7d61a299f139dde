/*
 * Restores or permanently removes items described by delete records, where each record points to
 * either a file row or a folder row. Restore and Del follow the same pattern. Each validates the
 * id and resolves the caller from the bearer token. It then loads the record and checks that the
 * caller is the deleting user or has permission id 1. It then runs the database changes inside a
 * TransactionScope, where each step runs only while the running result stays positive. Disk work
 * under WebsiteUploadsPath (renaming or deleting files) runs only after every database step has
 * succeeded, using lists gathered during the transaction, and both methods report their outcome as
 * a serialized JsonBaseResponse string.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Model;
namespace CalteTra.BLL
{
    /// <summary>
    /// Holds one DAL per table plus the upload root; these fields are set only in the constructor,
    /// and Restore and Del keep their working lists in locals.
    /// </summary>
    public class DeleteRecordBLL
    {
        private DeleteRecordDAL mDeleteRecordDAL;
        private FileDAL mFileDAL;
        private FloderListDAL mFloderListDAL;
        private DataHelper20251029 dataHelper;
        private UserInfoBLL mUserInfoBLL;
        /// <summary>
        /// Root folder on disk. Paths are built by plain concatenation with a record's route after
        /// '/' is turned into '\\', so the root and the route together must already form a valid
        /// path.
        /// </summary>
        private string WebsiteUploadsPath = "";

        
        /// <summary>
        /// The DALs and the UserInfoBLL all receive the same dataHelper instance, and uploadPath is
        /// stored exactly as given, without normalising.
        /// </summary>
        public DeleteRecordBLL(DataHelper20251029 mdataHelper, string uploadPath)
        {
            dataHelper = mdataHelper;
            mDeleteRecordDAL = new DeleteRecordDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mFileDAL = new FileDAL(dataHelper);
            mFloderListDAL = new FloderListDAL(dataHelper);
            WebsiteUploadsPath = uploadPath;
        }


        /// <summary>
        /// 还原
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string Restore(DeleteRecordRequest request)
        {
            // Error codes start at 10000 and are bumped before each check, so the message shows
            // which check failed: 10001 for Id <= 0, and 10003 for a missing record.
            int iErrorType = 10000;
            // Files to rename on disk; it is filled inside the transaction but read only after the
            // scope is marked complete.
            List<FileModel> RestoredPhysicFileList = new List<FileModel>();
            JsonBaseResponse jsonResponse = new JsonBaseResponse { Status = ApiStatusCode.Status_Err, Message = "参数错误 错误码：" + iErrorType.ToString() };
            bool valid = true;
            iErrorType++;
            if (valid && request.Id <= 0)
            {
                jsonResponse.Message = "Id不能为空 错误码：" + iErrorType.ToString();
                valid = false;
            }

            iErrorType++;
            if (valid && request.Id == 0)
            {
                jsonResponse.Message = "ID不能为空 错误码：" + iErrorType.ToString();
                valid = false;
            }

            string ret_msg = "";
            string ret_state = "";
            UserInfoModel userInfoModel = null;
            bool bIsAdmin = true;
            if (valid)
            {
                // The outcome depends on the returned user and ret_msg. A null user means a token
                // error, and a non-empty ret_msg means login was refused, with ret_state copied as
                // the status.
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out bIsAdmin, out ret_state, out ret_msg);
                if (userInfoModel == null)
                {
                    valid = false;
                    jsonResponse.Status = ApiStatusCode.Status_Token_Err;
                    jsonResponse.Message = "账号或密码错误";
                }
                else if (ret_msg != "")//有信息，则登录失败
                {
                    valid = false;
                    jsonResponse.Status = ret_state;
                    jsonResponse.Message = ret_msg;
                }
            }

            // The record is fetched even when an earlier check failed; its value only matters
            // while valid is still true.
            DeleteRecordModel mDeleteRecordModel = mDeleteRecordDAL.GetModel(request.Id);
            iErrorType++;
            if (valid && mDeleteRecordModel == null)
            {
                jsonResponse.Message = "记录不存在 错误码：" + iErrorType.ToString();
                valid = false;
            }

            // Users with ui_permission_id 1 may act on any record. Others may act only on records
            // whose dr_delete_user_id, turned into a string, equals their ui_id.
            if (valid && userInfoModel.ui_permission_id != 1 && mDeleteRecordModel.dr_delete_user_id.ToString() != userInfoModel.ui_id)
            {
                valid = false;
                jsonResponse.Status = ApiStatusCode.Status_Err;
                jsonResponse.Message = "无权操作";
            }

            if (valid)
            {
                // ReadCommitted with a 30 second timeout. If the scope is disposed without
                // Complete, work enlisted in it is rolled back.
                TransactionOptions options = new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(30) };
                using (TransactionScope tran = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    // iResult starts at 1 and is overwritten by each DAL call. Once a call returns
                    // 0, every later step is skipped and Complete is never reached.
                    int iResult = 1;
                    if (mDeleteRecordModel.dr_type == "file")
                    {
                        if (iResult > 0)
                        {
                            string oldFileName = mDeleteRecordModel.dr_name;
                            string oldMd5Name = mDeleteRecordModel.dr_md5_name;
                            FileModel mFileModel = new FileModel
                            {
                                f_files_rel_name = oldFileName,
                                f_md5_name = oldMd5Name,
                                f_route = mDeleteRecordModel.dr_path
                            };

                            // If no active file of the same name exists in the same path, the
                            // original name is kept.
                            string NewFileName = mDeleteRecordModel.dr_name;
                            if (mFileDAL.GetModelByName(mDeleteRecordModel.dr_name, mDeleteRecordModel.dr_path) != null)
                            {
                                //新旧名称不一样说明新旧名称冲突
                                string[] nameParts = mDeleteRecordModel.dr_name.Split(".");
                                // Only the text before the first dot and the segment after it are
                                // used. For example, a taken "report.pdf" becomes "report_" plus a
                                // 14-digit local timestamp plus ".pdf", and a name without a dot
                                // gets only the suffix.
                                NewFileName = nameParts[0] + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + (nameParts.Length > 1 ? "." + nameParts[1] : "");
                                mFileModel.f_files_rel_name = NewFileName;
                            }

                            // Queued before the database restore, so the disk rename later uses
                            // the same final name that is written to the row.
                            RestoredPhysicFileList.Add(mFileModel);

                            if (iResult > 0)
                            {
                                // dr_pur_id holds the id of the file row, which is restored under
                                // NewFileName.
                                iResult = mFileDAL.Restore(Convert.ToInt32(mDeleteRecordModel.dr_pur_id), NewFileName);
                                if (iResult == 0)
                                {
                                    jsonResponse.Status = ApiStatusCode.Status_Err;
                                    jsonResponse.Message = "还原文件失败 错误码：1";
                                }
                            }

                            if (iResult > 0)
                            {
                                // Walks the ancestors from the top down and restores each one
                                // still flagged deleted ("1"), so the file sits under live folders
                                // again. Paths with no folder row are skipped.
                                List<string> pathList = GetAllParentPaths(mDeleteRecordModel.dr_path);
                                foreach (string path in pathList)
                                {
                                    FloderListModel? mFloderListModel = mFloderListDAL.GetModelForPath(path);

                                    if (mFloderListModel != null)
                                    {
                                        if (mFloderListModel.fl_deleted == "1")
                                        {
                                            iResult = mFloderListDAL.Restore(path);
                                            if (iResult == 0)
                                            {
                                                jsonResponse.Status = ApiStatusCode.Status_Err;
                                                jsonResponse.Message = "还原文件夹为未删除失败！";
                                                // The break leaves iResult at 0, which also blocks
                                                // the record delete and Complete.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                    else if (mDeleteRecordModel.dr_type == "folder")
                    {
                        if (iResult > 0)
                        {
                            // Same ancestor walk as for a single file, applied to the folder's own
                            // path and every folder above it.
                            List<string> pathList = GetAllParentPaths(mDeleteRecordModel.dr_path);
                            foreach (string path in pathList)
                            {
                                FloderListModel? mFloderListModel = mFloderListDAL.GetModelForPath(path);

                                if (mFloderListModel != null)
                                {
                                    if (mFloderListModel.fl_deleted == "1")
                                    {
                                        iResult = mFloderListDAL.Restore(path);
                                        if (iResult == 0)
                                        {
                                            jsonResponse.Status = ApiStatusCode.Status_Err;
                                            jsonResponse.Message = "还原文件夹为未删除失败！";
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (iResult > 0)
                        {
                            // Descendant folders listed in dr_sub_path_list are restored in one
                            // call; its return value does not feed iResult.
                            if (!string.IsNullOrEmpty(mDeleteRecordModel.dr_sub_path_list))
                            {
                                mFloderListDAL.RestoreSubFolder(mDeleteRecordModel.dr_sub_path_list);
                            }
                        }

                        if (iResult > 0)
                        {
                            // Deleted files are matched by dr_delete_time. Each one is restored
                            // under a name that may be renamed by the same timestamp rule used for
                            // single files.
                            List<FileModel> mFileModelList = mFileDAL.GetDeletedFiles(mDeleteRecordModel.dr_delete_time);

                            if (mFileModelList.Count > 0)
                            {
                                for (int i = 0; i < mFileModelList.Count; i++)
                                {
                                    FileModel mFileModel = mFileModelList[i];

                                    string fileName = mFileModel.f_files_rel_name;

                                    if (mFileDAL.GetModelByName(mFileModel.f_files_rel_name, mFileModel.f_route) != null)
                                    {
                                        //新旧名称不一样说明新旧名称冲突
                                        string[] nameParts = mFileModel.f_files_rel_name.Split(".");
                                        fileName = nameParts[0] + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + (nameParts.Length > 1 ? "." + nameParts[1] : "");
                                    }

                                    RestoredPhysicFileList.Add(new FileModel
                                    {
                                        f_files_rel_name = fileName,
                                        f_md5_name = mFileModel.f_md5_name,
                                        f_route = mFileModel.f_route
                                    });

                                    // A 0 result stops the loop with error code 2 and leaves the
                                    // transaction uncompleted.
                                    iResult = mFileDAL.Restore(Convert.ToInt32(mFileModel.f_id), fileName);

                                    if (iResult == 0)
                                    {
                                        jsonResponse.Status = ApiStatusCode.Status_Err;
                                        jsonResponse.Message = "还原文件失败 错误码：2";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any dr_type other than "file" or "folder" forces iResult to 0, so
                        // nothing is committed.
                        iResult = 0;
                        jsonResponse.Status = ApiStatusCode.Status_Err;
                        jsonResponse.Message = "还原文件失败 原因：类别不正确";
                    }

                    if (iResult > 0)
                    {
                        // The delete record is removed in the same transaction, so it disappears
                        // only when every restore step before it succeeded.
                        iResult = mDeleteRecordDAL.Del(request.Id);
                        if (iResult == 0)
                        {
                            jsonResponse.Status = ApiStatusCode.Status_Err;
                            jsonResponse.Message = "删除 删除记录信息失败";
                        }
                    }

                    if (iResult > 0)
                    {
                        // Complete only marks the scope. The commit itself happens when the using
                        // block disposes it, which is after the disk moves below.
                        tran.Complete();
                        foreach (FileModel mFileModel in RestoredPhysicFileList)
                        {
                            // Each file is expected on disk under its md5 name inside its route
                            // folder. If it is found, it is renamed to the restored name; if it is
                            // missing, it is skipped without error.
                            string fileDel = WebsiteUploadsPath + mFileModel.f_route.Replace("/", "\\") + mFileModel.f_md5_name;
                            string fileRe = WebsiteUploadsPath + mFileModel.f_route.Replace("/", "\\") + mFileModel.f_files_rel_name;

                            if (System.IO.File.Exists(fileDel))
                            {
                                System.IO.File.Move(fileDel, fileRe);
                            }
                        }
                        // Success is reported only on this path, where every database step
                        // returned a positive result.
                        jsonResponse.Status = ApiStatusCode.Status_Success;
                        jsonResponse.Message = "还原成功";
                    }
                }
            }

            return JsonConvert.SerializeObject(jsonResponse);
        }

        /// <summary>
        /// 获取一个路径的所有父路径（包括自己）
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static List<string> GetAllParentPaths(string path)
        {
            // Empty segments are skipped, so extra slashes do not change the result: "a/b" and
            // "/a//b/" both give ["/a/", "/a/b/"]. Every entry starts and ends with '/', an empty
            // string gives an empty list, and the order runs from the top folder down.
            string[] parts = path.Split('/');
            List<string> ret = new List<string>();
            string currentPath = "";
            for (int f = 0; f < parts.Length; f++)
            {
                string part = parts[f];
                if (!string.IsNullOrEmpty(part))
                {
                    if (currentPath == "")
                    {
                        currentPath = currentPath + "/" + part + "/";
                    }
                    else
                    {
                        currentPath = currentPath + part + "/";
                    }
                    ret.Add(currentPath);
                }
            }
            return ret;
        }

        /// <summary>
        /// 获取单条记录
        /// </summary>
        /// <param name="df_id"></param>
        /// <returns></returns>
        public DeleteRecordModel GetModel(int df_id)
        {
            // Direct pass-through to the DAL lookup by id; Del uses it to load the record.
            return mDeleteRecordDAL.GetModel(df_id);
        }

        /// <summary>
        /// 获取记录列表
        /// </summary>
        public List<DeleteRecordModel> GetList(PageInfo pi)
        {
            // Paging and filtering are left to the DAL through pi.
            return mDeleteRecordDAL.GetList(pi);
        }

        /// <summary>
        /// 永久删除
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string Del(DeleteRecordRequest request)
        {
            // Uses the same error-code scheme as Restore: 10001 for a bad id, and 10002 when the
            // record is missing.
            int iErrorType = 10000;
            // Rows whose disk copies are removed only after the transaction is marked complete.
            List<FloderListModel> FolderRetList = new List<FloderListModel>();
            List<FileModel> FileRetList = new List<FileModel>();

            JsonBaseResponse jsonResponse = new JsonBaseResponse { Status = ApiStatusCode.Status_Err, Message = "参数错误 错误码：" + iErrorType.ToString() };
            bool valid = true;

            iErrorType++;
            if (valid && request.Id <= 0)
            {
                jsonResponse.Message = "ID不正确 错误码：" + iErrorType.ToString();
                valid = false;
            }

            string ret_msg = "";
            string ret_state = "";
            UserInfoModel userInfoModel = null;
            bool bIsAdmin = true;
            if (valid)
            {
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out bIsAdmin, out ret_state, out ret_msg);
                if (userInfoModel == null)
                {
                    valid = false;
                    jsonResponse.Status = ApiStatusCode.Status_Token_Err;
                    jsonResponse.Message = "账号或密码错误";
                }
                else if (ret_msg != "")//有信息，则登录失败
                {
                    valid = false;
                    jsonResponse.Status = ret_state;
                    jsonResponse.Message = ret_msg;
                }
            }

            DeleteRecordModel? mDeleteRecordModel = null;

            iErrorType++;
            if (valid)
            {
                // Unlike Restore, the record is loaded only after the token check has passed.
                mDeleteRecordModel = GetModel(request.Id);
                if (mDeleteRecordModel == null)
                {
                    jsonResponse.Message = "删除记录不存在 错误码：" + iErrorType.ToString();
                    valid = false;
                }
                else
                {
                    if (userInfoModel.ui_permission_id != 1 && mDeleteRecordModel.dr_delete_user_id.ToString() != userInfoModel.ui_id)
                    {
                        valid = false;
                        jsonResponse.Status = ApiStatusCode.Status_Err;
                        jsonResponse.Message = "无权操作";
                    }
                }
            }

            if (valid)
            {
                int iResult = 1;

                TransactionOptions options = new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(30) };
                using (TransactionScope tran = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    if (iResult > 0)
                    {
                        if (mDeleteRecordModel.dr_type == "file")
                        {
                            if (iResult > 0)
                            {
                                // The row is added to FileRetList before it is deleted, so its
                                // route, md5 name, image and video names stay available for the
                                // disk step.
                                FileModel? mFileModel = mFileDAL.GetModel(Convert.ToInt32(mDeleteRecordModel.dr_pur_id), true);
                                if (mFileModel == null)
                                {
                                    iResult = 0;
                                    jsonResponse.Status = ApiStatusCode.Status_Err;
                                    jsonResponse.Message = "删除文件失败，原因：文件记录不存在";
                                }
                                else
                                {
                                    FileRetList.Add(mFileModel);
                                    iResult = mFileDAL.Delete(Convert.ToInt32(mFileModel.f_id), true);
                                    if (iResult <= 0)
                                    {
                                        jsonResponse.Status = ApiStatusCode.Status_Err;
                                        jsonResponse.Message = "删除文件失败";
                                    }
                                }
                            }
                        }
                        else if (mDeleteRecordModel.dr_type == "folder")
                        {
                            FloderListModel mFloderListModel = mFloderListDAL.GetModel(Convert.ToInt32(mDeleteRecordModel.dr_pur_id), true);

                            if (mFloderListModel != null)
                            {
                                // The folder row is removed only when GetPathList for this path
                                // returns exactly one entry and the folder is still flagged
                                // deleted ("1"). Otherwise the folder row is left, and only its
                                // files are handled.
                                if (mDeleteRecordDAL.GetPathList(mDeleteRecordModel.dr_path).Count == 1)
                                {
                                    if (mFloderListModel.fl_deleted == "1")
                                    {
                                        iResult = mFloderListDAL.DeleteSubFolder(mFloderListModel.fl_path, Convert.ToInt32(userInfoModel.ui_id), Convert.ToInt32(userInfoModel.ui_permission_id), true);
                                        if (iResult <= 0)
                                        {
                                            jsonResponse.Status = ApiStatusCode.Status_Err;
                                            jsonResponse.Message = "设置文件夹为删除状态失败";
                                        }
                                        // The folder is queued even when DeleteSubFolder fails. A
                                        // failure leaves iResult at or below 0, however, so the
                                        // disk step never runs.
                                        FolderRetList.Add(mFloderListModel);
                                    }
                                }

                                if (iResult > 0)
                                {
                                    // Files under the folder path that match dr_delete_time are
                                    // listed first so their disk paths are kept, then removed with
                                    // one DeleteWidthRoute call. If there are no such files,
                                    // iResult keeps its earlier value.
                                    List<FileModel> mFileModelList = mFileDAL.GetListWithFolderPath(mFloderListModel.fl_path, true, mDeleteRecordModel.dr_delete_time, "");
                                    if (mFileModelList.Count > 0)
                                    {
                                        FileRetList.AddRange(mFileModelList);
                                        iResult = mFileDAL.DeleteWidthRoute(mFloderListModel.fl_path, true, true, mDeleteRecordModel.dr_delete_time);
                                        if (iResult <= 0)
                                        {
                                            jsonResponse.Status = ApiStatusCode.Status_Err;
                                            jsonResponse.Message = "标记文件夹关联文件为删除状态失败";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A missing folder row sets iResult to 0, so the record stays and
                                // nothing commits.
                                iResult = 0;
                                jsonResponse.Status = ApiStatusCode.Status_Err;
                                jsonResponse.Message = "删除文件失夹，原因：文件夹记录不存在";
                            }
                        }
                    }

                    if (iResult > 0)
                    {
                        // The record is removed last, so it goes only if the file or folder
                        // deletion before it succeeded.
                        iResult = mDeleteRecordDAL.Del(request.Id);
                        if (iResult <= 0)
                        {
                            jsonResponse.Status = ApiStatusCode.Status_Err;
                            jsonResponse.Message = "删除记录失败";
                        }
                    }

                    if (iResult > 0)
                    {
                        tran.Complete();

                        // Disk removal runs after Complete, so an exception here does not undo the
                        // database changes; the response then says the record is gone but the
                        // files were not removed. Files are handled before folders.
                        try
                        {
                            if (FileRetList.Count > 0)
                            {
                                foreach (FileModel tem in FileRetList)
                                {
                                    PhysicDeleteFiles(tem);
                                }
                            }
                            if (FolderRetList.Count > 0)
                            {
                                foreach (FloderListModel tem in FolderRetList)
                                {
                                    PhysicDeleteFolder(tem);
                                }
                            }
                            jsonResponse.Status = ApiStatusCode.Status_Success;
                            jsonResponse.Message = "删除成功";
                        }
                        catch (Exception ex)
                        {
                            jsonResponse.Status = ApiStatusCode.Status_Err;
                            jsonResponse.Message = "记录已删除，删除文件失败，原因：" + ex.Message;
                        }
                    }
                }
            }

            return JsonConvert.SerializeObject(jsonResponse);
        }

        /// <summary>
        /// Deletes, relative to the root, the stored file under its md5 name, then its image from
        /// f_files_img, then any converted video.
        /// </summary>
        private void PhysicDeleteFiles(FileModel mFileModel)
        {
            string filePath = mFileModel.f_route.Replace("/", "\\") + mFileModel.f_md5_name;
            string fullPath = WebsiteUploadsPath + filePath;
            if (System.IO.File.Exists(fullPath))
            {
                try
                {
                    System.IO.File.Delete(fullPath);
                }
                catch (System.IO.IOException)
                {
                    // On an IOException it forces a collection and waits for finalizers, which can
                    // release handles held by unreferenced objects. It then retries once after 500
                    // ms, and a second failure is ignored.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Threading.Thread.Sleep(500);
                    try
                    {
                        System.IO.File.Delete(fullPath);
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            // The first character of f_files_img is dropped, so "/thumb/x.jpg" becomes
            // "thumb\x.jpg", which is joined to the root with a backslash. Paths containing
            // "file_extension_img" are never deleted.
            filePath = mFileModel.f_files_img.Substring(1).Replace("/", "\\");
            string WebSite_FullPath = WebsiteUploadsPath + "\\" + filePath;
            if (mFileModel.f_files_img.IndexOf("file_extension_img") == -1 && System.IO.File.Exists(WebSite_FullPath))
            {
                System.IO.File.Delete(WebSite_FullPath);
            }

            // An empty f_mp4_file means there is no converted video. Otherwise the file is looked
            // for in the ConvertVideo folder under the root.
            if (mFileModel.f_mp4_file != "")
            {
                string video_FullPath1 = WebsiteUploadsPath + "\\ConvertVideo\\" + mFileModel.f_mp4_file;
                if (System.IO.File.Exists(video_FullPath1))
                {
                    System.IO.File.Delete(video_FullPath1);
                }
            }
        }

        private void PhysicDeleteFolder(FloderListModel mFloderListModel)
        {
            // The folder and everything in it are removed recursively when it exists; an absent
            // folder is skipped.
            string filePath = WebsiteUploadsPath + mFloderListModel.fl_path.Replace("/", "\\");
            if (System.IO.Directory.Exists(filePath))
            {
                System.IO.Directory.Delete(filePath, true);
            }
        }
    }
}
