/*
 * Reads the WebsiteRecord row with the highest positive wr_id through the injected DataHelper and
 * copies three of its columns into a WebsiteRecordModel as strings.
 */
using System.Text.Json;
using CalteTra.Model;

namespace CalteTra.DAL
{
  public  class WebsiteRecordOldDAL
    {
        DataHelper dataHelper;
        public WebsiteRecordOldDAL(DataHelper mdataHelper)
        {
            dataHelper = mdataHelper;
        }
        public WebsiteRecordModel GetData()
        {
            // The ordering rides inside the condition string, so the first returned row is the one
            // with the largest wr_id.
            var dt = dataHelper.QueryTop1Record("WebsiteRecord", "wr_id>0 order by wr_id desc", null);
            WebsiteRecordModel wr = null;
            if (dt.Rows.Count > 0)
            {
                wr = new WebsiteRecordModel();
                // Only the newest row is read, and a database null column becomes an empty string.
                wr.wr_id = dt.Rows[0]["wr_id"].ToString();
                wr.wr_json = dt.Rows[0]["wr_json"].ToString();
                wr.wr_updatetime = dt.Rows[0]["wr_updatetime"].ToString();
            }

            // Stays null when no row has a positive wr_id, so callers must check for null.
            return wr;
        }
    }
}
