/*
 * Looks up and adds SearchRecord rows, each pairing a keyword with a type. GetModel finds the
 * first row matching both exactly, treating null inputs as empty strings, and returns null when
 * none exists; Insert adds a row without checking for an existing pair.
 */
using System.Collections.Generic;

namespace CalteTra.DAL
{
    public class SearchRecordDAL
    {
        private DataHelper20251029 dataHelper;
        public SearchRecordDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public CalteTra.Model.SearchRecordModel GetModel(string kw,string type)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // Null becomes "", so a null kw finds only rows whose sr_kw is the empty string, never
            // NULL ones.
            param.Add("kw", kw ?? "");
            param.Add("type", type ?? "");
            System.Data.DataTable dt = dataHelper.QueryTop1Record("SearchRecord", "sr_kw=@kw and sr_type=@type", param);
            CalteTra.Model.SearchRecordModel model = null;
            if (dt.Rows.Count > 0)
            {
                model = new CalteTra.Model.SearchRecordModel();
                model.sr_id = dt.Rows[0]["sr_id"].ToString();
                model.sr_kw = dt.Rows[0]["sr_kw"].ToString();
                model.sr_type = dt.Rows[0]["sr_type"].ToString();
                model.sr_addtime = dt.Rows[0]["sr_addtime"].ToString();
            }
            return model;
        }

        public int Insert(CalteTra.Model.SearchRecordModel m)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("sr_kw", m.sr_kw);
            param.Add("sr_type", m.sr_type);
            // Only sr_kw and sr_type are sent; sr_id and sr_addtime are not set here.
            return dataHelper.InsertRecord("SearchRecord", param);
        }
    }
}
