using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    /// <summary>
    /// 文件表 File 数据逻辑类。f_deleted=0 是正常文件，1 是回收站中的文件（磁盘上已改名为 f_md5_name）。
    /// f_permission_ids 存为 ",{1},{2},"（PermissionUtil.GetIntStr），读出时转为 "[1,2]"（PermissionUtil.GetOutStr），
    /// 调用方按 JSON 解析。路由 f_route 以 "/" 开头并以 "/" 结尾，前缀比较因此不会把 "/a/" 当成 "/ab/" 的上级。
    /// 权限编号 1 为管理员，不受文件归属限制。
    /// </summary>
    public class FileDAL
    {
        DataHelper20251029 dataHelper;

        string TableName = "File";

        /// <summary>海报：首次加三次重试，最多4次；每次请求后至少10分钟才再请求。</summary>
        const int PosterMaxAttempts = 4;
        const long PosterRetryMs = 600000L;

        public FileDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        #region 读取

        private static int ToInt(object value)
        {
            int n;
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out n) ? n : 0;
        }

        /// <summary>
        /// Every text column comes back as a string, NULL as "". files_size_str and
        /// FileNameWithoutExt are derived here for the page.
        /// </summary>
        private static FileModel ToModel(DataRow row)
        {
            FileModel m = new FileModel();
            m.f_id = row["f_id"].ToString();
            m.f_user_id = ToInt(row["f_user_id"]);
            m.f_files_name = row["f_files_name"].ToString();
            m.f_files_rel_name = row["f_files_rel_name"].ToString();
            m.f_pic_txt = row["f_pic_txt"].ToString();
            m.f_files_img = row["f_files_img"].ToString();
            m.f_show = row["f_show"].ToString();
            m.f_permission_ids = PermissionUtil.GetOutStr(row["f_permission_ids"].ToString());
            m.f_files_size = long.TryParse(row["f_files_size"].ToString(), out long size) ? size : 0;
            m.f_files_size_str = SizeUtil.FormatSize(m.f_files_size);
            m.f_upload_time = row["f_upload_time"].ToString();
            m.f_type = row["f_type"].ToString();
            m.f_route = row["f_route"].ToString();
            m.f_file_extensions = row["f_file_extensions"].ToString();
            m.f_tags = row["f_tags"].ToString();
            m.f_mp4_file = row["f_mp4_file"].ToString();
            m.f_conver_to_mp4 = row["f_conver_to_mp4"].ToString();
            m.f_deleted = row["f_deleted"].ToString();
            m.f_md5_name = row["f_md5_name"].ToString();
            m.f_old_name = row["f_old_name"].ToString();
            m.f_delete_time = row["f_delete_time"].ToString();
            m.f_overview = row["f_overview"].ToString();
            m.f_release_date = row["f_release_date"].ToString();
            m.f_rating = Convert.ToString(row["f_rating"], CultureInfo.InvariantCulture);
            m.f_backdrop_path = row["f_backdrop_path"].ToString();
            m.f_poster_path = row["f_poster_path"].ToString();
            m.f_genres = row["f_genres"].ToString();
            m.f_cast = row["f_cast"].ToString();
            m.f_director = row["f_director"].ToString();
            m.f_runtime = row["f_runtime"].ToString();
            m.FileNameWithoutExt = Path.GetFileNameWithoutExtension(m.f_files_name);
            m.f_season_number = ToInt(row["f_season_number"]);
            m.f_episode_number = ToInt(row["f_episode_number"]);
            m.f_episode_source = row["f_episode_source"].ToString();
            m.f_video_width = ToInt(row["f_video_width"]);
            m.f_video_height = ToInt(row["f_video_height"]);
            m.f_video_status = ToInt(row["f_video_status"]);
            m.f_video_revision = row["f_video_revision"].ToString();
            return m;
        }

        private static List<FileModel> ToList(DataTable dt)
        {
            List<FileModel> list = new List<FileModel>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(ToModel(row));
            }
            return list;
        }

        private List<FileModel> Query(string whereClause, Dictionary<string, object> paras, string orderBy = "f_id")
        {
            return ToList(dataHelper.QueryRecords("SELECT * FROM File WHERE " + whereClause + " ORDER BY " + orderBy, paras));
        }

        private FileModel QueryTop1(string whereClause, Dictionary<string, object> paras)
        {
            DataTable dt = dataHelper.QueryTop1Record(TableName, whereClause, paras);
            return dt.Rows.Count > 0 ? ToModel(dt.Rows[0]) : null;
        }

        /// <summary>
        /// Non-admins see only shown files that they own or whose permission list holds their
        /// permission id. The braces in ",{n}," keep {1} from matching {11}.
        /// </summary>
        private static string VisibleClause(Dictionary<string, object> paras, int userId, int permissionId)
        {
            paras["uid"] = userId;
            paras["perm"] = "%{" + permissionId + "}%";
            return " AND f_show=1 AND (f_user_id=@uid OR f_permission_ids LIKE @perm)";
        }

        /// <summary>
        /// OrderByType "time", "size" or "rating" picks that column; anything else sorts by name
        /// with the natural order of DataHelper20251029 (the IX_File_ListName expression).
        /// </summary>
        private static string OrderField(string orderByType, out bool isName)
        {
            isName = false;
            switch (orderByType)
            {
                case "time": return "f_upload_time";
                case "size": return "f_files_size";
                case "rating": return "f_user_rating";
            }
            isName = true;
            return "f_files_rel_name";
        }

        /// <summary>orderByCode 0 sorts ascending, any other value descending, as in QueryRecordsWithPagination.</summary>
        private static string OrderClause(string orderByType, int orderByCode)
        {
            bool isName;
            string fld = OrderField(orderByType, out isName);
            string dir = orderByCode == 0 ? "ASC" : "DESC";
            return isName ? $"CAST(SUBSTR({fld}, 1, INSTR({fld} || ' ', ' ') - 1) AS INTEGER) {dir}, {fld} {dir}" : fld + " " + dir;
        }

        /// <summary>
        /// Adds the parameters for "route is path or below it". The prefix is path.TrimEnd('/') +
        /// "/", the same boundary BatchRecycleDAL uses, so "/a/b" never matches "/a/bc/".
        /// </summary>
        private static string SubtreeClause(Dictionary<string, object> paras, string path)
        {
            paras["tree_path"] = path;
            paras["tree_prefix"] = path.TrimEnd('/') + "/";
            return "(f_route=@tree_path OR substr(f_route,1,length(@tree_prefix))=@tree_prefix)";
        }

        /// <summary>
        /// 读取文件（正常状态）。f_files_name 是显示名，上传与登记时和 f_files_rel_name 相同。
        /// </summary>
        public FileModel GetModel(string f_route, string f_files_name)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_route", f_route);
            paras.Add("f_files_name", f_files_name);
            return QueryTop1("f_route=@f_route AND f_files_name=@f_files_name AND f_deleted=0", paras);
        }

        /// <summary>
        /// includeDeleted false returns only a live file; true also returns a file in the recycle
        /// bin, which permanent deletion needs.
        /// </summary>
        public FileModel GetModel(int f_id, bool includeDeleted)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            return QueryTop1("f_id=@f_id" + (includeDeleted ? "" : " AND f_deleted=0"), paras);
        }

        /// <summary>同一目录下按存储文件名查找正常文件，用于重名检查。</summary>
        public FileModel GetModelByName(string f_files_rel_name, string f_route)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_files_rel_name", f_files_rel_name);
            paras.Add("f_route", f_route);
            return QueryTop1("f_files_rel_name=@f_files_rel_name AND f_route=@f_route AND f_deleted=0", paras);
        }

        /// <summary>
        /// Finds the record behind a path below /uploads, e.g. "/视频/a.mp4": the file itself, its
        /// thumbnail (f_files_img "/uploads/SmallPic/x.jpg") or its converted copy
        /// ("/ConvertVideo/" + f_mp4_file). Deleted rows are returned too, after live ones, because
        /// the caller checks f_deleted itself.
        /// </summary>
        public FileModel GetModelByUploadPath(string uploadRelativePath)
        {
            if (string.IsNullOrEmpty(uploadRelativePath))
            {
                return null;
            }
            string path = uploadRelativePath.Replace('\\', '/');
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            int index = path.LastIndexOf('/');
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("route", path.Substring(0, index + 1));
            paras.Add("name", path.Substring(index + 1));
            paras.Add("img", "/uploads" + path);
            List<FileModel> list = Query("(f_route=@route AND f_files_rel_name=@name) OR f_files_img=@img OR (@route='/ConvertVideo/' AND f_mp4_file=@name AND f_mp4_file<>'')", paras, "f_deleted ASC, f_id DESC LIMIT 1");
            return list.FirstOrDefault();
        }

        /// <summary>
        /// Lists a folder page. With MaterialType the list holds that file type from every
        /// folder; otherwise the files of path ("" or "\" mean the root), or of path and its
        /// subfolders when a keyword is given. Type narrows to one f_type.
        /// </summary>
        public List<FileModel> GetList(PageInfo pi, string MaterialType, string path, string Type, bool IsAdmin)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = "f_deleted=0";
            if (string.IsNullOrEmpty(path) || path == "\\")
            {
                path = "/";
            }
            if (!string.IsNullOrEmpty(MaterialType))
            {
                whereClause += " AND f_type=@material";
                paras.Add("material", MaterialType);
            }
            else if (string.IsNullOrEmpty(pi.Kw))
            {
                whereClause += " AND f_route=@route";
                paras.Add("route", path);
            }
            else
            {
                whereClause += " AND " + SubtreeClause(paras, path);
            }
            if (!string.IsNullOrEmpty(pi.Kw))
            {
                whereClause += " AND f_files_name LIKE '%' || @kw || '%'";
                paras.Add("kw", pi.Kw);
            }
            if (!string.IsNullOrEmpty(Type))
            {
                whereClause += " AND f_type=@type";
                paras.Add("type", Type);
            }
            if (!IsAdmin)
            {
                whereClause += VisibleClause(paras, Convert.ToInt32(pi.mUserInfoModel.ui_id), pi.mUserInfoModel.ui_permission_id);
            }
            bool isName;
            string orderByFld = OrderField(pi.OrderByType, out isName);
            DataTable dt = dataHelper.QueryRecordsWithPagination(TableName, orderByFld, isName, pi.PageIndex, pi.PageSize, whereClause, pi.OrderByCode, paras);
            return ToList(dt);
        }

        /// <summary>电视端列表：没有登录用户，只列出显示状态的文件。</summary>
        public List<FileModel> GetListForTV(PageInfo pi, string path, string Type)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(path) || path == "\\")
            {
                path = "/";
            }
            string whereClause = "f_deleted=0 AND f_show=1";
            if (string.IsNullOrEmpty(pi.Kw))
            {
                whereClause += " AND f_route=@route";
                paras.Add("route", path);
            }
            else
            {
                whereClause += " AND " + SubtreeClause(paras, path) + " AND f_files_name LIKE '%' || @kw || '%'";
                paras.Add("kw", pi.Kw);
            }
            if (!string.IsNullOrEmpty(Type))
            {
                whereClause += " AND f_type=@type";
                paras.Add("type", Type);
            }
            bool isName;
            string orderByFld = OrderField(pi.OrderByType, out isName);
            DataTable dt = dataHelper.QueryRecordsWithPagination(TableName, orderByFld, isName, pi.PageIndex, pi.PageSize, whereClause, pi.OrderByCode, paras);
            return ToList(dt);
        }

        /// <summary>一个目录下的正常文件，f_type 为空时不限类型，按文件名自然排序。</summary>
        public List<FileModel> GetList(string f_route, string f_type)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_route", f_route);
            string whereClause = "f_deleted=0 AND f_route=@f_route";
            if (!string.IsNullOrEmpty(f_type))
            {
                whereClause += " AND f_type=@f_type";
                paras.Add("f_type", f_type);
            }
            return Query(whereClause, paras, OrderClause("", 0));
        }

        /// <summary>
        /// Files picked by id that may be moved or deleted: live ones the user can see; with
        /// forDelete only the user's own (any file for permission 1). A shorter list than ids
        /// tells the caller some file is gone or not allowed. With movePath each file's DestPath
        /// becomes movePath + its name, since the files come from one folder.
        /// </summary>
        public List<FileModel> GetList(List<int> idList, int userId, int permissionId, bool forDelete, string movePath = "")
        {
            List<FileModel> list = new List<FileModel>();
            if (idList == null || idList.Count == 0)
            {
                return list;
            }
            Dictionary<string, object> paras = new Dictionary<string, object>();
            List<string> names = new List<string>();
            for (int i = 0; i < idList.Count; i++)
            {
                names.Add("@id" + i);
                paras.Add("id" + i, idList[i]);
            }
            string whereClause = "f_deleted=0 AND f_id IN (" + string.Join(",", names) + ")";
            if (permissionId != 1)
            {
                paras.Add("uid", userId);
                if (forDelete)
                {
                    whereClause += " AND f_user_id=@uid";
                }
                else
                {
                    paras.Add("perm", "%{" + permissionId + "}%");
                    whereClause += " AND (f_user_id=@uid OR f_permission_ids LIKE @perm)";
                }
            }
            list = Query(whereClause, paras);
            if (!string.IsNullOrEmpty(movePath))
            {
                foreach (FileModel m in list)
                {
                    m.DestPath = movePath + m.f_files_rel_name;
                }
            }
            return list;
        }

        /// <summary>
        /// Files in fl_path and all its subfolders, live (deleted false) or in the recycle bin
        /// (deleted true). A deleteTime narrows to the files recycled at that moment, i.e. with
        /// the folder's delete record. With movePath, DestPath keeps each file's place below the
        /// folder's parent: fl_path "/a/b/", route "/a/b/c/" and movePath "/x/" give "/x/b/c/" +
        /// name.
        /// </summary>
        public List<FileModel> GetListWithFolderPath(string fl_path, bool deleted, string deleteTime = "", string movePath = "")
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, fl_path) + " AND f_deleted=@deleted";
            paras.Add("deleted", deleted ? 1 : 0);
            if (!string.IsNullOrEmpty(deleteTime))
            {
                whereClause += " AND f_delete_time=@delete_time";
                paras.Add("delete_time", deleteTime);
            }
            List<FileModel> list = Query(whereClause, paras);
            if (!string.IsNullOrEmpty(movePath))
            {
                string parentPath = FolderUtil.GetPreFolderPath(fl_path);
                foreach (FileModel m in list)
                {
                    m.DestPath = movePath + m.f_route.Substring(parentPath.Length) + m.f_files_rel_name;
                }
            }
            return list;
        }

        /// <summary>
        /// The play list of a file: the files of the same folder and type that this permission
        /// may see, in the order of the folder page (reqeust.OrderByType / OrderByTypeIndex).
        /// Permission 1 also sees hidden files.
        /// </summary>
        public List<FileModel> GetListForPlay(int ui_permission_id, string f_route, string f_type, FilesManageReqeust reqeust)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_route", f_route);
            paras.Add("f_type", f_type);
            string whereClause = "f_deleted=0 AND f_route=@f_route AND f_type=@f_type";
            if (ui_permission_id != 1)
            {
                whereClause += " AND f_show=1 AND f_permission_ids LIKE @perm";
                paras.Add("perm", "%{" + ui_permission_id + "}%");
            }
            int orderByCode;
            int.TryParse(reqeust?.OrderByTypeIndex, out orderByCode);
            return Query(whereClause, paras, OrderClause(reqeust?.OrderByType, orderByCode));
        }

        /// <summary>各类型（f_type）的正常文件数量，非管理员只计可见文件。</summary>
        public Dictionary<string, int> GetTypeCounts(UserInfoModel userInfo, bool isAdmin)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = "f_deleted=0";
            if (!isAdmin)
            {
                whereClause += VisibleClause(paras, Convert.ToInt32(userInfo.ui_id), userInfo.ui_permission_id);
            }
            DataTable dt = dataHelper.QueryRecords("SELECT f_type, COUNT(*) AS type_count FROM File WHERE " + whereClause + " GROUP BY f_type", paras);
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (DataRow row in dt.Rows)
            {
                counts[row["f_type"].ToString()] = ToInt(row["type_count"]);
            }
            return counts;
        }

        /// <summary>回收站中在同一时刻（文件夹的删除记录时间）被删除的文件。</summary>
        public List<FileModel> GetDeletedFiles(string f_delete_time)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_delete_time", f_delete_time);
            return Query("f_deleted=1 AND f_delete_time=@f_delete_time", paras);
        }

        /// <summary>
        /// Keys are route + recycle name, e.g. "/a/z_x.mp4", in the same form as
        /// DeleteRecordDAL.GetRecycledFilePathsForScan, so a scan skips files in the recycle bin.
        /// </summary>
        public HashSet<string> GetRecycledFilePathsForScan()
        {
            DataTable dt = dataHelper.QueryRecords("SELECT f_route, f_md5_name FROM File WHERE f_deleted=1 AND f_md5_name<>''", new Dictionary<string, object>());
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in dt.Rows)
            {
                paths.Add(row["f_route"].ToString().TrimEnd('/') + "/" + row["f_md5_name"].ToString());
            }
            return paths;
        }

        /// <summary>原目录（含子目录）是否还有任何文件记录，正常或回收中的都算。</summary>
        public bool HasFilesForMoveCleanup(string fl_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, fl_path);
            return dataHelper.QueryRecords("SELECT f_id FROM File WHERE " + whereClause + " LIMIT 1", paras).Rows.Count > 0;
        }

        #endregion

        #region 后台任务

        /// <summary>f_conver_to_mp4: 0 不转换，1 等待转换，2 已处理。</summary>
        public FileModel GetWaitConvertToMP4Video()
        {
            return Query("f_deleted=0 AND f_conver_to_mp4=1", new Dictionary<string, object>(), "f_id LIMIT 1").FirstOrDefault();
        }

        public List<FileModel> GetWaitConvertToMP4VideoList()
        {
            return Query("f_deleted=0 AND f_conver_to_mp4=1", new Dictionary<string, object>());
        }

        public int ConverToMP4(int f_id, int f_conver_to_mp4)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("f_conver_to_mp4", f_conver_to_mp4);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_conver_to_mp4=@f_conver_to_mp4 WHERE f_id=@f_id AND f_deleted=0");
        }

        /// <summary>把尚未处理过的视频全部设为等待转换，返回设置的条数。</summary>
        public int ConverAllToMP4()
        {
            return dataHelper.UpdateRecords(new Dictionary<string, object>(), "UPDATE File SET f_conver_to_mp4=1 WHERE f_deleted=0 AND f_type='视频' AND f_conver_to_mp4=0 AND f_mp4_file=''");
        }

        /// <summary>转换结束（成功时带转换后的文件名，失败或无需转换时为空）。</summary>
        public int SetConvertMP4Completed(int f_id, string f_mp4_file)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("f_mp4_file", f_mp4_file ?? "");
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_conver_to_mp4=2, f_mp4_file=@f_mp4_file WHERE f_id=@f_id AND f_deleted=0");
        }

        /// <summary>转换后的 MP4 已不在磁盘上：清空文件名，使其可以再次转换。</summary>
        public int UpdateMp4FilesEmty(List<int> IdList)
        {
            if (IdList == null || IdList.Count == 0)
            {
                return 0;
            }
            Dictionary<string, object> paras = new Dictionary<string, object>();
            List<string> names = new List<string>();
            for (int i = 0; i < IdList.Count; i++)
            {
                names.Add("@id" + i);
                paras.Add("id" + i, IdList[i]);
            }
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_mp4_file='', f_conver_to_mp4=0 WHERE f_id IN (" + string.Join(",", names) + ")");
        }

        /// <summary>等待识别标签的图片；limit 为 0 时不限条数。识别不出的图片会写入 "无"，因此不会反复取到。</summary>
        public List<FileModel> GetWaitSetTagsPic(int limit = 0)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string orderBy = "f_id";
            if (limit > 0)
            {
                orderBy += " LIMIT @limit";
                paras.Add("limit", limit);
            }
            return Query("f_deleted=0 AND f_type='图片' AND f_tags=''", paras, orderBy);
        }

        public int UpdateTags(string tagsString, int f_id)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_tags", tagsString ?? "");
            paras.Add("f_id", f_id);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_tags=@f_tags WHERE f_id=@f_id");
        }

        /// <summary>还没有缩略图的正常文件（任何类型，非图片视频由调用方配图标），按编号顺序；limit 为 0 时不限条数。</summary>
        public List<FileModel> GetNoThumbnailFiles(int limit = 0)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string orderBy = "f_id";
            if (limit > 0)
            {
                orderBy += " LIMIT @limit";
                paras.Add("limit", limit);
            }
            return Query("f_deleted=0 AND f_files_img=''", paras, orderBy);
        }

        /// <summary>缩略图写入；图片识别文字一起保存。</summary>
        public int RenameSmallPic(int id, string new_name, string f_pic_txt = "")
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_files_img", new_name ?? "");
            paras.Add("f_pic_txt", f_pic_txt ?? "");
            paras.Add("f_id", id);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_files_img=@f_files_img, f_pic_txt=@f_pic_txt WHERE f_id=@f_id");
        }

        /// <summary>旧版本缩略图的错误标记 "@XiaoTu_"。</summary>
        public List<FileModel> GeSmallPicErrRecord()
        {
            return Query("INSTR(f_files_img, '@XiaoTu_')>0", new Dictionary<string, object>());
        }

        /// <summary>存储名和显示名不同的正常文件，升级时按显示名重命名。</summary>
        public List<FileModel> GetReNameFiles()
        {
            return Query("f_deleted=0 AND f_files_name<>f_files_rel_name", new Dictionary<string, object>());
        }

        /// <summary>扩展名统一为小写。</summary>
        public int SetExtensionsLower()
        {
            return dataHelper.UpdateRecords(new Dictionary<string, object>(), "UPDATE File SET f_file_extensions=LOWER(f_file_extensions) WHERE f_file_extensions<>LOWER(f_file_extensions)");
        }

        /// <summary>未登录时上传的文件（用户编号 0）归管理员（1）所有。</summary>
        public int UpdateAdminUserId()
        {
            return dataHelper.UpdateRecords(new Dictionary<string, object>(), "UPDATE File SET f_user_id=1 WHERE f_user_id=0");
        }

        /// <summary>
        /// Fills episode numbers that are still missing for videos under /视频/电视剧/ (the
        /// IX_File_EpisodeCandidate rows). Fields set by hand ("manual") are never touched.
        /// Returns the number of files updated.
        /// </summary>
        public int RefreshAllEpisodeMetadata()
        {
            int n = 0;
            List<FileModel> list = Query("f_type='视频' AND f_episode_number=0 AND f_route LIKE '/视频/电视剧/%' AND f_episode_source<>'manual'", new Dictionary<string, object>());
            foreach (FileModel m in list)
            {
                EpisodeMetadata episode = EpisodeNumberParser.Parse(m.f_route, m.f_files_name, m.f_type);
                if (episode.EpisodeNumber > 0)
                {
                    n += UpdateEpisodeMetadata(Convert.ToInt32(m.f_id), episode.SeasonNumber, episode.EpisodeNumber, episode.Source);
                }
            }
            return n;
        }

        /// <summary>自动识别的集数；用户手动设置（manual）的不覆盖。</summary>
        public int UpdateEpisodeMetadata(int f_id, int seasonNumber, int episodeNumber, string source)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("season", seasonNumber);
            paras.Add("episode", episodeNumber);
            paras.Add("source", source ?? "");
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_season_number=@season, f_episode_number=@episode, f_episode_source=@source WHERE f_id=@f_id AND f_episode_source<>'manual'");
        }

        /// <summary>电影和电视剧目录下还没有海报的视频。</summary>
        public List<FileModel> GetWaitGetPoster()
        {
            return GetNoPosterFilms(null);
        }

        /// <summary>
        /// Videos below /视频/电影/ or /视频/电视剧/ without a poster whose attempts are not used up
        /// and whose retry time has come. With fileId only that file is checked.
        /// </summary>
        public List<FileModel> GetNoPosterFilms(string fileId = null)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("max", PosterMaxAttempts);
            paras.Add("now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            string whereClause = "f_deleted=0 AND f_type='视频' AND f_poster_path='' AND (f_route LIKE '/视频/电影/%' OR f_route LIKE '/视频/电视剧/%') AND f_poster_attempts<@max AND f_poster_next_utc<=@now";
            if (fileId != null)
            {
                whereClause += " AND f_id=@f_id";
                paras.Add("f_id", fileId);
            }
            return Query(whereClause, paras);
        }

        /// <summary>
        /// Claims one poster request: false when the attempts are used up or the retry time has
        /// not come. The claim moves the retry time on at once, so a second sweep skips the file.
        /// </summary>
        public bool TryBeginPosterAttempt(FileModel file)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", file.f_id);
            paras.Add("max", PosterMaxAttempts);
            paras.Add("now", now);
            paras.Add("next", now + PosterRetryMs);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_poster_next_utc=@next WHERE f_id=@f_id AND f_deleted=0 AND f_poster_attempts<@max AND f_poster_next_utc<=@now") == 1;
        }

        /// <summary>记录本轮尝试：次数加一，下次请求至少在10分钟后。</summary>
        public void FinishPosterAttempt(FileModel file)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", file.f_id);
            paras.Add("next", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + PosterRetryMs);
            dataHelper.UpdateRecords(paras, "UPDATE File SET f_poster_attempts=f_poster_attempts+1, f_poster_next_utc=@next WHERE f_id=@f_id");
        }

        /// <summary>
        /// Stores the film details. With guardPosterAttempt the row changes only while it still
        /// has no poster and keeps the route and name it was read with, so a reply for a file
        /// renamed or moved in the meantime is not written back.
        /// </summary>
        public int UpdateMovieInfo(int f_id, FileModel tmdbInfo, bool guardPosterAttempt = false)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("f_overview", tmdbInfo.f_overview ?? "");
            paras.Add("f_release_date", tmdbInfo.f_release_date ?? "");
            paras.Add("f_rating", double.TryParse(tmdbInfo.f_rating, NumberStyles.Float, CultureInfo.InvariantCulture, out double rating) ? rating : 0d);
            paras.Add("f_backdrop_path", tmdbInfo.f_backdrop_path ?? "");
            paras.Add("f_poster_path", tmdbInfo.f_poster_path ?? "");
            paras.Add("f_genres", tmdbInfo.f_genres ?? "");
            paras.Add("f_cast", tmdbInfo.f_cast ?? "");
            paras.Add("f_director", tmdbInfo.f_director ?? "");
            paras.Add("f_runtime", int.TryParse(tmdbInfo.f_runtime, out int runtime) ? runtime : 0);
            string sql = "UPDATE File SET f_overview=@f_overview, f_release_date=@f_release_date, f_rating=@f_rating, f_backdrop_path=@f_backdrop_path, f_poster_path=@f_poster_path, f_genres=@f_genres, f_cast=@f_cast, f_director=@f_director, f_runtime=@f_runtime WHERE f_id=@f_id";
            if (guardPosterAttempt)
            {
                sql += " AND f_deleted=0 AND f_poster_path='' AND f_route=@f_route AND f_files_rel_name=@f_files_rel_name";
                paras.Add("f_route", tmdbInfo.f_route ?? "");
                paras.Add("f_files_rel_name", tmdbInfo.f_files_rel_name ?? "");
            }
            return dataHelper.UpdateRecords(paras, sql);
        }

        /// <summary>数据库是否已有 1.1 版的视频清晰度字段。</summary>
        public bool HasVideoMetadataSchema()
        {
            return dataHelper.ColumnExists(TableName, "f_video_width") && dataHelper.ColumnExists(TableName, "f_video_height")
                && dataHelper.ColumnExists(TableName, "f_video_status") && dataHelper.ColumnExists(TableName, "f_video_revision")
                && dataHelper.ColumnExists(TableName, "f_video_checked_utc");
        }

        /// <summary>编号大于 afterId 的正常视频，按编号分批读取。</summary>
        public List<FileModel> GetVideoMetadataBatch(long afterId, int limit)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("after_id", afterId);
            paras.Add("limit", limit);
            return Query("f_deleted=0 AND f_type='视频' AND f_id>@after_id", paras, "f_id LIMIT @limit");
        }

        /// <summary>
        /// Saves the probe result for the source revision it was made on, with the check time in
        /// Unix ms. False when the file was renamed, moved or deleted since it was read.
        /// </summary>
        public bool SaveVideoMetadata(FileModel file, string revision, int width, int height, int status)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", file.f_id);
            paras.Add("f_route", file.f_route ?? "");
            paras.Add("f_files_rel_name", file.f_files_rel_name ?? "");
            paras.Add("revision", revision ?? "");
            paras.Add("width", width);
            paras.Add("height", height);
            paras.Add("status", status);
            paras.Add("checked", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_video_width=@width, f_video_height=@height, f_video_status=@status, f_video_revision=@revision, f_video_checked_utc=@checked WHERE f_id=@f_id AND f_deleted=0 AND f_route=@f_route AND f_files_rel_name=@f_files_rel_name") == 1;
        }

        /// <summary>音频绑定的歌词文件名（只存 MD5 文件名），没有歌词时为 ""。</summary>
        public string GetAudioLyricsFile(int fileId)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", fileId);
            DataTable dt = dataHelper.QueryRecords("SELECT f_lyrics_file FROM File WHERE f_id=@f_id AND f_deleted=0", paras);
            return dt.Rows.Count > 0 ? dt.Rows[0]["f_lyrics_file"].ToString() : "";
        }

        /// <summary>只在歌词仍是 oldName 时换成 newName，被其他请求先改过则返回 false。</summary>
        public bool UpdateAudioLyricsFile(int fileId, string oldName, string newName)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", fileId);
            paras.Add("old_name", oldName ?? "");
            paras.Add("new_name", newName ?? "");
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_lyrics_file=@new_name WHERE f_id=@f_id AND f_deleted=0 AND f_lyrics_file=@old_name") == 1;
        }

        #endregion

        #region 写入

        /// <summary>
        /// Columns the model leaves empty get the table defaults: upload time now, permission
        /// ",{1},", route "/".
        /// </summary>
        private static Dictionary<string, object> InsertValues(FileModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("f_user_id", m.f_user_id);
            values.Add("f_files_name", m.f_files_name ?? "");
            values.Add("f_files_rel_name", m.f_files_rel_name ?? "");
            values.Add("f_files_img", m.f_files_img ?? "");
            values.Add("f_pic_txt", m.f_pic_txt ?? "");
            values.Add("f_files_size", m.f_files_size);
            values.Add("f_type", m.f_type ?? "");
            values.Add("f_route", string.IsNullOrEmpty(m.f_route) ? "/" : m.f_route);
            values.Add("f_permission_ids", string.IsNullOrEmpty(m.f_permission_ids) ? ",{1}," : m.f_permission_ids);
            values.Add("f_upload_time", string.IsNullOrEmpty(m.f_upload_time) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : m.f_upload_time);
            values.Add("f_file_extensions", m.f_file_extensions ?? "");
            values.Add("f_season_number", m.f_season_number);
            values.Add("f_episode_number", m.f_episode_number);
            values.Add("f_episode_source", m.f_episode_source ?? "");
            return values;
        }

        public int Insert(FileModel m)
        {
            return dataHelper.InsertRecord(TableName, InsertValues(m));
        }

        /// <summary>返回新记录的编号，失败为 0。</summary>
        public int InsertAndGetId(FileModel m)
        {
            return dataHelper.InsertRecordAndGetId(TableName, InsertValues(m));
        }

        /// <summary>
        /// Renames the stored and the shown name together. The poster attempts start again, so a
        /// film renamed to a better title is looked up anew.
        /// </summary>
        public int Rename(int id, string name)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", id);
            paras.Add("name", name);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_files_rel_name=@name, f_files_name=@name, f_poster_attempts=0, f_poster_next_utc=0 WHERE f_id=@f_id AND f_deleted=0");
        }

        /// <summary>on 显示，其它值隐藏。</summary>
        public int SetShowOrHide(int id, string name)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", id);
            paras.Add("f_show", name == "on" || name == "1" ? 1 : 0);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_show=@f_show WHERE f_id=@f_id");
        }

        public int UpdateUserRating(int fileId, double rating)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", fileId);
            paras.Add("rating", rating);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_user_rating=@rating WHERE f_id=@f_id AND f_deleted=0");
        }

        public int SetFilePermission(int id, List<int> PermissionIds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", id);
            paras.Add("ids", PermissionUtil.GetIntStr(PermissionIds));
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_permission_ids=@ids WHERE f_id=@f_id");
        }

        /// <summary>文件夹及其所有子文件夹中的文件都设为同一权限。</summary>
        public int SetPermissionWithRoute(string fl_path, List<int> PermissionIds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, fl_path);
            paras.Add("ids", PermissionUtil.GetIntStr(PermissionIds));
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_permission_ids=@ids WHERE " + whereClause);
        }

        /// <summary>权限 pl_id 被删除：含有它的文件改为新的权限列表。</summary>
        public int SetSomeFilesPermission(int pl_id, List<int> PermissionIds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("old_id", "%,{" + pl_id + "},%");
            paras.Add("ids", PermissionUtil.GetIntStr(PermissionIds));
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_permission_ids=@ids WHERE f_permission_ids LIKE @old_id");
        }

        /// <summary>文件夹改名后，把其下（含子文件夹）文件路由中的旧前缀换成新前缀。</summary>
        public int ResetRouteForRenameFolder(string old_path, string new_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("old_path", old_path);
            paras.Add("new_path", new_path);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_route=@new_path || SUBSTR(f_route, LENGTH(@old_path)+1) WHERE SUBSTR(f_route, 1, LENGTH(@old_path))=@old_path");
        }

        /// <summary>
        /// Saves a move: the file must still be live, where it was read and, except for
        /// permission 1, the user's own, so exactly one row changes. The episode numbers follow
        /// the new place unless set by hand.
        /// </summary>
        public int UpdateMoveLocation(FileModel file, string newDir, string finalFileName, string oldFileName, int userId, int permissionId, EpisodeMetadata episodeMetadata)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", file.f_id);
            paras.Add("old_route", file.f_route);
            paras.Add("old_name", file.f_files_rel_name);
            paras.Add("new_route", newDir);
            paras.Add("rel_name", finalFileName);
            paras.Add("files_name", oldFileName);
            paras.Add("uid", userId);
            paras.Add("perm", permissionId);
            paras.Add("season", episodeMetadata.SeasonNumber);
            paras.Add("episode", episodeMetadata.EpisodeNumber);
            paras.Add("source", episodeMetadata.Source ?? "");
            string sql = @"UPDATE File SET f_route=@new_route, f_files_rel_name=@rel_name, f_files_name=@files_name,
