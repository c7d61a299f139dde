using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 简历（职业）数据访问类
    /// </summary>
    public class JobsDAL
    {
        DataHelper20251029 dataHelper;
        private string TableName = "Jobs";

        public JobsDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// 获取用户的最大排序号，没有记录时为0
        /// </summary>
        public int GetMaxIndex(int j_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_user_id", j_user_id);
            DataTable dataTable = dataHelper.QueryRecords("SELECT COALESCE(MAX(j_index),0) AS max_index FROM " + TableName + " where j_user_id=@j_user_id", parameters);
            return Convert.ToInt32(dataTable.Rows[0]["max_index"]);
        }

        /// <summary>
        /// 插入数据
        /// </summary>
        public int Insert(JobsModel m)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_user_id", m.j_user_id);
            parameters.Add("j_name", m.j_name);
            parameters.Add("j_index", m.j_index);
            return dataHelper.InsertRecord(TableName, parameters);
        }

        /// <summary>
        /// 修改名称
        /// </summary>
        public int Change(int j_user_id, string j_name, int j_id)
        {
            Dictionary<string, object> setParameters = new();
            setParameters.Add("j_name", j_name);
            Dictionary<string, object> whereValues = new();
            whereValues.Add("j_id", j_id);
            whereValues.Add("j_user_id", j_user_id);
            return dataHelper.UpdateRecords(TableName, setParameters, whereValues, "j_id=@j_id and j_user_id=@j_user_id");
        }

        /// <summary>
        /// 修改排序
        /// </summary>
        public int UpdateSort(int j_user_id, int j_id, int j_index)
        {
            Dictionary<string, object> setParameters = new();
            setParameters.Add("j_index", j_index);
            Dictionary<string, object> whereValues = new();
            whereValues.Add("j_id", j_id);
            whereValues.Add("j_user_id", j_user_id);
            return dataHelper.UpdateRecords(TableName, setParameters, whereValues, "j_id=@j_id and j_user_id=@j_user_id");
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public int Del(int j_id)
        {
            Dictionary<string, object> whereValues = new();
            whereValues.Add("j_id", j_id);
            return dataHelper.DeleteRecords(TableName, "j_id=@j_id", whereValues);
        }

        /// <summary>
        /// 获得数据实体，不存在时为null
        /// </summary>
        public JobsModel GetModel(int j_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_id", j_id);
            return ReadModel(dataHelper.QueryTop1Record(TableName, "j_id=@j_id", parameters));
        }

        /// <summary>
        /// 按名称获得用户的数据实体，不存在时为null
        /// </summary>
        public JobsModel GetModel(string j_name, int j_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_name", j_name);
            parameters.Add("j_user_id", j_user_id);
            return ReadModel(dataHelper.QueryTop1Record(TableName, "j_name=@j_name and j_user_id=@j_user_id", parameters));
        }

        /// <summary>
        /// 获取用户的列表，按排序号
        /// </summary>
        public List<JobsModel> GetList(int j_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_user_id", j_user_id);
            DataTable dataTable = dataHelper.QueryRecords("SELECT * FROM " + TableName + " where j_user_id=@j_user_id ORDER BY j_index ASC, j_id ASC", parameters);
            List<JobsModel> list = new List<JobsModel>();
            foreach (DataRow row in dataTable.Rows)
            {
                list.Add(ReadRow(row));
            }
            return list;
        }

        /// <summary>
        /// 在导入事务内按名称查找或创建简历，名称完全相同才算已有
        /// </summary>
        internal (long JobId, bool Created) GetOrCreateForDatasource(int userId, string name, int index, SqliteTransaction mSqliteTransaction)
        {
            using SqliteCommand selectCommand = (mSqliteTransaction.Connection ?? throw new InvalidOperationException("导入事务已经结束。")).CreateCommand();
            selectCommand.Transaction = mSqliteTransaction;
            selectCommand.CommandText = "SELECT j_id FROM Jobs WHERE j_user_id=@UserId AND j_name=@Name ORDER BY j_id LIMIT 1";
            selectCommand.Parameters.AddWithValue("@UserId", userId);
            selectCommand.Parameters.AddWithValue("@Name", name);
            object existing = selectCommand.ExecuteScalar();
            if (existing != null && existing != DBNull.Value)
            {
                return (Convert.ToInt64(existing), false);
            }

            using SqliteCommand insertCommand = mSqliteTransaction.Connection.CreateCommand();
            insertCommand.Transaction = mSqliteTransaction;
            insertCommand.CommandText = "INSERT INTO Jobs(j_user_id,j_name,j_index,j_show) VALUES(@UserId,@Name,@Index,1); SELECT last_insert_rowid();";
            insertCommand.Parameters.AddWithValue("@UserId", userId);
            insertCommand.Parameters.AddWithValue("@Name", name);
            insertCommand.Parameters.AddWithValue("@Index", index);
            return (Convert.ToInt64(insertCommand.ExecuteScalar()), true);
        }

        private static JobsModel ReadModel(DataTable dataTable)
        {
            return dataTable.Rows.Count > 0 ? ReadRow(dataTable.Rows[0]) : null;
        }

        private static JobsModel ReadRow(DataRow row)
        {
            JobsModel model = new JobsModel();
            model.j_id = Convert.ToInt32(row["j_id"]);
            model.j_user_id = Convert.ToInt32(row["j_user_id"]);
            model.j_name = row["j_name"].ToString();
            model.j_index = Convert.ToInt32(row["j_index"]);
            model.j_show = row["j_show"].ToString();
            return model;
        }
    }
}
