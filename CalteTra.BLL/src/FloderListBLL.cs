/*
 * Handles the business logic for folder records and keeps folder rows, file rows and the
 * directories under the uploads folder in step. It calls FloderListDAL, DeleteRecordDAL, FileDAL,
 * UserInfoBLL and SystemInfoBLL, all built on one shared DataHelper20251029. Most read methods
 * pass straight through to FloderListDAL. Insert, Rename, SetNoDelete, SetFolderPermission and
 * Delete add checks and side effects on top of the DAL calls. Folder paths are virtual,
 * slash-delimited and end in '/'. Inserting, renaming or marking a folder no-delete under the film
 * or TV prefixes tells SystemInfoBLL to fetch posters, while permission changes and deletes run
 * their database steps in one TransactionScope.
 */
using CalteTra.Model;
using CalteTra.DAL;
using CalteTra.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Transactions;

namespace CalteTra.BLL
{
    /// <summary>
    /// 文件夹表 数据逻辑类
    /// </summary>
    public class FloderListBLL
    {
        /// <summary>数据库通用操作工具类</summary>
        private CalteTra.DAL.DataHelper20251029 dataHelper;

        /// <summary>文件夹表逻辑类</summary>
        private CalteTra.DAL.FloderListDAL mFloderListDAL;

        /// <summary>删除记录表逻辑类</summary>
        private CalteTra.DAL.DeleteRecordDAL mDeleteRecordDAL;

        /// <summary>文件表逻辑类，用于同步当前文件夹以及所有子文件夹的权限至文件</summary>
        private CalteTra.DAL.FileDAL mFileDAL;

        /// <summary>用户表逻辑类</summary>
        private UserInfoBLL mUserInfoBLL;

        /// <summary>系统配置表逻辑类</summary>
        private SystemInfoBLL mSystemInfoBLL;

        /// <summary>
        /// Static, so one lock is shared by every FloderListBLL instance in the process.
        /// Insert(string, int) holds it across both the existence check and the insert. Two
        /// concurrent calls for the same path therefore cannot both see the path as absent and add
        /// it twice. It does not cover other processes or the model-based Insert.
        /// </summary>
        static readonly object _folderInsertLock = new object();

        /// <summary>
        /// 构造函数
        /// </summary>
        public FloderListBLL(DataHelper20251029 mdataHelper)
        {
            // Every DAL and BLL below is built on this same helper object, so they all go through
            // one instance.
            this.dataHelper = mdataHelper;
            mFloderListDAL = new FloderListDAL(dataHelper);
            mDeleteRecordDAL = new DeleteRecordDAL(dataHelper);
            mFileDAL = new FileDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
        }

        /// <summary>
        /// 获取被回收站文件夹树中的路径集合（含子文件夹）
        /// </summary>
        public HashSet<string> GetRecycledFolderPathsForScan()
        {
            return mFloderListDAL.GetRecycledFolderPathsForScan();
        }

        private static bool IsFilmFolderPath(string folderPath)
        {
            // A null, empty or blank path is never treated as a film folder.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return false;
            }
            // There must be text after the prefix: '/视频/电影/' alone is false, while '/视频/电影/Some
            // Film/' and '/视频/电视剧/Show/' are true.
            return (folderPath.StartsWith("/视频/电影/", StringComparison.OrdinalIgnoreCase) && folderPath.Length > "/视频/电影/".Length)
                || (folderPath.StartsWith("/视频/电视剧/", StringComparison.OrdinalIgnoreCase) && folderPath.Length > "/视频/电视剧/".Length);
        }

        private void StartFolderPosterTask(string folderPath, bool runImmediately = false)
        {
            // Any path outside the film and TV prefixes is a no-op. runImmediately chooses
            // SetWaitGetPosterImmediately, which Rename uses. Otherwise SetWaitGetPoster(true) is
            // called, which the inserts and SetNoDelete use.
            if (IsFilmFolderPath(folderPath))
            {
                if (runImmediately)
                {
                    mSystemInfoBLL.SetWaitGetPosterImmediately();
                }
                else
                {
                    mSystemInfoBLL.SetWaitGetPoster(true);
                }
            }
        }

