/*
 * Reads the newest WebsiteRecord row through the DataHelper type instead of DataHelper20251029,
 * returning null when the table is empty and copying each field as a string.
 */
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class WebsiteRecordOldDAL
    {
        private DataHelper dataHelper;
        public WebsiteRecordOldDAL(DataHelper mdataHelper)
        {
            dataHelper = mdataHelper;
        }
        public WebsiteRecordModel GetData()
        {
            // The newest row, as WebsiteRecordDAL reads it.
            DataTable dt_item = dataHelper.QueryTop1Record("WebsiteRecord", "wr_id>0 order by wr_id desc",null);
            WebsiteRecordModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new WebsiteRecordModel();
                model.wr_id = dt_item.Rows[0]["wr_id"].ToString();
                model.wr_json = dt_item.Rows[0]["wr_json"].ToString();
                // wr_updatetime comes back as stored text, so its format follows the culture of
                // whichever machine last wrote it.
                model.wr_updatetime = dt_item.Rows[0]["wr_updatetime"].ToString();
            }
            return model;
        }
    }
}
