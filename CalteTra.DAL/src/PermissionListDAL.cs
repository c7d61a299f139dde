/*
 * Reads and writes the PermissionList table through DataHelper20251029 and maps each row to a
 * PermissionListModel, with pl_id as an int and pl_name as text. Lookups by id or by name return
 * the first matching row, or null when none matches. The full list comes back sorted by id. Add,
 * rename and delete return the helper's int result unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;
using CalteTra.Model;


namespace CalteTra.DAL
{
    public class PermissionListDAL
    {
        private DataHelper20251029 dataHelper;
        private string TableName = "PermissionList";
        public PermissionListDAL(DataHelper20251029 mdataHelper) {
            dataHelper = mdataHelper;
        }

        public int Add(PermissionListModel m) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add("pl_name", m.pl_name);
            // Only the name is inserted; pl_id is not supplied.
            return dataHelper.InsertRecord(TableName, d);
        }
        public int Change(int pl_id, string pl_name) {
            Dictionary<string, object> d1 = new Dictionary<string, object>();
            d1.Add("pl_name", pl_name);

            Dictionary<string, object> d2 = new Dictionary<string, object>();
            d2.Add("pl_id", pl_id);
            // d1 holds the new column values, and d2 holds the parameter bound to @pl_id in the
            // condition, so only the row with that id is renamed.
            return dataHelper.UpdateRecords(TableName, d1, d2, "pl_id=@pl_id");
        }
          public int Del(int pl_id) {
            // The id is an int, so it is written straight into the condition text instead of being
            // passed as a parameter.
            return dataHelper.DeleteRecords(TableName, "pl_id=" + pl_id);
        }
        public PermissionListModel GetModel(int pl_id) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add("pl_id",pl_id);            
            DataTable dt = dataHelper.QueryTop1Record(TableName, "pl_id=@pl_id", d);
            PermissionListModel m = null;
            if (dt.Rows.Count > 0) {
                m = new PermissionListModel();
                // An empty or non-numeric pl_id makes Convert.ToInt32 throw instead of returning a
                // default.
                m.pl_id = Convert.ToInt32(dt.Rows[0]["pl_id"].ToString());
                m.pl_name = dt.Rows[0]["pl_name"].ToString();
            }
            return m;
        }
        //检查是否已经有了同名的权限
        public PermissionListModel GetModelForAdd(string pl_name)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add("pl_name", pl_name);
            // A non-null result means a row with this name already exists; the match is an
            // equality test on the value passed in.
            DataTable dt = dataHelper.QueryTop1Record(TableName, "pl_name=@pl_name", d);
            PermissionListModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new PermissionListModel();
                m.pl_id = Convert.ToInt32(dt.Rows[0]["pl_id"].ToString());
                m.pl_name = dt.Rows[0]["pl_name"].ToString();
            }
            return m;
        }
        public List<PermissionListModel> GetList() {
            // The ORDER BY is carried inside the condition string, so rows come back in ascending
            // pl_id order. No rows give an empty list.
            DataTable dt = dataHelper.QueryRecords(TableName, "pl_id>0 order by pl_id asc", null);
            List<PermissionListModel> ret = new List<PermissionListModel>();
            if (dt.Rows.Count > 0) {
                for (int i = 0; i < dt.Rows.Count; i++) {
                    PermissionListModel model = new PermissionListModel();
                    model.pl_id = Convert.ToInt32(dt.Rows[i]["pl_id"].ToString());
                    model.pl_name = dt.Rows[i]["pl_name"].ToString();
                    ret.Add(model);
                }
            }
            return ret;
        }
    }
}
