/*
 * Reads and adds rows in the SearchRecord table through the shared DataHelper20251029. GetModel
 * looks up a record by keyword and type, and Insert adds one from a model's keyword and type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace CalteTra.DAL
{
    public class SearchRecordDAL
    {
        private DataHelper20251029 dataHelper;
        public SearchRecordDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }
        /// <summary>
        /// Both keyword and type must match. It returns null when no row matches.
        /// </summary>
        public Model.SearchRecordModel GetModel(string kw, string type)
        {
            var cv = new Dictionary<string, Object>();
            cv.Add("sr_kw", kw);
            cv.Add("sr_type", type);
            var dt = dataHelper.QueryTop1Record("SearchRecord", "sr_kw=@sr_kw and sr_type=@sr_type", cv);
            Model.SearchRecordModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new Model.SearchRecordModel();
                m.sr_id = dt.Rows[0]["sr_id"].ToString();
                m.sr_kw = dt.Rows[0]["sr_kw"].ToString();
                m.sr_type = dt.Rows[0]["sr_type"].ToString();
                m.sr_addtime = dt.Rows[0]["sr_addtime"].ToString();
            }
            return m;
        }
        /// <summary>
        /// Only keyword and type are written. Id and add time are not taken from the model.
        /// </summary>
        public int Insert(Model.SearchRecordModel m)
        {

            var cv = new Dictionary<string, Object>();
            cv.Add("sr_kw", m.sr_kw);
            cv.Add("sr_type", m.sr_type);
            return dataHelper.InsertRecord("SearchRecord", cv);

        }
    }
}
