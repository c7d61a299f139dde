using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 日志数据访问类
    /// </summary>
    public class JournalDAL
    {
        DataHelper20251029 dataHelper;
        private string TableName = "Journal";

        public JournalDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// 插入数据，返回新记录的j_id
        /// </summary>
        public int Insert(JournalModel m)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_imgs", m.j_imgs ?? "");
            parameters.Add("j_tt", m.j_tt);
            parameters.Add("j_user_id", m.j_user_id);
            parameters.Add("j_ct", m.j_ct);
            parameters.Add("j_jt_id", m.j_jt_id);
            parameters.Add("j_addtime", m.j_addtime);
            return dataHelper.InsertRecordAndGetId(TableName, parameters);
        }

        /// <summary>
        /// 修改内容、分类和时间，按j_id
        /// </summary>
        public int Change(JournalModel m)
        {
            Dictionary<string, object> setParameters = new();
            setParameters.Add("j_imgs", m.j_imgs ?? "");
            setParameters.Add("j_tt", m.j_tt);
            setParameters.Add("j_ct", m.j_ct);
            setParameters.Add("j_jt_id", m.j_jt_id);
            setParameters.Add("j_addtime", m.j_addtime);
            Dictionary<string, object> whereValues = new();
            whereValues.Add("j_id", m.j_id);
            return dataHelper.UpdateRecords(TableName, setParameters, whereValues, "j_id=@j_id");
        }

        /// <summary>
        /// 浏览次数加1
        /// </summary>
        public int UpdateViewTimes(int j_id)
        {
            Dictionary<string, object> values = new();
            values.Add("j_id", j_id);
            return dataHelper.UpdateRecords(values, "UPDATE " + TableName + " SET j_view_times=j_view_times+1 WHERE j_id=@j_id");
        }

        /// <summary>
        /// 用户的日志总数、本月数、今日数（按本地时间的j_addtime）
        /// </summary>
        public JournalSumModel GetSumInfo(int j_user_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_user_id", j_user_id);
            string sql = "SELECT COUNT(1) AS all_num," +
                " COALESCE(SUM(strftime('%Y-%m',j_addtime)=strftime('%Y-%m','now','localtime')),0) AS month_num," +
                " COALESCE(SUM(date(j_addtime)=date('now','localtime')),0) AS day_num" +
                " FROM " + TableName + " WHERE j_user_id=@j_user_id";
            DataTable dataTable = dataHelper.QueryRecords(sql, parameters);
            JournalSumModel model = new JournalSumModel();
            model.all_num = dataTable.Rows[0]["all_num"].ToString();
            model.month_num = dataTable.Rows[0]["month_num"].ToString();
            model.day_num = dataTable.Rows[0]["day_num"].ToString();
            return model;
        }

        /// <summary>
        /// 获得数据实体，不存在时为null
        /// </summary>
        public JournalModel GetModel(int j_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_id", j_id);
            DataTable dataTable = dataHelper.QueryTop1Record(TableName, "j_id=@j_id", parameters);
            return dataTable.Rows.Count > 0 ? ReadRow(dataTable.Rows[0], true) : null;
        }

        /// <summary>
        /// 分页列表：pi.mUserInfoModel的日志，TypeId大于0时按分类，Kw搜索标题和内容，
        /// StartDate/EndDate按天含当天；OrderByCode为0升序，其他降序；IncludeFullContent为false时不带j_ct
        /// </summary>
        public List<JournalModel> GetList(PageInfo pi)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_user_id", Convert.ToInt32(pi.mUserInfoModel.ui_id));
            string whereClause = "j_user_id=@j_user_id";
            if (pi.TypeId > 0)
            {
                whereClause += " and j_jt_id=@j_jt_id";
                parameters.Add("j_jt_id", pi.TypeId);
            }
            if (!string.IsNullOrEmpty(pi.Kw))
            {
                whereClause += " and (j_tt like @kw or j_ct like @kw)";
                parameters.Add("kw", "%" + pi.Kw + "%");
            }
            if (!string.IsNullOrEmpty(pi.StartDate))
            {
                whereClause += " and date(j_addtime)>=date(@start_date)";
                parameters.Add("start_date", pi.StartDate);
            }
            if (!string.IsNullOrEmpty(pi.EndDate))
            {
                whereClause += " and date(j_addtime)<=date(@end_date)";
                parameters.Add("end_date", pi.EndDate);
            }
            string orderByFld = string.IsNullOrEmpty(pi.OrderByFld) ? "j_addtime" : pi.OrderByFld;
            DataTable dataTable = dataHelper.QueryRecordsWithPagination(TableName, orderByFld, false, pi.PageIndex, pi.PageSize, whereClause, pi.OrderByCode, parameters);
            List<JournalModel> list = new List<JournalModel>();
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                list.Add(ReadRow(dataTable.Rows[i], pi.IncludeFullContent));
            }
            return list;
        }

        /// <summary>
        /// 获取一个分类下的全部日志
        /// </summary>
        public List<JournalModel> GetList(int j_jt_id)
        {
            Dictionary<string, object> parameters = new();
            parameters.Add("j_jt_id", j_jt_id);
            DataTable dataTable = dataHelper.QueryRecords(TableName, "j_jt_id=@j_jt_id", parameters);
            List<JournalModel> list = new List<JournalModel>();
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                list.Add(ReadRow(dataTable.Rows[i], true));
            }
            return list;
        }

        public int Del(int j_id)
        {
            Dictionary<string, object> whereValues = new();
            whereValues.Add("j_id", j_id);
            return dataHelper.DeleteRecords(TableName, "j_id=@j_id", whereValues);
        }

        /// <summary>
        /// 删除一个分类下的全部日志
        /// </summary>
        public int DelForType(int j_jt_id)
        {
            Dictionary<string, object> whereValues = new();
            whereValues.Add("j_jt_id", j_jt_id);
            return dataHelper.DeleteRecords(TableName, "j_jt_id=@j_jt_id", whereValues);
        }

        private static JournalModel ReadRow(DataRow row, bool includeContent)
        {
            JournalModel model = new JournalModel();
            model.j_id = row["j_id"].ToString();
            model.j_imgs = row["j_imgs"].ToString();
            model.j_tt = row["j_tt"].ToString();
            model.j_user_id = Convert.ToInt32(row["j_user_id"]);
            model.j_view_times = row["j_view_times"].ToString();
            model.j_ct = includeContent ? row["j_ct"].ToString() : null;
            model.j_jt_id = row["j_jt_id"].ToString();
            model.j_addtime = row["j_addtime"].ToString();
            return model;
        }
    }
}
