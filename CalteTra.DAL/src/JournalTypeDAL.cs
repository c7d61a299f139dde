using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 日志分类数据访问类
    /// </summary>
    public class JournalTypeDAL
    {
        DataHelper20251029 dataHelper;
        private string TableName = "JournalType";

        public JournalTypeDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public int Insert(JournalTypeModel m)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("jt_name", m.jt_name);
            parameters.Add("jt_user_id", m.jt_user_id);
            return dataHelper.InsertRecord(TableName, parameters);
        }

        /// <summary>
        /// 只修改名称，按jt_id
        /// </summary>
        public int Change(JournalTypeModel m)
        {
            Dictionary<string, object> setParameters = new();
            setParameters.Add("jt_name", m.jt_name);
            Dictionary<string, object> whereValues = new();
            whereValues.Add("jt_id", m.jt_id);
            return dataHelper.UpdateRecords(TableName, setParameters, whereValues, "jt_id=@jt_id");
        }

        public int Del(int jt_id)
        {
            Dictionary<string, object> whereValues = new();
            whereValues.Add("jt_id", jt_id);
            return dataHelper.DeleteRecords(TableName, "jt_id=@jt_id", whereValues);
        }

        /// <summary>
        /// 获得用户的数据实体，不存在时为null
        /// </summary>
        public JournalTypeModel GetModel(int jt_id, int jt_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("jt_id", jt_id);
            parameters.Add("jt_user_id", jt_user_id);
            DataTable dataTable = dataHelper.QueryTop1Record(TableName, "jt_id=@jt_id and jt_user_id=@jt_user_id", parameters);
            JournalTypeModel model = null;
            if (dataTable.Rows.Count > 0)
            {
                model = new JournalTypeModel();
                model.jt_id = dataTable.Rows[0]["jt_id"].ToString();
                model.jt_name = dataTable.Rows[0]["jt_name"].ToString();
                model.jt_user_id = dataTable.Rows[0]["jt_user_id"].ToString();
            }
            return model;
        }

        /// <summary>
        /// 获取用户的分类列表，带每个分类的日志数
        /// </summary>
        public List<JournalTypeModel> GetList(int jt_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("jt_user_id", jt_user_id);
            string sql = "SELECT jt_id,jt_name,jt_user_id,(SELECT COUNT(1) FROM Journal WHERE j_jt_id=jt_id) AS jt_journal_count FROM " + TableName + " where jt_user_id=@jt_user_id ORDER BY jt_id ASC";
            DataTable dataTable = dataHelper.QueryRecords(sql, parameters);
            List<JournalTypeModel> list = new List<JournalTypeModel>();
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                JournalTypeModel model = new JournalTypeModel();
                model.jt_id = dataTable.Rows[i]["jt_id"].ToString();
                model.jt_name = dataTable.Rows[i]["jt_name"].ToString();
                model.jt_user_id = dataTable.Rows[i]["jt_user_id"].ToString();
                model.jt_journal_count = dataTable.Rows[i]["jt_journal_count"].ToString();
                list.Add(model);
            }
            return list;
        }
    }
}