        public string EnsureUploadFolderPath(string virtualPath, int userId)
        {
            // The user id and path shape are checked before any database work, and either failure
            // throws ArgumentException. The root '/' is answered with a fixed string without
            // calling the DAL. Any other valid path goes to the DAL with its last argument set to
            // false.
            if (userId <= 0 || !IsUploadFolderPath(virtualPath))
            {
                throw new ArgumentException("上传目录参数不正确");
            }

            if (virtualPath == "/")
            {
                return ",{1},";
            }

            return mFloderListDAL.EnsureUploadFolderPath(virtualPath, userId, false);
        }

        public void RepairMissingUploadFolders(string websiteUploadsPath, int userId)
        {
            if (userId <= 0)
            {
                return;
            }

            // Normalises the uploads directory to a full path ending in exactly one separator.
            // This stops the StartsWith test below from accepting a sibling directory such as
            // 'uploads2'.
            string rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(websiteUploadsPath)) + Path.DirectorySeparatorChar;
            // Candidate paths come from the DAL and are revalidated here. Only those whose
            // directory really exists under the uploads root are ensured again, this time with the
            // last argument set to true.
            foreach (string folderPath in mFloderListDAL.GetUploadFolderPathsToRepair(userId))
            {
                if (!IsUploadFolderPath(folderPath))
                {
                    continue;
                }

                // '/a/b/' becomes rootPath + 'a' + separator + 'b'. GetFullPath resolves the
                // combined path before the containment check.
                string physicalPath = Path.GetFullPath(Path.Combine(
                    rootPath,
                    folderPath.Trim('/').Replace('/', Path.DirectorySeparatorChar)));
                if (physicalPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) && Directory.Exists(physicalPath))
                {
                    mFloderListDAL.EnsureUploadFolderPath(folderPath, userId, true);
                }
            }
        }

        private static bool IsUploadFolderPath(string virtualPath)
        {
            // Accepts only rooted, slash-terminated paths with no empty segment and no backslash.
            // '/' and '/a/b/' pass, while 'a/', '/a', '/a//b/' and '/a\b/' fail.
            if (string.IsNullOrEmpty(virtualPath)
                || !virtualPath.StartsWith('/')
                || !virtualPath.EndsWith('/')
                || virtualPath.Contains("//")
                || virtualPath.Contains('\\'))
            {
                return false;
            }

            foreach (string segment in virtualPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                // A segment is also rejected if it is '.' or '..' or contains a character the
                // platform disallows in file names, so an accepted path cannot climb out of its
                // root.
                if (segment is "." or ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 文件夹表，插入数据
        /// </summary>
        /// <param name="m">模型,必须包含文件夹相对（根目录下）路径,文件夹名称，所属用户编号，父级文件夹的编号
        /// 编号由sql语句设置
        /// 访问状态默认为普通，共用第【某个】文件夹数量为0，权限为0
        /// 是否已删除，默认为0</param>
        /// <returns>是否成功</returns>
        public int Insert(FloderListModel m)
        {
            // The poster flag is raised only when the DAL reports at least one inserted row.
            int flag = mFloderListDAL.Insert(m);
            if (flag > 0)
            {
                StartFolderPosterTask(m.fl_path);
            }
            return flag;
        }

        /// <summary>
        /// 向数据库添加一个文件夹
        /// </summary>
        /// <returns>返回错误消息</returns>
        public string Insert(string relativeDirectory, int userId)
        {
            LogUtils.LogInfo("1 向数据库添加文件夹:" + relativeDirectory, LogType.Debug);
            string ErrMessage = "";
            lock (_folderInsertLock)
            {
                // GetId returns 0 when no undeleted folder has this path, so any positive id means
                // the path is taken and nothing is inserted.
                if (GetId(relativeDirectory) > 0)
                {
                    ErrMessage = "文件夹已存在(" + relativeDirectory + ")";
                    LogUtils.LogInfo("--->文件夹已存在", LogType.Debug);
                }
                else
                {
                    LogUtils.LogInfo("--->文件夹不存在", LogType.Debug);
                }

                if (ErrMessage == "")//目前文件夹不存在，开始添加
                {
                    // The path must end in '/'. For '/docs/a/', Name gives 'a', so preFolderPath
                    // is 'a/' and prePath is '/docs/', which is the parent in the same
                    // slash-terminated form. For a top-level '/a/', prePath is '/'.
                    string currentFolder = new DirectoryInfo(relativeDirectory).Name;  // 这一层的新文件夹名称
                    string preFolderPath = currentFolder + "/";//传入路径中的最后一级文件夹名称
                    string prePath = relativeDirectory.Substring(0, (relativeDirectory.Length - preFolderPath.Length));//父级文件夹（上一层文件夹路径）
                    int fl_preId = 0;
                    // A top-level folder gets parent id 0. Otherwise the parent is looked up by
                    // path, and an unregistered parent also yields 0.
                    if (prePath != "/")
                    {
                        fl_preId = GetId(prePath);//父级文件夹id
                    }
                    FloderListModel m = new FloderListModel();
                    m.fl_path = relativeDirectory;
                    m.fl_userId = userId;
                    m.fl_name = currentFolder;//设置当前添加的文件夹名称
                    m.fl_preId = fl_preId.ToString();//设置父级文件夹id
                    // On failure the method returns from inside the lock, which the lock statement
                    // then releases, and no poster task is started.
                    if (mFloderListDAL.Insert(m) == 0)
                    {
                        ErrMessage = "添加文件夹信息失败";
                        LogUtils.LogInfo("--->写入文件夹信息失败", LogType.Debug);
                        return ErrMessage;
                    }
                    LogUtils.LogInfo("--->写入文件夹信息成功", LogType.Debug);
                    StartFolderPosterTask(relativeDirectory);
                }
            }
            return ErrMessage;
        }

        /// <summary>
        /// 通过海报相对路径获取文件夹模型（fl_poster_path，如 /seed/1/xxx）
        /// </summary>
        public FloderListModel GetModelByPosterPath(string requestPath)
        {
            return mFloderListDAL.GetModelByPosterPath(requestPath);
        }

        /// <summary>
        /// 获取文件夹Model，未删除状态
        /// </summary>
        public FloderListModel GetModelForPath(string path)
        {
            return mFloderListDAL.GetModelForPath(path);
        }

        /// <summary>
        /// 获取文件夹Model，状态不限
        /// </summary>
        public FloderListModel GetModelForPathUpdate(string path)
        {
            return mFloderListDAL.GetModelForPathUpdate(path);
        }

        /// <summary>
        /// 根据路径，获取文件夹编号
        /// </summary>
        public int GetId(string fl_path)
        {
            int fl_id = 0;
            FloderListModel m = mFloderListDAL.GetModelForPath(fl_path);
            if (m != null)
            {
                // An absent folder yields 0, which Insert(string, int) treats as "not found". A
                // found row's fl_id is converted with Convert.ToInt32.
                fl_id = Convert.ToInt32(m.fl_id);
            }
            return fl_id;
        }

        /// <summary>
        /// 获取一个json，包含移动的文件夹上级路径信息
        /// </summary>
        public string GetPreIdMoveData(string fl_path)
        {
            return mFloderListDAL.GetPreIdMoveData(fl_path);
        }

        /// <summary>
        /// 获取指定文件夹下的所有子文件夹列表
        /// </summary>
        /// <param name="ForUser">是否是获取用于修改按权限获取，如果是，未登录用户和未拥有权限的文件夹不会获取</param>
        public List<FloderListModel> GetSubFolderList(string fl_path, string Kw, int ui_id, int ui_permission_id, bool IsAdmin, bool ForUser)
        {
            return mFloderListDAL.GetSubFolderList(fl_path, Kw, ui_id, ui_permission_id, IsAdmin, ForUser);
        }

        /// <summary>
        /// 获取没有海报的影视文件夹列表
        /// </summary>
        /// <returns>列表</returns>
        public List<FloderListModel> GetNoPosterFilmFolders()
        {
            return mFloderListDAL.GetNoPosterFilmFolders();
        }

        /// <summary>
        /// 更新文件夹下的影片信息
        /// </summary>
        public int UpdateMovieInfo(int fl_id, FloderListModel movieInfo)
        {
            return mFloderListDAL.UpdateMovieInfo(fl_id, movieInfo);
        }

        /// <summary>
        /// 设置文件夹的是否隐藏
        /// </summary>
        /// <returns>是否成功</returns>
        public int SetShowOrHide(int id, string name)
        {
            return mFloderListDAL.SetShowOrHide(id, name);
        }

        /// <summary>
        /// 设置文件夹为不可删除
        /// </summary>
        public int SetNoDelete(int fl_id)
        {
            int flag = mFloderListDAL.SetNoDelete(fl_id);
            if (flag > 0)
            {
                // The model is reread only after a successful update. The poster task starts only
                // if the folder has no poster path yet, so folders that already have one are not
                // queued again.
                FloderListModel m = mFloderListDAL.GetModel(fl_id, true);
                if (m != null && string.IsNullOrEmpty(m.fl_poster_path))
                {
                    StartFolderPosterTask(m.fl_path);
                }
            }
            return flag;
        }

        /// <summary>
        /// 设置文件夹权限，并且将权限数据传入到所有下级
        /// </summary>
        public JsonBaseResponse SetFolderPermission(FloderListRequest request)
        {
            JsonBaseResponse response = new JsonBaseResponse();

            // flag carries the outcome of each check. The first failing check writes Status and
            // Message, and every later step is skipped, so the response reports only that first
            // failure.
            bool flag = true;

            #region 判断传来的参数是否正确

            if (flag && request.Id <= 0)
            {
                flag = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "请选择要设置的文件夹";
            }

            if (flag)
            {
                if (request.PermissionIds.Length == 0)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请选择要设置的权限";
                }
                else if (!request.PermissionIds.Cast<int>().Contains(1))
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "管理员有绝对控制权，不能取消";
                }
            }

            #endregion

            string ErrMessage = "";
            string errCode = "";
            if (flag)    //结果正常检查权限
            {
                bool IsAdmin = false;
                // Token validation runs after the argument checks. A non-empty ErrMessage marks
                // failure, and its errCode becomes the response status.
                mUserInfoBLL.ValidateToken(1, request.BearerToken, out IsAdmin, out errCode, out ErrMessage);
                if (ErrMessage == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = errCode;
                    response.Message = ErrMessage;
                }
            }

            FloderListModel m = null;
            if (flag)//检查文件夹状态
            {
                m = mFloderListDAL.GetModel(request.Id);

                if (m == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件夹不存在";
                }
                else
                {
                    // The requested ids are converted to the stored string form before the
                    // comparison below.
                    string NewPermissionStr = PermissionUtil.GetIntStr(new List<int>(request.PermissionIds));
                    // FloderListDAL hands the stored value back as PermissionUtil.GetOutStr ("[1,3]"), so the
                    // new set is compared in that form. An unchanged value is reported as an error, not as success.
                    if (m.fl_permission_ids == PermissionUtil.GetOutStr(NewPermissionStr))//修改数据和原始数据一样，不进行修改
                    {
                        flag = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未做任何修改";
                    }
                }
            }
            if (flag)//开始修改
            {
                int ChangeFlag = 1;//事务标记，0是出现问题

                //控制事务隔离级别与超时时间
                TransactionOptions transactionOptions = new TransactionOptions()
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // Both table updates share one ReadCommitted scope with a 30-second timeout. If
                // Complete is not called, disposing the scope rolls back the folder update.
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOptions))
                {
                    if (ChangeFlag > 0)//修改文件夹表的权限
                    {
                        ChangeFlag = mFloderListDAL.SetFolderPermission(m.fl_path, new List<int>(request.PermissionIds));
                        if (ChangeFlag == 0)
                        {
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = "设置文件夹权限失败";
                        }
                    }
                    if (ChangeFlag > 0)//修改文件表的权限
                    {
                        // This call's return value only goes to the console. ChangeFlag still
                        // holds the folder update's result, so whether the scope commits depends
                        // on the folder update alone.
                        Console.WriteLine(mFileDAL.SetPermissionWithRoute(m.fl_path, new List<int>(request.PermissionIds)));
                    }
                    if (ChangeFlag > 0)
                    {
                        transactionScope.Complete();//提交
                    }
                }
                if (ChangeFlag > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "设置失败";
                }
            }

            return response;
        }


        /// <summary>
        /// 修改文件夹名称
        /// </summary>
        /// <param name="WebSitePath">当前网站项目根路径</param>
        /// <param name="id">文件夹编号</param>
        /// <param name="new_name">文件夹新名称</param>
        /// <param name="ErrMessage">异常处理</param>
        /// <returns></returns>
        public int Rename(string WebSitePath, int id, string new_name, out string ErrMessage)
        {
            int flag = 1;
            ErrMessage = "";

            // 获取相关路径
            //站点绝对路径
            string WebSitUploadsPath = WebSitePath + Path.DirectorySeparatorChar + "uploads" + Path.DirectorySeparatorChar;

            // 获取被修改文件夹的原始信息
            FloderListModel m = mFloderListDAL.GetModel(id);
            // A missing row sets flag to 0, so the whole body below is skipped and 0 is returned
            // with the message.
            if (m == null)
            {
                flag = 0;
                ErrMessage = "文件夹不存在";
            }

            if (flag > 0)
            {
                string old_path = m.fl_path;
                string old_name = m.fl_name;
                // 取出上级路径
                string preFolderPath = "/" + old_name + "/";//传入路径中的最后一级文件夹名称
                // For old_path '/docs/a/' and old_name 'a', preFolderPath is '/a/' and prePath is
                // '/docs' with no trailing slash, so new_name 'b' gives new_path '/docs/b/'. A
                // top-level '/a/' gives prePath '' and new_path '/b/'. This relies on fl_path
                // ending in '/' + fl_name + '/'.
                string prePath = old_path.Substring(0, (old_path.Length - preFolderPath.Length));//父级文件夹（上一层文件夹路径）   
                // 生成两个路径
                string new_path = prePath + "/" + new_name + "/";
                string new_folder_name = new_name;

                // 检查 新文件夹名称是否为合法的单级文件夹名称
                if (string.IsNullOrEmpty(new_folder_name)
                    || new_folder_name is "." or ".."
                    || new_folder_name.Contains('/')
                    || new_folder_name.Contains('\\')
                    || new_folder_name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    flag = 0;
                    ErrMessage = "文件夹名称不正确";
                }

                // 检查 修改文件夹名称是否和原来一样
                if (flag > 0 && old_name == new_folder_name)
                {
                    flag = 0;
                    ErrMessage = "修改名称不能和原来一样";
                }

                #region 修改文件夹名称

                if (flag > 0)
                {
                    // 生成两个绝对路径
                    string oldDir = WebSitUploadsPath + old_path.Substring(1, old_path.Length - 1).Replace('/', Path.DirectorySeparatorChar);
                    // The leading '/' is dropped and '/' is mapped to the platform separator, so
                    // '/docs/b/' becomes the uploads path + 'docs' + separator + 'b' + separator.
                    string newDir = WebSitUploadsPath + new_path.Substring(1, new_path.Length - 1).Replace('/', Path.DirectorySeparatorChar);

                    string uploadsRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(WebSitUploadsPath)) + Path.DirectorySeparatorChar;
                    // Both resolved paths must stay under the uploads root. The root ends in a
                    // separator, so a sibling directory with a longer name does not match.
                    if (!Path.GetFullPath(oldDir).StartsWith(uploadsRoot, StringComparison.OrdinalIgnoreCase)
                        || !Path.GetFullPath(newDir).StartsWith(uploadsRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        flag = 0;
                        ErrMessage = "文件夹名称不正确";
                    }

                    // The disk checks come before any change: the source must exist and the target
                    // must not. Directory.Move is therefore never asked to move onto an existing
                    // directory.
                    if (flag > 0 && !Directory.Exists(oldDir))
                    {
                        flag = 0;
                        ErrMessage = "文件夹 '" + old_name + "' 不存在";
                    }
                    if (flag > 0 && Directory.Exists(newDir))
                    {
                        flag = 0;
                        ErrMessage = "文件夹 '" + new_folder_name + "' 已存在";
                    }
                    if (flag > 0)
                    {
                        // 修改文件夹名
                        Directory.Move(oldDir, newDir);
                    }
                }

                #endregion

                //往数据库写入修改
                if (flag > 0)
                {
                    // The directory has already moved on disk, so a database result of 0 is undone
                    // by moving it back. On success, the subfolder rows are rewritten from
                    // old_path to new_path.
                    flag = mFloderListDAL.Rename(id, new_path, new_folder_name);

                    if (flag == 0)
                    {
                        flag = 0;
                        ErrMessage = "文件夹命名失败";
                        // 数据库未修改，将磁盘文件夹移回原名称
                        Directory.Move(WebSitUploadsPath + new_path.Substring(1, new_path.Length - 1).Replace('/', Path.DirectorySeparatorChar),
                            WebSitUploadsPath + old_path.Substring(1, old_path.Length - 1).Replace('/', Path.DirectorySeparatorChar));
                    }
                    else
                    {
                        mFloderListDAL.RenameSubFolder(old_path, new_path);
                    }
                }

                //修改路径存储的file的路径
                if (flag > 0)
                {
                    // File routes are rewritten only after the folder rename succeeded, and their
                    // result does not change flag.
                    mFileDAL.ResetRouteForRenameFolder(old_path, new_path);
                }

                if (flag > 0)
                {
                    // A renamed film or TV folder asks for an immediate poster fetch instead of
                    // only setting the waiting flag.
                    StartFolderPosterTask(new_path, true);
                }

            }
            return flag;
        }

        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <returns>是否成功</returns>
        public JsonBaseResponse Delete(string WebsiteUploadsPath, FloderListRequest request)
        {
            // One timestamp serves the whole operation. It is stored on the delete record and
            // passed to every file delete, so both carry the same value.
            string backup_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int id = request.Id;

            bool flag = true;

            FloderListModel st = null;
            List<FileModel> st_f = null;

            JsonBaseResponse response = new JsonBaseResponse();
            // The response starts as a generic error and is overwritten only by a specific failure
            // or by success.
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            string ErrMessage = "";
            string errCode = "";
            UserInfoModel userInfoModel = null;
            if (flag)    //结果正常检查权限
            {
                bool IsAdmin = false;
                // This call passes -1, unlike SetFolderPermission, and keeps the returned user
                // model. That model's ui_id and ui_permission_id drive the ownership check and the
                // DAL calls below.
                userInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out IsAdmin, out errCode, out ErrMessage);

                if (ErrMessage == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = errCode;
                    response.Message = ErrMessage;
                }
            }
            if (flag)//需要删除的文件夹是否存在
            {
                st = mFloderListDAL.GetModel(id);
                if (st == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件夹不存在或已删除";
                }
                else
                {
                    // A user whose permission id is not 1 may delete only folders whose fl_userId
                    // matches their own ui_id, compared as strings.
                    if (userInfoModel.ui_permission_id != 1)//如果用户不是管理员，判断是否属于自己的文件
                    {
                        if (st.fl_userId.ToString() != userInfoModel.ui_id)
                        {
                            flag = false;
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = "无权操作";
                        }
                    }
                }
            }

            if (flag)//所有的检查完成，开始动作
            {

                //控制事务隔离级别与超时时间
                TransactionOptions transactionOptions = new TransactionOptions()
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };

                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOptions))
                {

                    //1 添加删除记录
                    //注意：数据库删除记录表是可以清空的
                    //解决方案目前是把当前文件夹以及下属的文件夹整合一个字符串存储到删除记录里
                    int ChangeFlag = 1;//控制事务执行时是否正常的标记，0表示不正常
                    if (ChangeFlag > 0)
                    {
                        // For '/a/' with children '/a/b/' and '/a/c/', the list becomes
                        // '/a/,/a/b/,/a/c/'. The subfolder query is given the folder owner's id,
                        // while step 2 passes the current user's id.
                        string sub_path_arr = st.fl_path;//本层及下属文件夹列表
                        foreach (FloderListModel m in mFloderListDAL.GetSubFolderListForDelete(st.fl_path, Convert.ToInt32(st.fl_userId), Convert.ToInt32(userInfoModel.ui_permission_id)))
                        {
                            sub_path_arr = sub_path_arr + "," + m.fl_path;
                        }

                        JiaMi nc_jm = new JiaMi();

                        DeleteRecordModel d = new DeleteRecordModel();
                        d.dr_name = st.fl_name;
                        d.dr_path = st.fl_path;
                        d.dr_sub_path_list = sub_path_arr;
                        d.dr_files_img = "";
                        d.dr_md5_name = "";//文件夹没用md5_name
                        d.dr_type = "folder";
                        d.dr_delete_time = backup_time;//取来的值在后面删除要用
                        d.dr_pur_id = st.fl_id;
                        d.dr_delete_user_id = userInfoModel.ui_id.ToString();
                        // A result of 0 or less blocks every later step, and the scope is never
                        // completed, so nothing in it is committed.
                        ChangeFlag = mDeleteRecordDAL.Insert(d);
                        if (ChangeFlag <= 0)
                        {
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = "添加删除记录失败";
                        }
                    }


                    //2 删除文件夹表中的数据
                    if (ChangeFlag > 0)
                    {
                        ChangeFlag = mFloderListDAL.DeleteSubFolder(st.fl_path, Convert.ToInt32(userInfoModel.ui_id), Convert.ToInt32(userInfoModel.ui_permission_id), false);
                        if (ChangeFlag <= 0)
                        {
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = "删除数据库文件夹记录 " + st.fl_path + " 失败";
                        }
                    }


                    //3 修改文件表的信息
                    if (ChangeFlag > 0)
                    {
                        //取文件夹下（包括子文件夹下面的）文件进行处理
                        st_f = mFileDAL.GetListWithFolderPath(st.fl_path, false, null, "");

                        if (st_f.Count > 0)//当前文件夹中，有可能不存在文件
                        {
                            JiaMi nc_jm = new JiaMi();
                            foreach (FileModel fl in st_f)
                            {
                                int f_id = Convert.ToInt32(fl.f_id);
                                string f_files_rel_name = fl.f_files_rel_name;
                                // Each file gets a new stored name: 'z_', then the JiaMi.Pwd value
                                // of user id + real name + a timestamp to the second, then the
                                // original extension. The name is also written to fl.f_md5_name so
                                // the rename on disk uses exactly the same name.
                                string f_files_rel_md5 = "z_" + nc_jm.Pwd(userInfoModel.ui_id + fl.f_files_rel_name + DateTime.Now.ToString("yyyyMMddHHmmss")) + fl.f_file_extensions;

                                fl.f_md5_name = f_files_rel_md5;
                                ChangeFlag = mFileDAL.Delete(f_id, f_files_rel_name, f_files_rel_md5, backup_time, Convert.ToInt32(userInfoModel.ui_id), Convert.ToInt32(userInfoModel.ui_permission_id));
                                // The first failing file ends the loop with ChangeFlag at 0 or
                                // less. The scope is then not completed, and every earlier change
                                // in it rolls back.
                                if (ChangeFlag <= 0)
                                {
                                    response.Status = ApiStatusCode.Status_Err;
                                    response.Message = "设置文件为已删除失败";
                                    break;
                                }
                            }
                        }
                    }

                    //4 所有操作完成
                    if (ChangeFlag > 0)
                    {
                        // Complete only marks the scope. The commit happens when the using block
                        // disposes it, which is after the file moves below.
                        transactionScope.Complete();//提交

                        //文件夹下的文件添加为已删除之后，物理重命名下文件
                        if (st_f.Count > 0)//当前文件夹中，有可能不存在文件
                        {
                            foreach (FileModel fl in st_f)
                            {
                                // Disk paths are the uploads path + f_route (with '/' mapped to
                                // the platform separator) + the file name. A file missing on disk
                                // is skipped, and an existing one is renamed to its 'z_' name.
                                string old_abs_path = WebsiteUploadsPath + fl.f_route.Replace('/', Path.DirectorySeparatorChar) + fl.f_files_rel_name;
                                string new_abs_path = WebsiteUploadsPath + fl.f_route.Replace('/', Path.DirectorySeparatorChar) + fl.f_md5_name;
                                if (File.Exists(old_abs_path))
                                {
                                    File.Move(old_abs_path, new_abs_path);
                                }
                            }
                        }

                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "删除成功";
                    }
                }//using事务结束
            }

            return response;
        }
    }
}
