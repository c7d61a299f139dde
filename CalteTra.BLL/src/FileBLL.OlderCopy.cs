/*
 * Business logic for file records, built over one shared data helper that the constructor hands to
 * a file data layer, folder, delete-record, system-info and user-info objects. Most public methods
 * forward straight to the file data layer. The methods with their own logic pair a database change
 * with a disk change under the uploads root: rename, move, copy-in and delete update rows first
 * and only then rename, move, copy or delete on disk. Deletes run inside a TransactionScope,
 * validate the bearer token and ownership first, and rename disk files to generated z_ names only
 * after the scope is marked complete. Folder moving is split across methods: one gathers affected
 * file rows and creates missing target folders, one moves a single file and updates its route, and
 * one marks source folders and their files deleted and removes their directories.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Transactions;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    /// <summary>
    /// Keeps no state besides the collaborators built in the constructor, so each instance owns its
    /// own set of data-access objects over the helper it was given.
    /// </summary>
    public class FileBLL
    {
        /// <summary>
        /// Shared data helper that the constructor passes to every DAL and BLL below, so they all
        /// work through this one instance; none of these fields is reassigned after construction.
        /// </summary>
        DataHelper20251029 dataHelper = null;
        FileDAL mFileDAL = null;
        FloderListDAL mFloderListDAL = null;
        SystemInfoBLL mSystemInfoBLL = null;
        UserInfoBLL mUserInfoBLL = null;
        DeleteRecordDAL mDeleteRecordDAL = null;
        public FileBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
            mFileDAL = new FileDAL(dataHelper);
            mFloderListDAL = new FloderListDAL(dataHelper);
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mDeleteRecordDAL = new DeleteRecordDAL(dataHelper);
        }
        public FileModel GetModel(string f_route, string f_files_name)
        {
            return mFileDAL.GetModel(f_route, f_files_name);
        }
        public FileModel GetWaitConvertToMP4Video()
        {
            return mFileDAL.GetWaitConvertToMP4Video();
        }
        public List<FileModel> GetWaitSetTagsPic()
        {
            return mFileDAL.GetWaitSetTagsPic();
        }

        public List<FileModel> GetWaitGetPoster()
        {
            return mFileDAL.GetWaitGetPoster();
        }
        public List<FileModel> GetWaitConvertToMP4VideoList()
        {
            return mFileDAL.GetWaitConvertToMP4VideoList();
        }
        /// <summary>
        /// Looks a file up by id with the DAL's second argument fixed to false, the same value that
        /// Rename and SetPermission pass.
        /// </summary>
        public FileModel GetModel(int f_id)
        {
            return mFileDAL.GetModel(f_id, false);
        }

        public FileModel GetModelByUploadPath(string uploadRelativePath)
        {
            return mFileDAL.GetModelByUploadPath(uploadRelativePath);
        }

        public List<FileModel> GetList(PageInfo pi, string MaterialType, string path, string Type,bool IsAdmin)
        {
            return mFileDAL.GetList(pi, MaterialType, path, Type,IsAdmin);
        }
        public List<FileModel> GetListForTV(PageInfo pi, string path, string Type)
        {
            return mFileDAL.GetListForTV(pi, path, Type);
        }
        public List<FileModel> GetList(string f_route, string f_type)
        {
            return mFileDAL.GetList(f_route, f_type);
        }

        public List<FileModel> GetListForPlay(int ui_permission_id, string f_route, string f_type, FilesManageReqeust reqeust)
        {
            return mFileDAL.GetListForPlay(ui_permission_id, f_route, f_type, reqeust);
        }
        public List<FileModel> GetReNameFiles()
        {
            return mFileDAL.GetReNameFiles();
        }
        /// <summary>
        /// A limit of 0 is passed through unchanged; any meaning of zero is left to the DAL.
        /// </summary>
        public List<FileModel> GetNoThumbnailFiles(int limit = 0)
        {
            return mFileDAL.GetNoThumbnailFiles(limit);
        }

        public List<FileModel> GetNoPosterFilms()
        {
            return mFileDAL.GetNoPosterFilms();
        }
        public List<FileModel> GeSmallPicErrRecord()
        {
            return mFileDAL.GeSmallPicErrRecord();
        }
        public int UpdateMovieInfo(int f_id, FileModel tmdbInfo)
        {
            return mFileDAL.UpdateMovieInfo(f_id, tmdbInfo);
        }
        /// <summary>
        /// Runs a chain of checks, each only while i is still positive, so the first failure
        /// decides ErrMessage: missing row, owner mismatch, illegal name, name clash in the same
        /// route, then DAL update failure. On success it returns the DAL's row count, and the disk
        /// file is moved only after the row has been renamed.
        /// </summary>
        public int Rename(int user_id, string WebsiteUploadsPath, int id, string name, out string ErrMessage)
        {
            // i is both the flag and the return value: 1 means keep going, 0 means a check failed,
            // and after the DAL call it holds the affected row count.
            int i = 1;
            ErrMessage = "";
            FileModel m = mFileDAL.GetModel(id, false);
            // A missing row sets i to 0 but leaves ErrMessage empty, so the caller gets 0 with no
            // message.
            if (m == null)
            {
                i = 0;
            }

            if (i > 0 && m.f_user_id != user_id)
            {
                i = 0;
                ErrMessage = "无权操作";
            }

            // The caller sends the name without its extension and the stored extension is always
            // appended, so renaming to "clip" on a row whose extension is ".mp4" checks and stores
            // "clip.mp4"; the extension cannot be changed here.
            if (m != null)
            {
                name = name + m.f_file_extensions;
            }
            // Rejects any character the platform forbids in file names, either slash, and the .
            // and .. entries, because the name is joined straight into a disk path further down.
            if (i > 0 && (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('\\') || name.Contains('/') || name == "." || name == ".."))
            {
                i = 0;
                ErrMessage = "文件名不合法，修改失败";
            }
            // Any existing row with the same full name in the same route blocks the rename.
            if (i > 0 && mFileDAL.GetModelByName(name, m.f_route) != null)
            {
                i = 0;
                ErrMessage = "有同名文件，修改失败";
            }


            if (i > 0)
            {
                i = mFileDAL.Rename(id, name);
                if (i == 0)
                {
                    ErrMessage = "文件名修改失败";
                }
            }

            if (i > 0)
            {
                string sourceFilePath = WebsiteUploadsPath + m.f_route.Replace("/","\\") + m.f_files_rel_name;
                string newFilePath = WebsiteUploadsPath + m.f_route.Replace("/", "\\") + name;

                // The row is already renamed at this point; if the source file is missing the move
                // is skipped and the method still returns the positive DAL result.
                if (File.Exists(sourceFilePath))
                {
                    File.Move(sourceFilePath, newFilePath);
                }
            }
            return i;
        }
        public int RenameSmallPic(int id, string new_name, string f_pic_txt = "")
        {
            return mFileDAL.RenameSmallPic(id, new_name, f_pic_txt);
        }

        public int SetShowOrHide(int id, string name)
        {
            return mFileDAL.SetShowOrHide(id, name);
        }

        public int UpdateMp4FilesEmty(List<int> IdList)
        {
            return mFileDAL.UpdateMp4FilesEmty(IdList);
        }

        /// <summary>
        /// Collects the file rows affected by a move: every file under each selected folder path,
        /// then the individually selected ids, both queried with MovePath. For selected folders it
        /// also rebuilds their subfolder tree under MovePath, inserting folder rows and creating
        /// directories only where the destination does not exist yet. ErrMessage is set to empty
        /// and not changed afterwards.
        /// </summary>
        public List<FileModel> GetMoveFilesInfoAndCreateFolder(UserInfoModel mUserInfoModel, string WebsiteUploadsPath, string sourcePath, string MovePath, List<int> FileIdArr, int[] FloderIdArr, out string ErrMessage)
        {
            ErrMessage = "";
            List<FileModel> FileMList = new List<FileModel>();
            if (FloderIdArr.Length > 0)
            {
                foreach (var FloderId in FloderIdArr)
                {
                    // mm is used without a null check, so every id in FloderIdArr must match an
                    // existing folder row.
                    FloderListModel mm = mFloderListDAL.GetModel(FloderId, false);
                    List<FileModel> moveFileMs = mFileDAL.GetListWithFolderPath(mm.fl_path, false, MovePath, "");
                    if (moveFileMs.Count > 0)
                    {
                        FileMList.AddRange(moveFileMs);
                    }

                }
            }
            if (FileIdArr.Count > 0)
            {
                // Individually selected files are fetched with the mover's user and permission ids
                // and false as the fourth argument, while the delete paths pass true.
                List<FileModel> filesInfo = mFileDAL.GetList(FileIdArr, Convert.ToInt32(mUserInfoModel.ui_id), Convert.ToInt32(mUserInfoModel.ui_permission_id), false, MovePath);
                if (filesInfo.Count > 0)
                {
                    FileMList.AddRange(filesInfo);
                }
            }


            if (FloderIdArr.Length > 0)
            {
                // Subfolders of all selected folders are gathered into one list before any
                // destination folder is created.
                var floderlist = mFloderListDAL.GetListWidthIdArr(FloderIdArr);
                List<FloderListModel> BeoveFloderMs = new List<FloderListModel>();

                for (int i = 0; i < floderlist.Count; i++)
                {
                    FloderListModel floderModel = floderlist[i];
                    var subBeoveFloderMs = mFloderListDAL.GetSubFolderList(floderModel.fl_path);
                    for (int j = 0; j < subBeoveFloderMs.Count; j++)
                    {
                        BeoveFloderMs.Add(subBeoveFloderMs[j]);
                    }
                }

                for (int i = 0; i < BeoveFloderMs.Count; i++)
                {
                    var mmm = BeoveFloderMs[i];

                    int userId = mmm.fl_userId;
                    string old_path = mmm.fl_path;
                    // Rebases the path by cutting the sourcePath prefix and prepending MovePath:
                    // with source /a/ and target /b/, folder /a/x/y/ becomes x/y/ and then
                    // /b/x/y/. Every folder path must start with sourcePath for this to hold.
                    old_path = old_path.Substring(sourcePath.Length);
                    old_path = MovePath + old_path;
                    string[] aarr = old_path.Split('/');
                    // Folder paths end with '/', so Split leaves an empty last element and the
                    // second-to-last is the folder's own name; for /b/x/y/ that is y.
                    string name = aarr[aarr.Length - 2];
                    var model = mFloderListDAL.GetModelForPath(old_path);
                    // A destination folder that already exists is reused, so calling this again
                    // for the same move inserts no duplicate rows.
                    if (model == null)
                    {
                        // "0" is the parent id given to folders whose parent path is the root /.
                        string preFolder = "0";
                        var pre_path = FolderUtil.GetPreFolderPath(old_path);
                        if (pre_path != "/")
                        {
                            // The parent row must already exist, from an earlier iteration or from
                            // before the move, because the lookup result is dereferenced directly;
                            // parents therefore have to come before their children in the list
                            // from GetSubFolderList.
                            preFolder = mFloderListDAL.GetModelForPath(pre_path).fl_id;
                        }

                        FloderListModel m = new FloderListModel();
                        // The new row keeps the original folder's owner, not the user doing the
                        // move.
                        m.fl_userId = userId;
                        m.fl_path = old_path;
                        m.fl_name = name;
                        m.fl_preId = preFolder;
                        mFloderListDAL.Insert(m);
                        // The directory is created on disk only for folders that got a new row in
                        // this call.
                        var webfilepath = WebsiteUploadsPath + old_path.Replace("/", "\\");
                        if (!Path.Exists(webfilepath))
                        {
                            Directory.CreateDirectory(webfilepath);
                        }
                    }
                }
            }

            return FileMList;
        }
        /// <summary>
        /// Delegates the disk move to FileMover and updates the row's route only when that move
        /// reports success. status starts at 1, so a failed move returns 1 with FileMover's message
        /// in ErrMessage, while a successful move returns the result of UpdateNewRoute.
        /// </summary>
        public int MoveFile(string WebsiteUploadsPath, int Id, string SourcePath, string MovePath, out string ErrMessage)
        {
            ErrMessage = "";
            int status = 1;
            // A FileMover is built per call from the uploads root; its MoveFile fills in the old
            // and new relative paths that UpdateNewRoute then receives.
            FileMover _fileMover = new FileMover(WebsiteUploadsPath);

            string source = SourcePath;
            string target = MovePath;
            string oldRelativeDestPath = "";
            string newRelativeDestPath = "";
            if (_fileMover.MoveFile(source, target, out oldRelativeDestPath, out newRelativeDestPath, out ErrMessage))
            {
                status = mFileDAL.UpdateNewRoute(newRelativeDestPath, oldRelativeDestPath, Id);
            }
            return status;
        }
        /// <summary>
        /// Batch delete driven by the ThenNext flag: each stage runs only if every earlier stage
        /// passed, and the first failure leaves its status and message in resp. The stages are
        /// argument check, token validation, folder ownership, file ownership, then one transaction
        /// that gives selected file rows generated z_ names with delete records and handles
        /// folders; disk renames follow only once the scope is completed.
        /// </summary>
        public JsonBaseResponse DeleteSomeFiles(string WebsiteUploadsPath, FilesManageReqeust request)
        {

            // One timestamp is taken up front so every row and delete record in this batch shares
            // the same delete time.
            string DelTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            JsonBaseResponse resp = new JsonBaseResponse();
            resp.Status = ApiStatusCode.Status_Err;
            resp.Message = "参数错误";
            bool ThenNext = true;
            // Both arrays must be non-null and at least one must be non-empty; either may be empty
            // on its own.
            if (request.FileIdArr == null || request.FloderIdArr == null)
            {
                ThenNext = false;
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = "请选择要删除的文件或文件夹";
            }
            else if (request.FileIdArr.Length == 0 && request.FloderIdArr.Length == 0)
            {
                ThenNext = false;
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = "请选择要删除的文件或文件夹";
            }
            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (ThenNext)
            {
                string ss = "";
                string status = "";
                // The first argument is -1 here while SetPermission passes 1; an empty ss means
                // the token was accepted, and IsAdmin is echoed back as "1" or "0".
                userInfo = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out IsAdmin, out status, out ss);
                if (ss == "")
                {
                    resp.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    ThenNext = false;
                    resp.Status = status;
                    resp.Message = ss;
                }
            }

            int user_id = 0;
            int ui_permission_id = 0;
            List<FloderListModel> floderList = new List<FloderListModel>();
            if (ThenNext)
            {
                user_id = Convert.ToInt32(userInfo.ui_id);
                ui_permission_id = Convert.ToInt32(userInfo.ui_permission_id);
                if (request.FloderIdArr.Length > 0)
                {
                    floderList = mFloderListDAL.GetListWidthIdArr(request.FloderIdArr);
                    // Permission id 1 skips the ownership check; for anyone else a single folder
                    // created by another user rejects the whole batch before anything is changed.
                    if (ui_permission_id != 1)
                    {
                        if (floderList.Exists(f => f.fl_userId != user_id))
                        {
                            ThenNext = false;
                            resp.Status = ApiStatusCode.Status_Err;
                            resp.Message = "删除失败，禁止删除非本人创建的文件夹";
                        }
                    }
                }

            }

            List<FileModel> filesOfAllFile = new List<FileModel>();
            List<FileModel> filesOfFileIdArr = new List<FileModel>();
            if (ThenNext)
            {
                if (request.FileIdArr.Length > 0)
                {
                    // Only rows that this query returns are deleted, so a requested id that it
                    // does not return is left alone and raises no error.
                    filesOfFileIdArr = mFileDAL.GetList(request.FileIdArr.ToList(), Convert.ToInt32(userInfo.ui_id), Convert.ToInt32(userInfo.ui_permission_id), true, "");
                    if (ui_permission_id != 1)
                    {
                        if (filesOfFileIdArr.Exists(f => f.f_user_id != user_id))
                        {
                            ThenNext = false;
                            resp.Status = ApiStatusCode.Status_Err;
                            resp.Message = "删除失败，禁止删除非本人添加的文件";
                        }
                        else
                        {
                            // filesOfAllFile collects every row whose disk file has to be renamed
                            // after commit; files from folders are appended further down.
                            filesOfAllFile.AddRange(filesOfFileIdArr);
                        }
                    }
                    else
                    {
                        filesOfAllFile.AddRange(filesOfFileIdArr);
                    }
                }

            }

            JiaMi _JiaMi = new JiaMi();

            if (ThenNext)
            {
                int result = 1;
                // The scope is ambient, so DAL calls made inside the using block can enlist in it,
                // and if Complete is not reached, disposing the scope rolls back whatever
                // enlisted.
                var options = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };

                using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    if (filesOfFileIdArr.Count > 0)
                    {
                        foreach (var item in filesOfFileIdArr)
                        {
                            if (result > 0)
                            {
                                int f_id = Convert.ToInt32(item.f_id);
                                string file_name = item.f_files_rel_name;
                                // The new name is z_ plus JiaMi.Pwd over the user id, current name
                                // and a second-resolution timestamp, plus the original extension;
                                // it is written back into item so the rename after commit uses
                                // exactly this name.
                                string new_name = "z_" + _JiaMi.Pwd(userInfo.ui_id + item.f_files_rel_name + DateTime.Now.ToString("yyyyMMddHHmmss")) + item.f_file_extensions;
                                item.f_md5_name = new_name;
                                // The DAL receives the old name, the new name, the batch time and
                                // the caller's id and permission; any non-positive result stops
                                // the batch with the first error code.
                                result = mFileDAL.Delete(f_id, file_name, new_name, DelTime, Convert.ToInt32(userInfo.ui_id), Convert.ToInt32(userInfo.ui_permission_id));
                                if (result <= 0)
                                {
                                    resp.Status = ApiStatusCode.Status_Err;
                                    resp.Message = "文件写入回收站失败,错误码1";
                                    break;
                                }

                                // Each directly selected file gets one delete record that links
                                // its generated name to its original name, route and thumbnail.
                                DeleteRecordModel drm = new DeleteRecordModel();
                                drm.dr_name = item.f_files_rel_name;
                                drm.dr_path = item.f_route;
                                drm.dr_files_img = item.f_files_img;
                                drm.dr_md5_name = new_name;
                                drm.dr_type = "file";
                                drm.dr_delete_time = DelTime;
                                drm.dr_pur_id = item.f_id;
                                drm.dr_delete_user_id = userInfo.ui_id.ToString();

                                result = mDeleteRecordDAL.Insert(drm);
                                if (result <= 0)
                                {
                                    resp.Status = ApiStatusCode.Status_Err;
                                    resp.Message = "文件写入回收站失败，错误码2";
                                    break;
                                }
                            }
                        }
                    }


                    // Folders are handled only when every selected file succeeded.
                    if (result > 0)
                    {
                        if (floderList.Count > 0)
                        {
                            foreach (var floderModel in floderList)
                            {
                                //先判断文件路径是否存在子文件夹
                                var floder_record = mFloderListDAL.GetSubFolderList(floderModel.fl_path);
                                //再判断文件夹路径下是否存在文件
                                var files = mFileDAL.GetListWithFolderPath(floderModel.fl_path, false, null, "");

                                // Only a folder for which GetSubFolderList returns at least one
                                // row is marked deleted, recorded and has its files renamed; a
                                // folder for which it returns nothing is left unchanged and the
                                // batch can still report success.
                                if (floder_record.Count > 0)
                                {
                                    if (result > 0)
                                    {
                                        // Passes false as the last argument, where
                                        // DelFolderListForMoveFinish passes true.
                                        result = mFloderListDAL.DeleteSubFolder(floderModel.fl_path, Convert.ToInt32(userInfo.ui_id), Convert.ToInt32(userInfo.ui_permission_id), false);
                                        if (result <= 0)
                                        {
                                            resp.Status = ApiStatusCode.Status_Err;
                                            resp.Message = "文件夹设置为删除状态失败(" + floderModel.fl_path + ")";
                                            // break leaves the folder loop with result
                                            // non-positive, so the commit below is skipped and the
                                            // scope rolls back.
                                            break;
                                        }
                                    }

                                    if (result > 0)
                                    {
                                        // Only the selected folder gets a delete record, typed
                                        // folder with no image or generated name; the files inside
                                        // it get no delete record of their own here.
                                        DeleteRecordModel drm = new DeleteRecordModel();
                                        drm.dr_name = floderModel.fl_name;
                                        drm.dr_path = floderModel.fl_path;
                                        drm.dr_files_img = "";
                                        drm.dr_md5_name = "";
                                        drm.dr_type = "folder";
                                        drm.dr_delete_time = DelTime;
                                        drm.dr_pur_id = floderModel.fl_id;
                                        drm.dr_delete_user_id = userInfo.ui_id.ToString();
                                        result = mDeleteRecordDAL.Insert(drm);
                                        if (result <= 0)
                                        {
                                            resp.Status = ApiStatusCode.Status_Err;
                                            resp.Message = "文件夹放入回收站失败(" + floderModel.fl_path + ")";
                                            break;
                                        }
                                    }

                                    // 修改文件的名称
                                    if (result > 0)
                                    {
                                        if (files.Count > 0)
                                        {
                                            foreach (FileModel item1 in files)
                                            {
                                                int f_id = Convert.ToInt32(item1.f_id);
                                                string file_name = item1.f_files_rel_name;
                                                string new_name = "z_" + _JiaMi.Pwd(userInfo.ui_id + item1.f_files_rel_name + DateTime.Now.ToString("yyyyMMddHHmmss")) + item1.f_file_extensions;
                                                item1.f_md5_name = new_name;
                                                result = mFileDAL.Delete(f_id, file_name, new_name, DelTime, Convert.ToInt32(userInfo.ui_id), Convert.ToInt32(userInfo.ui_permission_id));
                                                // A failure here breaks only the inner loop and sets
                                                // no status, so resp.Status keeps its initial error
                                                // value; result stays non-positive, so later folders
                                                // skip every step and the scope is not completed.
                                                if (result <= 0)
                                                {
                                                    resp.Message = "删除文件夹内的文件失败";
                                                    break;
                                                }
                                            }

                                            // The folder's files are queued for disk renaming,
                                            // which takes place only if the whole batch commits.
                                            filesOfAllFile.AddRange(files);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (result > 0)
                    {
                        // Complete is called before the disk renames, so the database changes
                        // commit when the scope is disposed even if a File.Move below throws.
                        scope.Complete();
                        foreach (var item1 in filesOfAllFile)
                        {
                            string file_name = item1.f_files_rel_name;
                            string new_name = item1.f_md5_name;

                            // Each file is renamed inside its own route to the generated name
                            // stored earlier; a missing source file is skipped.
                            string sourceFilePath = WebsiteUploadsPath + item1.f_route.Replace("/", "\\") + file_name;
                            string newFilePath = WebsiteUploadsPath + item1.f_route.Replace("/", "\\") + new_name;
                            if (File.Exists(sourceFilePath))
                            {
                                File.Move(sourceFilePath, newFilePath);
                            }
                        }
                        // When result ended non-positive, resp keeps the message of the failing
                        // step and an error status.
                        resp.Status = ApiStatusCode.Status_Success;
                        resp.Message = "删除成功";
                    }
                }

            }

            return resp;

        }

        /// <summary>
        /// Marks the given folders and their file rows deleted in one transaction, then deletes
        /// their directories from disk. result starts at 1 and is overwritten by each DAL call, so
        /// the return value is 0 for rejected input and otherwise the last DAL result.
        /// </summary>
        public int DelFolderListForMoveFinish(UserInfoModel mUserInfoModel, string WebsiteUploadsPath, int[] FloderIdArr, out string ErrMessage)
        {
            int result = 1;

            int user_id = Convert.ToInt32(mUserInfoModel.ui_id);
            int ui_permission_id = Convert.ToInt32(mUserInfoModel.ui_permission_id);
            ErrMessage = "";
            if (FloderIdArr == null || FloderIdArr.Length == 0)
            {
                result = 0;
                ErrMessage = "未选中文件夹";
            }
            // The lookup still runs after the array check has failed; if no folder row comes back,
            // the not-found message replaces any earlier one.
            List<FloderListModel> floderList = mFloderListDAL.GetListWidthIdArr(FloderIdArr);
            if (floderList.Count == 0)
            {
                result = 0;
                ErrMessage = "未找到关联文件夹";
            }
            else if (ui_permission_id != 1)
            {
                // Non-admins, meaning permission id other than 1, may act only on folders they
                // created; one foreign folder rejects the whole request.
                if (floderList.FindAll(f => f.fl_userId != user_id).Count > 0)
                {
                    result = 0;
                    ErrMessage = "删除失败，禁止删除非本人创建的文件夹";
                }
            }

            if (result > 0)
            {
                var options = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };

                using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    // Each folder is processed only while result is still positive, so after a
                    // failure the remaining folders are skipped and ErrMessage names the failing
                    // path.
                    for (int i = 0; i < floderList.Count; i++)
                    {
                        var floderModel = floderList[i];
                        if (result > 0)
                        {
                            //批量修改移动文件夹内文件夹的文件夹为删除状态
                            result = mFloderListDAL.DeleteSubFolder(floderModel.fl_path, Convert.ToInt32(mUserInfoModel.ui_id), Convert.ToInt32(mUserInfoModel.ui_permission_id), true);
                            if (result <= 0)
                            {
                                ErrMessage = "删除数据库文件夹记录 " + floderModel.fl_path + " 失败";
                            }
                        }

                        if (result > 0)
                        {
                            //批量修改移动文件夹内所有文件的路径，文件名称
                            var files = mFileDAL.GetListWithFolderPath(floderModel.fl_path, false, null, "");
                            if (files.Count > 0)
                            {
                                // DeleteWidthRoute acts on the whole route at once, and its count
                                // is compared with the number of file rows found under that path
                                // just before, e.g. 5 found and 4 affected sets the error message.
                                result = mFileDAL.DeleteWidthRoute(floderModel.fl_path, true, false, "");
                                if (result != files.Count)
                                {
                                    ErrMessage = "删除文件夹 “" + floderModel.fl_path + "” 内的文件记录失败";
                                }
                            }
                        }
                    }

                    if (result > 0)
                    {
                        // The commit happens only when the last DAL result is positive.
                        scope.Complete();
                    }
                }


            }

            // Directory removal runs after the scope is disposed, so a failure here cannot roll
            // back the database changes; it is logged and the method still returns the positive
            // result.
            if (result > 0)
            {
                try
                {
                    foreach (FloderListModel item in floderList)
                    {
                        // The leading backslash is trimmed because Path.Combine returns a rooted
                        // second part unchanged; trimmed, /a/b/ becomes a\b\ under the uploads
                        // root.
                        string FloderPath = Path.Combine(WebsiteUploadsPath, item.fl_path.Replace("/", "\\").TrimStart('\\'));
                        if (Directory.Exists(FloderPath))
                        {
                            // The delete is recursive, so subdirectories and any files still
                            // inside are removed together.
                            Directory.Delete(FloderPath, true);
                        }
                    }

                }
                catch (Exception ex)
                {
                    //设置文件夹和文件成功，但是删除文件夹失败
                    LogUtils.LogInfo("批量删除文件夹失败,原因：" + ex.ToString(), LogType.LogErr);
                }
            }

            return result;
        }
        /// <summary>
        /// Single-file delete: validates the token, loads the row, checks ownership for non-admins,
        /// then in one transaction gives the row a generated z_ name and writes a delete record,
        /// commits, and renames the disk file to match.
        /// </summary>
        public JsonBaseResponse Delete(string WebsiteUploadsPath, FilesManageReqeust request)
        {
            string DelTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int id = request.Id;

            JsonBaseResponse resp = new JsonBaseResponse();
            resp.Status = ApiStatusCode.Status_Err;
            resp.Message = "参数错误";
            bool ThenNext = true;
            string status = "";

            string ss = "";

            UserInfoModel mUserInfoModel = null;
            bool Is_Admin = true;
            if (ThenNext)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out Is_Admin, out status, out ss);
                // A null user is checked before ss, so it always gets the token-error status
                // whatever ss holds.
                if (mUserInfoModel == null)
                {
                    ThenNext = false;
                    resp.Status = ApiStatusCode.Status_Token_Err;
                    resp.Message = "账号或密码错误";
                }
                else if (ss != "")
                {
                    ThenNext = false;
                    resp.Status = status;
                    resp.Message = ss;
                }
            }

            FileModel mFileModel = null;
            if (ThenNext)
            {
                mFileModel = GetModel(id);
                if (mFileModel == null)
                {
                    ThenNext = false;
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "文件不存在";
                }
            }
            if (ThenNext)
            {
                if (mUserInfoModel.ui_permission_id != 1)
                {
                    // The owner check compares the file's user id as text with ui_id; permission
                    // id 1 skips it.
                    if (mFileModel.f_user_id.ToString() != mUserInfoModel.ui_id)
                    {
                        ThenNext = false;
                        resp.Status = ApiStatusCode.Status_Err;
                        resp.Message = "无权删除";
                    }
                }
            }

            if (ThenNext)
            {
                JiaMi _JiaMi = new JiaMi();
                int result = 1;
                var options = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    int f_id = Convert.ToInt32(mFileModel.f_id);
                    string file_name = mFileModel.f_files_rel_name;
                    // Built the same way as in DeleteSomeFiles: z_ plus JiaMi.Pwd over user id,
                    // current name and timestamp, plus the original extension.
                    string new_name = "z_" + _JiaMi.Pwd(mUserInfoModel.ui_id + mFileModel.f_files_rel_name + DateTime.Now.ToString("yyyyMMddHHmmss")) + mFileModel.f_file_extensions;
                    mFileModel.f_md5_name = new_name;
                    result = mFileDAL.Delete(f_id, file_name, new_name, DelTime, Convert.ToInt32(mUserInfoModel.ui_id), Convert.ToInt32(mUserInfoModel.ui_permission_id));
                    // Only a zero result counts as failure here, while the batch delete treats any
                    // non-positive result as failure; this branch reports Status_Err_Status.
                    if (result == 0)
                    {
                        resp.Status = ApiStatusCode.Status_Err_Status;
                        resp.Message = "删除失败";
                    }
                    else
                    {
                        DeleteRecordModel drm = new DeleteRecordModel();
                        drm.dr_name = mFileModel.f_files_rel_name;
                        drm.dr_path = mFileModel.f_route;
                        drm.dr_files_img = mFileModel.f_files_img;
                        drm.dr_md5_name = new_name;
                        drm.dr_type = "file";
                        drm.dr_delete_time = DelTime;
                        drm.dr_pur_id = mFileModel.f_id;
                        drm.dr_delete_user_id = mUserInfoModel.ui_id.ToString();

                        result = mDeleteRecordDAL.Insert(drm);
                        if (result <= 0)
                        {
                            resp.Status = ApiStatusCode.Status_Err;
                            resp.Message = "文件写入回收站失败";
                        }
                    }

                    if (result > 0)
                    {
                        // Committed before the disk rename, so a failing File.Move does not undo
                        // the row change.
                        scope.Complete();
                        string sourceFilePath = WebsiteUploadsPath + mFileModel.f_route.Replace("/", "\\") + file_name;
                        string newFilePath = WebsiteUploadsPath + mFileModel.f_route.Replace("/", "\\") + new_name;
                        if (File.Exists(sourceFilePath))
                        {
                            File.Move(sourceFilePath, newFilePath);
                        }
                        resp.Status = ApiStatusCode.Status_Success;
                        resp.Message = "删除成功";
                    }
                }

            }

            return resp;

        }
        public int SetExtensionsLower()
        {
            return mFileDAL.SetExtensionsLower();
        }
        /// <summary>
        /// Replaces a file's permission ids after checks in this order: a positive id, a non-empty
        /// list that contains 1, a valid token, an existing row, and a list that differs from the
        /// stored one. Any failure leaves its status and message in resp.
        /// </summary>
        public JsonBaseResponse SetPermission(FilesManageReqeust request)
        {
            JsonBaseResponse resp = new JsonBaseResponse();
            bool ThenNext = true;

            if (ThenNext)
            {
                if (request.Id <= 0)
                {
                    ThenNext = false;
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "请选择要设置的文件";
                }
            }

            if (ThenNext)
            {
                // PermissionIds must be non-null because Length is read directly.
                if (request.PermissionIds.Length == 0)
                {
                    ThenNext = false;
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "请选择要设置的权限";
                }
                else if (!request.PermissionIds.Contains(1))
                {
                    ThenNext = false;
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "管理员有绝对控制权，不能取消";
                }
            }

            string ss = "";
            string status = "";

            bool IsAdmin = false;
            if (ThenNext)
            {
                // The user that ValidateToken returns is discarded; only ss and status decide
                // whether to continue.
                mUserInfoBLL.ValidateToken(1, request.BearerToken, out IsAdmin, out status, out ss);
                if (ss == "")
                {
                    resp.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    ThenNext = false;
                    resp.Status = status;
                    resp.Message = ss;
                }
            }

            FileModel mFileModel = null;
            if (ThenNext)
            {
                mFileModel = mFileDAL.GetModel(request.Id, false);
                if (mFileModel == null)
                {
                    ThenNext = false;
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "文件不存在";
                }
                else
                {
                    // Converts the requested ids with GetIntStr, the same conversion Insert uses
                    // before storing, so an unchanged selection is rejected without a write.
                    string viewPermissionIdIntStr = PermissionUtil.GetIntStr(new List<int>(request.PermissionIds));
                    if (mFileModel.f_permission_ids == viewPermissionIdIntStr)
                    {
                        ThenNext = false;
                        resp.Status = ApiStatusCode.Status_Err;
                        resp.Message = "未做任何修改";
                    }
                }
            }

            if (ThenNext)
            {
                // A zero or negative DAL count is reported as a failure.
                if (mFileDAL.SetFilePermission(request.Id, new List<int>(request.PermissionIds)) > 0)
                {
                    resp.Status = ApiStatusCode.Status_Success;
                    resp.Message = "success";
                }
                else
                {
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "设置失败";
                }
            }

            return resp;
        }
        public int UpdateAdminUserId()
        {
            return mFileDAL.UpdateAdminUserId();
        }
        public int UpdateTags(string tagsString, int f_id)
        {
            return mFileDAL.UpdateTags(tagsString, f_id);
        }
        /// <summary>
        /// 单个文件设置是否在下载完成时，自动转换成MP4格式
        /// </summary>
        /// <param name="f_id"></param>
        /// <param name="f_conver_to_mp4"></param>
        /// <returns></returns>
        public int ConverToMP4(int f_id, int f_conver_to_mp4)
        {
            // The system-wide wait-convert flag is set only after at least one row changed, and
            // the method then returns that flag update's result instead of the row count.
            int result = mFileDAL.ConverToMP4(f_id, f_conver_to_mp4);
            if (result > 0)
            {
                result = mSystemInfoBLL.SetWaitConvertVideo(true);
            }
            return result;
        }
        /// <summary>
        /// 全部设置是否在下载完成时，自动转换成MP4格式
        /// </summary>
        /// <returns></returns>
        public int ConverAllToMP4()
        {
            // Same pattern for all rows: zero changed rows leaves the flag alone and returns 0.
            int result = mFileDAL.ConverAllToMP4();
            if (result > 0)
            {
                result = mSystemInfoBLL.SetWaitConvertVideo(true);
            }
            return result;
        }
        public int SetConvertMP4Completed(int f_id, string f_mp4_file)
        {
            return mFileDAL.SetConvertMP4Completed(f_id, f_mp4_file);
        }
        public int Insert(FileModel m)
        {
            // For rows typed as image or video, a successful insert raises the system flag that
            // thumbnails are waiting; that call's result is ignored and the insert result is
            // returned.
            int result = mFileDAL.Insert(m);
            if (result > 0)
            {
                //文件插入成功
                //图片或者视频
                if (m.f_type == "图片" || m.f_type == "视频")
                {
                    mSystemInfoBLL.SetWaitGetThumbnail(true);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies sourceFilePath to DerFilePath under the uploads root and creates its row,
        /// returning an empty string on success or an error message. With CoverSameNameFile false
        /// an existing target gets a timestamp suffix; with true it is deleted first. The route
        /// comes from the target directory relative to the root, and permissions are taken from
        /// that folder's row, or [1] at the root.
        /// </summary>
        public string Insert(string WebsiteUploadsPath, string sourceFilePath, string DerFilePath, int UserId, bool CoverSameNameFile)
        {
            string err = "";
            FileInfo myFile = new FileInfo(sourceFilePath);

            string DeriName = Path.GetDirectoryName(DerFilePath);
            string fileName = Path.GetFileName(DerFilePath);
            string FileNameWithoutExt = Path.GetFileNameWithoutExtension(DerFilePath);
            string fileExtension = Path.GetExtension(fileName);

            // FileInfo.Length throws if the source file does not exist, so a missing source fails
            // before anything is copied.
            long fileSize = myFile.Length;

            string f_type = FileType.GetTypeName(fileExtension);

            if (CoverSameNameFile == false)
            {
                if (File.Exists(DerFilePath))
                {
                    // The suffix has second resolution, e.g. clip.mkv already present becomes
                    // clip_yyyyMMddHHmmss.mkv filled with the current time.
                    fileName = FileNameWithoutExt + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + fileExtension;
                    DerFilePath = System.IO.Path.Combine(DeriName, fileName);
                }

            }
            else
            {
                if (File.Exists(DerFilePath))
                {
                    File.Delete(DerFilePath);
                }

            }


            // File.Copy is called without overwrite, which is why the cover branch deletes the
            // existing file first.
            File.Copy(sourceFilePath, DerFilePath);


            string relativePath = DeriName.Substring(WebsiteUploadsPath.Length).Replace("\\", "/");
            relativePath = relativePath + "/";

            string permissionIdJson = "[1]";

            // Outside the root the folder row must exist; otherwise the file already copied stays
            // on disk and an error is returned with no row created.
            if (relativePath != "/")
            {
                var floderModel = mFloderListDAL.GetModelForPath(relativePath);
                if (floderModel == null)
                {
                    err = "文件夹不存在(" + relativePath + ")";
                    return err;
                }
                permissionIdJson = floderModel.fl_permission_ids;
            }



            // The display name and real name are both the final name with extension, so a
            // timestamp suffix appears in both.
            FileModel m = new FileModel();
            m.f_user_id = UserId;
            m.f_files_name = fileName;
            m.f_files_rel_name = fileName;//带后缀
            m.f_file_extensions = fileExtension;
            m.f_files_size = fileSize;
            m.f_type = f_type;
            m.f_route = relativePath;
            m.FileNameWithoutExt = FileNameWithoutExt;

            LogUtils.LogInfo("插入文件记录 " + JsonConvert.SerializeObject(m), LogType.WatcherFileService);

            // The folder's permission value is parsed as a JSON int array, e.g. [1,3], then turned
            // into the form stored on file rows.
            List<int> ids = JsonConvert.DeserializeObject<List<int>>(permissionIdJson);
            m.f_permission_ids = PermissionUtil.GetIntStr(ids);

            string f_files_img = "";
            m.f_files_img = f_files_img;

            // Goes through Insert(FileModel) so that images and videos also raise the thumbnail
            // flag.
            if (Insert(m) == 0)
            {
                err = "文件添加失败";
            }
            return err;
        }

    }
}
