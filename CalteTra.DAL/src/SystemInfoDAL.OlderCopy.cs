/*
 * Reads and updates the SystemInfo table as a single settings record. Reads take the first row
 * from the helper's top-one query, and every update passes only column values with no filter.
 * Boolean settings are stored as the strings "1" and "0", and reads return every column as a
 * string. GetTop1Model also builds upload URLs for the home page background files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    public class SystemInfoDAL
    {
        private DataHelper20251029 dataHelper;
        public SystemInfoDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// Sets only the version, machine details and start time; the other settings columns are
        /// filled later by the individual setters.
        /// </summary>
        public int Insert(SystemInfoModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_version", m.si_version);
            values.Add("si_windows_version", m.si_windows_version);
            values.Add("si_windows_memory", m.si_windows_memory);
            values.Add("si_windows_cpu_info", m.si_windows_cpu_info);
            values.Add("si_mac_address", m.si_mac_address);
            values.Add("si_start_time", m.si_start_time);
            return dataHelper.InsertRecord("SystemInfo", values);

        }

        /// <summary>
        /// Rewrites the same six columns that Insert sets and leaves tokens, flags and paths
        /// untouched.
        /// </summary>
        public int Update(SystemInfoModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_version", m.si_version);
            values.Add("si_windows_version", m.si_windows_version);
            values.Add("si_windows_memory", m.si_windows_memory);
            values.Add("si_windows_cpu_info", m.si_windows_cpu_info);
            values.Add("si_mac_address", m.si_mac_address);
            values.Add("si_start_time", m.si_start_time);
            return dataHelper.UpdateRecords("SystemInfo", values);

        }

        /// <summary>
        /// Formats the time with DateTime.ToString(), so the stored text follows the current
        /// culture. It writes si_etime, the same column that the VIP methods write.
        /// </summary>
        public int UpdateEndTime(DateTime EndTime)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_etime", EndTime.ToString());
            return dataHelper.UpdateRecords("SystemInfo", values);

        }

        public int SetShutDown(int si_shutdown)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_shutdown", si_shutdown);
            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        /// Stores "1" or "0" as text, and GetTop1Model reads that string back unchanged.
        /// </summary>
        public int SetWaitGetThumbnail(bool GetThumbnail)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (GetThumbnail == true)
            {
                values.Add("si_wait_get_thumbnail", "1");
            }
            else
            {
                values.Add("si_wait_get_thumbnail", "0");
            }
            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        ///  禁止注册
        /// </summary>
        public int SetForbiddenReg(bool ForbiddenReg)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (ForbiddenReg == true)
            {
                values.Add("si_forbidden_reg", "1");
            }
            else
            {
                values.Add("si_forbidden_reg", "0");
            }
            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        /// 设置系统路径配置
        /// </summary>
        public int SetPaths(string paths)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_paths", paths);
            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        /// 是否等待转换视频
        /// </summary>
        public int SetWaitConvertVideo(bool ConvertVideo)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (ConvertVideo == true)
            {
                values.Add("si_wait_convert_video", "1");
            }
            else
            {
                values.Add("si_wait_convert_video", "0");
            }
            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        /// 更新登录的 TOKEN 和 VIP 信息
        /// </summary>
        public int UpdateTokenAndVipInfo(string si_phone, string si_ui_token, string si_stime, string si_etime, string si_server_time)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_ui_token", si_ui_token);

            if (!string.IsNullOrEmpty(si_phone))
                values.Add("si_phone", "");

            if (!string.IsNullOrEmpty(si_stime))
                values.Add("si_stime", si_stime);

            if (!string.IsNullOrEmpty(si_etime))
                values.Add("si_etime", si_etime);

            if (!string.IsNullOrEmpty(si_server_time))
                values.Add("si_server_time", si_server_time);

            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        /// 更新 VIP 时间
        /// </summary>
        public int UpdateVipTime(string si_phone, string si_stime, string si_etime, string si_server_time)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_phone", si_phone);
            values.Add("si_stime", si_stime);
            values.Add("si_etime", si_etime);
            values.Add("si_server_time", si_server_time);
            return dataHelper.UpdateRecords("SystemInfo", values);
        }

        /// <summary>
        /// Returns null when the table is empty. Every column is read as a string, with NULL
        /// becoming an empty string. The two URLs are the stored file names prefixed with
        /// "uploads/", so an empty name gives just "uploads/".
        /// </summary>
        public SystemInfoModel GetTop1Model()
        {
            Dictionary<string, object> sqlParameters = new Dictionary<string, object>();
            string whereClause = "";
            // An empty where clause and no parameters ask the helper for the first row of the
            // table.
            DataTable dt = dataHelper.QueryTop1Record("SystemInfo", whereClause, sqlParameters);

            SystemInfoModel m = null;
            if (dt.Rows.Count > 0)
            {
                string homepage_bg_music = dt.Rows[0]["si_homepage_bg_music"].ToString();
                string homepage_bg_img = dt.Rows[0]["si_homepage_bg_img"].ToString();
                m = new SystemInfoModel();
                m.si_homepage_bg_music = homepage_bg_music;
                m.si_homepage_bg_img = homepage_bg_img;
                m.si_version = dt.Rows[0]["si_version"].ToString();
                m.si_forbidden_reg = dt.Rows[0]["si_forbidden_reg"].ToString();
                m.si_cert = dt.Rows[0]["si_cert"].ToString();
                m.si_shutdown = dt.Rows[0]["si_shutdown"].ToString();
                m.si_phone = dt.Rows[0]["si_phone"].ToString();
                m.si_paths = dt.Rows[0]["si_paths"].ToString();
                m.si_stime = dt.Rows[0]["si_stime"].ToString();
                m.si_etime = dt.Rows[0]["si_etime"].ToString();
                m.si_server_time = dt.Rows[0]["si_server_time"].ToString();
                m.si_ui_token = dt.Rows[0]["si_ui_token"].ToString();
                m.si_wait_get_thumbnail = dt.Rows[0]["si_wait_get_thumbnail"].ToString();
                m.si_wait_convert_video = dt.Rows[0]["si_wait_convert_video"].ToString();
                m.homepage_bg_music_url = "uploads/" + homepage_bg_music;
                m.homepage_bg_img_url = "uploads/" + homepage_bg_img;
            }
            return m;
        }

        /// <summary>
        /// Performs the same read as GetTop1Model but fills only si_version, and returns null when
        /// the table is empty.
        /// </summary>
        public SystemInfoModel GetVersion()
        {
            Dictionary<string, object> sqlParameters = new Dictionary<string, object>();
            string whereClause = "";
            DataTable dt = dataHelper.QueryTop1Record("SystemInfo", whereClause, sqlParameters);

            SystemInfoModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new SystemInfoModel();
                m.si_version = dt.Rows[0]["si_version"].ToString();
            }
            return m;
        }

        /// <summary>
        /// Stores only the file name; GetTop1Model adds the uploads prefix when reading.
        /// </summary>
        public int SetBgMusic(string si_homepage_bg_music)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("si_homepage_bg_music", si_homepage_bg_music);
            return dataHelper.UpdateRecords("SystemInfo", values);
        }
    }
}
