using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    /// <summary>
    /// 文件夹表 FloderList 数据逻辑类。fl_path 以 "/" 开头并以 "/" 结尾（如 "/视频/电影/"），fl_preId 是上级编号，
    /// 顶层为 0。fl_deleted=1 表示在回收站中。fl_permission_ids 存为 ",{1},{2},"，读出时转为 "[1,2]"。
    /// 同一路径只保留一条记录，按路径查找时正常和回收中的都会返回，由调用方判断 fl_deleted。
    /// </summary>
    public class FloderListDAL
    {
        DataHelper20251029 dataHelper;

        string TableName = "FloderList";

        public FloderListDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        #region 读取

        private static FloderListModel ToModel(DataRow row)
        {
            FloderListModel m = new FloderListModel();
            m.fl_id = row["fl_id"].ToString();
            m.fl_path = row["fl_path"].ToString();
            m.fl_name = row["fl_name"].ToString();
            m.fl_preId = row["fl_preId"].ToString();
            m.fl_permission_ids = PermissionUtil.GetOutStr(row["fl_permission_ids"].ToString());
            m.fl_userId = int.TryParse(row["fl_userId"].ToString(), out int userId) ? userId : 0;
            m.fl_show = row["fl_show"].ToString();
            m.fl_deleted = row["fl_deleted"].ToString();
            m.fl_overview = row["fl_overview"].ToString();
            m.fl_rating = Convert.ToString(row["fl_rating"], CultureInfo.InvariantCulture);
            m.fl_release_date = row["fl_release_date"].ToString();
            m.fl_backdrop_path = row["fl_backdrop_path"].ToString();
            m.fl_poster_path = row["fl_poster_path"].ToString();
            m.fl_genres = row["fl_genres"].ToString();
            m.fl_cast = row["fl_cast"].ToString();
            m.fl_director = row["fl_director"].ToString();
            m.fl_runtime = row["fl_runtime"].ToString();
            m.fl_create_time = row["fl_create_time"].ToString();
            return m;
        }

        private List<FloderListModel> Query(string whereClause, Dictionary<string, object> paras, string orderBy = "fl_id")
        {
            DataTable dt = dataHelper.QueryRecords("SELECT * FROM FloderList WHERE " + whereClause + " ORDER BY " + orderBy, paras);
            List<FloderListModel> list = new List<FloderListModel>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(ToModel(row));
            }
            return list;
        }

        /// <summary>
        /// "fl_path is path or below it", with the prefix path.TrimEnd('/') + "/" that
        /// BatchRecycleDAL uses, so "/a/b" never matches "/a/bc/".
        /// </summary>
        private static string SubtreeClause(Dictionary<string, object> paras, string path)
        {
            paras["tree_path"] = path;
            paras["tree_prefix"] = path.TrimEnd('/') + "/";
            return "(fl_path=@tree_path OR SUBSTR(fl_path,1,LENGTH(@tree_prefix))=@tree_prefix)";
        }

        /// <summary>includeDeleted 为 false 时只取正常的文件夹。</summary>
        public FloderListModel GetModel(int fl_id, bool includeDeleted = false)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", fl_id);
            return Query("fl_id=@fl_id" + (includeDeleted ? "" : " AND fl_deleted=0"), paras).FirstOrDefault();
        }

        /// <summary>
        /// The folder at this path in any state, a live row first. Callers revive or refuse a
        /// recycled one themselves (fl_deleted "1").
        /// </summary>
        public FloderListModel GetModelForPath(string fl_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_path", fl_path);
            return Query("fl_path=@fl_path", paras, "fl_deleted ASC, fl_id LIMIT 1").FirstOrDefault();
        }

        /// <summary>文件夹Model，状态不限。</summary>
        public FloderListModel GetModelForPathUpdate(string fl_path)
        {
            return GetModelForPath(fl_path);
        }

        /// <summary>海报路径（fl_poster_path）对应的文件夹，状态不限。</summary>
        public FloderListModel GetModelByPosterPath(string requestPath)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_poster_path", requestPath);
            return Query("fl_poster_path=@fl_poster_path AND fl_poster_path<>''", paras, "fl_deleted ASC, fl_id LIMIT 1").FirstOrDefault();
        }

        /// <summary>按编号取多个文件夹，状态不限；找不到的编号不返回。</summary>
        public List<FloderListModel> GetListWidthIdArr(int[] idArr)
        {
            if (idArr == null || idArr.Length == 0)
            {
                return new List<FloderListModel>();
            }
            Dictionary<string, object> paras = new Dictionary<string, object>();
            List<string> names = new List<string>();
            for (int i = 0; i < idArr.Length; i++)
            {
                names.Add("@id" + i);
                paras.Add("id" + i, idArr[i]);
            }
            return Query("fl_id IN (" + string.Join(",", names) + ")", paras);
        }

        /// <summary>文件夹本身及其所有子文件夹，状态不限，路径短的在前。</summary>
        public List<FloderListModel> GetSubFolderList(string fl_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            return Query(SubtreeClause(paras, fl_path), paras, "LENGTH(fl_path), fl_id");
        }

        /// <summary>
        /// The live folders directly inside fl_path, name-sorted; a keyword narrows them by name.
        /// Non-admins see only shown folders, and with ForUser only those they own or whose
        /// permission list holds their permission id.
        /// </summary>
        public List<FloderListModel> GetSubFolderList(string fl_path, string Kw, int ui_id, int ui_permission_id, bool IsAdmin, bool ForUser)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("path", fl_path);
            // The rest after the parent path is one segment, "name/", whose only '/' is the last
            // character.
            string whereClause = "fl_deleted=0 AND fl_path<>@path AND SUBSTR(fl_path,1,LENGTH(@path))=@path AND INSTR(SUBSTR(fl_path,LENGTH(@path)+1),'/')=LENGTH(fl_path)-LENGTH(@path)";
            if (!string.IsNullOrEmpty(Kw))
            {
                whereClause += " AND fl_name LIKE '%' || @kw || '%'";
                paras.Add("kw", Kw);
            }
            if (!IsAdmin)
            {
                whereClause += " AND fl_show=1";
                if (ForUser)
                {
                    whereClause += " AND (fl_userId=@uid OR fl_permission_ids LIKE @perm)";
                    paras.Add("uid", ui_id);
                    paras.Add("perm", "%{" + ui_permission_id + "}%");
                }
            }
            return Query(whereClause, paras, "CAST(SUBSTR(fl_name, 1, INSTR(fl_name || ' ', ' ') - 1) AS INTEGER) ASC, fl_name ASC");
        }

        /// <summary>删除文件夹时一并记录的下级文件夹：正常、且本人所有（权限 1 不限），不含文件夹本身。</summary>
        public List<FloderListModel> GetSubFolderListForDelete(string fl_path, int ui_id, int ui_permission_id)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, fl_path) + " AND fl_path<>@tree_path AND fl_deleted=0 AND (@perm=1 OR fl_userId=@uid)";
            paras.Add("uid", ui_id);
            paras.Add("perm", ui_permission_id);
            return Query(whereClause, paras, "LENGTH(fl_path), fl_id");
        }

        /// <summary>回收站中的文件夹路径（删除时子文件夹一起标记），形如 "/a/b/"。</summary>
        public HashSet<string> GetRecycledFolderPathsForScan()
        {
            DataTable dt = dataHelper.QueryRecords("SELECT fl_path FROM FloderList WHERE fl_deleted=1", new Dictionary<string, object>());
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in dt.Rows)
            {
                paths.Add(row["fl_path"].ToString().TrimEnd('/') + "/");
            }
            return paths;
        }

        /// <summary>
        /// 上级路径信息：从顶层到上一级的文件夹列表（JSON），没有记录的上级不列出。
        /// </summary>
        public string GetPreIdMoveData(string fl_path)
        {
            List<FloderListModel> list = new List<FloderListModel>();
            string path = "/";
            string[] names = (fl_path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length - 1; i++)
            {
                path += names[i] + "/";
                FloderListModel m = GetModelForPath(path);
                if (m != null)
                {
                    list.Add(m);
                }
            }
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>/视频/电影/ 和 /视频/电视剧/ 之下（不含这两个目录本身）还没有海报的正常文件夹。</summary>
        public List<FloderListModel> GetNoPosterFilmFolders()
        {
            return Query("fl_deleted=0 AND fl_poster_path='' AND ((fl_path LIKE '/视频/电影/%' AND fl_path<>'/视频/电影/') OR (fl_path LIKE '/视频/电视剧/%' AND fl_path<>'/视频/电视剧/'))", new Dictionary<string, object>());
        }

        /// <summary>
        /// Routes of the user's live files that have no live folder record (the root excepted),
        /// so the upload tree can be rebuilt for folders that exist on disk.
        /// </summary>
        public List<string> GetUploadFolderPathsToRepair(int userId)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("uid", userId);
            DataTable dt = dataHelper.QueryRecords("SELECT DISTINCT f_route FROM File WHERE f_user_id=@uid AND f_deleted=0 AND f_route<>'/' AND NOT EXISTS (SELECT 1 FROM FloderList WHERE fl_path=File.f_route AND fl_deleted=0) ORDER BY f_route", paras);
            List<string> paths = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                paths.Add(row["f_route"].ToString());
            }
            return paths;
        }

        #endregion

        #region 写入

        /// <summary>
        /// Inserts a folder. It takes the permission list of its parent folder, or ",{1}," when
        /// the parent has no record; fl_preId "" counts as 0.
        /// </summary>
        public int Insert(FloderListModel m)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_path", m.fl_path);
            paras.Add("fl_name", m.fl_name ?? "");
            paras.Add("fl_preId", int.TryParse(m.fl_preId, out int preId) ? preId : 0);
            paras.Add("fl_userId", m.fl_userId);
            paras.Add("parent_path", FolderUtil.GetPreFolderPath(m.fl_path));
            paras.Add("fl_create_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string sql = @"INSERT INTO FloderList (fl_path,fl_name,fl_preId,fl_userId,fl_permission_ids,fl_create_time)
VALUES (@fl_path,@fl_name,@fl_preId,@fl_userId,
COALESCE((SELECT fl_permission_ids FROM FloderList WHERE fl_path=@parent_path AND fl_path<>@fl_path ORDER BY fl_deleted, fl_id LIMIT 1), ',{1},'),
@fl_create_time)";
            return dataHelper.UpdateRecords(paras, sql);
        }

        /// <summary>
        /// Makes sure every folder of an upload path has a live record, creating the missing ones
        /// with the uploader as owner and the parent's permissions, in one write transaction.
        /// Returns the stored permission list of the last folder, for the uploaded file. A
        /// recycled folder on the way is not revived: an upload throws, a repair returns "" and
        /// leaves it.
        /// </summary>
        public string EnsureUploadFolderPath(string virtualPath, int userId, bool repair)
        {
            using (var connection = new SqliteConnection(dataHelper._connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(false))
                {
                    string permissionIds = ",{1},";
                    long preId = 0;
                    string path = "/";
                    foreach (string name in virtualPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    {
                        path += name + "/";
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "SELECT fl_id, fl_deleted, fl_permission_ids FROM FloderList WHERE fl_path=@path ORDER BY fl_deleted, fl_id LIMIT 1";
                            command.Parameters.AddWithValue("@path", path);
                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    if (reader.GetInt32(1) != 0)
                                    {
                                        if (repair)
                                        {
                                            return "";
                                        }
                                        throw new InvalidOperationException("上传目录在回收站中，请先还原：" + path);
                                    }
                                    preId = reader.GetInt64(0);
                                    permissionIds = reader.GetString(2);
                                    continue;
                                }
                            }
                        }
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO FloderList (fl_path,fl_name,fl_preId,fl_userId,fl_permission_ids,fl_create_time) VALUES (@path,@name,@preId,@userId,@ids,@time); SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@path", path);
                            command.Parameters.AddWithValue("@name", name);
                            command.Parameters.AddWithValue("@preId", preId);
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@ids", permissionIds);
                            command.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            preId = Convert.ToInt64(command.ExecuteScalar());
                        }
                    }
                    transaction.Commit();
                    return permissionIds;
                }
            }
        }

        public int Rename(int fl_id, string new_path, string new_name)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", fl_id);
            paras.Add("fl_path", new_path);
            paras.Add("fl_name", new_name);
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_path=@fl_path, fl_name=@fl_name WHERE fl_id=@fl_id");
        }

        /// <summary>子文件夹路径中的旧前缀换成新前缀（改名的文件夹本身已由 Rename 改好）。</summary>
        public int RenameSubFolder(string old_path, string new_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("old_path", old_path);
            paras.Add("new_path", new_path);
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_path=@new_path || SUBSTR(fl_path, LENGTH(@old_path)+1) WHERE SUBSTR(fl_path, 1, LENGTH(@old_path))=@old_path AND fl_path<>@old_path");
        }

        /// <summary>on / 1 显示，其它值隐藏。</summary>
        public int SetShowOrHide(int id, string name)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", id);
            paras.Add("fl_show", name == "on" || name == "1" ? 1 : 0);
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_show=@fl_show WHERE fl_id=@fl_id");
        }

        /// <summary>设为未删除。</summary>
        public int SetNoDelete(int fl_id)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", fl_id);
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_deleted=0 WHERE fl_id=@fl_id");
        }

        /// <summary>文件夹及其所有子文件夹设为同一权限。</summary>
        public int SetFolderPermission(string fl_path, List<int> PermissionIds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, fl_path);
            paras.Add("ids", PermissionUtil.GetIntStr(PermissionIds));
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_permission_ids=@ids WHERE " + whereClause);
        }

        /// <summary>只给这一个文件夹加上一个权限编号，已有时不变。</summary>
        public int AddFolderPermissionOnly(string fl_path, int permissionId)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_path", fl_path);
            paras.Add("item", "{" + permissionId + "},");
            paras.Add("pattern", "%,{" + permissionId + "},%");
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_permission_ids=CASE WHEN fl_permission_ids='' THEN ',' || @item ELSE fl_permission_ids || @item END WHERE fl_path=@fl_path AND fl_permission_ids NOT LIKE @pattern");
        }

        /// <summary>权限 pl_id 被删除：含有它的文件夹改为新的权限列表。</summary>
        public int SetPermission(int pl_id, List<int> PermissionIds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("old_id", "%,{" + pl_id + "},%");
            paras.Add("ids", PermissionUtil.GetIntStr(PermissionIds));
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_permission_ids=@ids WHERE fl_permission_ids LIKE @old_id");
        }

        public int UpdateMovieInfo(int fl_id, FloderListModel movieInfo)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", fl_id);
            paras.Add("fl_overview", movieInfo.fl_overview ?? "");
            paras.Add("fl_release_date", movieInfo.fl_release_date ?? "");
            paras.Add("fl_rating", double.TryParse(movieInfo.fl_rating, NumberStyles.Float, CultureInfo.InvariantCulture, out double rating) ? rating : 0d);
            paras.Add("fl_backdrop_path", movieInfo.fl_backdrop_path ?? "");
            paras.Add("fl_poster_path", movieInfo.fl_poster_path ?? "");
            paras.Add("fl_genres", movieInfo.fl_genres ?? "");
            paras.Add("fl_cast", movieInfo.fl_cast ?? "");
            paras.Add("fl_director", movieInfo.fl_director ?? "");
            paras.Add("fl_runtime", int.TryParse(movieInfo.fl_runtime, out int runtime) ? runtime : 0);
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_overview=@fl_overview, fl_release_date=@fl_release_date, fl_rating=@fl_rating, fl_backdrop_path=@fl_backdrop_path, fl_poster_path=@fl_poster_path, fl_genres=@fl_genres, fl_cast=@fl_cast, fl_director=@fl_director, fl_runtime=@fl_runtime WHERE fl_id=@fl_id");
        }

        #endregion

        #region 回收与删除

        /// <summary>
        /// The folder and all its subfolders: hard false moves the live ones to the recycle bin,
        /// hard true removes the records for good. Users other than permission 1 touch only their
        /// own folders.
        /// </summary>
        public int DeleteSubFolder(string fl_path, int ui_id, int ui_permission_id, bool hard)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, fl_path) + " AND (@perm=1 OR fl_userId=@uid)";
            paras.Add("uid", ui_id);
            paras.Add("perm", ui_permission_id);
            if (hard)
            {
                return dataHelper.DeleteRecords(TableName, whereClause, paras);
            }
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_deleted=1 WHERE fl_deleted=0 AND " + whereClause);
        }

        /// <summary>
        /// Removes the record of a folder emptied by a move: it must be live, the user's (except
        /// permission 1), and have no file records and no other folder below it. 1 on success.
        /// </summary>
        public int DeleteEmptyMovedFolder(FloderListModel folder, int userId, int permissionId)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", folder.fl_id);
            paras.Add("path", folder.fl_path);
            paras.Add("prefix", folder.fl_path.TrimEnd('/') + "/");
            paras.Add("uid", userId);
            paras.Add("perm", permissionId);
            string whereClause = @"fl_id=@fl_id AND fl_path=@path AND fl_deleted=0 AND (@perm=1 OR fl_userId=@uid)