f_season_number=CASE WHEN f_episode_source='manual' THEN f_season_number ELSE @season END,
f_episode_number=CASE WHEN f_episode_source='manual' THEN f_episode_number ELSE @episode END,
f_episode_source=CASE WHEN f_episode_source='manual' THEN f_episode_source ELSE @source END
WHERE f_id=@f_id AND f_deleted=0 AND f_route=@old_route AND f_files_rel_name=@old_name AND (@perm=1 OR f_user_id=@uid)";
            return dataHelper.UpdateRecords(paras, sql);
        }

        #endregion

        #region 回收与删除

        /// <summary>
        /// Moves a file to the recycle bin: deleted flag, recycle name and time. Only a live file
        /// still named f_files_rel_name changes, and for users other than permission 1 only their
        /// own.
        /// </summary>
        public int Delete(int f_id, string f_files_rel_name, string f_md5_name, string f_delete_time, int userId, int permissionId)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("f_files_rel_name", f_files_rel_name);
            paras.Add("f_md5_name", f_md5_name);
            paras.Add("f_delete_time", f_delete_time);
            paras.Add("uid", userId);
            paras.Add("perm", permissionId);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_deleted=1, f_md5_name=@f_md5_name, f_delete_time=@f_delete_time WHERE f_id=@f_id AND f_files_rel_name=@f_files_rel_name AND f_deleted=0 AND (@perm=1 OR f_user_id=@uid)");
        }

        /// <summary>永久删除一条记录；deleted 为 true 时只删除回收站中的记录。</summary>
        public int Delete(int f_id, bool deleted)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("deleted", deleted ? 1 : 0);
            return dataHelper.DeleteRecords(TableName, "f_id=@f_id AND f_deleted=@deleted", paras);
        }

        /// <summary>
        /// Permanently removes the records of fl_path (and, with includeSubFolders, of its
        /// subfolders) that are in the given deleted state; a deleteTime narrows to the files
        /// recycled with one delete record. The same rows as GetListWithFolderPath.
        /// </summary>
        public int DeleteWidthRoute(string fl_path, bool includeSubFolders, bool deleted, string deleteTime)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause;
            if (includeSubFolders)
            {
                whereClause = SubtreeClause(paras, fl_path);
            }
            else
            {
                whereClause = "f_route=@tree_path";
                paras.Add("tree_path", fl_path);
            }
            whereClause += " AND f_deleted=@deleted";
            paras.Add("deleted", deleted ? 1 : 0);
            if (!string.IsNullOrEmpty(deleteTime))
            {
                whereClause += " AND f_delete_time=@delete_time";
                paras.Add("delete_time", deleteTime);
            }
            return dataHelper.DeleteRecords(TableName, whereClause, paras);
        }

        /// <summary>从回收站还原，文件名可能因重名而换新。</summary>
        public int Restore(int f_id, string f_files_rel_name)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", f_id);
            paras.Add("f_files_rel_name", f_files_rel_name);
            return dataHelper.UpdateRecords(paras, "UPDATE File SET f_deleted=0, f_files_rel_name=@f_files_rel_name WHERE f_id=@f_id AND f_deleted=1");
        }

        /// <summary>
        /// Runs one statement on the caller's connection and transaction with its own time limit,
        /// as BatchRecycleDAL.ExecuteCommand does.
        /// </summary>
        internal static object ExecuteInTransaction(SqliteConnection connection, SqliteTransaction transaction, string sql, Dictionary<string, object> values, int timeoutSeconds, bool scalar)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.CommandTimeout = timeoutSeconds;
                foreach (var pair in values)
                {
                    command.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);
                }
                return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
            }
        }

        /// <summary>批量回收前，在同一事务中统计目录（含子目录）下的正常文件数。</summary>
        public int CountActiveRecycleFiles(string path, SqliteConnection connection, SqliteTransaction transaction, int timeoutSeconds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, path);
            return Convert.ToInt32(ExecuteInTransaction(connection, transaction, "SELECT COUNT(*) FROM File WHERE f_deleted=0 AND " + whereClause, paras, timeoutSeconds, true));
        }

        /// <summary>
        /// Marks one file recycled inside the batch transaction under the name the caller put in
        /// f_md5_name. 1 when the file is unchanged since it was read and allowed; 0 otherwise.
        /// </summary>
        public int MarkRecycled(FileModel file, int userId, int permissionId, string deleteTime, SqliteConnection connection, SqliteTransaction transaction, int timeoutSeconds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("f_id", file.f_id);
            paras.Add("f_route", file.f_route);
            paras.Add("f_files_rel_name", file.f_files_rel_name);
            paras.Add("f_md5_name", file.f_md5_name);
            paras.Add("f_delete_time", deleteTime);
            paras.Add("uid", userId);
            paras.Add("perm", permissionId);
            return (int)ExecuteInTransaction(connection, transaction, "UPDATE File SET f_deleted=1, f_md5_name=@f_md5_name, f_delete_time=@f_delete_time WHERE f_id=@f_id AND f_route=@f_route AND f_files_rel_name=@f_files_rel_name AND f_deleted=0 AND (@perm=1 OR f_user_id=@uid)", paras, timeoutSeconds, false);
        }

        #endregion
    }
}
