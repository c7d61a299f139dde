/*
 * Reads folder records from the FloderList table for the single-user data set. GetList returns
 * every row with a positive fl_id, sorted by fl_preId ascending, and stamps each entry with user
 * id 1. GetModelForPath returns the first row whose fl_path matches, or null when none does.
 * GetModelForPath leaves fl_userId unset, unlike GetList.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using CalteTra.Model;
namespace CalteTra.DAL
{
    public class FloderListOldDAL
    {
        DataHelper dataHelperOld;
        public FloderListOldDAL(DataHelper mdataHelper)
        {
            this.dataHelperOld = mdataHelper;
        }

        public List<FloderListModel> GetList()
        {
            // The condition text also carries the ORDER BY clause, so the sorting by fl_preId
            // travels inside the filter string.
            DataTable dt = dataHelperOld.QueryRecords("FloderList", "fl_id>0 order by fl_preId asc", null);
            List<FloderListModel> list = new List<FloderListModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    FloderListModel fm = new FloderListModel();
                    fm.fl_id = dt.Rows[i]["fl_id"].ToString();
                    fm.fl_path = dt.Rows[i]["fl_path"].ToString();
                    //旧的版本独赢一个用户
                    fm.fl_userId = 1;
                    fm.fl_name = dt.Rows[i]["fl_name"].ToString();
                    fm.fl_preId = dt.Rows[i]["fl_preId"].ToString();
                    fm.fl_create_time = dt.Rows[i]["fl_create_time"].ToString();
                    list.Add(fm);
                }
            }
            return list;
        }

        public FloderListModel GetModelForPath(string fl_path)
        {
            Dictionary<string, object> p_fl_path=new Dictionary<string, object>();
            // The key "fl_path" matches the @fl_path placeholder in the condition below.
            p_fl_path.Add("fl_path", fl_path);
            DataTable dt = dataHelperOld.QueryTop1Record("FloderList", "fl_path=@fl_path", p_fl_path);
            // Stays null when no row has the path, so callers must check for null.
            FloderListModel fm = null;
            if (dt.Rows.Count > 0)
            {
                fm = new FloderListModel();
                fm.fl_id = dt.Rows[0]["fl_id"].ToString();
                fm.fl_path = dt.Rows[0]["fl_path"].ToString();
                fm.fl_preId = dt.Rows[0]["fl_preId"].ToString();
                fm.fl_name = dt.Rows[0]["fl_name"].ToString();
                fm.fl_create_time = dt.Rows[0]["fl_create_time"].ToString();
            }
            return fm;
        }

    }
}
