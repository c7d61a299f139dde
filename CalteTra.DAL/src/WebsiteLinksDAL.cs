/*
 * Reads and writes the WebsiteLinks table, which holds each user's saved links. The import methods
 * take the caller's open SqliteTransaction and run their commands on its connection, so the caller
 * controls commit and rollback. The other methods go through the injected helper, passing
 * dictionary parameters. Links are soft-deleted by setting wl_deleted=1, and most reads filter on
 * wl_deleted=0 or order on it. Every insert, and most name changes, recompute wl_first_letters
 * from the name through StringManage. Ownership is checked in most statements by putting
 * wl_user_id in the WHERE clause.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    public class WebsiteLinksDAL
    {
        public List<(long LinkId, long CategoryId, string NormalUrl)> GetActiveImportRecords(int userId, SqliteTransaction transaction, System.Threading.CancellationToken cancellationToken)
        {
            using SqliteCommand cmd = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
            // be enlisted in that transaction, so without this line ExecuteReader throws instead
            // of reading.
            cmd.Transaction = transaction;
            // Ordering by wl_id gives callers a stable order, so the same links come back in the
            // same order on repeated runs.
            cmd.CommandText = "SELECT wl_id,wl_category_id,wl_url FROM WebsiteLinks WHERE wl_user_id=@userId AND wl_deleted=0 ORDER BY wl_id";
            cmd.Parameters.AddWithValue("@userId", userId);
            var result = new List<(long, long, string)>();
            using SqliteDataReader reader = cmd.ExecuteReader();
            // Rows whose wl_url is NULL, or that TryNormalize rejects, are skipped, so the list
            // can be shorter than the number of live rows. Each kept entry carries the normalized
            // URL rather than the stored text.
            while (reader.Read())
            {
                // The token is checked once per row, so a cancelled import throws partway through
                // the read. The using declarations still dispose the reader and command, and the
                // transaction is left for the caller to roll back.
                cancellationToken.ThrowIfCancellationRequested();
                if (reader.IsDBNull(2) || !BookmarkUrlHelper.TryNormalize(reader.GetString(2), out var url, out _)) continue;
                result.Add((reader.GetInt64(0), reader.GetInt64(1), url));
            }
            return result;
        }

        /// <summary>
        /// Moves a live link into categoryId, renames it, sets its index and makes it visible. This
        /// happens only while the link is still in oldCategoryId and owned by userId. The return
        /// value is the number of rows changed, so 0 means the link was moved, deleted or not owned
        /// before this call ran.
        /// </summary>
        public int RestoreImportedBookmarkCategory(long linkId, int userId, long oldCategoryId, long categoryId, string name, long index, SqliteTransaction transaction)
        {
            using SqliteCommand cmd = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"UPDATE WebsiteLinks SET wl_category_id=@categoryId,wl_name=@name,
wl_first_letters=@letters,wl_index=@index,wl_show=1
WHERE wl_id=@linkId AND wl_user_id=@userId AND wl_category_id=@oldCategoryId AND wl_deleted=0";
            cmd.Parameters.AddWithValue("@linkId", linkId);
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@oldCategoryId", oldCategoryId);
            cmd.Parameters.AddWithValue("@categoryId", categoryId);
            cmd.Parameters.AddWithValue("@name", name);
            // The initials are rebuilt from the new name so that lookups by first letters match
            // the renamed link.
            cmd.Parameters.AddWithValue("@letters", new StringManage().GetFirstLetters(name));
            cmd.Parameters.AddWithValue("@index", index);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds a map from category id to link name to (link id, normalized URL), covering
        /// deleted rows too. Ordering by wl_deleted then wl_id, together with the skip at the
        /// ContainsKey check, keeps the first row seen per name. So a live row beats a deleted one,
        /// and the lowest id wins among equals. Example: category 5 holds deleted "Docs" id 3 and
        /// live "Docs" id 9, so the entry is (9, url of 9).
        /// </summary>
        public Dictionary<long, Dictionary<string, (long LinkId, string NormalizedUrl)>> GetImportNameRecords(int userId, SqliteTransaction transaction, System.Threading.CancellationToken cancellationToken)
        {
            using SqliteCommand cmd = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"SELECT wl_id,wl_category_id,wl_name,wl_deleted,wl_url
FROM WebsiteLinks
WHERE wl_user_id=@userId
ORDER BY wl_deleted ASC,wl_id ASC";
            cmd.Parameters.AddWithValue("@userId", userId);
            var result = new Dictionary<long, Dictionary<string, (long, string)>>();
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                long categoryId = reader.GetInt64(1);
                // A NULL name is stored under the key "", so it shares a slot with names that
                // really are empty.
                string name = reader.IsDBNull(2) ? "" : reader.GetString(2);
                // The ordinal comparer makes "Docs" and "docs" separate keys.
                if (!result.TryGetValue(categoryId, out Dictionary<string, (long, string)>? byName))
                { byName = new Dictionary<string, (long, string)>(StringComparer.Ordinal); result[categoryId] = byName; }
                if (byName.ContainsKey(name)) continue;
                string normalUrl = "";
                // Only live rows get a normalized URL. Deleted rows keep "", which lets callers
                // tell them apart by an empty URL.
                if (reader.GetInt64(3) == 0 && !reader.IsDBNull(4)) BookmarkUrlHelper.TryNormalize(reader.GetString(4), out normalUrl, out _);
                byName[name] = (reader.GetInt64(0), normalUrl);
            }
            return result;
        }

        /// <summary>
        /// Returns one more than the highest wl_index in the category, counting deleted rows as
        /// well. COALESCE to -1 makes an empty category start at 0. Example: indexes 0, 1 and 4
        /// give 5. Move, by contrast, counts only live links in the target.
        /// </summary>
        public long GetNextIndex(int userId, long categoryId, SqliteTransaction transaction)
        {
            using SqliteCommand cmd = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "SELECT COALESCE(MAX(wl_index),-1)+1 FROM WebsiteLinks WHERE wl_user_id=@userId AND wl_category_id=@categoryId";
            cmd.Parameters.AddWithValue("@userId", userId); cmd.Parameters.AddWithValue("@categoryId", categoryId);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Inserts a live, visible link with an empty icon and description and zero clicks. The
        /// trailing SELECT last_insert_rowid() runs on the same connection right after the INSERT,
        /// so ExecuteScalar returns the new row's id.
        /// </summary>
        public long InsertImportedBookmark(int userId, long categoryId, string name, string url, long index, SqliteTransaction transaction)
        {
            using SqliteCommand cmd = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"INSERT INTO WebsiteLinks(wl_category_id,wl_user_id,wl_name,wl_url,wl_icon,wl_descr,wl_deleted,wl_click_times,wl_index,wl_first_letters,wl_show)
VALUES(@categoryId,@userId,@name,@url,'','',0,0,@index,@letters,1);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@userId", userId); cmd.Parameters.AddWithValue("@categoryId", categoryId);
            cmd.Parameters.AddWithValue("@name", name); cmd.Parameters.AddWithValue("@url", url);
            cmd.Parameters.AddWithValue("@index", index); cmd.Parameters.AddWithValue("@letters", new StringManage().GetFirstLetters(name));
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Works like InsertImportedBookmark, but takes the name, URL, icon and description from
        /// the remote model and sets account and password hint to empty strings. The new rowid is
        /// returned the same way.
        /// </summary>
        internal long InsertForDatasource(int userId, long categoryId,
            WebsiteDatasourceRemoteLinkModel mWebsiteDatasourceRemoteLinkModel,
            long index, Microsoft.Data.Sqlite.SqliteTransaction mSqliteTransaction)
        {
            using var mSqliteCommand = (mSqliteTransaction.Connection
                ?? throw new System.InvalidOperationException("导入事务已经结束。")).CreateCommand();
            mSqliteCommand.Transaction = mSqliteTransaction;
            mSqliteCommand.CommandText = @"INSERT INTO WebsiteLinks(wl_category_id,wl_user_id,wl_name,wl_first_letters,wl_url,wl_icon,wl_descr,wl_account,wl_password_hint,wl_deleted,wl_click_times,wl_index,wl_show)
VALUES(@CategoryId,@UserId,@Name,@FirstLetters,@Url,@Icon,@Description,'','',0,0,@Index,1);
SELECT last_insert_rowid();";
            mSqliteCommand.Parameters.AddWithValue("@CategoryId", categoryId);
            mSqliteCommand.Parameters.AddWithValue("@UserId", userId);
            mSqliteCommand.Parameters.AddWithValue("@Name", mWebsiteDatasourceRemoteLinkModel.Name);
            mSqliteCommand.Parameters.AddWithValue("@FirstLetters", new StringManage().GetFirstLetters(mWebsiteDatasourceRemoteLinkModel.Name));
            mSqliteCommand.Parameters.AddWithValue("@Url", mWebsiteDatasourceRemoteLinkModel.Url);
            mSqliteCommand.Parameters.AddWithValue("@Icon", mWebsiteDatasourceRemoteLinkModel.Icon);
            mSqliteCommand.Parameters.AddWithValue("@Description", mWebsiteDatasourceRemoteLinkModel.Description);
            mSqliteCommand.Parameters.AddWithValue("@Index", index);
            return Convert.ToInt64(mSqliteCommand.ExecuteScalar());
        }

        /// <summary>
        /// Revives the link if it was deleted and overwrites its name, URL, description and
        /// initials. Category, index and wl_show are left as they are. The row must already sit in
        /// categoryId and belong to userId, and the return value is the number of rows changed.
        /// </summary>
        public int UpdateImportedBookmark(long linkId, int userId, long categoryId, string name, string url, string description, SqliteTransaction transaction)
        {
            using SqliteCommand cmd = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"UPDATE WebsiteLinks
SET wl_deleted=0,wl_name=@name,wl_url=@url,wl_descr=@description,wl_first_letters=@letters
WHERE wl_id=@linkId AND wl_user_id=@userId AND wl_category_id=@categoryId";
            cmd.Parameters.AddWithValue("@linkId", linkId); cmd.Parameters.AddWithValue("@userId", userId); cmd.Parameters.AddWithValue("@categoryId", categoryId);
            cmd.Parameters.AddWithValue("@name", name); cmd.Parameters.AddWithValue("@url", url); cmd.Parameters.AddWithValue("@description", description);
            cmd.Parameters.AddWithValue("@letters", new StringManage().GetFirstLetters(name));
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The helper is used by all non-transaction methods. GetDatasourceWebsiteScopes also reads
        /// its _connectionString to open a separate connection.
        /// </summary>
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// Only the methods that build SQL by concatenation use this field. The transaction methods
        /// and Move write the table name literally.
        /// </summary>
        private string TableName = "WebsiteLinks";
        /// <summary>
        /// 构造函数
        /// </summary>
        public WebsiteLinksDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }
        /// <summary>
        /// 插入
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public int Insert(WebsiteLinksModel m, WebsiteLinksRequest? request = null)
        {
            // Initials come from m.wl_name. wl_deleted, wl_show and wl_click_times are not in the
            // dictionary, so this method does not set them.
            var mStringManage = new StringManage();
            string firstLetters = mStringManage.GetFirstLetters(m.wl_name);
            var parameters = new Dictionary<string, object>
            {
                {"wl_category_id", m.wl_category_id},
                {"wl_user_id", m.wl_user_id},
                {"wl_name", m.wl_name},
                {"wl_first_letters", firstLetters},
                {"wl_url", m.wl_url},
                {"wl_icon", m.wl_icon},
                {"wl_descr", m.wl_descr},
                {"wl_index", m.wl_index}
            };
            // With a request, account and password hint are trimmed, and null becomes "". Example:
            // " bob " is stored as "bob". Without a request both are stored as "".
            if (request is not null)
            {
                parameters.Add("wl_account", request.account?.Trim() ?? "");
                parameters.Add("wl_password_hint", request.password_hint?.Trim() ?? "");
            }
            else
            {
                parameters.Add("wl_account", "");
                parameters.Add("wl_password_hint", "");
            }
            return this.dataHelper.InsertRecord(this.TableName, parameters);
        }

        /// <summary>
        /// 把链接从旧分类迁移到目标分类末尾。
        /// </summary>
        public int Move(int linkId, int userId, int categoryId)
        {
            var parameters = new Dictionary<string, object>
            {
                {"linkId", linkId},
                {"userId", userId},
                {"categoryId", categoryId}
            };
            // Appends the link to the end of the target category: its new index is the highest
            // live index there plus 1, or 0 when the target has no live links. Example: live
            // indexes 0 and 2 in the target give 3. The row changes only if the link is live,
            // owned by userId and not already in the target, so moving to the same category
            // returns 0. Both the source and destination categories must also belong to userId.
            const string sql = @"UPDATE WebsiteLinks
SET wl_category_id=@categoryId,
    wl_index=(SELECT COALESCE(MAX(target.wl_index), -1)+1 FROM WebsiteLinks target
              WHERE target.wl_category_id=@categoryId AND target.wl_user_id=@userId AND target.wl_deleted=0)
WHERE wl_id=@linkId AND wl_user_id=@userId AND wl_deleted=0 AND wl_category_id<>@categoryId
  AND EXISTS (SELECT 1 FROM WebsiteCategories source WHERE source.wc_id=WebsiteLinks.wl_category_id AND source.wc_user_id=@userId)
  AND EXISTS (SELECT 1 FROM WebsiteCategories destination WHERE destination.wc_id=@categoryId AND destination.wc_user_id=@userId)";
            return this.dataHelper.UpdateRecords(parameters, sql);
        }
        /// <summary>
        /// 更新排序
        /// </summary>
        /// <returns></returns>
        public int UpdateSort(int wl_user_id, int wl_id, int wl_index)
        {
            // Writes only wl_index and does not check wl_deleted. Callers that reorder must send
            // each link's new index themselves, because nothing here shifts other links.
            var parameters = new Dictionary<string, object>
            {
                {"wl_id", wl_id},
                {"wl_user_id", wl_user_id},
                {"wl_index", wl_index}
            };
            //影响1行，说明更新成功，返回为1；影响0行，说明更新失败，返回为0
            string sql = "update " + this.TableName + " set wl_index=@wl_index where wl_id=@wl_id and wl_user_id=@wl_user_id";//只能修改自己的
            return this.dataHelper.UpdateRecords(parameters, sql);
        }
        /// <summary>
        /// 编辑/修改
        /// </summary>
        /// <param name="wl_id"></param>
        /// <returns></returns>
        public int Change(int wl_id, int wl_user_id, int wl_category_id, string wl_name, WebsiteLinksRequest request)
        {
            // The initials are computed from request.name, while wl_name is taken from the
            // separate argument. When the two differ, the stored initials follow request.name.
            var mStringManage = new StringManage();
            string firstLetters = mStringManage.GetFirstLetters(request.name);
            var parameters = new Dictionary<string, object>
            {
                { "wl_id", wl_id },
                { "wl_user_id", wl_user_id },
                { "wl_name", wl_name},
                {"wl_url",request.url},
                {"wl_descr",request.descr},
                {"wl_first_letters",firstLetters},
                {"wl_account", request.account?.Trim() ?? ""},
                {"wl_password_hint", request.password_hint?.Trim() ?? ""}
            };

            //影响1行，说明更新成功，返回为1；影响0行，说明更新失败，返回为0
            string sql = "update " + this.TableName + " set wl_deleted=0,wl_name=@wl_name,wl_url=@wl_url,wl_descr=@wl_descr,wl_first_letters=@wl_first_letters,wl_account=@wl_account,wl_password_hint=@wl_password_hint where wl_id=@wl_id and wl_user_id=@wl_user_id";//只能修改自己的
            // This also sets wl_deleted=0, so editing a deleted link brings it back. Category and
            // index are not changed.
            return this.dataHelper.UpdateRecords(parameters, sql);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="wl_id"></param>
        /// <returns></returns>
        public int Del(int wl_id, int wl_user_id)
        {
            var parameters = new Dictionary<string, object>
            {
                { "wl_id", wl_id },
                { "wl_user_id", wl_user_id }
            };

            //影响1行，说明更新成功，返回为1；影响0行，说明更新失败，返回为0
            string sql = "update " + this.TableName + " set wl_deleted=1  where wl_id=@wl_id and wl_user_id=@wl_user_id";//只能修改自己的
            // The row stays in the table, so GetImportNameRecords and the name-based GetModel can
            // still find it and revive it later.
            return this.dataHelper.UpdateRecords(parameters, sql);
        }
        /// <summary>
        /// 根据职业删除，单个职业对应多个分类，多个分类对应多个链接
        /// </summary>
        /// <param name="job_id"></param>
        /// <returns></returns>
        public int DelWidthJobId(int job_id, int wl_user_id)
        {
            // Soft-deletes this user's links in every category whose wc_job_id matches. The
            // category subquery is not filtered by user; the outer wl_user_id check limits which
            // links change. The count returned can be larger than 1.
            var parameters = new Dictionary<string, object>
            {
                { "job_id", job_id },
                { "wl_user_id", wl_user_id }
            };

            //影响行数大于0，说明更新成功；影响0行，说明更新失败，返回为0
            string sql = "update " + this.TableName + " set wl_deleted=1  where wl_category_id  in (select wc_id from WebsiteCategories where wc_job_id=@job_id)  and wl_user_id=@wl_user_id";//只能修改自己的
            return this.dataHelper.UpdateRecords(parameters, sql);
        }
        /// <summary>
        /// 根据类别删除
        /// </summary>
        /// <param name="wl_category_id"></param>
        /// <param name="wl_user_id"></param>
        /// <returns></returns>
        public int DelWidthCatId(int wl_category_id, int wl_user_id)
        {
            // Returns the number of this user's links flagged, which is 0 when the category holds
            // none.
            var parameters = new Dictionary<string, object>
            {
                { "wl_category_id", wl_category_id },
                { "wl_user_id", wl_user_id }
            };

            //影响行数大于0，说明更新成功；影响0行，说明更新失败，返回为0
            string sql = "update " + this.TableName + " set wl_deleted=1  where wl_category_id=@wl_category_id  and wl_user_id=@wl_user_id";//只能修改自己的
            return this.dataHelper.UpdateRecords(parameters, sql);
        }

        /// <summary>返回职业链接作用域内的规范化网址。</summary>
        public HashSet<(string JobName, string CategoryTitle, string NormalUrl)> GetDatasourceWebsiteScopes(int userId)
        {
            // Opens its own connection from the helper's connection string instead of joining a
            // caller's transaction, and disposes it when the method returns.
            var result = new HashSet<(string, string, string)>();
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(this.dataHelper._connectionString); connection.Open();
            using var command = connection.CreateCommand();
            // ImportJobs keeps one job per name, the one with the lowest j_id. ImportCategories
            // keeps, within that job, one category per title, again the lowest wc_id. Only live
            // links in those categories are read. Example: jobs named "Dev" with ids 4 and 7 mean
            // that links under job 7's categories are ignored.
            command.CommandText = @"WITH ImportJobs AS (
    SELECT MIN(j_id) AS JobId, j_name AS JobName
    FROM Jobs WHERE j_user_id=@UserId GROUP BY j_name
), ImportCategories AS (
    SELECT MIN(c.wc_id) AS CategoryId, j.JobName, c.wc_title AS CategoryTitle
    FROM WebsiteCategories c INNER JOIN ImportJobs j ON c.wc_job_id=j.JobId
    WHERE c.wc_user_id=@UserId
    GROUP BY j.JobId, j.JobName, c.wc_title
)
SELECT c.JobName, c.CategoryTitle, l.wl_url
FROM WebsiteLinks l INNER JOIN ImportCategories c ON l.wl_category_id=c.CategoryId
WHERE l.wl_user_id=@UserId AND l.wl_deleted=0";
            command.Parameters.AddWithValue("@UserId", userId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // NULL or unnormalizable URLs are skipped. The HashSet stores each (job, category,
                // URL) triple once, even when several links share it.
                if (reader["wl_url"] != DBNull.Value && BookmarkUrlHelper.TryNormalize(reader["wl_url"].ToString(), out var normal, out _))
                {
                    string job = reader["JobName"].ToString()!;
                    string category = reader["CategoryTitle"].ToString()!;
                    result.Add((job, category, normal));
                }
            }
            return result;
        }
        /// <summary>
        /// 获取最大INDEX对应的链接
        /// </summary>
        /// <param name="wl_category_id"></param>
        public Int32 GetMaxIndex(Int32 wl_category_id)
        {
            // Returns the wl_index of the highest-indexed row in the category, with lower wl_id
            // breaking ties. It returns 0 when there is no row, which is the same as a category
            // whose top index is 0. It checks neither user nor wl_deleted.
            int index = 0;
            var parameters = new Dictionary<string, object>
            {
                {"wl_category_id",wl_category_id}
            };
            string sql = "SELECT * FROM "+this.TableName+" where wl_category_id=@wl_category_id  " +
                "ORDER BY wl_index DESC, wl_id ASC LIMIT 1";
            DataTable table = this.dataHelper.QueryRecords(sql, parameters);
            if (table.Rows.Count > 0)
            {
                // A NULL wl_index becomes "" through ToString, and Convert.ToInt32 then throws
                // FormatException.
                index = Convert.ToInt32(table.Rows[0]["wl_index"].ToString());
            }
            return index;
        }
        /// <summary>
        /// 返回时间最新的一个对象
        /// </summary>
        /// <returns></returns>
        public WebsiteLinksModel GetTop1Model(int wl_user_id, int wl_category_id)
        {
            // Takes the row with the highest wl_id, deleted or not, and returns null when there is
            // none. The model leaves account, password hint and description unset.
            var parameters = new Dictionary<string, object>
            {
                { "wl_user_id", wl_user_id },
                { "wl_category_id", wl_category_id }
            };
            string whereSql = "wl_user_id=@wl_user_id and wl_category_id=@wl_category_id order by wl_id desc";
            DataTable table = this.dataHelper.QueryTop1Record(TableName, whereSql, parameters);
            if (table.Rows.Count > 0)
            {
                return new WebsiteLinksModel
                {
                    wl_id = table.Rows[0]["wl_id"].ToString(),
                    wl_category_id = table.Rows[0]["wl_category_id"].ToString(),
                    wl_user_id = table.Rows[0]["wl_user_id"].ToString(),
                    wl_name = table.Rows[0]["wl_name"].ToString(),
                    wl_url = table.Rows[0]["wl_url"].ToString(),
                    wl_icon = table.Rows[0]["wl_icon"].ToString()
                };
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// 获取对象
        /// </summary>
        /// <returns></returns>
        public WebsiteLinksModel GetModel(int wl_id)
        {
            // Looks the link up by id alone, with no owner or deleted check, and returns null when
            // the id is absent.
            var parameters = new Dictionary<string, object>
            {
                { "wl_id", wl_id }
            };
            DataTable table = this.dataHelper.QueryTop1Record(TableName, "wl_id=@wl_id", parameters);
            if (table.Rows.Count > 0)
            {
                WebsiteLinksModel mWebsiteLinksModel = new WebsiteLinksModel();
                mWebsiteLinksModel.wl_id = table.Rows[0]["wl_id"].ToString();
                mWebsiteLinksModel.wl_category_id = table.Rows[0]["wl_category_id"].ToString();
                mWebsiteLinksModel.wl_user_id = table.Rows[0]["wl_user_id"].ToString();
                mWebsiteLinksModel.wl_name = table.Rows[0]["wl_name"].ToString();
                mWebsiteLinksModel.wl_url = table.Rows[0]["wl_url"].ToString();
                mWebsiteLinksModel.wl_icon = table.Rows[0]["wl_icon"].ToString();
                mWebsiteLinksModel.wl_account = table.Rows[0]["wl_account"].ToString();
                mWebsiteLinksModel.wl_password_hint = table.Rows[0]["wl_password_hint"].ToString();
                return mWebsiteLinksModel;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取对象
        /// </summary>
        /// <returns></returns>
        public WebsiteLinksModel GetModel(int wl_id, int wl_user_id)
        {
            // Same lookup as the one-argument GetModel, but the link must belong to wl_user_id.
            // Otherwise the result is null.
            var parameters = new Dictionary<string, object>
            {
                { "wl_id", wl_id },
                { "wl_user_id", wl_user_id }
            };
            string whereSql = "wl_id=@wl_id and wl_user_id=@wl_user_id";
            DataTable table = this.dataHelper.QueryTop1Record(TableName, whereSql, parameters);
            if (table.Rows.Count > 0)
            {
                return new WebsiteLinksModel
                {
                    wl_id = table.Rows[0]["wl_id"].ToString(),
                    wl_category_id = table.Rows[0]["wl_category_id"].ToString(),
                    wl_user_id = table.Rows[0]["wl_user_id"].ToString(),
                    wl_name = table.Rows[0]["wl_name"].ToString(),
                    wl_url = table.Rows[0]["wl_url"].ToString(),
                    wl_icon = table.Rows[0]["wl_icon"].ToString(),
                    wl_account = table.Rows[0]["wl_account"].ToString(),
                    wl_password_hint = table.Rows[0]["wl_password_hint"].ToString()
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 根据多个条件查询一行数据
        /// </summary>
        /// <returns></returns>
        public WebsiteLinksModel GetModel(string wl_name, int wl_category_id, int wl_user_id)
        {
            // Exact name match within one category. The model has no wl_deleted field, so a caller
            // cannot tell whether the link it got back is deleted.
            var parameters = new Dictionary<string, object>
            {
                { "wl_user_id", wl_user_id },
                { "wl_name", wl_name },
                { "wl_category_id", wl_category_id }
            };
            string whereSql = "wl_user_id=@wl_user_id and wl_name=@wl_name and wl_category_id=@wl_category_id order by wl_deleted asc,wl_id asc";//先查未删除，再按ID升序
            DataTable table = this.dataHelper.QueryTop1Record(TableName, whereSql, parameters);
            if (table.Rows.Count > 0)
            {
                return new WebsiteLinksModel
                {
                    wl_id = table.Rows[0]["wl_id"].ToString(),
                    wl_category_id = table.Rows[0]["wl_category_id"].ToString(),
                    wl_user_id = table.Rows[0]["wl_user_id"].ToString(),
                    wl_name = table.Rows[0]["wl_name"].ToString(),
                    wl_url = table.Rows[0]["wl_url"].ToString(),
                    wl_icon = table.Rows[0]["wl_icon"].ToString(),
                    wl_account = table.Rows[0]["wl_account"].ToString(),
                    wl_password_hint = table.Rows[0]["wl_password_hint"].ToString()
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 方案二 好用 速度快 // 只读取一次数据库，所有处理都在内存中进行
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public List<WebsiteLinksModel> GetListByJob(int userId, int jobId)
        {
            // One join reads every live link of the job whose link and category both belong to
            // userId. Ordering by index and then id runs across all categories, so links from
            // different categories interleave, and callers group them by wl_category_id.
            string sql = @"SELECT links.wl_id, links.wl_category_id, links.wl_user_id, links.wl_name, links.wl_url,
                links.wl_icon, links.wl_descr, links.wl_account, links.wl_password_hint, links.wl_index
                FROM WebsiteLinks AS links INNER JOIN WebsiteCategories AS categories ON categories.wc_id = links.wl_category_id
                WHERE links.wl_deleted = 0 AND links.wl_user_id = @userId AND categories.wc_user_id = @userId
                AND categories.wc_job_id = @jobId ORDER BY links.wl_index ASC, links.wl_id ASC";

            var parameters = new Dictionary<string, object>
            {
                {"userId", userId}, {"jobId", jobId}
            };

            DataTable table = this.dataHelper.QueryRecords(sql, parameters);
            var websiteLinksList = new List<WebsiteLinksModel>();

            foreach (DataRow row in table.Rows)
            {
                // Convert.ToInt32 throws InvalidCastException if wl_index is NULL, which stops the
                // whole list.
                var websiteLink = new WebsiteLinksModel
                {
                    wl_id = row["wl_id"].ToString(),
                    wl_category_id = row["wl_category_id"].ToString(),
                    wl_user_id = row["wl_user_id"].ToString(),
                    wl_name = row["wl_name"].ToString(),
                    wl_url = row["wl_url"].ToString(),
                    wl_icon = row["wl_icon"].ToString(),
                    wl_descr = row["wl_descr"].ToString(),
                    wl_account = row["wl_account"].ToString(),
                    wl_password_hint = row["wl_password_hint"].ToString(),
                    wl_index = Convert.ToInt32(row["wl_index"])
                };
                websiteLinksList.Add(websiteLink);
            }

            return websiteLinksList;
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <returns></returns>
        public List<WebsiteLinksModel> GetList(int wl_user_id, int wl_category_id)
        {
            var parameters = new Dictionary<string, object>
            {
                { "wl_user_id", wl_user_id },
                { "wl_category_id", wl_category_id }
            };
            // Live links of one category in index order. wl_index is not copied into the models,
            // so the list order is the only sort information they carry.
            string whereSql = "wl_deleted=0 and wl_category_id=@wl_category_id and  wl_user_id=@wl_user_id order by wl_index asc";
            DataTable table = this.dataHelper.QueryRecords(TableName, whereSql, parameters);

            var websiteLinksList = new List<WebsiteLinksModel>();
            if (table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    WebsiteLinksModel mWebsiteLinksModel = new WebsiteLinksModel();
                    mWebsiteLinksModel.wl_id = table.Rows[i]["wl_id"].ToString();
                    mWebsiteLinksModel.wl_category_id = table.Rows[i]["wl_category_id"].ToString();
                    mWebsiteLinksModel.wl_user_id = table.Rows[i]["wl_user_id"].ToString();
                    mWebsiteLinksModel.wl_name = table.Rows[i]["wl_name"].ToString();
                    mWebsiteLinksModel.wl_url = table.Rows[i]["wl_url"].ToString();
                    mWebsiteLinksModel.wl_icon = table.Rows[i]["wl_icon"].ToString();
                    mWebsiteLinksModel.wl_descr = table.Rows[i]["wl_descr"].ToString();
                    mWebsiteLinksModel.wl_account = table.Rows[i]["wl_account"].ToString();
                    mWebsiteLinksModel.wl_password_hint = table.Rows[i]["wl_password_hint"].ToString();
                    websiteLinksList.Add(mWebsiteLinksModel);
                }
            }
            return websiteLinksList;
        }
        /// <summary>
        /// 获取列表（用户所有链接）
        /// </summary>
        /// <param name="wl_user_id"></param>
        /// <returns></returns>
        public List<WebsiteLinksModel> GetList(int wl_user_id)
        {
            var parameters = new Dictionary<string, object>
            {
                { "wl_user_id", wl_user_id }
            };
            // All live links of the user, sorted by index alone, so indexes from different
            // categories interleave. As in the other GetList, wl_index is not filled in.
            string whereSql = "wl_deleted=0 and wl_user_id=@wl_user_id order by wl_index asc";
            DataTable table = this.dataHelper.QueryRecords(TableName, whereSql, parameters);

            var websiteLinksList = new List<WebsiteLinksModel>();
            if (table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    WebsiteLinksModel mWebsiteLinksModel = new WebsiteLinksModel();
                    mWebsiteLinksModel.wl_id = table.Rows[i]["wl_id"].ToString();
                    mWebsiteLinksModel.wl_category_id = table.Rows[i]["wl_category_id"].ToString();
                    mWebsiteLinksModel.wl_user_id = table.Rows[i]["wl_user_id"].ToString();
                    mWebsiteLinksModel.wl_name = table.Rows[i]["wl_name"].ToString();
                    mWebsiteLinksModel.wl_url = table.Rows[i]["wl_url"].ToString();
                    mWebsiteLinksModel.wl_icon = table.Rows[i]["wl_icon"].ToString();
                    mWebsiteLinksModel.wl_descr = table.Rows[i]["wl_descr"].ToString();
                    mWebsiteLinksModel.wl_account = table.Rows[i]["wl_account"].ToString();
                    mWebsiteLinksModel.wl_password_hint = table.Rows[i]["wl_password_hint"].ToString();
                    websiteLinksList.Add(mWebsiteLinksModel);
                }
            }
            return websiteLinksList;
        }
    }
}
