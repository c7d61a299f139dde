/*
 * Reads the one SystemInfo row through the DataHelper type and maps the version, host details and
 * homepage background files into a SystemInfoModel. It has no write methods. It reads neither
 * si_id nor the settings, membership or backup columns that SystemInfoDAL.GetTop1Model maps.
 */
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;


namespace CalteTra.DAL
{
    public class SystemInfoOldDAL
    {
        private DataHelper dataHelper;
        public SystemInfoOldDAL(DataHelper mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public SystemInfoModel GetTop1Model()
        {
            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            string whereClause = ""; // 因为需求只取一条记录，所以不加 WHERE 条件
            DataTable dt = dataHelper.QueryTop1Record("SystemInfo", whereClause, whereParameters);
            SystemInfoModel siModel = null;

            // Returns null when no row exists. Every listed column is required, so a table missing
            // one makes the indexer throw ArgumentException.
            if (dt.Rows.Count > 0)
            {
                string si_homepage_bg_music = dt.Rows[0]["si_homepage_bg_music"].ToString();
                string si_homepage_bg_img = dt.Rows[0]["si_homepage_bg_img"].ToString();

                siModel = new SystemInfoModel();
                siModel.si_homepage_bg_music = si_homepage_bg_music;
                siModel.si_homepage_bg_img = si_homepage_bg_img;
                siModel.si_version = dt.Rows[0]["si_version"].ToString();
                siModel.si_windows_version = dt.Rows[0]["si_windows_version"].ToString();
                siModel.si_windows_memory = dt.Rows[0]["si_windows_memory"].ToString();
                siModel.si_windows_cpu_info = dt.Rows[0]["si_windows_cpu_info"].ToString();
                siModel.si_mac_address = dt.Rows[0]["si_mac_address"].ToString();
                siModel.si_start_time = dt.Rows[0]["si_start_time"].ToString(); 
                // Same URL rule as SystemInfoDAL: "uploads/" followed by the stored file name.
                siModel.homepage_bg_music_url = "uploads/" + si_homepage_bg_music;
                siModel.homepage_bg_img_url = "uploads/" + si_homepage_bg_img;
            }
            return siModel;
        }

    }
}
