/*
 * Reads and writes the WebsiteCategories table in two ways. Some methods take the caller's
 * SqliteTransaction and create their commands on its connection, so an import's lookups and
 * inserts commit or roll back together. The other methods go through the shared data helper using
 * TableName, and they take no transaction. Rows with wc_job_id 0 serve as the user's home
 * top-level categories, and wc_index sets their order.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using System.Threading;
using CalteTra.Model;
using System.Collections.Generic;

namespace CalteTra.DAL
{
    /// <summary>
    /// 导航分类数据访问类
    /// </summary>
    public class WebsiteCategoriesDAL
    {
        /// <summary>
        /// The helper used by every method that does not take a transaction.
        /// </summary>
        DataHelper20251029 dataHelper;
        /// <summary>
        /// Only the helper-based methods build SQL from this field; the transaction-bound methods
        /// write the table name out in their SQL.
        /// </summary>
        private string TableName = "WebsiteCategories";

        /// <summary>
        /// 构造函数
        /// </summary>
        public WebsiteCategoriesDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// 获取能力卡导入需要的当前用户全部分类ID和当前作用域。
        /// </summary>
        public Dictionary<long, long> GetImportCategoryScopes(int userId, SqliteTransaction transaction, CancellationToken cancellationToken)
        {
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT wc_id,wc_job_id FROM WebsiteCategories WHERE wc_user_id=@userId";
            command.Parameters.AddWithValue("@userId", userId);
            Dictionary<long, long> scopes = new();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Add, unlike the TryAdd used further down, throws if the same wc_id were read
                // twice.
                scopes.Add(reader.GetInt64(0), reader.GetInt64(1));
            }
            return scopes;
        }

        /// <summary>
        /// 获取用户的主页顶级分类标题与数据库ID映射。
        /// </summary>
        public Dictionary<string, long> GetHomeCategoryIds(int userId, SqliteTransaction transaction, CancellationToken cancellationToken)
        {
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT wc_id,wc_title FROM WebsiteCategories WHERE wc_user_id=@userId AND wc_job_id=0 ORDER BY wc_id";
            command.Parameters.AddWithValue("@userId", userId);
            // 按标题归一化，重复标题保持第一个数据库ID作为归属目标。
            Dictionary<string, long> result = new(StringComparer.Ordinal);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Keys are trimmed and compared ordinally, so "Tools " and "Tools" share one key
                // while "tools" gets its own. With rows (3, " Tools") and (7, "Tools"), the map
                // holds "Tools" → 3, because ORDER BY wc_id delivers id 3 first.
                result.TryAdd(reader.GetString(1).Trim(), reader.GetInt64(0));
            }
            return result;
        }

        /// <summary>
        /// 获取主页下一个顶级分类排序号。
        /// </summary>
        public long GetNextHomeIndex(int userId, SqliteTransaction transaction)
        {
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT COALESCE(MAX(wc_index),-1)+1 FROM WebsiteCategories WHERE wc_user_id=@userId AND wc_job_id=0";
            command.Parameters.AddWithValue("@userId", userId);
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// 在导入事务内插入主页顶级分类。
        /// </summary>
        public long InsertHomeCategory(int userId, string name, long index, SqliteTransaction transaction)
        {
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO WebsiteCategories(wc_job_id,wc_user_id,wc_title,wc_sub_title,wc_is_top_menu,wc_index,wc_show) VALUES(0,@userId,@name,'',0,@index,1); SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@name", name);
            command.Parameters.AddWithValue("@index", index);
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// 获取指定简历的最大排序号
        /// </summary>
        public int GetMaxIndex(int wc_job_id)
        {
            int result = 0;
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_job_id", wc_job_id);
            string query = "SELECT * FROM " + TableName + " where wc_job_id=@wc_job_id" +
                "   ORDER BY wc_index DESC, wc_id ASC LIMIT 1";
            DataTable dataTable = dataHelper.QueryRecords(query, parameters);
            if (dataTable.Rows.Count > 0)
            {
                result = Convert.ToInt32(dataTable.Rows[0]["wc_index"].ToString());
            }
            return result;
        }

        /// <summary>
        /// 插入数据
        /// </summary>
        public int Insert(WebsiteCategoriesModel m)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_job_id", m.wc_job_id);
            parameters.Add("wc_user_id", m.wc_user_id);
            parameters.Add("wc_title", m.wc_title);
            parameters.Add("wc_sub_title", m.wc_sub_title);
            parameters.Add("wc_is_top_menu", m.wc_is_top_menu);
            parameters.Add("wc_index", m.wc_index);
            int affect = dataHelper.InsertRecord(TableName, parameters);
            return affect;
        }

        /// <summary>
        /// 修改数据
        /// </summary>
        public int Change(int wc_user_id, WebsiteCategoriesRequest m)
        {
            Dictionary<string, object> setParameters = new();
            setParameters.Add("wc_title", m.title);
            setParameters.Add("wc_is_top_menu", m.is_top_menu);

            Dictionary<string, object> whereValues = new();
            whereValues.Add("wc_id", m.Id);
            whereValues.Add("wc_user_id", wc_user_id);

            int affect = dataHelper.UpdateRecords(TableName, setParameters, whereValues, "wc_id=@wc_id and wc_user_id=@wc_user_id");
            return affect;
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public int Del(int wc_id, int wc_user_id)
        {
            int affect = dataHelper.DeleteRecords(TableName, "wc_id=" + wc_id.ToString() + " and wc_user_id=" + wc_user_id.ToString());
            return affect;
        }

        /// <summary>
        /// 删除数据 根据简历Id
        /// </summary>
        public int DelWidthJobId(int wc_job_id, int wc_user_id)
        {
            int affect = dataHelper.DeleteRecords(TableName,
                "wc_job_id=" + wc_job_id.ToString() + " and wc_user_id=" + wc_user_id.ToString());
            return affect;
        }

        /// <summary>
        /// 在同一个 SQLite 事务连接上查找或创建能力卡导入的顶级分类。
        /// 这里不调用现有 Insert，因为 Insert 会创建并释放自己的连接，
        /// 无法加入导入事务。
        /// </summary>
        internal (long CategoryId, bool Created) GetOrCreateForDatasource(
            int userId,
            long jobId,
            string title,
            string subTitle,
            bool isTopMenu,
            int index,
            SqliteTransaction mSqliteTransaction)
        {
            using SqliteCommand selectCommand = (mSqliteTransaction.Connection ?? throw new InvalidOperationException("导入事务已经结束。")).CreateCommand();
            selectCommand.Transaction = mSqliteTransaction;
            selectCommand.CommandText = "SELECT wc_id FROM WebsiteCategories WHERE wc_user_id=@UserId AND wc_job_id=@JobId AND wc_title=@Title ORDER BY wc_id LIMIT 1";
            selectCommand.Parameters.AddWithValue("@UserId", userId);
            selectCommand.Parameters.AddWithValue("@JobId", jobId);
            selectCommand.Parameters.AddWithValue("@Title", title);
            object existing = selectCommand.ExecuteScalar();
            // When no row exists, ExecuteScalar returns null; both null and DBNull lead on to the
            // insert.
            if (existing != null && existing != DBNull.Value)
            {
                return (Convert.ToInt64(existing), false);
            }

            using SqliteCommand insertCommand = mSqliteTransaction.Connection.CreateCommand();
            insertCommand.Transaction = mSqliteTransaction;
            insertCommand.CommandText = "INSERT INTO WebsiteCategories(wc_job_id,wc_user_id,wc_title,wc_sub_title,wc_is_top_menu,wc_index,wc_show)\r\nVALUES(@JobId,@UserId,@Title,@SubTitle,@IsTopMenu,@Index,1); SELECT last_insert_rowid();";
            insertCommand.Parameters.AddWithValue("@JobId", jobId);
            insertCommand.Parameters.AddWithValue("@UserId", userId);
            insertCommand.Parameters.AddWithValue("@Title", title);
            insertCommand.Parameters.AddWithValue("@SubTitle", subTitle);
            insertCommand.Parameters.AddWithValue("@IsTopMenu", isTopMenu ? 1 : 0);
            insertCommand.Parameters.AddWithValue("@Index", index);
            return (Convert.ToInt64(insertCommand.ExecuteScalar()), true);
        }

        /// <summary>
        /// 获得数据实体
        /// </summary>
        public WebsiteCategoriesModel GetModel(int wc_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_id", wc_id);
            DataTable dataTable = dataHelper.QueryTop1Record(TableName, "wc_id=@wc_id", parameters);
            WebsiteCategoriesModel model = null;
            if (dataTable.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dataTable.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dataTable.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dataTable.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dataTable.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dataTable.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dataTable.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }

        /// <summary>
        /// 设置排序
        /// </summary>
        public int UpdateSort(int wc_user_id, int wc_id, int wc_index)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_id", wc_id);
            parameters.Add("wc_user_id", wc_user_id);
            parameters.Add("wc_index", wc_index);
            string query = "update " + TableName + " set wc_index=@wc_index where wc_id=@wc_id and  wc_user_id=@wc_user_id";
            int affect = dataHelper.UpdateRecords(parameters, query);
            return affect;
        }

        /// <summary>
        /// 获取最新 按简历分类
        /// </summary>
        public WebsiteCategoriesModel GetTop1Model(int wc_job_id, int wc_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_user_id", wc_user_id);
            parameters.Add("wc_job_id", wc_job_id);
            string condition = "wc_user_id=@wc_user_id and wc_job_id=@wc_job_id order by wc_id desc";
            DataTable dataTable = dataHelper.QueryTop1Record(TableName, condition, parameters);
            WebsiteCategoriesModel model = null;
            if (dataTable.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dataTable.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dataTable.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dataTable.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dataTable.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dataTable.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dataTable.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }

        /// <summary>
        /// 获得数据实体
        /// </summary>
        public WebsiteCategoriesModel GetModel(string wc_title, int wc_job_id, int wc_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_title", wc_title);
            parameters.Add("wc_job_id", wc_job_id);
            parameters.Add("wc_user_id", wc_user_id);
            DataTable dataTable = dataHelper.QueryTop1Record(TableName, "wc_title=@wc_title and wc_job_id=@wc_job_id and wc_user_id=@wc_user_id", parameters);
            WebsiteCategoriesModel model = null;
            if (dataTable.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dataTable.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dataTable.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dataTable.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dataTable.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dataTable.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dataTable.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }

        /// <summary>
        /// 获得数据实体
        /// </summary>
        public WebsiteCategoriesModel GetModel(int wc_id, int wc_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_id", wc_id);
            parameters.Add("wc_user_id", wc_user_id);
            DataTable dataTable = dataHelper.QueryTop1Record(TableName, "wc_id=@wc_id and wc_user_id=@wc_user_id", parameters);
            WebsiteCategoriesModel model = null;
            if (dataTable.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dataTable.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dataTable.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dataTable.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dataTable.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dataTable.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dataTable.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }

        /// <summary>
        /// 获取所有Model
        /// </summary>
        public List<WebsiteCategoriesModel> GetList(int wc_user_id, int wc_job_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_user_id", wc_user_id);
            parameters.Add("wc_job_id", wc_job_id);
            string query = "wc_job_id=@wc_job_id and  wc_user_id=@wc_user_id order by wc_index asc";
            DataTable dataTable = dataHelper.QueryRecords(TableName, query, parameters);
            List<WebsiteCategoriesModel> list = new List<WebsiteCategoriesModel>();
            if (dataTable.Rows.Count > 0)
            {
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    WebsiteCategoriesModel model = new WebsiteCategoriesModel();
                    model.wc_id = dataTable.Rows[i]["wc_id"].ToString();
                    model.wc_job_id = dataTable.Rows[i]["wc_job_id"].ToString();
                    model.wc_user_id = dataTable.Rows[i]["wc_user_id"].ToString();
                    model.wc_title = dataTable.Rows[i]["wc_title"].ToString();
                    model.wc_sub_title = dataTable.Rows[i]["wc_sub_title"].ToString();
                    model.wc_is_top_menu = dataTable.Rows[i]["wc_is_top_menu"].ToString();
                    list.Add(model);
                }
            }
            return list;
        }

        /// <summary>
        /// 获取所有Model
        /// </summary>
        public List<WebsiteCategoriesModel> GetList(int wc_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("wc_user_id", wc_user_id);
            string query = "wc_user_id=@wc_user_id order by wc_index asc";
            DataTable dataTable = dataHelper.QueryRecords(TableName, query, parameters);
            List<WebsiteCategoriesModel> list = new List<WebsiteCategoriesModel>();
            if (dataTable.Rows.Count > 0)
            {
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    WebsiteCategoriesModel model = new WebsiteCategoriesModel();
                    model.wc_id = dataTable.Rows[i]["wc_id"].ToString();
                    model.wc_job_id = dataTable.Rows[i]["wc_job_id"].ToString();
                    model.wc_user_id = dataTable.Rows[i]["wc_user_id"].ToString();
                    model.wc_title = dataTable.Rows[i]["wc_title"].ToString();
                    model.wc_sub_title = dataTable.Rows[i]["wc_sub_title"].ToString();
                    model.wc_is_top_menu = dataTable.Rows[i]["wc_is_top_menu"].ToString();
                    list.Add(model);
                }
            }
            return list;
        }
    }
}