AND NOT EXISTS (SELECT 1 FROM File WHERE f_route=@path OR SUBSTR(f_route,1,LENGTH(@prefix))=@prefix)
AND NOT EXISTS (SELECT 1 FROM FloderList c WHERE c.fl_id<>@fl_id AND SUBSTR(c.fl_path,1,LENGTH(@prefix))=@prefix)";
            return dataHelper.DeleteRecords(TableName, whereClause, paras);
        }

        /// <summary>还原一个文件夹（按路径）。</summary>
        public int Restore(string fl_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_path", fl_path);
            return dataHelper.UpdateRecords(paras, "UPDATE FloderList SET fl_deleted=0 WHERE fl_path=@fl_path");
        }

        /// <summary>
        /// Restores the folders of a delete record's list ("/a/,/a/b/,..."), which starts with the
        /// folder itself. Returns the number of folders found; a path outside dr_path throws
        /// InvalidOperationException and restores nothing.
        /// </summary>
        public int RestoreSubFolder(string dr_sub_path_list, string dr_path)
        {
            string prefix = dr_path.TrimEnd('/') + "/";
            List<string> paths = dr_sub_path_list.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string path in paths)
            {
                if (path != dr_path && !path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("子文件夹不在还原的文件夹内：" + path);
                }
            }
            int n = 0;
            foreach (string path in paths)
            {
                n += Restore(path);
            }
            return n;
        }


        /// <summary>批量回收前，在同一事务中统计目录本身及其子目录中的正常文件夹数。</summary>
        public int CountActiveRecycleFolders(string path, SqliteConnection connection, SqliteTransaction transaction, int timeoutSeconds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string whereClause = SubtreeClause(paras, path);
            return Convert.ToInt32(FileDAL.ExecuteInTransaction(connection, transaction, "SELECT COUNT(*) FROM FloderList WHERE fl_deleted=0 AND " + whereClause, paras, timeoutSeconds, true));
        }

        /// <summary>在批量回收事务中把一个文件夹设为删除；文件夹未变、仍正常且有权时返回 1。</summary>
        public int MarkRecycled(FloderListModel folder, int userId, int permissionId, SqliteConnection connection, SqliteTransaction transaction, int timeoutSeconds)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("fl_id", folder.fl_id);
            paras.Add("fl_path", folder.fl_path);
            paras.Add("uid", userId);
            paras.Add("perm", permissionId);
            return (int)FileDAL.ExecuteInTransaction(connection, transaction, "UPDATE FloderList SET fl_deleted=1 WHERE fl_id=@fl_id AND fl_path=@fl_path AND fl_deleted=0 AND (@perm=1 OR fl_userId=@uid)", paras, timeoutSeconds, false);
        }

        #endregion
    }
}
