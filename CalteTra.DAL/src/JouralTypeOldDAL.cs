/*
 * Reads journal types from the JournalType table through the shared DataHelper and turns each row
 * into a JournalTypeModel, keeping the id as text.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;
using CalteTra.Model;
using Microsoft.Data.Sqlite;

namespace CalteTra.DAL
{
    public class JouralTypeOldDAL
    {
        private DataHelper dataHelper;
        public JouralTypeOldDAL(DataHelper mdataHelper) {
            dataHelper = mdataHelper;
        }
        public List<JournalTypeModel> GetList() {
            // Only rows with a positive jt_id are read, and no parameters are passed because the
            // condition is a literal.
            DataTable dt = dataHelper.QueryRecords("JournalType", "jt_id>0", null);
            List<JournalTypeModel> ret = new List<JournalTypeModel>();
            if (dt.Rows.Count > 0) {
                for (int i = 0; i < dt.Rows.Count; i++) {
                    JournalTypeModel model = new JournalTypeModel();
                    model.jt_id = dt.Rows[i]["jt_id"].ToString();
                    model.jt_name = dt.Rows[i]["jt_name"].ToString();
                    ret.Add(model);
                }
            }
            // An empty table gives an empty list, not null.
            return ret;
        }
    }
}
