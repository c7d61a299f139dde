/*
 * Reads the first row of the SystemInfo table into a SystemInfoModel, or returns null when the
 * table has no rows. The stored background music and image file names are copied as they are and
 * also prefixed with "uploads/" to form the two URL fields.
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

        /// <summary>
        /// 获取第一行数据
        /// </summary>
        public SystemInfoModel GetTop1Model()
        {
            // The parameter dictionary stays empty and the second argument is an empty string, so
            // the query carries no filter values and returns whichever row the helper treats as
            // first.
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            string fields = "";
            DataTable m_dt = dataHelper.QueryTop1Record("SystemInfo", fields, mDictionary);
            SystemInfoModel mSystemInfoModel = null;
            if (m_dt.Rows.Count > 0)
            {
                string si_homepage_bg_music = m_dt.Rows[0]["si_homepage_bg_music"].ToString();
                string si_homepage_bg_img = m_dt.Rows[0]["si_homepage_bg_img"].ToString();
                mSystemInfoModel = new SystemInfoModel();
                mSystemInfoModel.si_homepage_bg_music = si_homepage_bg_music;
                mSystemInfoModel.si_homepage_bg_img = si_homepage_bg_img;
                mSystemInfoModel.si_version = m_dt.Rows[0]["si_version"].ToString();
                mSystemInfoModel.si_windows_version = m_dt.Rows[0]["si_windows_version"].ToString();
                mSystemInfoModel.si_windows_memory = m_dt.Rows[0]["si_windows_memory"].ToString();
                mSystemInfoModel.si_windows_cpu_info = m_dt.Rows[0]["si_windows_cpu_info"].ToString();
                mSystemInfoModel.si_mac_address = m_dt.Rows[0]["si_mac_address"].ToString();
                mSystemInfoModel.si_start_time = m_dt.Rows[0]["si_start_time"].ToString();
                // A NULL or empty file name still yields "uploads/", because the ToString of a
                // DBNull value is an empty string.
                mSystemInfoModel.homepage_bg_music_url = "uploads/" + si_homepage_bg_music;
                mSystemInfoModel.homepage_bg_img_url = "uploads/" + si_homepage_bg_img;
            }
            return mSystemInfoModel;
        }
    }
}
