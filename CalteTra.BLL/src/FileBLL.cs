/*
 * Keeps file records in the database in step with the files under the NAS uploads directory. It
 * renames, moves, recycles and registers files, binds LRC lyrics to audio files, and sets
 * permissions and background-work flags. The larger methods pair a FileDAL or FloderListDAL call
 * with a disk operation, usually checking ownership first and letting permission id 1 skip it. The
 * database step and the disk step are ordered so that a failure in one can be undone or leaves a
 * known state. A folder move has three parts: GetMoveFilesInfoAndCreateFolder checks the selection
 * and builds the destination tree, MoveFile moves one file and saves its new location, and
 * DelFolderListForMoveFinish removes source folders once they hold no files. Static locks
 * serialize the registration of completed downloads and packages across all instances.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public class FileBLL
    {
        /// <summary>
        /// Physical folder name under the uploads root; DownloadFolderRoute is the same folder
        /// written as a record route, with a leading and a trailing slash.
        /// </summary>
        public const string DownloadFolderName = "下载文件";
        public const string DownloadFolderRoute = "/下载文件/";
        /// <summary>
        /// Alternate download folder name, accepted only by RegisterCompletedDownload; routes there
        /// are built from the real relative path, so files under it get routes under this name.
        /// </summary>
        private const string LegacyDownloadFolderName = "download";
        /// <summary>
        /// Static, so it serializes EnsureUserDownloadFolder and RegisterCompletedDownload across
        /// every FileBLL instance in the process, not just within one object.
        /// </summary>
        private static readonly object _completedDownloadRegisterLock = new object();
        /// <summary>
        /// A separate static lock for RegisterCompletedPackage, so package registration never waits
        /// on download registration.
        /// </summary>
        private static readonly object _completedPackageRegisterLock = new object();
        private DataHelper20251029 dataHelper;
        private FileDAL mFileDAL;
        private FloderListDAL mFloderListDAL;
        private SystemInfoBLL mSystemInfoBLL;
        private UserInfoBLL mUserInfoBLL;
        private DeleteRecordDAL mDeleteRecordDAL;

        /// <summary>
        /// Every DAL and BLL built here shares the one data helper passed in.
        /// </summary>
        public FileBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            mFileDAL = new FileDAL(dataHelper);
            mFloderListDAL = new FloderListDAL(dataHelper);
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mDeleteRecordDAL = new DeleteRecordDAL(dataHelper);
        }
        /// <summary>
        /// Merges recycled paths from file records and from delete records; the set FileDAL returns
        /// is extended in place and returned, so a path found in both appears once.
        /// </summary>
        public HashSet<string> GetRecycledFilePathsForScan()
        {
            var paths = mFileDAL.GetRecycledFilePathsForScan();
            paths.UnionWith(mDeleteRecordDAL.GetRecycledFilePathsForScan());
            return paths;
        }
        /// <summary>
        /// Accepts a name of 1 to 255 characters ending in .lrc in any case, and text of at most 2
        /// MiB in both characters and UTF-8 bytes that contains at least one time tag. For example,
        /// [01:23.45] matches as minutes 01, seconds 23 and fraction .45, while [1:75] fails
        /// because seconds must be 00 to 59. The regex has a one-second timeout and throws
        /// RegexMatchTimeoutException when it runs longer. text must not be null.
        /// </summary>
        public static bool IsValidAudioLyrics(string name, string text)
            => !string.IsNullOrWhiteSpace(name) && name.Length <= 255 && name.EndsWith(".lrc", StringComparison.OrdinalIgnoreCase)
               && text.Length <= 2048 * 1024 && Encoding.UTF8.GetByteCount(text) <= 2048 * 1024
               && Regex.IsMatch(text, @"\[\d{1,3}:[0-5]\d(?:[.:]\d{1,3})?\]", RegexOptions.None, TimeSpan.FromSeconds(1));
        /// <summary>
        /// Resolves the lyrics subfolder under the full uploads root and refuses to work through a
        /// reparse point, such as a symbolic link or junction, at either level; only paths that
        /// already exist are checked. The folder is created only when create is true, so reads and
        /// clears never create it.
        /// </summary>
        private static string AudioLyricsDirectory(string uploadsRoot, bool create)
        {
            var root = System.IO.Path.GetFullPath(uploadsRoot);
            var folder = System.IO.Path.Combine(root, "歌词");
            foreach (var path in new[] { root, folder })
                if (System.IO.Directory.Exists(path) && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
                    throw new System.IO.IOException("歌词目录不能使用符号链接");
            if (create) System.IO.Directory.CreateDirectory(folder);
            return folder;
        }
        /// <summary>
        /// A stored name must be exactly 32 hex digits plus .lrc, so it carries no separator or
        /// relative segment and resolves directly inside folder; an existing file that is a reparse
        /// point is rejected too.
        /// </summary>
        private static string AudioLyricsPath(string folder, string name)
        {
            if (!Regex.IsMatch(name, @"\A[A-Fa-f0-9]{32}\.lrc\z")) throw new System.IO.IOException("歌词文件名无效");
            var path = System.IO.Path.Combine(folder, name);
            if (System.IO.File.Exists(path) && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.IO.IOException("歌词文件不能使用符号链接");
            return path;
        }
        public string GetAudioLyrics(string uploadsRoot, int fileId)
        {
            // An empty or null stored name means no lyrics are bound, and that is returned as an
            // empty string rather than an error.
            var name = mFileDAL.GetAudioLyricsFile(fileId);
            if (string.IsNullOrEmpty(name)) return "";
            var path = AudioLyricsPath(AudioLyricsDirectory(uploadsRoot, false), name);
            var info = new System.IO.FileInfo(path);
            // The size cap matches the 2 MiB limit used when saving, so a missing or oversized
            // file is reported as needing a new upload.
            if (!info.Exists || info.Length > 2048 * 1024) throw new System.IO.IOException("歌词文件不存在或过大，请重新上传");
            // throwOnInvalidBytes is true, so bytes that are not valid UTF-8 raise a
            // DecoderFallbackException instead of turning into replacement characters.
            return System.IO.File.ReadAllText(path, new UTF8Encoding(false, true));
        }
        /// <summary>
        /// Writes the new lyrics to a fresh file, rebinds the record and then removes the old file.
        /// With clear set, it skips validation and writing, rebinds to an empty name, returns ""
        /// and removes only the old file. The database update is the commit point: a failure before
        /// it deletes the new file, and a failure to delete the old file after it is only logged.
        /// </summary>
        public string SaveAudioLyrics(string uploadsRoot, int fileId, string name, string text, bool clear)
        {
            if (!clear && !IsValidAudioLyrics(name, text)) throw new ArgumentException("请选择不超过2MB且有时间标签的LRC歌词");
            // The previous name is read before anything changes and passed to the update, so the
            // update is tied to the binding seen here.
            var old = mFileDAL.GetAudioLyricsFile(fileId);
            // Clearing passes create as false, so clearing the lyrics of an audio file never
            // creates the lyrics folder.
            var folder = AudioLyricsDirectory(uploadsRoot, !clear);
            var newName = ""; var newPath = ""; var committed = false; var created = false;
            try
            {
                if (!clear)
                {
                    // The first candidate name comes from the upload name plus a timestamp to the
                    // second; each retry appends a new GUID to the seed, so later attempts differ.
                    var crypto = new JiaMi(); var seed = name + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    for (var i = 0; i < 5; i++)
                    {
                        newName = crypto.Pic(seed + (i == 0 ? "" : Guid.NewGuid().ToString("N"))) + ".lrc";
                        // The generated name must pass the 32-hex-digit check; if it does not, the
                        // IOException ends the save before any file is created.
                        newPath = AudioLyricsPath(folder, newName);
                        System.IO.FileStream stream;
                        // FileMode.CreateNew fails when the file already exists, so an existing
                        // lyrics file is never overwritten; only that collision is retried, and
                        // any other IOException propagates.
                        try { stream = new System.IO.FileStream(newPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None); }
                        catch (System.IO.IOException) when (System.IO.File.Exists(newPath)) { newPath = ""; continue; }
                        // Set as soon as the file exists on disk, so the finally block removes it
                        // if the write or the database update fails.
                        created = true;
                        // Flush(true) pushes the bytes to disk before the record points at the
                        // file; break leaves the retry loop after the first successful write.
                        using (stream) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); break; }
                    }
                    // newPath is reset to empty on each collision, so it is empty here only when
                    // all five attempts collided.
                    if (string.IsNullOrEmpty(newPath)) throw new System.IO.IOException("歌词文件名冲突，请重试");
                }
                // A false result means the stored binding no longer matches what was read above;
                // the exception lets the finally block delete the file just written.
                if (!mFileDAL.UpdateAudioLyricsFile(fileId, old, newName)) throw new System.InvalidOperationException("音频或歌词已变化，请刷新后重试");
                committed = true;
            }
            finally { if (!committed && created) System.IO.File.Delete(newPath); }
            // The old file is removed only after the commit, so a failure here leaves the new
            // binding in place and is only logged. The old name passes through AudioLyricsPath, so
            // a malformed stored name throws into this catch instead of deleting anything.
            if (!string.IsNullOrEmpty(old)) try { System.IO.File.Delete(AudioLyricsPath(folder, old)); } catch (Exception ex) { LogUtils.LogError("AudioLyricsCleanup", "旧歌词清理失败，当前绑定已保存", ex); }
            return newName;
        }
        public bool HasVideoMetadataSchema() { return mFileDAL.HasVideoMetadataSchema(); }
        public List<FileModel> GetVideoMetadataBatch(long afterId, int limit) { return mFileDAL.GetVideoMetadataBatch(afterId, limit); }
        public bool SaveVideoMetadata(FileModel file, string revision, int width, int height, int status) { return mFileDAL.SaveVideoMetadata(file, revision, width, height, status); }
        /// <summary>
        /// Adjusts the video dimensions on the passed model before it goes back to a client;
        /// nothing is written to the database, and non-video files are left untouched.
        /// </summary>
        public void ValidateVideoMetadataForResponse(string uploadsPath, FileModel file)
        {
            if (file.f_type != "视频") return;
            // The revision is recomputed from the current source file, so stored dimensions are
            // kept only while the file on disk still matches what was measured.
            var revision = VideoFileMetadataPolicy.Revision(VideoFileMetadataPolicy.SourcePath(uploadsPath, file));
            // Stored values survive only when the status is 1, width and height are positive and
            // the revision is non-empty and matches. For example, stored revision r1 with
            // 1920×1080 and status 1, when the file now yields r2, ends with width 0, height 0 and
            // status 0.
            if (revision.Length == 0 || revision != file.f_video_revision || file.f_video_status != 1 || file.f_video_width <= 0 || file.f_video_height <= 0)
            {
                file.f_video_width = 0; file.f_video_height = 0;
                // Status 2 is kept only when the revision still matches; every other failed case
                // becomes 0.
                file.f_video_status = revision.Length > 0 && revision == file.f_video_revision && file.f_video_status == 2 ? 2 : 0;
            }
        }

        // 读取文件
        public FileModel GetModel(string f_route, string f_files_name)
        {
            return mFileDAL.GetModel(f_route, f_files_name);
        }

        /// <summary>
        /// 检查是否有作业，如果有作业返回一条转换记录
        /// </summary>
        public FileModel GetWaitConvertToMP4Video()
        {
            return mFileDAL.GetWaitConvertToMP4Video();
        }
        public List<FileModel> GetWaitSetTagsPic(int limit) => mFileDAL.GetWaitSetTagsPic(limit);
        public List<FileModel> GetWaitGetPoster()
        {
            return mFileDAL.GetWaitGetPoster();
        }
        public List<FileModel> GetWaitConvertToMP4VideoList()
        {
            return mFileDAL.GetWaitConvertToMP4VideoList();
        }

        // 读取文件
        public FileModel GetModel(int f_id) { return mFileDAL.GetModel(f_id, false); }
        public FileModel GetModelByUploadPath(string uploadRelativePath) { return mFileDAL.GetModelByUploadPath(uploadRelativePath); }
        public Dictionary<string, int> GetTypeCounts(UserInfoModel userInfo, bool isAdmin)
        {
            return mFileDAL.GetTypeCounts(userInfo, isAdmin);
        }
        public List<FileModel> GetList(PageInfo pi, string MaterialType, string path, string Type, bool IsAdmin)
        {
            return mFileDAL.GetList(pi, MaterialType, path, Type, IsAdmin);
        }
        public List<FileModel> GetListForTV(PageInfo pi, string path, string Type)
        {
            return mFileDAL.GetListForTV(pi, path, Type);
        }

        public int RefreshAllEpisodeMetadata()
        {
            return mFileDAL.RefreshAllEpisodeMetadata();
        }

        public List<FileModel> GetList(string f_route, string f_type)
        {
            return mFileDAL.GetList(f_route, f_type);
        }
        public List<FileModel> GetListForPlay(int ui_permission_id, string f_route, string f_type, FilesManageReqeust reqeust)
        {
            return mFileDAL.GetListForPlay(ui_permission_id, f_route, f_type, reqeust);
        }
        public int UpdateUserRating(int fileId, double rating)
        {
            return mFileDAL.UpdateUserRating(fileId, rating);
        }
        public List<FileModel> GetReNameFiles()
        {
            return mFileDAL.GetReNameFiles();
        }
        public List<FileModel> GetNoThumbnailFiles(int limit = 0)
        {
            return mFileDAL.GetNoThumbnailFiles(limit);
        }
        public List<FileModel> GetNoPosterFilms(string? fileId = null)
        {
            return mFileDAL.GetNoPosterFilms(fileId);
        }
        /// <summary>
        /// Paired with FinishPosterAttempt and with the guardPosterAttempt flag of UpdateMovieInfo;
        /// this class only forwards them to FileDAL.
        /// </summary>
        public bool TryBeginPosterAttempt(FileModel file) => mFileDAL.TryBeginPosterAttempt(file);
        public void FinishPosterAttempt(FileModel file) => mFileDAL.FinishPosterAttempt(file);
        public List<FileModel> GeSmallPicErrRecord()
        {
            return mFileDAL.GeSmallPicErrRecord();
        }
        public int UpdateMovieInfo(int f_id, FileModel tmdbInfo, bool guardPosterAttempt = false)
        {
            return mFileDAL.UpdateMovieInfo(f_id, tmdbInfo, guardPosterAttempt);
        }

        //修改文件名
        public int Rename(int user_id, string WebsiteUploadsPath, int id, string name, out string ErrMessage)
        {
            // i is the running result: it starts at 1, any failed check sets it to 0, and later
            // steps run only while it stays positive; after the rename it holds what
            // FileDAL.Rename returned.
            int i = 1;
            ErrMessage = "";
            FileModel mFileModel = mFileDAL.GetModel(id, false);
            if (mFileModel == null)
            {
                i = 0;
            }
            if (i > 0)
            {
                // Only the file's owner may rename it; unlike moving and deleting, permission id 1
                // gets no exception here.
                if (mFileModel.f_user_id != user_id)
                {
                    i = 0;
                    ErrMessage = "无权操作";
                }
            }
            // The stored extension is appended to the bare name the caller sends, so "holiday" for
            // an .mp4 file becomes "holiday.mp4"; with a null model the name is left unchanged,
            // because i is already 0.
            name = name + mFileModel?.f_file_extensions;
            if (i > 0)
            {
                // Rejects blank names, either kind of slash, characters that are invalid in file
                // names on this platform, and the names . and .., so the new name stays a single
                // entry inside the file's own route.
                if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
                {
                    i = 0;
                    ErrMessage = "文件名不合法，修改失败";
                }
            }
            if (i > 0)
            {
                // Name clashes are checked against records in the same route, not against files on
                // disk.
                if (mFileDAL.GetModelByName(name, mFileModel.f_route) != null)
                {
                    i = 0;
                    ErrMessage = "有同名文件，修改失败";
                }
            }
            if (i > 0)
            {
                // The record is renamed before the file on disk; season and episode numbers are
                // then parsed again from the route, the new name and the type.
                i = mFileDAL.Rename(id, name);
                if (i > 0)
                {
                    var episodeMetadata = EpisodeNumberParser.Parse(mFileModel.f_route, name, mFileModel.f_type);
                    mFileDAL.UpdateEpisodeMetadata(id, episodeMetadata.SeasonNumber, episodeMetadata.EpisodeNumber, episodeMetadata.Source);
                }
                if (i == 0)
                {
                    ErrMessage = "文件名修改失败";
                }
            }
            if (i > 0)
            {
                // A physical path is the uploads root, then the route with its slashes changed to
                // the platform separator, then the file name; on Windows, root D:\nas, route
                // /tv/show/ and name ep1.mkv give D:\nas\tv\show\ep1.mkv, with the route's leading
                // slash supplying the separator after the root.
                string originalFile = WebsiteUploadsPath + mFileModel.f_route.Replace('/', Path.DirectorySeparatorChar) + mFileModel.f_files_rel_name;
                string destinationFile = WebsiteUploadsPath + mFileModel.f_route.Replace('/', Path.DirectorySeparatorChar) + name;
                // When the physical file is absent, only the record changes; File.Move throws if
                // the destination already exists, and that exception is not caught here.
                if (System.IO.File.Exists(originalFile))
                {
                    System.IO.File.Move(originalFile, destinationFile);
                }
            }

            if (i > 0)
            {
                if (mFileModel.f_type == "视频" && (!string.IsNullOrEmpty(mFileModel.f_route)))
                {
                    // Renaming a video whose route contains the movie or TV-series folder name
                    // raises the immediate poster flag, whereas InsertCore sets the ordinary one.
                    if (mFileModel.f_route.Contains("电影") || mFileModel.f_route.Contains("电视剧"))
                    {
                        mSystemInfoBLL.SetWaitGetPosterImmediately();
                    }

                }
            }
            return i;
        }

        public int RenameSmallPic(int id, string new_name, string f_pic_txt = "")
        {
            return mFileDAL.RenameSmallPic(id, new_name, f_pic_txt);
        }

        public int SetShowOrHide(int id, string name) { return mFileDAL.SetShowOrHide(id, name); }

        public int UpdateMp4FilesEmty(List<int> IdList)
        {
            return mFileDAL.UpdateMp4FilesEmty(IdList);
        }

        // 文件移动
        public List<FileModel> GetMoveFilesInfoAndCreateFolder(UserInfoModel mUserInfoModel, string WebsiteUploadsPath, string sourcePath, string MovePath, List<int> FileIdArr, int[] FloderIdArr, out string ErrMessage)
        {
            // Prepares a move by checking both directories and the selection, collecting every
            // file to move, including those inside selected folders, and creating the destination
            // folders on disk and in FloderListDAL. It returns the de-duplicated files for the
            // caller to move. Any failure is reported through ErrMessage with an empty list, and
            // folders created before the failure remain.
            ErrMessage = "";
            try
            {
                var mFileMover = new FileMover(WebsiteUploadsPath);
                ValidateMoveDirectory(mFileMover, sourcePath);
                ValidateMoveDirectory(mFileMover, MovePath);
                // Compared ignoring case, like every route comparison in this method.
                if (sourcePath.Equals(MovePath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("源目录与目标目录相同，无需移动。");
                int userId = Convert.ToInt32(mUserInfoModel.ui_id);
                int permissionId = Convert.ToInt32(mUserInfoModel.ui_permission_id);
                // Duplicate ids are removed so the count comparisons below are exact: every
                // requested id must come back from the DAL, or the selection is rejected.
                var fileIds = FileIdArr.Distinct().ToList();
                var folderIds = FloderIdArr.Distinct().ToArray();
                // The DAL gets the user, the permission id and MovePath; a shorter result means
                // some file is missing, deleted or out of the user's reach.
                var tempLists = fileIds.Count == 0 ? new List<FileModel>() : mFileDAL.GetList(fileIds, userId, permissionId, false, MovePath);
                if (tempLists.Count != fileIds.Count) throw new InvalidOperationException("选中的文件不存在、已删除或无权移动，请刷新后重试。");
                var selectedFolders = folderIds.Length == 0 ? new List<FloderListModel>() : mFloderListDAL.GetListWidthIdArr(folderIds);
                if (selectedFolders.Count != folderIds.Length) throw new InvalidOperationException("选中的文件夹已变化，请刷新后重新选择。");
                var subFolderList = new List<FloderListModel>();
                foreach (var folder in selectedFolders)
                {
                    ValidateMoveDirectory(mFileMover, folder.fl_path);
                    // Each selected folder must not be the root, must be live (fl_deleted "0"),
                    // and must belong to the user unless the permission id is 1.
                    if (folder.fl_path == "/" || folder.fl_deleted != "0" || (permissionId != 1 && folder.fl_userId != userId)) throw new InvalidOperationException("选中的文件夹已删除或无权移动。");
                    // Every selected folder must sit directly in sourcePath, so its destination is
                    // found by swapping that prefix.
                    if (!FolderUtil.GetPreFolderPath(folder.fl_path).Equals(sourcePath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("文件夹所在目录已变化，请刷新后重新选择。");
                    // Stops a folder from moving into itself or below itself: folder /a/x/ cannot
                    // go to /a/x/ or /a/x/y/.
                    if (MovePath.StartsWith(folder.fl_path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("不能将文件夹移动到自身或其子目录。");
                    // Live subfolders and all files under the folder are added, so the move covers
                    // the whole tree.
                    subFolderList.AddRange(mFloderListDAL.GetSubFolderList(folder.fl_path).Where(item => item.fl_deleted == "0"));
                    tempLists.AddRange(mFileDAL.GetListWithFolderPath(folder.fl_path, false, "", MovePath));
                }
                foreach (var folder in subFolderList)
                {
                    ValidateMoveDirectory(mFileMover, folder.fl_path);
                    // A user without permission id 1 may move a folder only when every live
                    // subfolder in it is theirs.
                    if (permissionId != 1 && folder.fl_userId != userId) throw new InvalidOperationException("子目录中存在非本人创建的文件夹，不能移动。");
                }

                foreach (var item in tempLists)
                {
                    // This check also covers files found inside selected folders, not only the
                    // files picked directly.
                    if (permissionId != 1 && item.f_user_id != userId) throw new InvalidOperationException("选中文件中包含非本人添加的文件，不能移动。");
                    // Directly selected files must still be in sourcePath; files pulled in from a
                    // folder tree are exempt, because they sit deeper.
                    if (fileIds.Contains(Convert.ToInt32(item.f_id)) && !item.f_route.Equals(sourcePath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("文件所在目录已变化，请刷新后重新选择。");
                    // If any source file is missing on disk, preparation stops before any
                    // destination folder is created.
                    if (!File.Exists(mFileMover.GetPhysicalPath(item.f_route + item.f_files_rel_name))) throw new InvalidOperationException("源文件不存在，请刷新或重新入库：" + item.f_files_name);
                    // Called only for any exception it raises on the destination path; its return
                    // value is discarded.
                    mFileMover.GetPhysicalPath(item.DestPath);
                }

                // Folders are de-duplicated and processed shortest path first, so a parent's
                // record exists before its children look it up. Each destination swaps the
                // sourcePath prefix for MovePath: source /a/, target /b/ and folder /a/x/y/ give
                // /b/x/y/.
                foreach (var folder in subFolderList.GroupBy(item => item.fl_id).Select(group => group.First()).OrderBy(item => item.fl_path.Length))
                {
                    string destinationPath = MovePath + folder.fl_path.Substring(sourcePath.Length);
                    string destinationDirectory = mFileMover.GetPhysicalPath(destinationPath);
                    var existing = mFloderListDAL.GetModelForPath(destinationPath);
                    // An existing live folder at the destination is reused and merged into, with
                    // only its physical directory ensured; a recycled one stops the whole
                    // preparation.
                    if (existing != null)
                    {
                        if (existing.fl_deleted != "0") throw new InvalidOperationException("目标位置存在回收中的同名目录，请先恢复或更换目标目录。");
                        Directory.CreateDirectory(destinationDirectory);
                        continue;
                    }
                    string destinationParent = FolderUtil.GetPreFolderPath(destinationPath);
                    // A root-level destination has no parent record and gets fl_preId "0"; any
                    // other destination needs a live parent record, which the shortest-first order
                    // or an existing folder provides.
                    var parent = destinationParent == "/" ? null : mFloderListDAL.GetModelForPath(destinationParent);
                    if (destinationParent != "/" && (parent == null || parent.fl_deleted != "0")) throw new InvalidOperationException("目标父目录不存在或已删除，请刷新后重试。");
                    Directory.CreateDirectory(destinationDirectory);
                    var folderModel = new FloderListModel();
                    // The new record keeps the source folder's owner and name, not the user doing
                    // the move.
                    folderModel.fl_userId = folder.fl_userId;
                    folderModel.fl_path = destinationPath;
                    folderModel.fl_name = folder.fl_name;
                    folderModel.fl_preId = parent?.fl_id ?? "0";
                    int insertResult = mFloderListDAL.Insert(folderModel);
                    if (insertResult <= 0) throw new InvalidOperationException("建立目标目录记录失败，源文件未清理，请刷新后重试。");
                }
                // A file reached both directly and through a folder appears once, as its first
                // model.
                return tempLists.GroupBy(item => item.f_id).Select(group => group.First()).ToList();
            }
            catch (Exception ex)
            {
                ErrMessage = "移动准备失败：" + ex.Message;
                return new List<FileModel>();
            }
        }

        /// <summary>
        /// A route must be non-empty, end with / and contain no //: /a/b/ passes, while /a/b and
        /// /a//b/ fail. FileMover.GetPhysicalPath is then called only for any exception it raises,
        /// and its result is discarded.
        /// </summary>
        private static void ValidateMoveDirectory(FileMover mFileMover, string route)
        {
            if (string.IsNullOrEmpty(route) || !route.EndsWith('/') || route.Contains("//")) throw new InvalidOperationException("移动目录格式不正确，请刷新后重新选择。");
            mFileMover.GetPhysicalPath(route);
        }

        /// <summary>
        /// Moves one file on disk through FileMover and then records the new location. SourcePath
        /// is the file's route plus name, and MovePath is the full target path. A failure after the
        /// physical move tries to put the file back. Returns 1 on success, or 0 with ErrMessage
        /// set.
        /// </summary>
        public int MoveFile(string WebsiteUploadsPath, int Id, string SourcePath, string MovePath, out string ErrMessage, UserInfoModel mUserInfoModel)
        {
            ErrMessage = "";
            var mFileMover = new FileMover(WebsiteUploadsPath);
            // Set only after the physical move succeeds, so the catch restores the file only when
            // it was actually moved.
            string movedPath = "";
            string originalPath = "";
            try
            {
                var file = mFileDAL.GetModel(Id, false);
                int userId = Convert.ToInt32(mUserInfoModel.ui_id);
                int permissionId = Convert.ToInt32(mUserInfoModel.ui_permission_id);
                if (file == null || (permissionId != 1 && file.f_user_id != userId)) throw new InvalidOperationException("文件已删除或无权移动，请刷新后重试。");
                originalPath = file.f_route + file.f_files_rel_name;
                // The caller's path must match the current record, ignoring case, or the selection
                // is treated as stale.
                if (!originalPath.Equals(SourcePath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("文件路径已变化，请刷新后重新选择。");
                // The directory part is everything up to and including the last slash:
                // /b/x/clip.mp4 gives /b/x/.
                string destinationDirectory = MovePath.Substring(0, MovePath.LastIndexOf('/') + 1);
                ValidateMoveDirectory(mFileMover, destinationDirectory);
                if (destinationDirectory != "/")
                {
                    var destinationFolder = mFloderListDAL.GetModelForPath(destinationDirectory);
                    if (destinationFolder == null || destinationFolder.fl_deleted != "0") throw new InvalidOperationException("目标目录不存在或已删除，请刷新后重试。");
                }
                // FileMover may rename the file at the destination, and an empty newFileName means
                // the name was kept; a false result returns 0 with FileMover's message and nothing
                // to restore.
                if (!mFileMover.MoveFile(originalPath, MovePath, out string newFileName, out string newDir, out ErrMessage)) return 0;
                string finalFileName = string.IsNullOrEmpty(newFileName) ? file.f_files_rel_name : newFileName;
                // The display name stays f_files_name when the name is unchanged and becomes the
                // new name when FileMover renamed the file.
                string oldFileName = string.IsNullOrEmpty(newFileName) ? file.f_files_name : newFileName;
                movedPath = newDir + finalFileName;
                // Episode numbers are parsed again from the new directory and the display name.
                var episodeMetadata = EpisodeNumberParser.Parse(newDir, oldFileName, file.f_type);
                var affected = mFileDAL.UpdateMoveLocation(file, newDir, finalFileName, oldFileName, userId, permissionId, episodeMetadata);
                // Anything other than exactly one changed row counts as a conflict, and the catch
                // then moves the file back.
                if (affected != 1) throw new InvalidOperationException("文件记录已变化，无法保存移动结果。");
                return 1;
            }
            catch (Exception ex)
            {
                ErrMessage = "移动失败：" + ex.Message;
                if (!string.IsNullOrEmpty(movedPath))
                {
                    // A failed restore is added to the message along with where the file now sits.
                    var restored = mFileMover.RestoreFile(movedPath, originalPath, out string restoreError);
                    ErrMessage += restored ? " 已恢复原文件位置。" : " 恢复原位置失败，文件保留在 " + movedPath + "；原因：" + restoreError;
                }
                LogUtils.LogInfo(ErrMessage, Model.LogType.LogErr);
                return 0;
            }
        }

        /// <summary>
        /// Recycles the selected files and folder trees as one batch. It checks the token and
        /// permissions, gathers every affected file and folder, and gives each file a recycle name.
        /// It then hands the records and a file-renaming callback to BatchRecycleDAL. On failure it
        /// restores the renamed files and reports whether that worked.
        /// </summary>
        public JsonBaseResponse DeleteSomeFiles(string WebsiteUploadsPath, FilesManageReqeust request)
        {
            var response = new JsonBaseResponse { Status = ApiStatusCode.Status_Err, Message = "请选择要删除的文件或文件夹" };
            // Both arrays must be present, and at least one must hold an id.
            if (request == null || request.FileIdArr == null || request.FloderIdArr == null || (request.FileIdArr.Length == 0 && request.FloderIdArr.Length == 0)) return response;

            RecycleFileMoveBatch? batch = null;
            string status = "";
            string errorMessage = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = true;
            try
            {
                // ValidateToken reports problems through errorMessage and status; a non-empty
                // message ends the request with them.
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out isAdmin, out status, out errorMessage);
                if (!string.IsNullOrEmpty(errorMessage)) { response.Status = status; response.Message = errorMessage; return response; }
                response.IsAdmin = isAdmin ? "1" : "0";
                int userId = Convert.ToInt32(mUserInfoModel.ui_id); int permissionId = Convert.ToInt32(mUserInfoModel.ui_permission_id);
                var fileIds = request.FileIdArr.Distinct().ToList(); var folderIds = request.FloderIdArr.Distinct().ToArray();
                var selectedFiles = fileIds.Count == 0 ? new List<FileModel>() : mFileDAL.GetList(fileIds, userId, permissionId, true);
                var selectedFolders = folderIds.Length == 0 ? new List<FloderListModel>() : mFloderListDAL.GetListWidthIdArr(folderIds);
                // Every requested id must resolve, and every folder must be live and, without
                // permission id 1, owned by the user; otherwise nothing is touched.
                if (selectedFiles.Count != fileIds.Count || selectedFolders.Count != folderIds.Length || selectedFolders.Any(f => f.fl_deleted != "0" || (permissionId != 1 && f.fl_userId != userId))) throw new InvalidOperationException("部分文件或文件夹已删除、不存在或无权删除，请刷新后重试。");
                // A path that is blank or made only of slashes, such as /, is the root and is
                // refused.
                if (selectedFolders.Any(f => string.IsNullOrWhiteSpace(f.fl_path) || f.fl_path.Trim('/') == "")) throw new InvalidOperationException("不允许删除NAS根目录。");
                // Keeps only the top-most selected folders: if /a/ and /a/b/ are both chosen, only
                // /a/ is a root, because its tree already covers /a/b/.
                var roots = selectedFolders.Where(f => !selectedFolders.Any(parent => parent.fl_id != f.fl_id && f.fl_path.StartsWith(parent.fl_path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))).ToList();
                var descendantFolders = new List<FloderListModel>(); var files = new List<FileModel>(selectedFiles);
                foreach (var folder in roots)
                {
                    string prefix = folder.fl_path.TrimEnd('/') + "/";
                    // Results are filtered again so that only the folder itself and paths under
                    // prefix remain; the trailing slash in prefix keeps /a/bc/ from matching
                    // /a/b/.
                    descendantFolders.AddRange(mFloderListDAL.GetSubFolderList(folder.fl_path).Where(f => f.fl_deleted == "0" && (f.fl_path == folder.fl_path || f.fl_path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))));
                    files.AddRange(mFileDAL.GetListWithFolderPath(folder.fl_path, false).Where(f => f.f_route == folder.fl_path || f.f_route.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
                }
                // Files or folders reached both directly and through a root are kept once.
                descendantFolders = descendantFolders.GroupBy(f => f.fl_id).Select(g => g.First()).ToList(); files = files.GroupBy(f => f.f_id).Select(g => g.First()).ToList();
                // Without permission id 1, ownership is checked again over everything gathered,
                // not only over the selection.
                if (permissionId != 1 && (files.Any(f => f.f_user_id != userId) || descendantFolders.Any(f => f.fl_userId != userId))) throw new InvalidOperationException("目录中包含非本人创建的文件或文件夹，未执行删除。");
                var recycleTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Generate every recycle path before binding its destination in the transaction.
                foreach (var file in files) file.f_md5_name = "z_" + Guid.NewGuid().ToString("N") + file.f_file_extensions;
                var deleteRecords = new List<DeleteRecordModel>();
                // Delete records are written only for selected files outside every root; files
                // inside a root are covered by that folder's single record.
                foreach (var file in selectedFiles.Where(f => !roots.Any(folder => f.f_route == folder.fl_path || f.f_route.StartsWith(folder.fl_path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))) deleteRecords.Add(new DeleteRecordModel { dr_name = file.f_files_rel_name, dr_path = file.f_route, dr_files_img = file.f_files_img, dr_md5_name = file.f_md5_name, dr_type = "file", dr_delete_time = recycleTime, dr_pur_id = file.f_id, dr_delete_user_id = mUserInfoModel.ui_id });
                // Each root folder gets one record with no recycle name, so its whole tree is
                // listed once.
                foreach (var folder in roots) deleteRecords.Add(new DeleteRecordModel { dr_name = folder.fl_name, dr_path = folder.fl_path, dr_files_img = "", dr_md5_name = "", dr_type = "folder", dr_delete_time = recycleTime, dr_pur_id = folder.fl_id, dr_delete_user_id = mUserInfoModel.ui_id });

                // The batch is built from each file's route, current name and recycle name;
                // assigning it before Execute lets the catch call Restore on it.
                batch = new RecycleFileMoveBatch(WebsiteUploadsPath, files.Select(f => (f.f_route, f.f_files_rel_name, f.f_md5_name)));
                // 执行前已在应用层清点并确认权限，用单个仓储原子事务锁定相同版本。
                var batchRecycleDAL = new BatchRecycleDAL(dataHelper);
                // batch.Apply is handed in as a callback rather than called here, so
                // BatchRecycleDAL decides when the disk renames run relative to its database work;
                // three minutes is passed as the time limit.
                batchRecycleDAL.Execute(files, descendantFolders, deleteRecords, userId, permissionId, recycleTime, batch.Apply, TimeSpan.FromMinutes(3));

                response.Status = ApiStatusCode.Status_Success; response.Message = "删除成功";
            }
            catch (Exception ex)
            {
                // batch is null when the failure came before it was built, and then nothing is
                // restored.
                var restoreErrors = batch?.Restore() ?? new List<string>();
                LogUtils.LogInfo("批量删除失败：" + ex + (restoreErrors.Count == 0 ? "" : Environment.NewLine + "文件恢复失败：" + string.Join(Environment.NewLine, restoreErrors)), Model.LogType.LogErr);
                response.Status = ApiStatusCode.Status_Err;
                // The message gives priority to failed restores, then to a timeout's own message,
                // then to a general rollback message with the cause.
                response.Message = restoreErrors.Count > 0 ? "删除失败，部分文件名称恢复失败，请暂停操作并检查日志。" : ex is TimeoutException ? ex.Message : "删除失败，已尝试回滚并恢复文件：" + ex.Message;
            }
            return response;
        }

        /// <summary>
        /// 文件夹移动完成后清理原目录；若仍有实际文件或记录则保留，交由重新扫描后的重名检查处理。
        /// </summary>
        public int DelFolderListForMoveFinish(UserInfoModel mUserInfoModel, string WebsiteUploadsPath, int[] FloderIdArr, out string ErrMessage)
        {
            ErrMessage = "";
            try
            {
                // A null or empty selection is an error, not a no-op.
                if (FloderIdArr == null || FloderIdArr.Length == 0) throw new InvalidOperationException("未选中需要清理的来源文件夹。");
                int userId = Convert.ToInt32(mUserInfoModel.ui_id);
                int permissionId = Convert.ToInt32(mUserInfoModel.ui_permission_id);
                var allFolderIds = FloderIdArr.Distinct().ToArray();
                var selectedFolders = mFloderListDAL.GetListWidthIdArr(allFolderIds);
                // Duplicate ids are dropped first, so every distinct id must still exist.
                if (selectedFolders.Count != allFolderIds.Length) throw new InvalidOperationException("来源目录已变化，请刷新后检查移动结果。");
                var mFileMover = new FileMover(WebsiteUploadsPath);
                var folderList = new List<FloderListModel>();
                foreach (var folder in selectedFolders)
                {
                    ValidateMoveDirectory(mFileMover, folder.fl_path);
                    if (folder.fl_path == "/" || folder.fl_deleted != "0") throw new InvalidOperationException("不能清理根目录或回收中的目录。");
                    // Checked for each selected folder through FileDAL; a remaining file stops
                    // cleanup before any subfolder list is built.
                    if (mFileDAL.HasFilesForMoveCleanup(folder.fl_path)) throw new InvalidOperationException("原目录仍有未移动或回收中的文件，已保留原目录，请检查移动结果。");
                    folderList.AddRange(mFloderListDAL.GetSubFolderList(folder.fl_path));
                }
                // Longest paths first, so children are deleted before their parents: /a/x/y/ goes
                // before /a/x/.
                folderList = folderList.GroupBy(item => item.fl_id).Select(group => group.First()).OrderByDescending(item => item.fl_path.Length).ToList();
                foreach (var item in folderList)
                {
                    // This loop only checks; nothing is deleted until every folder passes, so one
                    // failing folder leaves all of them in place.
                    if (item.fl_deleted != "0" || (permissionId != 1 && item.fl_userId != userId)) throw new InvalidOperationException("原目录包含回收或无权清理的子目录，已保留原目录。");
                    string physicalPath = mFileMover.GetPhysicalPath(item.fl_path);
                    // EnumerateFiles looks only at the directory itself, but every folder in the
                    // tree is checked in turn.
                    if (Directory.Exists(physicalPath) && Directory.EnumerateFiles(physicalPath).Any()) throw new InvalidOperationException("原目录仍有未移动的实际文件，已保留原目录。");
                }
                foreach (var item in folderList)
                {
                    string physicalPath = mFileMover.GetPhysicalPath(item.fl_path);
                    // Directory.Delete with recursive set to false throws IOException on a
                    // non-empty directory; children go first, so already-removed subdirectories no
                    // longer count.
                    if (Directory.Exists(physicalPath)) Directory.Delete(physicalPath, false);
                    int result = mFloderListDAL.DeleteEmptyMovedFolder(item, userId, permissionId);
                    // The physical directory is removed before the record; any result other than 1
                    // stops the loop and leaves the remaining folders in place.
                    if (result != 1) throw new InvalidOperationException("原目录记录或内容已变化，已停止清理，请刷新后检查。");
                }
                return 1;
            }
            catch (Exception ex)
            {
                ErrMessage = "文件夹移动未全部完成：" + ex.Message;
                LogUtils.LogInfo(ErrMessage, Model.LogType.LogErr);
                return 0;
            }
        }


        /// <summary>
        /// Recycles one file. After checking the token, that the file exists and who owns it, it
        /// renames the record and adds a delete record inside a 30-second ReadCommitted transaction
        /// scope. It then renames the physical file to its recycle name.
        /// </summary>
        public JsonBaseResponse Delete(string WebsiteUploadsPath, FilesManageReqeust request)
        {
            string deleteTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int id = request.Id;
            JsonBaseResponse result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = "参数错误";

            // isSuccess gates each step; the first failure sets the response, and the later steps
            // are skipped.
            bool isSuccess = true;
            string errorMessage = "";
            string status = "";

            UserInfoModel mUserInfoModel = null;


            bool isAdmin = true;
            if (isSuccess == true)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.BearerToken, out isAdmin, out status, out errorMessage);
                // A null user is reported as a token error even when errorMessage is also set.
                if (mUserInfoModel == null)
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = "账号或密码错误";
                }
                else if (errorMessage != "")
                {
                    isSuccess = false;
                    result.Status = status;
                    result.Message = errorMessage;
                }
            }

            FileModel mFileModel = null;
            if (isSuccess == true)
            {
                mFileModel = GetModel(id);
                if (mFileModel == null)
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "文件不存在";
                }
            }
            //当前账号非管理员
            if (isSuccess && mUserInfoModel.ui_permission_id != 1)
            {
                //非自己添加的文件不允许删除
                if (mFileModel.f_user_id.ToString() != mUserInfoModel.ui_id)
                {
                    isSuccess = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "无权删除";
                }
            }

            if (isSuccess)
            {
                int value = 1;
                var options = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30) // 30秒超时
                };

                // Operations that enlist in the ambient transaction roll back when the scope is
                // disposed without Complete.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    #region 数据库操作
                    var jiaMi = new JiaMi();
                    int f_id = Convert.ToInt32(mFileModel.f_id);
                    string f_files_rel_name = mFileModel.f_files_rel_name;
                    // The recycle name is z_, then JiaMi.Pwd over the user id, the current name
                    // and a timestamp to the second, then the original extension; it is stored on
                    // the model so the disk rename below uses the same name.
                    string f_md5_name = "z_" + jiaMi.Pwd(mUserInfoModel.ui_id + mFileModel.f_files_rel_name + DateTime.Now.ToString("yyyyMMddHHmmss")) + mFileModel.f_file_extensions;
                    mFileModel.f_md5_name = f_md5_name;
                    // The user and permission id go to the DAL with the new name; a result of 0
                    // leaves value at 0 and the scope uncompleted.
                    value = mFileDAL.Delete(f_id, f_files_rel_name, f_md5_name, deleteTime, Convert.ToInt32(mUserInfoModel.ui_id), Convert.ToInt32(mUserInfoModel.ui_permission_id));
                    if (value == 0)
                    {
                        result.Status = ApiStatusCode.Status_Err_Status;
                        result.Message = "删除失败";
                    }
                    else
                    {
                        //插入回收记录。如果失败，返回错误
                        DeleteRecordModel mDeleteRecordModel = new DeleteRecordModel();
                        mDeleteRecordModel.dr_name = mFileModel.f_files_rel_name;
                        mDeleteRecordModel.dr_path = mFileModel.f_route;
                        mDeleteRecordModel.dr_files_img = mFileModel.f_files_img;
                        mDeleteRecordModel.dr_md5_name = f_md5_name;
                        mDeleteRecordModel.dr_type = "file";
                        mDeleteRecordModel.dr_delete_time = deleteTime;
                        mDeleteRecordModel.dr_pur_id = mFileModel.f_id;
                        mDeleteRecordModel.dr_delete_user_id = mUserInfoModel.ui_id;

                        // The delete record pairs the original route and name with the recycle
                        // name; a result of 0 or less keeps the scope uncompleted.
                        value = mDeleteRecordDAL.Insert(mDeleteRecordModel);
                        if (value <= 0)
                        {
                            result.Status = ApiStatusCode.Status_Err;
                            result.Message = "文件写入回收站失败";
                        }
                    }
                    #endregion
                    #region 文件操作
                    if (value > 0)
                    {
                        // Complete only marks the scope; the commit happens when the using block
                        // disposes it, after the file rename below.
                        scope.Complete();
                        string originalFile = WebsiteUploadsPath + mFileModel.f_route.Replace('/', Path.DirectorySeparatorChar) + mFileModel.f_files_rel_name;
                        string destinationFile = WebsiteUploadsPath + mFileModel.f_route.Replace('/', Path.DirectorySeparatorChar) + mFileModel.f_md5_name;
                        // A missing physical file still counts as deleted; then only the record
                        // moves to the recycle bin.
                        if (System.IO.File.Exists(originalFile))
                        {
                            System.IO.File.Move(originalFile, destinationFile);
                        }
                        //删除文件
                        result.Status = ApiStatusCode.Status_Success;
                        result.Message = "删除成功";
                    }
                }
                #endregion
            }
            return result;
        }

        public int SetExtensionsLower()
        {
            return mFileDAL.SetExtensionsLower();
        }

        /// <summary>
        /// Replaces a file's permission list. The list must be non-empty and include id 1, the
        /// caller must pass ValidateToken with 1 as its first argument, and the file must exist. An
        /// unchanged list is reported as an error rather than as success.
        /// </summary>
        public JsonBaseResponse SetPermission(FilesManageReqeust request)
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool isSuccess = true;
            if (isSuccess == true)
            {
                if (request.Id <= 0)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请选择要设置的文件";
                }
            }

            if (isSuccess == true)
            {
                if (request.PermissionIds.Length == 0)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请选择要设置的权限";
                }
                else
                {
                    //admin账号必须有权限
                    if (!request.PermissionIds.Contains(1))
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "管理员有绝对控制权，不能取消";
                    }
                }

            }

            string status = "";
            string errorMessage = "";
            bool isAdmin = false;
            if (isSuccess == true)
            {
                mUserInfoBLL.ValidateToken(1, request.BearerToken, out isAdmin, out status, out errorMessage);
                if (errorMessage == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errorMessage;
                }
            }
            FileModel mFileModel = null;
            if (isSuccess)
            {
                mFileModel = mFileDAL.GetModel(request.Id, false);
                if (mFileModel == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件不存在";
                }
                else
                {
                    string newPermissionIds = PermissionUtil.GetIntStr(new List<int>(request.PermissionIds));

                    // FileDAL hands the stored value back as PermissionUtil.GetOutStr ("[1,3]"), so the
                    // new set is compared in that form; an identical set in the same order counts as no change.
                    if (mFileModel.f_permission_ids == PermissionUtil.GetOutStr(newPermissionIds))
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "未做任何修改";
                    }
                }
            }
            if (isSuccess)
            {
                // The DAL gets the raw list; the string form above serves only the comparison.
                int result = mFileDAL.SetFilePermission(request.Id, new List<int>(request.PermissionIds));
                if (result > 0)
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

        public int UpdateAdminUserId()
        {
            return mFileDAL.UpdateAdminUserId();
        }

        public int UpdateTags(string tagsString, int f_id)
        {
            return mFileDAL.UpdateTags(tagsString, f_id);
        }
        /// <summary>
        /// Marks one file for MP4 conversion and, if a row changed, raises the wait-convert flag;
        /// the value returned is then the flag update's result, so 0 can come from either step.
        /// </summary>
        public int ConverToMP4(int f_id, int f_conver_to_mp4)
        {
            int value = mFileDAL.ConverToMP4(f_id, f_conver_to_mp4);
            if (value > 0)
            {
                value = mSystemInfoBLL.SetWaitConvertVideo(true);
            }
            return value;
        }
        /// <summary>
        /// Works like ConverToMP4 for all files; when no row is marked, the flag is left untouched.
        /// </summary>
        public int ConverAllToMP4()
        {
            int value = mFileDAL.ConverAllToMP4();
            if (value > 0)
            {
                value = mSystemInfoBLL.SetWaitConvertVideo(true);
            }
            return value;
        }
        public int SetConvertMP4Completed(int f_id, string f_mp4_file)
        {
            return mFileDAL.SetConvertMP4Completed(f_id, f_mp4_file);
        }

        public int Insert(FileModel m)
        {
            return InsertCore(m, false);
        }
        public int InsertAndGetId(FileModel m)
        {
            return InsertCore(m, true);
        }
        /// <summary>
        /// Fills in season and episode numbers on the model before inserting; any positive result
        /// from the chosen DAL call counts as success, raises the background flags and is returned
        /// unchanged.
        /// </summary>
        private int InsertCore(FileModel m, bool returnInsertedId)
        {
            EpisodeNumberParser.Apply(m);
            int value = returnInsertedId ? mFileDAL.InsertAndGetId(m) : mFileDAL.Insert(m);
            if (value > 0)
            {
                // Images and videos raise the thumbnail flag.
                if (m.f_type == "图片" || m.f_type == "视频")
                {
                    mSystemInfoBLL.SetWaitGetThumbnail(true);
                }
            }
            if (value > 0)
            {
                if (m.f_type == "视频" && (!string.IsNullOrEmpty(m.f_route)))
                {
                    // Videos whose route contains the movie or TV-series folder name also raise
                    // the poster flag; other routes do not.
                    if ((m.f_route.Contains("电影") || m.f_route.Contains("电视剧")))
                    {
                        mSystemInfoBLL.SetWaitGetPoster(true);
                    }

                }
            }
            return value;
        }

        /// <summary>
        /// Makes sure the shared download folder exists, adds the caller's permission id to it, and
        /// ensures the caller's own account subfolder both on disk and as a record owned by them.
        /// Returns "" on success or an error text.
        /// </summary>
        public string EnsureUserDownloadFolder(string websiteUploadsPath, int userId, int permissionId)
        {
            lock (_completedDownloadRegisterLock)
            {
                // The shared folder is created with user 1 as its recorded owner, whoever calls.
                string result = EnsureDownloadFolder(websiteUploadsPath, 1);
                if (!string.IsNullOrEmpty(result)) return result;
                // Adds permissionId to the permissions on the shared folder record.
                mFloderListDAL.AddFolderPermissionOnly(DownloadFolderRoute, permissionId);
                // The route and the disk folder are built the same way, so user 7 gets the
                // account-7 subfolder of the download folder in both.
                string folderPath = "/下载文件/账号" + userId.ToString() + "/";
                Directory.CreateDirectory(Path.Combine(websiteUploadsPath, DownloadFolderName, "账号" + userId.ToString()));
                var folderBLL = new FloderListBLL(dataHelper); var folder = folderBLL.GetModelForPath(folderPath);
                if (folder == null) return folderBLL.Insert(folderPath, userId);
                // An account folder already recorded under another owner is not taken over.
                if (folder.fl_userId != userId) return "下载目录归属冲突，请联系管理员";
                // A soft-deleted account folder is revived instead of being inserted again.
                if (folder.fl_deleted == "1") folderBLL.SetNoDelete(Convert.ToInt32(folder.fl_id));
                return "";
            }
        }

        /// <summary>双方用同一锁确保“创建扫描记录”和“登记完成文件”不会互相等待，始终获得同一条数据和ID。</summary>
        public string EnsureDownloadFolder(string websiteUploadsPath, int userId)
        {
            // It takes no lock itself; when reached through EnsureUserDownloadFolder it runs under
            // _completedDownloadRegisterLock.
            if (string.IsNullOrWhiteSpace(websiteUploadsPath)) return "NAS上传目录不能为空";
            Directory.CreateDirectory(Path.Combine(Path.GetFullPath(websiteUploadsPath), DownloadFolderName));
            var folderBLL = new FloderListBLL(dataHelper); var folder = folderBLL.GetModelForPath(DownloadFolderRoute);
            // A recycled record is revived, and an existing live one is left as it is, whoever
            // owns it.
            if (folder != null) { if (folder.fl_deleted == "1") folderBLL.SetNoDelete(Convert.ToInt32(folder.fl_id)); return ""; }
            // FloderListBLL.Insert returns an error text, empty on success, which is passed
            // straight back.
            return folderBLL.Insert(DownloadFolderRoute, userId);
        }

        /// <summary>处理aria2完成事件：只登记落在NAS下载文件夹中的文件。</summary>
        public string RegisterCompletedDownload(string websiteUploadsPath, string completedFilePath, int userId)
        {
            lock (_completedDownloadRegisterLock)
            {
                if (string.IsNullOrWhiteSpace(completedFilePath) || !File.Exists(completedFilePath)) return "下载文件不存在";
                // aria2 control files are skipped and reported as success, so they never become
                // records.
                if (string.Equals(Path.GetExtension(completedFilePath), ".aria2", StringComparison.OrdinalIgnoreCase)) return "";
                string uploadsRoot = Path.GetFullPath(websiteUploadsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string downloadPath = Path.Combine(uploadsRoot, DownloadFolderName);
                string legacyDownloadPath = Path.Combine(uploadsRoot, LegacyDownloadFolderName);
                string fullPath = Path.GetFullPath(completedFilePath);
                string targetPrefix = downloadPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string legacyPrefix = legacyDownloadPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The full path must lie under the current or the alternate download folder; the
                // trailing separator in each prefix keeps a sibling folder whose name only starts
                // the same way from matching.
                if (!fullPath.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase) && !fullPath.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase)) return "下载文件不在NAS下载目录中";
                var file = new FileInfo(fullPath);
                // Routes come from the real relative folder: with root /srv/nas and file
                // /srv/nas/download/tv/a.mkv, relativeFolder is download/tv and the route is
                // /download/tv/.
                string relativeFolder = Path.GetRelativePath(uploadsRoot, file.DirectoryName!).Replace("\\", "/");
                string route = "/" + relativeFolder.Trim('/') + "/";
                var folderBLL = new FloderListBLL(dataHelper);
                string folderPath = "/";
                // Each ancestor folder gets a record in turn, /download/ and then /download/tv/;
                // missing ones are created for userId, and recycled ones are revived.
                foreach (string folderName in relativeFolder.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    folderPath += folderName + "/";
                    var existing = folderBLL.GetModelForPath(folderPath);
                    if (existing == null) folderBLL.Insert(folderPath, userId);
                    else if (existing.fl_deleted == "1") folderBLL.SetNoDelete(Convert.ToInt32(existing.fl_id));
                }
                // A file that is already registered is skipped without error, so a repeated
                // completion event adds nothing.
                if (GetModel(route, file.Name) != null) return "";
                var folder = folderBLL.GetModelForPath(route);
                // The file takes its folder's permission list; a missing folder record, JSON that
                // reads as null, or an empty list falls back to [1].
                var permissions = folder != null
                    ? JsonConvert.DeserializeObject<List<int>>(folder.fl_permission_ids)
                    : (new List<int> { 1 });
                if (permissions == null || permissions.Count == 0) permissions = new List<int> { 1 };
                string extension = file.Extension;
                var model = new FileModel
                {
                    f_user_id = userId,
                    f_files_name = file.Name,
                    f_files_rel_name = file.Name,
                    f_file_extensions = extension,
                    f_files_size = file.Length,
                    f_type = FileType.GetTypeName(extension),
                    f_route = route,
                    f_permission_ids = PermissionUtil.GetIntStr(permissions),
                    f_files_img = "",
                    FileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name)
                };
                // Goes through Insert, so episode parsing and the thumbnail and poster flags apply
                // as for any other file.
                return Insert(model) > 0 ? "" : "下载完成，但写入NAS文件记录失败";
            }
        }

        /// <summary>打包下载文件固定存放在NAS的“/打包文件/”目录中。</summary>
        public string EnsurePackageDownloadFolder(string websiteUploadsPath, int userId, int permissionId)
        {
            if (string.IsNullOrWhiteSpace(websiteUploadsPath)) return "NAS上传目录不能为空";
            Directory.CreateDirectory(Path.Combine(Path.GetFullPath(websiteUploadsPath), "打包文件"));
            var folderBLL = new FloderListBLL(dataHelper); const string folderPath = "/打包文件/";
            var folder = folderBLL.GetModelForPath(folderPath);
            if (folder == null)
            {
                string result = folderBLL.Insert(folderPath, userId);
                if (!string.IsNullOrWhiteSpace(result)) return result;
                // The record is read back after insertion, because its permissions are needed
                // below.
                folder = folderBLL.GetModelForPath(folderPath);
            }
            else if (folder.fl_deleted == "1") folderBLL.SetNoDelete(Convert.ToInt32(folder.fl_id));
            if (folder == null) return "创建打包文件夹记录失败";
            // Permissions are merged, not replaced: stored [1] with permissionId 3 becomes [1,3],
            // and id 1 is added if missing; the merged list is written back on every call.
            var permissions = JsonConvert.DeserializeObject<List<int>>(folder.fl_permission_ids ?? "[]") ?? new List<int>();
            if (!permissions.Contains(1)) permissions.Add(1);
            if (permissionId > 0 && !permissions.Contains(permissionId)) permissions.Add(permissionId);
            mFloderListDAL.SetFolderPermission(folderPath, permissions);
            return "";
        }

        /// <summary>只登记NAS打包文件目录中的压缩文件。</summary>
        public string RegisterCompletedPackage(string websiteUploadsPath, string completedFilePath, int userId, int permissionId)
        {
            // Uses its own lock, so package registration and download registration can run at the
            // same time.
            lock (_completedPackageRegisterLock)
            {
                if (string.IsNullOrWhiteSpace(completedFilePath) || !File.Exists(completedFilePath)) return "打包文件不存在";
                // The package folder and its permissions are refreshed for this user before the
                // file is checked.
                string folderError = EnsurePackageDownloadFolder(websiteUploadsPath, userId, permissionId);
                if (!string.IsNullOrWhiteSpace(folderError)) return folderError;
                string uploadsRoot = Path.GetFullPath(websiteUploadsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string packagePath = Path.Combine(uploadsRoot, "打包文件");
                string fullPath = Path.GetFullPath(completedFilePath);
                string prefix = packagePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Only files under the package folder are accepted; the trailing separator keeps
                // sibling names from matching.
                if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return "压缩包不在NAS打包文件目录中";
                var file = new FileInfo(fullPath);
                // Records use the fixed package route, and an existing record with the same name
                // is treated as already done.
                if (GetModel("/打包文件/", file.Name) != null) return "";
                // The file itself gets only [1], whatever the folder's merged permissions are.
                var permissions = new List<int> { 1 };
                var model = new FileModel
                {
                    f_user_id = userId,
                    f_files_name = file.Name,
                    f_files_rel_name = file.Name,
                    f_file_extensions = file.Extension,
                    f_files_size = file.Length,
                    f_type = FileType.GetTypeName(file.Extension),
                    f_route = "/打包文件/",
                    f_permission_ids = PermissionUtil.GetIntStr(permissions),
                    f_files_img = "",
                    FileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name)
                };
                return Insert(model) > 0 ? "" : "压缩包已生成，但写入NAS文件记录失败";
            }
        }

        // 文件添加
        public string Insert(string WebsiteUploadsPath, string sourceFilePath, string DerFilePath, int UserId, bool CoverSameNameFile)
        {
            // Copies sourceFilePath to DerFilePath inside the uploads tree and records it,
            // returning "" on success or an error text. Permissions come from the destination
            // folder's record, or are [1] at the root.
            string error = "";
            FileInfo f = new FileInfo(sourceFilePath);
            string f_dirPath = System.IO.Path.GetDirectoryName(DerFilePath);
            string f_name = System.IO.Path.GetFileName(DerFilePath);
            string f_name_without_ext = System.IO.Path.GetFileNameWithoutExtension(DerFilePath);
            string f_ext = System.IO.Path.GetExtension(f_name);
            long f_size = f.Length;
            string f_type = FileType.GetTypeName(f_ext);
            // Without overwrite, a taken name gets a timestamp suffix: a.mp4 becomes a_, then the
            // yyyyMMddHHmmss time, then .mp4.
            if (CoverSameNameFile == false)
            {
                //路径加检测 文件名有同名额的话
                if (System.IO.File.Exists(DerFilePath))
                {
                    f_name = f_name_without_ext + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + f_ext;
                    DerFilePath = System.IO.Path.Combine(f_dirPath, f_name);
                }
            }
            else
            {
                // With overwrite, the existing file is deleted first, because File.Copy without
                // its overwrite flag throws when the destination exists.
                if (System.IO.File.Exists(DerFilePath))
                {
                    System.IO.File.Delete(DerFilePath);
                }
            }
            System.IO.File.Copy(sourceFilePath, DerFilePath);

            string f_permission_ids = "[1]";



            // The route is the destination directory minus the uploads root, with slashes
            // normalised: root D:\nas and directory D:\nas\movies give /movies/, and a file
            // directly in the root gives /.
            string f_route = f_dirPath.Substring(WebsiteUploadsPath.Length).Replace("\\", "/");
            f_route = f_route + "/";
            if (f_route == "/")
            {
                f_dirPath = WebsiteUploadsPath;
            }
            else
            {
                //获取文件夹权限
                FloderListModel mFloderListModel = mFloderListDAL.GetModelForPath(f_route);
                if (mFloderListModel == null)
                {
                    error = "文件夹不存在(" + f_route + ")";
                    return error;
                }
                f_permission_ids = mFloderListModel.fl_permission_ids;
            }
            FileModel mFileModel = new FileModel();
            mFileModel.f_user_id = UserId;
            mFileModel.f_files_name = f_name;
            mFileModel.f_files_rel_name = f_name;
            mFileModel.f_file_extensions = f_ext;
            mFileModel.f_files_size = f_size;
            mFileModel.f_type = f_type;
            mFileModel.f_route = f_route;
            mFileModel.FileNameWithoutExt = f_name_without_ext;

            LogUtils.LogInfo("插入文件记录 " + Newtonsoft.Json.JsonConvert.SerializeObject(mFileModel), Model.LogType.WatcherFileService);

            // The JSON list is encoded again through PermissionUtil.GetIntStr, the form stored on
            // FileModel.
            List<int> permissionIdList = JsonConvert.DeserializeObject<List<int>>(f_permission_ids);
            mFileModel.f_permission_ids = PermissionUtil.GetIntStr(permissionIdList);

            string f_files_img = "";
            mFileModel.f_files_img = f_files_img;
            // Goes through Insert, so episode parsing and the thumbnail and poster flags apply.
            int value = Insert(mFileModel);
            if (value == 0)
            {
                error = "文件添加失败";
            }
            return error;
        }


    }
}
