/*
 * Loads each Journal row with a positive j_id through a raw SQL query on the shared DataHelper and
 * turns it into a JournalModel. Every field is kept as a string, and the add time is rewritten
 * into one fixed text format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;
using CalteTra.Model;
using Microsoft.Data.Sqlite;

namespace CalteTra.DAL
{
    public class JournalOldDAL
    {
        private DataHelper dataHelper;
        public JournalOldDAL(DataHelper mdataHelper) {
            dataHelper = mdataHelper;
        }

       
        public List<JournalModel> GetList() {
            string Sql = "select * from Journal where j_id>0";
            DataTable dt = dataHelper.QueryRecords(Sql, null);
            List<JournalModel> ret = new List<JournalModel>();
            if (dt.Rows.Count > 0) {
                for (int i = 0; i < dt.Rows.Count; i++) {
                    JournalModel model = new JournalModel();
                    model.j_id = dt.Rows[i]["j_id"].ToString();
                    model.j_imgs = dt.Rows[i]["j_imgs"].ToString();
                    model.j_tt = dt.Rows[i]["j_tt"].ToString();
                    model.j_ct = dt.Rows[i]["j_ct"].ToString();
                    model.j_jt_id = dt.Rows[i]["j_jt_id"].ToString();
                    // The stored value is read through its string form and Convert.ToDateTime, so
                    // it is parsed under the current culture. A null column becomes an empty
                    // string, which makes the conversion throw. The output is year first, 24-hour
                    // and zero-padded.
                    model.j_addtime = Convert.ToDateTime(dt.Rows[i]["j_addtime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                    ret.Add(model);
                }
            }
            return ret;
        }

    }
}
