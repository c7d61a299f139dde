/*
 * Reads and writes the WebsiteLinks table: links owned by a user inside a category, returned as
 * WebsiteLinksModel objects with string fields. Deletion is soft: Del and both DelWidth methods
 * set wl_deleted=1, only the two GetList overloads filter on wl_deleted=0, and Change sets the
 * flag back to 0 while it updates, so editing a deleted link brings it back. Insert and Change
 * both derive wl_first_letters from the name with StringManage.GetFirstLetters, which keeps it in
 * step with wl_name. Every update and delete is limited by the owner's user id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CalteTra.Model;
using CalteTra.Utils;
using static System.Net.Mime.MediaTypeNames;

namespace CalteTra.DAL
{
    public class WebsiteLinksDAL
    {
        private DataHelper20251029 dataHelper;
        string TableName = "WebsiteLinks";
        public WebsiteLinksDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// wl_first_letters is computed from wl_name here rather than read from the model, so
        /// whatever the caller set for it is ignored.
        /// </summary>
        public int Insert(WebsiteLinksModel m)
        {
            StringManage sm = new Utils.StringManage();
            string wl_first_letters = sm.GetFirstLetters(m.wl_name);
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_category_id", m.wl_category_id);
            p.Add("wl_user_id", m.wl_user_id);
            p.Add("wl_name", m.wl_name);
            p.Add("wl_first_letters", wl_first_letters);
            p.Add("wl_url", m.wl_url);
            p.Add("wl_icon", m.wl_icon);
            p.Add("wl_descr", m.wl_descr);
            p.Add("wl_index", m.wl_index);
            return dataHelper.InsertRecord(TableName, p);
        }

        /// <summary>
        /// Both wl_id and wl_user_id limit the update, so only the owner's link is changed.
        /// </summary>
        public int UpdateSort(int wl_user_id, int wl_id, int wl_index)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_id", wl_id);
            p.Add("wl_user_id", wl_user_id);
            p.Add("wl_index", wl_index);
            // Only wl_index changes; other columns, including wl_deleted, keep their values.
            string s = "update " + TableName + " set wl_index=@wl_index where wl_id=@wl_id and wl_user_id=@wl_user_id";
            return dataHelper.UpdateRecords(p, s);
        }
        /// <summary>
        /// The name comes from its own argument while url and description come from the request;
        /// icon, category and index keep their stored values. Setting wl_deleted=0 means a
        /// soft-deleted link becomes visible in GetList again once it is changed.
        /// </summary>
        public int Change(int wl_id, int wl_user_id, int wl_category_id, string wl_name,WebsiteLinksRequest request)
        {
            StringManage sm = new Utils.StringManage();
            string wl_first_letters = sm.GetFirstLetters(wl_name);
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_id", wl_id);
            p.Add("wl_user_id", wl_user_id);
            p.Add("wl_name", wl_name);
            p.Add("wl_url", request.url);
            p.Add("wl_descr", request.descr);
            p.Add("wl_first_letters", wl_first_letters);
            string s = "update " + TableName + " set wl_deleted=0,wl_name=@wl_name,wl_first_letters=@wl_first_letters,wl_url=@wl_url,wl_descr=@wl_descr  where wl_id=@wl_id and wl_user_id=@wl_user_id";
            return dataHelper.UpdateRecords(p, s);
        }
        public int Del(int wl_id, int wl_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_id", wl_id);
            p.Add("wl_user_id", wl_user_id);
            // Soft delete: the row stays, and GetModel, GetTop1Model and GetMaxIndex still see it.
            string s = "update " + TableName + " set wl_deleted=1  where wl_id=@wl_id and wl_user_id=@wl_user_id";
            return dataHelper.UpdateRecords(p, s);
        }
        public int DelWidthJobId(int job_id, int wl_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("job_id", job_id);
            p.Add("wl_user_id", wl_user_id);
            // The subquery takes the job's categories without a user filter; the outer wl_user_id
            // condition limits the change to this user's links. The categories must still exist
            // when this runs.
            string s = "update " + TableName + " set wl_deleted=1  where wl_category_id  in (select wc_id from WebsiteCategories where wc_job_id=@job_id)  and wl_user_id=@wl_user_id";
            return dataHelper.UpdateRecords(p, s);
        }
        public int DelWidthCatId(int wl_category_id, int wl_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_category_id", wl_category_id);
            p.Add("wl_user_id", wl_user_id);
            // Flags every link of one category for this user; the category row itself is
            // untouched.
            string s = "update " + TableName + " set wl_deleted=1  where wl_category_id=@wl_category_id  and wl_user_id=@wl_user_id";
            return dataHelper.UpdateRecords(p, s);
        }
        /// <summary>
        /// Returns the largest wl_index in the category, or 0 when it is empty. Soft-deleted links
        /// still count, e.g. links indexed 1, 2, 3 with 3 deleted still give 3. No user filter is
        /// applied.
        /// </summary>
        public int GetMaxIndex(int wl_category_id)
        {
            int max_index = 0;
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_category_id", wl_category_id);
            string s = "SELECT * FROM " + TableName + " where wl_category_id=@wl_category_id  ORDER BY wl_index DESC, wl_id ASC LIMIT 1";
            DataTable dt = dataHelper.QueryRecords(s, p);
            if (dt.Rows.Count > 0)
            {
                max_index = Convert.ToInt32(dt.Rows[0]["wl_index"].ToString());
            }
            return max_index;
        }
        public WebsiteLinksModel GetTop1Model(int wl_user_id, int wl_category_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_user_id", wl_user_id);
            p.Add("wl_category_id", wl_category_id);
            // The ordering rides in the condition text, so the row taken is the user's link in the
            // category with the highest wl_id, soft-deleted ones included; description and index
            // are not filled.
            string where = "wl_user_id=@wl_user_id and wl_category_id=@wl_category_id order by wl_id desc";
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, where, p);
            WebsiteLinksModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteLinksModel();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_category_id = dt_item.Rows[0]["wl_category_id"].ToString();
                model.wl_user_id = dt_item.Rows[0]["wl_user_id"].ToString();
                model.wl_name = dt_item.Rows[0]["wl_name"].ToString();
                model.wl_url = dt_item.Rows[0]["wl_url"].ToString();
                model.wl_icon = dt_item.Rows[0]["wl_icon"].ToString();
            }
            return model;
        }
        /// <summary>
        /// Lookup by id alone, with no owner or deleted-flag check.
        /// </summary>
        public WebsiteLinksModel GetModel(int wl_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_id", wl_id);
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "wl_id=@wl_id", p);
            WebsiteLinksModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteLinksModel();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_category_id = dt_item.Rows[0]["wl_category_id"].ToString();
                model.wl_user_id = dt_item.Rows[0]["wl_user_id"].ToString();
                model.wl_name = dt_item.Rows[0]["wl_name"].ToString();
                model.wl_url = dt_item.Rows[0]["wl_url"].ToString();
                model.wl_icon = dt_item.Rows[0]["wl_icon"].ToString();
            }
            return model;
        }
        public WebsiteLinksModel GetModel(string wl_name, int wl_category_id, int wl_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_id", wl_id);
            p.Add("wl_name", wl_name);
            p.Add("wl_category_id", wl_category_id);
            // Because wl_id is part of the condition, the result is either that one row or null:
            // it tells whether link wl_id currently has this name in this category.
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "wl_id=@wl_id and wl_name=@wl_name and wl_category_id=@wl_category_id", p);
            WebsiteLinksModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteLinksModel();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_category_id = dt_item.Rows[0]["wl_category_id"].ToString();
                model.wl_user_id = dt_item.Rows[0]["wl_user_id"].ToString();
                model.wl_name = dt_item.Rows[0]["wl_name"].ToString();
                model.wl_url = dt_item.Rows[0]["wl_url"].ToString();
                model.wl_icon = dt_item.Rows[0]["wl_icon"].ToString();
            }
            return model;
        }
        /// <summary>
        /// Owner-checked lookup; a soft-deleted link is still returned.
        /// </summary>
        public WebsiteLinksModel GetModel(int wl_id, int wl_user_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_id", wl_id);
            p.Add("wl_user_id", wl_user_id);
            string where = "wl_id=@wl_id and wl_user_id=@wl_user_id";
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, where, p);
            WebsiteLinksModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteLinksModel();
                model.wl_id = dt_item.Rows[0]["wl_id"].ToString();
                model.wl_category_id = dt_item.Rows[0]["wl_category_id"].ToString();
                model.wl_user_id = dt_item.Rows[0]["wl_user_id"].ToString();
                model.wl_name = dt_item.Rows[0]["wl_name"].ToString();
                model.wl_url = dt_item.Rows[0]["wl_url"].ToString();
                model.wl_icon = dt_item.Rows[0]["wl_icon"].ToString();
            }
            return model;
        }
        public List<WebsiteLinksModel> GetList(int wl_user_id, int wl_category_id)
        {
            
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_user_id", wl_user_id);
            p.Add("wl_category_id", wl_category_id);
            // Only live links, sorted by wl_index; unlike the single-row lookups, these lists also
            // fill wl_descr.
            DataTable dt = dataHelper.QueryRecords(TableName, "wl_deleted=0 and wl_category_id=@wl_category_id and  wl_user_id=@wl_user_id order by wl_index asc", p);
            List<WebsiteLinksModel> models = new List<WebsiteLinksModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    WebsiteLinksModel model = new WebsiteLinksModel();
                    model.wl_id = dt.Rows[i]["wl_id"].ToString();
                    model.wl_category_id = dt.Rows[i]["wl_category_id"].ToString();
                    model.wl_user_id = dt.Rows[i]["wl_user_id"].ToString();
                    model.wl_name = dt.Rows[i]["wl_name"].ToString();
                    model.wl_url = dt.Rows[i]["wl_url"].ToString();
                    model.wl_icon = dt.Rows[i]["wl_icon"].ToString();
                    model.wl_descr = dt.Rows[i]["wl_descr"].ToString();
                    models.Add(model);
                }

            }
            return models;
        }
        public List<WebsiteLinksModel> GetList(int wl_user_id)
        {
          
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wl_user_id", wl_user_id);
            // All of the user's live links across categories, sorted by wl_index alone, so links
            // of different categories interleave.
            DataTable dt = dataHelper.QueryRecords(TableName, "wl_deleted=0 and wl_user_id=@wl_user_id order by wl_index asc", p);
            List<WebsiteLinksModel> models = new List<WebsiteLinksModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    WebsiteLinksModel model = new WebsiteLinksModel();
                    model.wl_id = dt.Rows[i]["wl_id"].ToString();
                    model.wl_category_id = dt.Rows[i]["wl_category_id"].ToString();
                    model.wl_user_id = dt.Rows[i]["wl_user_id"].ToString();
                    model.wl_name = dt.Rows[i]["wl_name"].ToString();
                    model.wl_url = dt.Rows[i]["wl_url"].ToString();
                    model.wl_icon = dt.Rows[i]["wl_icon"].ToString();
                    model.wl_descr = dt.Rows[i]["wl_descr"].ToString();
                    models.Add(model);
                }

            }
            return models;
        }
    }
}
