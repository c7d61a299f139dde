/*
 * Reads rows of the FloderList table through a DataHelper passed in at construction and turns them
 * into FloderListModel objects. It can return the full list or a single row looked up by path.
 * Both methods hand the table name and a WHERE fragment to the helper, then copy each column out
 * with ToString, so the mapped fields hold text.
 */
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class FloderListOldDAL
    {
        private DataHelper dataHelperOld;
        public FloderListOldDAL(DataHelper mdataHelper)
        {
            this.dataHelperOld = mdataHelper;
        }
        public List<FloderListModel> GetList()
        {
            // Only rows with fl_id above zero are read, sorted by fl_preId ascending; no
            // parameters are passed because the condition is fixed text.
            DataTable dtt = dataHelperOld.QueryRecords("FloderList", "fl_id>0 order by fl_preId asc", null);
            List<FloderListModel> list = new List<FloderListModel>();
            // An empty result skips the loop, so the caller gets an empty list, not null.
            if (dtt.Rows.Count > 0)
            {
                for (int i = 0; i < dtt.Rows.Count; i++)
                {
                    FloderListModel obj = new FloderListModel();
                    obj.fl_id = dtt.Rows[i]["fl_id"].ToString();
                    obj.fl_path = dtt.Rows[i]["fl_path"].ToString();
                    // Every model gets fl_userId 1 whatever the row holds, because that column is
                    // not read.
                    obj.fl_userId = 1; // 存储到的用户id
                    obj.fl_name = dtt.Rows[i]["fl_name"].ToString();
                    obj.fl_preId = dtt.Rows[i]["fl_preId"].ToString();
                    obj.fl_create_time = dtt.Rows[i]["fl_create_time"].ToString();

                    list.Add(obj);
                }
            }
            return list;
        }
        public FloderListModel GetModelForPath(string fl_path)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("fl_path", fl_path);
            // The path goes in as the @fl_path parameter. Only the first matching row is mapped,
            // and null is returned when none matches; fl_userId is not set on this path.
            DataTable dtt = dataHelperOld.QueryTop1Record("FloderList", "fl_path=@fl_path", dict);
            FloderListModel model = null;
            if (dtt.Rows.Count > 0)
            {
                model = new FloderListModel();

                model.fl_id = dtt.Rows[0]["fl_id"].ToString();
                model.fl_path = dtt.Rows[0]["fl_path"].ToString();
                model.fl_preId = dtt.Rows[0]["fl_preId"].ToString();
                model.fl_name = dtt.Rows[0]["fl_name"].ToString();
                model.fl_create_time = dtt.Rows[0]["fl_create_time"].ToString();

            }
            return model;
        }
    }
}
