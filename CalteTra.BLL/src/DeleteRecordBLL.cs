/*
 * Manages recycle-bin records in three ways: restoring a deleted file or folder, permanently
 * deleting one record, and clearing all of a user's records by repeating the single delete.
 * Restore and Del follow the same steps. Each starts with an error response, checks the id, checks
 * the bearer token through UserInfoBLL, and loads the record. A user whose permission id is not 1
 * may act only on records they deleted. The database work then runs inside a ReadCommitted
 * TransactionScope with a 30-second timeout. Disk changes, such as renaming md5-named files back
 * or removing files and folders, run only after scope.Complete(). Every outcome is returned as a
 * serialized JSON response.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Transactions;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public class DeleteRecordBLL
    {
        /// <summary>
        /// The same data helper is passed to every DAL and to UserInfoBLL built in the constructor,
        /// so they all work through one helper.
        /// </summary>
        private DataHelper20251029 dataHelper;
        private DeleteRecordDAL mDeleteRecordDAL;
        private FileDAL mFileDAL;
        private FloderListDAL mFloderListDAL;
         private UserInfoBLL mUserInfoBLL;

        /// <summary>
        /// 物理文件所在目录路径
        /// </summary>
        private string WebsiteUploadsPath = "";

        public DeleteRecordBLL(DataHelper20251029 mdataHelper, string uploadPath)
        {
            dataHelper = mdataHelper;
            mDeleteRecordDAL = new DeleteRecordDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mFileDAL = new FileDAL(dataHelper);
            mFloderListDAL = new FloderListDAL(dataHelper);
            WebsiteUploadsPath = uploadPath;
        }

        public string Restore(DeleteRecordRequest request)
        {
            // The code goes up by one before each check, so the message shows which check failed:
            // 10001 for a non-positive id, 10002 for a zero id, 10003 for a missing record.
            int Errcode = 10000;
            // Collects the files whose disk names must change from the md5 name back to the real
            // name once the transaction is completed.
            List<FileModel> mFileModelList = new List<FileModel>();

            JsonBaseResponse mJsonBaseResponse = new JsonBaseResponse();
            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
            mJsonBaseResponse.Message = "参数错误 错误码：" + Errcode;

            // Every later check runs only while this is still true, so the first failure decides
            // the message returned.
            bool Validated = true;

            //参数验证
            Errcode++;
            if (Validated == true && request.Id <= 0)
            {
                mJsonBaseResponse.Message = "Id不能为空 错误码：" + Errcode;
                Validated = false;
            }

            Errcode++;
            if (Validated == true && request.Id == 0)
            {
                mJsonBaseResponse.Message = "ID不能为空 错误码：" + Errcode;
                Validated = false;
            }

            //登录验证
            string AuthenticationErrorMessage = "";
            string AuthenticationErrorCode = "";
            UserInfoModel? mUserInfoModel = null;
            bool Allow = true;
            if (Validated == true)
            {
                // ValidateToken reports failure in two ways. A null user gives a token-error
                // status. A user returned with a non-empty message fails too, and takes the status
                // code and message that came back.
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out Allow, out AuthenticationErrorCode, out AuthenticationErrorMessage);
                if (mUserInfoModel == null)
                {
                    Validated = false;
                    mJsonBaseResponse.Status = ApiStatusCode.Status_Token_Err;
                    mJsonBaseResponse.Message = "账号或密码错误";
                }
                else if (AuthenticationErrorMessage != "")
                {
                    Validated = false;
                    mJsonBaseResponse.Status = AuthenticationErrorCode;
                    mJsonBaseResponse.Message = AuthenticationErrorMessage;
                }
            }

            // The record is loaded whatever the earlier checks found, but its result is acted on
            // only while validation still holds.
            DeleteRecordModel mDeleteRecordModel = mDeleteRecordDAL.GetModel(request.Id);
            Errcode++;
            // A missing record fails with code 10003. Otherwise a user whose permission id is not
            // 1 may restore only a record whose dr_delete_user_id, turned into a string, equals
            // their ui_id.
            if (Validated == true && mDeleteRecordModel == null)
            {
                mJsonBaseResponse.Message = "记录不存在 错误码：" + Errcode;
                Validated = false;
            }
            //如果不是管理员只能还原自己的文件
            else if (Validated == true && mUserInfoModel.ui_permission_id != 1 && mDeleteRecordModel.dr_delete_user_id.ToString() != mUserInfoModel.ui_id)
            {
                Validated = false;
                mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                mJsonBaseResponse.Message = "无权操作";
            }

            if (Validated == true)
            {
                //定义一个事务
                var transOptions = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted, //读操作已提交
                    Timeout = TimeSpan.FromSeconds(30) //30秒超时
                };

                // Required joins an ambient transaction if one exists, and otherwise starts one.
                // Database work that enlists here is committed only if scope.Complete() is reached
                // before the using block ends.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, transOptions))
                {
                    // Starts at 1 so the first step runs. Each DAL call then overwrites it with
                    // its result, and a value of zero skips every later step, including removing
                    // the record and completing the scope.
                    int count = 1;

                    //如果是文件
                    if (mDeleteRecordModel.dr_type == "file")
                    {
                        if (count > 0)
                        {
                            var fileName = mDeleteRecordModel.dr_name;
                            var md5Name = mDeleteRecordModel.dr_md5_name;
                            // Used only after commit, to rename the file on disk from f_md5_name
                            // back to its real name inside the same route.
                            var fileModel = new FileModel
                            {
                                f_files_rel_name = fileName,
                                f_md5_name = md5Name,
                                f_route = mDeleteRecordModel.dr_path
                            };
                            var RestoreFileName = mDeleteRecordModel.dr_name;
                            // A live file with the same name in the same route would clash. The
                            // restored file then gets a timestamp suffix before its extension, so
                            // report.pdf becomes report_<yyyyMMddHHmmss>.pdf, and the disk rename
                            // uses that new name as well.
                            var existFilesModel = mFileDAL.GetModelByName(mDeleteRecordModel.dr_name, mDeleteRecordModel.dr_path);
                            if (existFilesModel != null)
                            {
                                //①如果文件名已经存在，则给新的文件改名，文件名后缀增加20201009200959;
                                //②文件md5码可以相同
                                RestoreFileName = System.IO.Path.GetFileNameWithoutExtension(mDeleteRecordModel.dr_name) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + System.IO.Path.GetExtension(mDeleteRecordModel.dr_name);
                                fileModel.f_files_rel_name = RestoreFileName;
                            }
                            mFileModelList.Add(fileModel);
                            if (count > 0)
                            {
                                // dr_pur_id is converted with Convert.ToInt32, which throws on a
                                // non-numeric value. Any exception here leaves the using block
                                // without Complete.
                                count = mFileDAL.Restore(Convert.ToInt32(mDeleteRecordModel.dr_pur_id), RestoreFileName);
                                if (count == 0)
                                {
                                    mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                    mJsonBaseResponse.Message = "还原文件失败 错误码：1";
                                }
                            }
                            //并将路径中被删除的文件夹还原（即所有上级文件夹）
                            if (count > 0)
                            {
                                // Each ancestor path that has a folder record with fl_deleted "1"
                                // is restored. Paths with no folder record, or whose folder is
                                // already live, are left as they are.
                                List<string> paths = GetAllParentPaths(mDeleteRecordModel.dr_path);
                                foreach (var path in paths)
                                {
                                    FloderListModel floderListModel = mFloderListDAL.GetModelForPath(path);
                                    if (floderListModel != null && floderListModel.fl_deleted == "1")
                                    {
                                        count = mFloderListDAL.Restore(path);
                                        if (count == 0)
                                        {
                                            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                            mJsonBaseResponse.Message = "还原文件夹为未删除失败！";
                                            // Stops at the first folder that fails to restore.
                                            // count is now 0, so the record is kept and the scope
                                            // is not completed.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //如果是文件夹
                    else if (mDeleteRecordModel.dr_type == "folder")
                    {
                        //还原文件夹路径所经过的所有被删除的文件夹
                        if (count > 0)
                        {
                            // GetAllParentPaths includes the full path as its last entry. The
                            // deleted folder itself is therefore restored here along with its
                            // deleted ancestors, so "/a/b/" checks "/a/" and then "/a/b/".
                            List<string> paths = GetAllParentPaths(mDeleteRecordModel.dr_path);
                            foreach (var path in paths)
                            {
                                FloderListModel floderListModel = mFloderListDAL.GetModelForPath(path);
                                if (floderListModel != null && floderListModel.fl_deleted == "1")
                                {
                                    count = mFloderListDAL.Restore(path);
                                    if (count == 0)
                                    {
                                        mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                        mJsonBaseResponse.Message = "还原文件夹为未删除失败！";
                                        break;
                                    }
                                }
                            }
                        }
                        //还原子文件夹
                        if (count > 0 && !string.IsNullOrEmpty(mDeleteRecordModel.dr_sub_path_list))
                        {
                            // An InvalidOperationException from RestoreSubFolder becomes a zero
                            // count carrying its message. Any other exception leaves Restore
                            // uncaught, and the scope is not completed.
                            try
                            {
                                count = mFloderListDAL.RestoreSubFolder(mDeleteRecordModel.dr_sub_path_list, mDeleteRecordModel.dr_path);
                                if (count <= 0)
                                {
                                    // Only the message changes here; the status keeps its initial
                                    // error value.
                                    mJsonBaseResponse.Message = "还原子文件夹失败，回收记录已保留，请检查原目录记录。";
                                }
                            }
                            catch (InvalidOperationException exception)
                            {
                                count = 0;
                                mJsonBaseResponse.Message = "还原子文件夹失败，回收记录已保留：" + exception.Message;
                            }
                        }
                        //还原文件夹下的文件
                        if (count > 0)
                        {
                            // Files are found by the record's dr_delete_time and not by dr_path,
                            // and each one goes through the same name-clash check as a single
                            // file.
                            List<FileModel> fileModelList = mFileDAL.GetDeletedFiles(mDeleteRecordModel.dr_delete_time);
                            if (fileModelList.Count > 0)
                            {
                                for (int i = 0; i < fileModelList.Count; i++)
                                {
                                    FileModel mFileModel1 = fileModelList[i];
                                    string RestoreFileName = mFileModel1.f_files_rel_name;
                                    var existFilesModel = mFileDAL.GetModelByName(mFileModel1.f_files_rel_name, mFileModel1.f_route);
                                    if (existFilesModel != null)
                                    {
                                        //①如果文件名已经存在，则给新的文件改名，文件名后缀增加20201009200959;
                                        //②文件md5码可以相同
                                        RestoreFileName = System.IO.Path.GetFileNameWithoutExtension(mFileModel1.f_files_rel_name) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + System.IO.Path.GetExtension(mFileModel1.f_files_rel_name);
                                    }
                                    // Queued with the name it will be restored under, so the disk
                                    // rename after commit matches the database row.
                                    mFileModelList.Add(new FileModel
                                    {
                                        f_files_rel_name = RestoreFileName,
                                        f_md5_name = mFileModel1.f_md5_name,
                                        f_route = mFileModel1.f_route
                                    });
                                    // The first failure breaks the loop with count 0, so none of
                                    // this folder's restores are committed.
                                    count = mFileDAL.Restore(Convert.ToInt32(mFileModel1.f_id), RestoreFileName);
                                    if (count == 0)
                                    {
                                        mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                        mJsonBaseResponse.Message = "还原文件失败 错误码：2";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any dr_type other than "file" or "folder" sets count to 0, so nothing is
                        // committed.
                        count = 0;
                        mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                        mJsonBaseResponse.Message = "还原文件失败 原因：类别不正确";
                    }

                    //移除还原记录
                    if (count > 0)
                    {
                        // The recycle record is removed inside the same transaction, so it
                        // disappears only together with a successful restore.
                        count = mDeleteRecordDAL.Del(request.Id);
                        if (count == 0)
                        {
                            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                            mJsonBaseResponse.Message = "删除 删除记录信息失败";
                        }
                    }

                    //事务提交
                    if (count > 0)
                    {
                        // Complete() only marks the scope; the commit happens when the using block
                        // disposes it. The disk renames below therefore run while the scope is
                        // still open.
                        scope.Complete();
                        // 将物理文件由md5名称还原为真实文件名
                        foreach (var model in mFileModelList)
                        {
                            // Builds the upload root, then the route with '/' changed to the
                            // platform separator, then the file name. On Windows a route "/docs/"
                            // gives root\docs\ followed by the name.
                            var path = WebsiteUploadsPath + model.f_route.Replace('/', System.IO.Path.DirectorySeparatorChar) + model.f_md5_name;
                            var path2 = WebsiteUploadsPath + model.f_route.Replace('/', System.IO.Path.DirectorySeparatorChar) + model.f_files_rel_name;
                            // A file not present under its md5 name is skipped. File.Move without
                            // overwrite throws if the target name already exists.
                            if (System.IO.File.Exists(path))
                            {
                                System.IO.File.Move(path, path2);
                            }
                        }
                        mJsonBaseResponse.Status = ApiStatusCode.Status_Success;
                        mJsonBaseResponse.Message = "还原成功";
                    }
                }
            }
            return JsonConvert.SerializeObject(mJsonBaseResponse);
        }

        /// <summary>获取一个层级路径的所有上级路径</summary>
        public static List<string> GetAllParentPaths(string path)
        {
            // Splitting on '/' gives empty items for leading, trailing or doubled slashes, and
            // those are skipped. An empty path, or one made only of slashes, returns an empty
            // list.
            string[] pathArray = path.Split('/');
            List<string> paths = new List<string>();
            string currentPath = "";
            for (int i = 0; i < pathArray.Length; i++)
            {
                var item = pathArray[i];
                if (string.IsNullOrEmpty(item))
                    continue;
                // The first segment gets a leading slash, so every entry starts and ends with '/'.
                // Both "/a/b/c" and "a/b/c/" give "/a/", "/a/b/", "/a/b/c/".
                if (currentPath == "")
                    currentPath += "/" + item + "/";
                else
                    currentPath += item + "/";
                paths.Add(currentPath);
            }
            return paths;
        }

        public DeleteRecordModel GetModel(int df_id) { return mDeleteRecordDAL.GetModel(df_id); }

        public List<DeleteRecordModel> GetList(PageInfo pi) { return mDeleteRecordDAL.GetList(pi); }

        /// <summary>
        /// 清空回收站
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string Clear(DeleteRecordRequest request)
        {
            JsonBaseResponse mJsonBaseResponse = new JsonBaseResponse();
            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
            mJsonBaseResponse.Message = "清空回收站失败";

            string AuthenticationErrorMessage = "";
            string AuthenticationErrorCode = "";
            bool Allow = true;

            // Checked once here so a bad token fails before anything is listed, and each Del call
            // below checks the same token again.
            var userInfo = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out Allow, out AuthenticationErrorCode, out AuthenticationErrorMessage);
            if (userInfo == null)
            {
                mJsonBaseResponse.Status = ApiStatusCode.Status_Token_Err;
                mJsonBaseResponse.Message = "账号或密码错误";
                return JsonConvert.SerializeObject(mJsonBaseResponse);
            }
            if (!string.IsNullOrEmpty(AuthenticationErrorMessage))
            {
                mJsonBaseResponse.Status = AuthenticationErrorCode;
                mJsonBaseResponse.Message = AuthenticationErrorMessage;
                return JsonConvert.SerializeObject(mJsonBaseResponse);
            }

            // ui_id is converted for the DAL with Convert.ToInt32, which throws if it is not
            // numeric.
            int userId = Convert.ToInt32(userInfo.ui_id);

            // The DAL receives both the user id and the Allow flag from ValidateToken, and the two
            // together decide which record ids come back.
            List<int> ids = mDeleteRecordDAL.GetAllIds(userId, Allow);
            if (ids.Count == 0)
            {
                mJsonBaseResponse.Status = ApiStatusCode.Status_Success;
                mJsonBaseResponse.Message = "回收站已经为空";
                return JsonConvert.SerializeObject(mJsonBaseResponse);
            }

            int successCount = 0;
            int failCount = 0;
            // Each Del call runs its own transaction. A failed record does not undo earlier
            // deletions, and the loop carries on with the next id.
            for (int i = 0; i < ids.Count; i++)
            {
                //构造单条删除请求（逐条调用原有的删除方法，保证与单个删除逻辑一致）
                DeleteRecordRequest mDeleteRecordRequest = new DeleteRecordRequest();
                mDeleteRecordRequest.Id = ids[i];
                mDeleteRecordRequest.BearerToken = request.BearerToken;

                string delJson = Del(mDeleteRecordRequest);
                // Success is judged only by deserializing Del's JSON, and a null result counts as
                // a failure.
                JsonBaseResponse delResponse = JsonConvert.DeserializeObject<JsonBaseResponse>(delJson);
                if (delResponse != null && delResponse.Status == ApiStatusCode.Status_Success)
                {
                    successCount++;
                }
                else
                {
                    failCount++;
                }
            }

            // Any single failure makes the whole response an error, though the message still
            // reports how many items succeeded.
            if (failCount == 0)
            {
                mJsonBaseResponse.Status = ApiStatusCode.Status_Success;
                mJsonBaseResponse.Message = "清空回收站成功，共删除" + successCount.ToString() + "项";
            }
            else
            {
                mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                mJsonBaseResponse.Message = "清空回收站完成：成功" + successCount.ToString() + "项，失败" + failCount.ToString() + "项";
            }
            return JsonConvert.SerializeObject(mJsonBaseResponse);
        }

        public string Del(DeleteRecordRequest request)
        {

            // The code goes up by one before each check, giving 10001 for a non-positive id and
            // 10002 for a missing record.
            int Errcode = 10000;
            // Folders and files whose disk copies are removed once the database steps have all
            // succeeded and the scope is completed.
            List<FloderListModel> mFloderListModelList = new List<FloderListModel>();
            List<FileModel> mFileModelList = new List<FileModel>();

            JsonBaseResponse mJsonBaseResponse = new JsonBaseResponse();
            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
            mJsonBaseResponse.Message = "参数错误 错误码：" + Errcode;

            bool Validated = true;

            //参数验证
            Errcode++;
            if (Validated == true && request.Id <= 0)
            {
                mJsonBaseResponse.Message = "ID不正确 错误码：" + Errcode;
                Validated = false;
            }

            //登录验证
            string AuthenticationErrorMessage = "";
            string AuthenticationErrorCode = "";
            UserInfoModel? mUserInfoModel = null;
            bool Allow = true;
            if (Validated == true)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out Allow, out AuthenticationErrorCode, out AuthenticationErrorMessage);
                if (mUserInfoModel == null)
                {
                    Validated = false;
                    mJsonBaseResponse.Status = ApiStatusCode.Status_Token_Err;
                    mJsonBaseResponse.Message = "账号或密码错误";
                }
                else if (AuthenticationErrorMessage != "")
                {
                    Validated = false;
                    mJsonBaseResponse.Status = AuthenticationErrorCode;
                    mJsonBaseResponse.Message = AuthenticationErrorMessage;
                }
            }

            //记录是否存在
            DeleteRecordModel mDeleteRecordModel = null;
            Errcode++;
            if (Validated == true)
            {
                // Unlike Restore, the record is loaded only after the id and the token have
                // passed.
                mDeleteRecordModel = GetModel(request.Id);
                if (mDeleteRecordModel == null)
                {
                    mJsonBaseResponse.Message = "删除记录不存在 错误码：" + Errcode;
                    Validated = false;
                }
                //如果不是管理员只能删除自己的文件
                else if (mUserInfoModel.ui_permission_id != 1 && mDeleteRecordModel.dr_delete_user_id.ToString() != mUserInfoModel.ui_id)
                {
                    Validated = false;
                    mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                    mJsonBaseResponse.Message = "无权操作";
                }
            }

            if (Validated == true)
            {
                int count = 1;
                //定义一个事务
                var transOptions = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted, //读操作已提交
                    Timeout = TimeSpan.FromSeconds(30) //30秒超时
                };

                using (var scope = new TransactionScope(TransactionScopeOption.Required, transOptions))
                {
                    //硬删除文件或文件夹
                    if (count > 0)
                    {
                        //如果是文件
                        if (mDeleteRecordModel.dr_type == "file")
                        {
                            if (count > 0)
                            {
                                // The row is added to the disk list before Delete, so its md5
                                // file, embedded image and mp4 are removed after commit.
                                FileModel mFileModel = mFileDAL.GetModel(Convert.ToInt32(mDeleteRecordModel.dr_pur_id), true);
                                if (mFileModel == null)
                                {
                                    count = 0;
                                    mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                    mJsonBaseResponse.Message = "删除文件失败，原因：文件记录不存在";
                                }
                                else
                                {
                                    mFileModelList.Add(mFileModel);
                                    count = mFileDAL.Delete(Convert.ToInt32(mFileModel.f_id), true);
                                    if (count <= 0)
                                    {
                                        mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                        mJsonBaseResponse.Message = "删除文件失败";
                                    }
                                }
                            }
                        }
                        //如果是文件夹
                        else if (mDeleteRecordModel.dr_type == "folder")
                        {
                            // A missing folder row sets count to 0 and gives an error, so the
                            // recycle record is kept.
                            FloderListModel? mFloderListModel = mFloderListDAL.GetModel(Convert.ToInt32(mDeleteRecordModel.dr_pur_id), true);
                            if (mFloderListModel != null)
                            {
                                //如果此文件夹为最后一个被软删除，同时将子文件夹永久删除
                                List<DeleteRecordModel> paths = mDeleteRecordDAL.GetPathList(mDeleteRecordModel.dr_path);

                                // A count of 1 means this record is the only one for the path.
                                // Only then, and only while the folder is still flagged deleted,
                                // are its subfolders removed and its directory queued for disk
                                // deletion.
                                if (paths.Count == 1 && mFloderListModel.fl_deleted == "1")
                                {
                                    count = mFloderListDAL.DeleteSubFolder(mFloderListModel.fl_path, Convert.ToInt32(mUserInfoModel.ui_id), Convert.ToInt32(mUserInfoModel.ui_permission_id), true);
                                    if (count <= 0)
                                    {
                                        mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                        mJsonBaseResponse.Message = "设置文件夹为删除状态失败";
                                    }
                                    mFloderListModelList.Add(mFloderListModel);
                                }

                                if (count > 0)
                                {
                                    //批量将文件设置为已删除
                                    List<FileModel> mFiles = mFileDAL.GetListWithFolderPath(mFloderListModel.fl_path, true, mDeleteRecordModel.dr_delete_time, "");
                                    if (mFiles.Count > 0)
                                    {
                                        mFileModelList.AddRange(mFiles);
                                        count = mFileDAL.DeleteWidthRoute(mFloderListModel.fl_path, true, true, mDeleteRecordModel.dr_delete_time);
                                        if (count <= 0)
                                        {
                                            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                            mJsonBaseResponse.Message = "标记文件夹关联文件为删除状态失败";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                count = 0;
                                mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                                mJsonBaseResponse.Message = "删除文件失夹，原因：文件夹记录不存在";
                            }
                        }
                    }

                    //移除删除记录
                    if (count > 0)
                    {
                        // Removed inside the same transaction, so the record disappears only if
                        // every earlier step succeeded.
                        count = mDeleteRecordDAL.Del(request.Id);
                        if (count <= 0)
                        {
                            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                            mJsonBaseResponse.Message = "删除记录失败";
                        }
                    }

                    //事务提交后，物理删除对应文件
                    if (count > 0)
                    {
                        // Disk removal follows Complete(). An exception caught below does not undo
                        // the database changes, so the response reports that the records were
                        // deleted but the files were not.
                        scope.Complete();
                        try
                        {
                            //删除文件md5码文件
                            if (mFileModelList.Count > 0)
                            {
                                foreach (var mFileModel in mFileModelList)
                                {
                                    PhysicDeleteFiles(mFileModel);
                                }
                            }
                            if (mFloderListModelList.Count > 0)
                            {
                                foreach (var mFloderListModel in mFloderListModelList)
                                {
                                    PhysicDeleteFolder(mFloderListModel);
                                }
                            }
                            mJsonBaseResponse.Status = ApiStatusCode.Status_Success;
                            mJsonBaseResponse.Message = "删除成功";
                        }
                        catch (Exception exp)
                        {
                            mJsonBaseResponse.Status = ApiStatusCode.Status_Err;
                            mJsonBaseResponse.Message = "记录已删除，删除文件失败，原因：" + exp.Message;
                        }
                    }
                }
            }

            return JsonConvert.SerializeObject(mJsonBaseResponse);
        }

        /// <summary>
        /// Removes up to three things from disk: the md5-named file under its route, an embedded
        /// image given by f_files_img, and a converted mp4 under ConvertVideo. Any of these that is
        /// not present is skipped.
        /// </summary>
        private void PhysicDeleteFiles(FileModel mFileModel)
        {
            //硬删除物理文件
            string filePath = mFileModel.f_route.Replace('/', System.IO.Path.DirectorySeparatorChar) + mFileModel.f_md5_name;
            string strVirtualPath = WebsiteUploadsPath + filePath;
            if (System.IO.File.Exists(strVirtualPath))
            {
                try
                {
                    // On IOException it waits 500 ms after a garbage collection and tries once
                    // more. A second failure of any kind is ignored.
                    System.IO.File.Delete(strVirtualPath);
                }
                catch (System.IO.IOException)
                {
                    //强制垃圾回收以释放可能持有的文件句柄
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    //稍等片刻再重试删除
                    System.Threading.Thread.Sleep(500);
                    try
                    {
                        System.IO.File.Delete(strVirtualPath);
                    }
                    catch (Exception)
                    {
                        //仍然失败则忽略
                    }
                }
            }
            //嵌入图片附件（文章中上传的真实文件，f_files_img 保存原始路径）随文件记录一起删除，
            //避免记录已删除但资源文件长期残留；外部 URL 与内置动态图标（file_extension_img）不删除物理文件
            if (!string.IsNullOrWhiteSpace(mFileModel.f_files_img) && mFileModel.f_files_img.IndexOf("file_extension_img", StringComparison.OrdinalIgnoreCase) == -1)
            {
                // Backslashes become '/', and a leading "/uploads/" or '/' is stripped so the
                // image path is taken relative to WebsiteUploadsPath, turning "/uploads/img/a.png"
                // into img/a.png under the root.
                var imgRelative = mFileModel.f_files_img.Replace("\\", "/");
                if (imgRelative.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
                    imgRelative = imgRelative.Substring("/uploads/".Length);
                else
                    imgRelative = imgRelative.TrimStart('/');
                var inlinePath = System.IO.Path.Combine(WebsiteUploadsPath, imgRelative.Replace('/', System.IO.Path.DirectorySeparatorChar));
                if (System.IO.File.Exists(inlinePath))
                {
                    // Unlike the md5 file, failures deleting this image or the mp4 below are not
                    // caught here and reach the try in Del.
                    System.IO.File.Delete(inlinePath);
                }
            }
            if (mFileModel.f_mp4_file != "")   //如果存在mp4文件，则需要删除它
            {
                // The mp4 sits in a ConvertVideo folder directly under the upload root, not under
                // the file's route.
                string filePath1 = System.IO.Path.DirectorySeparatorChar + "ConvertVideo" + System.IO.Path.DirectorySeparatorChar + mFileModel.f_mp4_file;
                string strVirtualPath1 = WebsiteUploadsPath + filePath1;
                if (System.IO.File.Exists(strVirtualPath1))
                {
                    System.IO.File.Delete(strVirtualPath1);
                }
            }
        }

        private void PhysicDeleteFolder(FloderListModel mFloderListModel)
        {
            // A recursive delete removes everything still under the folder's path on disk.
            string folderPath = WebsiteUploadsPath + mFloderListModel.fl_path.Replace('/', System.IO.Path.DirectorySeparatorChar);
            if (System.IO.Directory.Exists(folderPath))
            {
                System.IO.Directory.Delete(folderPath, true);
            }
        }
    }
}
