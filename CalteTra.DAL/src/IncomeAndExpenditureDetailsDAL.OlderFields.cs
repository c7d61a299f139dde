/*
 * Reads and deletes income and expenditure records under their older field names. A subquery
 * aliases the current columns to the old ones, for example iaed_type to iaed_tt and iaed_amount to
 * iaed_money. Every read passes this subquery where a table name is expected, while Del works on
 * TableName directly. GetModel loads one record by id, GetList(PageInfo) loads one page ordered by
 * iaed_id, and GetList() loads all records with a positive id. Every value is copied into the
 * model as a string.
 */
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;
namespace CalteTra.DAL
{
    /// <summary>
    ///【iaed_id】iaed_id,
    ///【iaed_tt】iaed_tt,
    ///【iaed_dowhat】iaed_dowhat,
    ///【iaed_pur】iaed_pur,
    ///【iaed_money】iaed_money,
    ///【iaed_addtime】iaed_addtime
    /// </summary>
    public partial class IncomeAndExpenditureDetailsDAL
    {
        // 按旧字段名读取收支明细表
        string OldColumnsView = "(SELECT iaed_id, iaed_type AS iaed_tt, iaed_note AS iaed_dowhat, iaed_object_name AS iaed_pur, iaed_amount AS iaed_money, iaed_record_time AS iaed_addtime FROM IncomeAndExpenditureDetails)";
        public int Del(int iaed_id)
        {
            // The integer is joined straight into the condition text, so 7 yields "iaed_id=7". The
            // result is whatever DeleteRecords returns.
            return dataHelper.DeleteRecords(TableName, "iaed_id=" + iaed_id);
        }

        public IncomeAndExpenditureDetailsModel GetModel(int iaed_id)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("iaed_id", iaed_id);
            // Filtering happens on the aliased subquery, so only old column names such as iaed_tt
            // exist in the returned rows.
            DataTable dt = dataHelper.QueryTop1Record(OldColumnsView, "iaed_id=@iaed_id", dic);
            IncomeAndExpenditureDetailsModel md = null;
            if (dt.Rows.Count > 0)
            {
                md = new IncomeAndExpenditureDetailsModel();
                md.iaed_id = dt.Rows[0]["iaed_id"].ToString();
                md.iaed_id = dt.Rows[0]["iaed_id"].ToString();
                md.iaed_tt = dt.Rows[0]["iaed_tt"].ToString();
                md.iaed_dowhat = dt.Rows[0]["iaed_dowhat"].ToString();
                md.iaed_pur = dt.Rows[0]["iaed_pur"].ToString();
                md.iaed_money = dt.Rows[0]["iaed_money"].ToString();
                md.iaed_addtime = dt.Rows[0]["iaed_addtime"].ToString();
            }
            return md;
        }

        public List<IncomeAndExpenditureDetailsModel> GetList(PageInfo pi)
        {
            List<IncomeAndExpenditureDetailsModel> list = new List<IncomeAndExpenditureDetailsModel>();
            // PageIndex is stored in RepeatPageSize, and PageSize in RepeatRowCount. Both are
            // handed to the pagination call in that order.
            int RepeatPageSize = pi.PageIndex;
            int RepeatRowCount = pi.PageSize;
            string TableName1 = OldColumnsView;
            string Keyword = "";
            int Asc = 1;
            // The caller's PageInfo is changed here, so any order field it held is replaced by
            // iaed_id.
            pi.OrderByFld = "iaed_id";
            string OrderByFld = pi.OrderByFld;
            DataTable dt = dataHelper.QueryRecordsWithPagination(TableName1, OrderByFld, false, RepeatPageSize, RepeatRowCount, Keyword, Asc, null);
            // There is no row-count check; an empty page simply yields an empty list.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                IncomeAndExpenditureDetailsModel md = new IncomeAndExpenditureDetailsModel();
                md.iaed_id = dt.Rows[i]["iaed_id"].ToString();
                md.iaed_tt = dt.Rows[i]["iaed_tt"].ToString();
                md.iaed_dowhat = dt.Rows[i]["iaed_dowhat"].ToString();
                md.iaed_pur = dt.Rows[i]["iaed_pur"].ToString();
                md.iaed_money = dt.Rows[i]["iaed_money"].ToString();
                md.iaed_addtime = dt.Rows[i]["iaed_addtime"].ToString();
                list.Add(md);
            }
            return list;
        }

        public List<IncomeAndExpenditureDetailsModel> GetList()
        {
            // The "iaed_id>0" filter excludes rows whose id is zero or negative.
            DataTable dt = dataHelper.QueryRecords(OldColumnsView, "iaed_id>0", null);
            List<IncomeAndExpenditureDetailsModel> list = new List<IncomeAndExpenditureDetailsModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    IncomeAndExpenditureDetailsModel md = new IncomeAndExpenditureDetailsModel();
                    md.iaed_id = dt.Rows[i]["iaed_id"].ToString();
                    md.iaed_tt = dt.Rows[i]["iaed_tt"].ToString();
                    md.iaed_dowhat = dt.Rows[i]["iaed_dowhat"].ToString();
                    md.iaed_pur = dt.Rows[i]["iaed_pur"].ToString();
                    md.iaed_money = dt.Rows[i]["iaed_money"].ToString();
                    md.iaed_addtime = dt.Rows[i]["iaed_addtime"].ToString();
                    list.Add(md);
                }
            }
            return list;
        }
    }
}
