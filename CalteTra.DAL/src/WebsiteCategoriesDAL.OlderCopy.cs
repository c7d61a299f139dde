/*
 * Reads and writes the WebsiteCategories table: categories grouped under a job and owned by a
 * user, returned as WebsiteCategoriesModel objects whose fields are all strings. Every method that
 * changes or deletes rows matches on both the row key and the owner's user id, so an id owned by
 * another user matches nothing; GetModel(int) and GetMaxIndex filter without the user. wc_index
 * sets display order: GetMaxIndex reports the highest value in a job, Insert stores whatever index
 * the caller put on the model, UpdateSort rewrites one row's index, and both GetList overloads
 * return rows in ascending index order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Policy;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    public class WebsiteCategoriesDAL
    {
        private DataHelper20251029 dataHelper;
        string TableName = "WebsiteCategories";
        public WebsiteCategoriesDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// Returns the largest wc_index among the job's categories, or 0 when the job has none;
        /// e.g. indexes 1, 3, 2 give 3. The extra wc_id ordering only picks which of several tied
        /// rows is read, not the number returned.
        /// </summary>
        public int GetMaxIndex(int wc_job_id)
        {
            int max_index = 0;
            Dictionary<string, object> p= new Dictionary<string, object>();
            p.Add("wc_job_id", wc_job_id);
            string s = "SELECT * FROM " + TableName + " where wc_job_id=@wc_job_id   ORDER BY wc_index DESC, wc_id ASC LIMIT 1";
            DataTable dt=dataHelper.QueryRecords(s, p);
            if (dt.Rows.Count > 0)
            {
                // A NULL wc_index becomes "" through ToString, and Convert.ToInt32("") throws
                // FormatException.
                max_index = Convert.ToInt32(dt.Rows[0]["wc_index"].ToString());
            }
            return max_index;
        }
        /// <summary>
        /// wc_index is taken from the model as given; a caller appending at the end would pass
        /// GetMaxIndex(job) + 1, e.g. 4 when the highest is 3.
        /// </summary>
        public int Insert(WebsiteCategoriesModel m)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_job_id", m.wc_job_id);
            p.Add("wc_user_id", m.wc_user_id);
            p.Add("wc_title", m.wc_title);
            p.Add("wc_sub_title", m.wc_sub_title);
            p.Add("wc_is_top_menu", m.wc_is_top_menu);
            p.Add("wc_index", m.wc_index);
            return dataHelper.InsertRecord(TableName,p);
        }

        /// <summary>
        /// Sets only title and top-menu flag; sub-title, job and index keep their values. With both
        /// wc_id and wc_user_id in the condition, the result is 0 when the id belongs to another
        /// user.
        /// </summary>
        public int Change(int wc_user_id,WebsiteCategoriesRequest m)
        {
            Dictionary<string,object> p = new Dictionary<string,object>();
            p.Add("wc_title", m.title);
            p.Add("wc_is_top_menu", m.is_top_menu);
            Dictionary<string, object> wp = new Dictionary<string, object>();
            wp.Add("wc_id", m.Id);
            wp.Add("wc_user_id", wc_user_id);
            return dataHelper.UpdateRecords(TableName, p, wp, "wc_id=@wc_id and wc_user_id=@wc_user_id");
        }

        public int Del(int wc_id, int wc_user_id)
        {
            // Removes the row outright, unlike WebsiteLinksDAL, which only flags links as deleted.
            // Both ints are formatted into the condition text.
            return dataHelper.DeleteRecords(TableName, "wc_id=" + wc_id.ToString() + " and wc_user_id=" + wc_user_id.ToString());
        }
        /// <summary>
        /// Removes every category of the job for this user. If the job's links are to be flagged
        /// with WebsiteLinksDAL.DelWidthJobId, that call must come first, because its subquery
        /// looks up wc_id values in this table and finds none after this delete.
        /// </summary>
        public int DelWidthJobId(int wc_job_id,int wc_user_id)
        {
            return dataHelper.DeleteRecords(TableName, "wc_job_id=" + wc_job_id.ToString() + " and wc_user_id=" + wc_user_id.ToString());
        }
        /// <summary>
        /// Lookup by id alone, with no owner check; wc_index is not copied into the model.
        /// </summary>
        public WebsiteCategoriesModel GetModel(int wc_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_id", wc_id);
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "wc_id=@wc_id", p);
            WebsiteCategoriesModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id=dt_item.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dt_item.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id=dt_item.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dt_item.Rows[0]["wc_title"].ToString();
                model.wc_sub_title= dt_item.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dt_item.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }
        /// <summary>
        /// Changes a single row's index, so reordering takes one call per moved row, e.g. swapping
        /// indexes 1 and 2 takes two calls.
        /// </summary>
        public int UpdateSort(int wc_user_id, int wc_id, int wc_index)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_id", wc_id);
            p.Add("wc_user_id", wc_user_id);
            p.Add("wc_index", wc_index);
            string sql = "update " + TableName + " set wc_index=@wc_index where wc_id=@wc_id and  wc_user_id=@wc_user_id";
            return dataHelper.UpdateRecords(p, sql);
        }
        public WebsiteCategoriesModel GetTop1Model(int wc_job_id,int wc_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_user_id", wc_user_id);
            p.Add("wc_job_id", wc_job_id);
            // The condition text also carries order by wc_id desc, so the one row taken is the
            // match with the highest wc_id; null when the user has no category in the job.
            string where = "wc_user_id=@wc_user_id and wc_job_id=@wc_job_id order by wc_id desc";
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, where, p);
            WebsiteCategoriesModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dt_item.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dt_item.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dt_item.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dt_item.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dt_item.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dt_item.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }
        /// <summary>
        /// Exact title match inside one job for one user; a non-null result shows the title already
        /// exists there.
        /// </summary>
        public WebsiteCategoriesModel GetModel(string wc_title, int wc_job_id,int wc_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_title", wc_title);
            p.Add("wc_job_id", wc_job_id);
            p.Add("wc_user_id", wc_user_id);
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "wc_title=@wc_title and wc_job_id=@wc_job_id and wc_user_id=@wc_user_id", p);
            WebsiteCategoriesModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dt_item.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dt_item.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dt_item.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dt_item.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dt_item.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dt_item.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }

        /// <summary>
        /// Same lookup as GetModel(int) but also requires the owner's user id, so another user's id
        /// gives null.
        /// </summary>
        public WebsiteCategoriesModel GetModel(int wc_id, int wc_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_id", wc_id);
            p.Add("wc_user_id", wc_user_id);
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "wc_id=@wc_id and wc_user_id=@wc_user_id", p);
            WebsiteCategoriesModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteCategoriesModel();
                model.wc_id = dt_item.Rows[0]["wc_id"].ToString();
                model.wc_job_id = dt_item.Rows[0]["wc_job_id"].ToString();
                model.wc_user_id = dt_item.Rows[0]["wc_user_id"].ToString();
                model.wc_title = dt_item.Rows[0]["wc_title"].ToString();
                model.wc_sub_title = dt_item.Rows[0]["wc_sub_title"].ToString();
                model.wc_is_top_menu = dt_item.Rows[0]["wc_is_top_menu"].ToString();
            }
            return model;
        }
        public List<WebsiteCategoriesModel> GetList(int wc_user_id,int wc_job_id)
        {
            
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_user_id", wc_user_id);
            p.Add("wc_job_id", wc_job_id);
            // Sorted by wc_index only; rows with equal indexes have no further defined order.
            DataTable dt = dataHelper.QueryRecords(TableName, "wc_job_id=@wc_job_id and  wc_user_id=@wc_user_id order by wc_index asc", p);
            List<WebsiteCategoriesModel> models = new List<WebsiteCategoriesModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    WebsiteCategoriesModel model = new WebsiteCategoriesModel();
                    model.wc_id = dt.Rows[i]["wc_id"].ToString();
                    model.wc_job_id = dt.Rows[i]["wc_job_id"].ToString();
                    model.wc_user_id = dt.Rows[i]["wc_user_id"].ToString();
                    model.wc_title = dt.Rows[i]["wc_title"].ToString();
                    model.wc_sub_title = dt.Rows[i]["wc_sub_title"].ToString();
                    model.wc_is_top_menu = dt.Rows[i]["wc_is_top_menu"].ToString();
                    models.Add(model);
                }

            }
            return models;
        }
        public List<WebsiteCategoriesModel> GetList(int wc_user_id)
        {
        
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wc_user_id", wc_user_id);
            // Covers all of the user's jobs but sorts by wc_index alone, so categories of
            // different jobs interleave, e.g. job A with 1, 2 and job B with 1 give 1, 1, 2.
            DataTable dt = dataHelper.QueryRecords(TableName, "wc_user_id=@wc_user_id order by wc_index asc", p);
            List<WebsiteCategoriesModel> models = new List<WebsiteCategoriesModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    WebsiteCategoriesModel model = new WebsiteCategoriesModel();
                    model.wc_id = dt.Rows[i]["wc_id"].ToString();
                    model.wc_job_id = dt.Rows[i]["wc_job_id"].ToString();
                    model.wc_user_id = dt.Rows[i]["wc_user_id"].ToString();
                    model.wc_title = dt.Rows[i]["wc_title"].ToString();
                    model.wc_sub_title = dt.Rows[i]["wc_sub_title"].ToString();
                    model.wc_is_top_menu = dt.Rows[i]["wc_is_top_menu"].ToString();
                    models.Add(model);
                }

            }
            return models;
        }
    }
}
