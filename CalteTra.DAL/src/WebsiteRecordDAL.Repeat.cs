/*
 * Keeps JSON text in the WebsiteRecord table: Insert adds a row, GetData reads back the row with
 * the highest wr_id, and Update writes new JSON together with the current time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class WebsiteRecordDAL
    {
        private DataHelper20251029 dataHelper;
        public WebsiteRecordDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }
        public int Insert(WebsiteRecordModel m)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wr_json", m.wr_json);

            return dataHelper.InsertRecord("WebsiteRecord", p);

        }
        public WebsiteRecordModel GetData()
        {
            // The condition carries the ordering so the top row is the one with the largest wr_id;
            // null when the table is empty.
            DataTable dt_item = dataHelper.QueryTop1Record("WebsiteRecord", "wr_id>0 order by wr_id desc", null);
            WebsiteRecordModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteRecordModel();
                model.wr_id = dt_item.Rows[0]["wr_id"].ToString();
                model.wr_json = dt_item.Rows[0]["wr_json"].ToString();
                model.wr_updatetime = dt_item.Rows[0]["wr_updatetime"].ToString();
            }
            return model;
        }

        public int Update(WebsiteRecordModel m)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("wr_json", m.wr_json);
            // DateTime.Now.ToString() uses the current culture's format, so the stored text can
            // differ between machines. No key and an empty condition are passed, so which rows
            // change rests on how UpdateRecords handles that.
            p.Add("wr_updatetime", DateTime.Now.ToString());
            return dataHelper.UpdateRecords("WebsiteRecord", p, null, "");
        }
    }
}
