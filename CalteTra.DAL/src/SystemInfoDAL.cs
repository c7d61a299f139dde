/*
 * Reads and writes the SystemInfo table, which this class treats as holding one settings row. Each
 * setter builds a dictionary that maps column names to values and passes it to the shared data
 * helper's UpdateRecords, usually with no WHERE parameters. The readers take a single row, through
 * QueryTop1Record or SQL with LIMIT 1, and copy its columns into SystemInfoModel as strings. Three
 * writes are conditional: the MAC list update is a compare-and-set against an expected value, the
 * account end-time write needs a matching id and token, and the image-recognition default only
 * replaces a stored -1. Flags are written as 0 and 1, and the poster flag can also be 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CalteTra.Model;



namespace CalteTra.DAL
{
    public class SystemInfoDAL
    {
        /// <summary>
        /// Injected helper through which every query and update in this class runs; the class keeps
        /// no other state.
        /// </summary>
        private DataHelper20251029 dataHelper;
        public SystemInfoDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }


        /// <summary>
        /// 插入一行系统信息记录
        /// </summary>
        /// <param name="m">系统信息模型对象</param>
        /// <returns>受影响的行数</returns>
        public int Insert(SystemInfoModel m)
        {
            // 准备插入数据的字典
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Each key names a SystemInfo column. These six host fields are the same ones Update
            // writes and SystemInfoOldDAL reads back.
            d.Add("si_version", m.si_version);
            d.Add("si_windows_version", m.si_windows_version);
            d.Add("si_windows_memory", m.si_windows_memory);
            d.Add("si_windows_cpu_info", m.si_windows_cpu_info);
            d.Add("si_mac_address", m.si_mac_address);
            d.Add("si_start_time", m.si_start_time);
            
            // 调用DataHelper进行插入操作
            return dataHelper.InsertRecord("SystemInfo", d);
        }

        /// <summary>
        /// Compare-and-set on the saved MAC list. The new list goes only to the row with the
        /// smallest si_id, and only if that row's si_mac_address_list still equals
        /// expectedMacAddressList. Read the current value with GetMacAddressList, which reads the
        /// same row, and pass it back as the expected value. A result of 0 means the stored list
        /// had changed in the meantime or the table is empty, so the caller can re-read and retry.
        /// </summary>
        public int TryUpdateMacAddressList(string expectedMacAddressList, string macAddressList)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>
            {
                ["si_mac_address_list"] = macAddressList
            };
            // The key has no @ prefix, but it must name the same parameter as
            // @expectedMacAddressList in the condition string below.
            Dictionary<string, object> whereParameters = new Dictionary<string, object>
            {
                ["expectedMacAddressList"] = expectedMacAddressList
            };

            return dataHelper.UpdateRecords(
                "SystemInfo",
                updateFields,
                whereParameters,
                "si_id=(SELECT MIN(si_id) FROM SystemInfo) AND si_mac_address_list=@expectedMacAddressList");
        }

        /// <summary>
        /// An empty string is accepted and stored as-is, which clears the id; GetRemoteDeviceId
        /// also returns "" when nothing is set. Any other value must parse as a GUID other than
        /// Guid.Empty. A null deviceId fails the parse and throws ArgumentException, as does
        /// malformed text, and no update happens in either case.
        /// </summary>
        public int SetRemoteDeviceId(string deviceId)
        {
            if (deviceId != "")
            {
                if (!Guid.TryParse(deviceId, out Guid guid) || guid == Guid.Empty)
                {
                    throw new ArgumentException("设备ID格式不正确。");
                }
            }

            Dictionary<string, object> updateFields = new Dictionary<string, object>
            {
                ["si_remote_device_id"] = deviceId
            };

            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }

        /// <summary>
        /// Writes the default only where si_image_recognition_enabled is still -1. Once a 0 or 1
        /// has been stored, calling this again matches no row, changes nothing and returns 0.
        /// </summary>
        public int InitializeImageRecognitionDefault(bool enabled)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>
            {
                ["si_image_recognition_enabled"] = enabled ? 1 : 0
            };

            return dataHelper.UpdateRecords(
                "SystemInfo",
                updateFields,
                null,
                "si_image_recognition_enabled = -1");
        }

        /// <summary>
        /// Unlike InitializeImageRecognitionDefault, this overwrites whatever value is stored.
        /// Turning recognition on also sets si_wait_get_thumbnail to 1 in the same update, so both
        /// columns change together. Turning it off leaves the thumbnail flag as it was.
        /// </summary>
        public int SetImageRecognitionEnabled(bool enabled)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>
            {
                ["si_image_recognition_enabled"] = enabled ? 1 : 0
            };

            if (enabled)
            {
                updateFields["si_wait_get_thumbnail"] = 1;
            }

            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }

        /// <summary>
        /// 获取本机已保存 MAC 列表
        /// </summary>
        public string GetMacAddressList()
        {
            // Orders by si_id and takes one row, so it reads the same row that
            // TryUpdateMacAddressList targets.
            DataTable dataTable = dataHelper.QueryRecords(
                "SELECT si_mac_address_list FROM SystemInfo ORDER BY si_id LIMIT 1",
                null);

            if (dataTable.Rows.Count == 0)
            {
                // An empty table yields the text "[]" rather than null.
                return "[]";
            }

            // The direct cast requires a string value; a NULL column would throw
            // InvalidCastException instead of returning text.
            return (string)dataTable.Rows[0]["si_mac_address_list"];
        }

        public string GetRemoteDeviceId()
        {
            // There is no ORDER BY, unlike GetMacAddressList, so if several rows exist the
            // database decides which one LIMIT 1 returns.
            string sql = "SELECT si_remote_device_id FROM SystemInfo LIMIT 1";
            DataTable dataTable = dataHelper.QueryRecords(sql, null);
            // Both a missing row and a NULL column produce "", because DBNull.ToString() returns
            // an empty string.
            return dataTable.Rows.Count == 0 ? "" : dataTable.Rows[0]["si_remote_device_id"].ToString() ?? "";
        }

        public int GetImageRecognitionState()
        {
            DataTable dataTable = dataHelper.QueryRecords(
                "SELECT si_image_recognition_enabled FROM SystemInfo LIMIT 1",
                null);
            // The stored value is returned only if it parses as -1, 0 or 1. No row, NULL,
            // non-numeric text or an out-of-range value such as 2 all fall back to 0.
            if (dataTable.Rows.Count > 0
                && int.TryParse(dataTable.Rows[0][0].ToString(), out int state)
                && (state == -1 || state == 0 || state == 1))
            {
                return state;
            }
            return 0;
        }

        /// <summary>
        /// 更新指定条件的系统信息记录
        /// </summary>
        /// <param name="m">系统信息模型对象</param>
        /// <returns>受影响的行数</returns>
        public int Update(SystemInfoModel m)
        {
            // 准备更新字段和条件
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            Dictionary<string, object> whereParameters = null; // 如果需要根据特定ID或其他条件更新，这里需要添加

            // 添加需要更新的字段
            updateFields.Add("si_version", m.si_version);
            updateFields.Add("si_windows_version", m.si_windows_version);
            updateFields.Add("si_windows_memory", m.si_windows_memory);
            updateFields.Add("si_windows_cpu_info", m.si_windows_cpu_info);
            updateFields.Add("si_mac_address", m.si_mac_address);
            updateFields.Add("si_start_time", m.si_start_time);
            
            // Writes the same six host fields as Insert. The null whereParameters and the absent
            // condition leave the choice of rows to UpdateRecords.
            return dataHelper.UpdateRecords("SystemInfo", updateFields, whereParameters);
        }

        /// <summary>
        /// 服务端确认后写入账号级会员截止时间。
        /// </summary>
        public int UpdateMembershipEndTimeForAccount(string systemId, string expectedToken, DateTime endTime)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            // The round-trip "O" format keeps full precision and the DateTime kind: a UTC value
            // ends in Z and a local one ends in an offset.
            updateFields.Add("si_etime", endTime.ToString("O"));

            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            whereParameters.Add("expectedId", systemId);
            whereParameters.Add("expectedToken", expectedToken);

            // Both the id and the token must match the stored row. If the token was replaced after
            // the server confirmed, nothing is written and the result is 0.
            return dataHelper.UpdateRecords(
                "SystemInfo",
                updateFields,
                whereParameters,
                "si_id = @expectedId AND si_ui_token = @expectedToken");
        }

        /// <summary>
        /// 兼容旧入口：直接更新当前会员截止时间。
        /// 新逻辑应优先使用 UpdateMembershipEndTimeForAccount，在服务端确认后再落本地。
        /// </summary>
        public int UpdateEndTime(DateTime EndTime)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            // This writes the current culture's default DateTime text, whereas
            // UpdateMembershipEndTimeForAccount writes the "O" format. The stored si_etime text
            // therefore depends on which method wrote it last.
            updateFields.Add("si_etime", EndTime.ToString());
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        
        public int SetShutDown(int si_shutdown)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            // The value is stored as given; no range is enforced here.
            updateFields.Add("si_shutdown", si_shutdown);
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        /// <summary>
        /// 设置等待获取缩略图
        /// </summary>
        /// <param name="GetThumbnail">是否开启获取缩略图</param>
        /// <returns>受影响的行数</returns>
        public int SetWaitGetThumbnail(bool GetThumbnail)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            if(GetThumbnail==true)
            {
                // Written as the text "1" or "0". SetImageRecognitionEnabled writes the integer 1
                // to this same column.
                updateFields.Add("si_wait_get_thumbnail", "1");
            }
            else
            {
                updateFields.Add("si_wait_get_thumbnail", "0");
            }
            
            // 假设只有一个记录需要更新，或者通过其他方式确定要更新哪个具体记录
            // 这里简化处理，实际使用中可能需要根据特定条件来确定要更新的记录
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }


        /// <summary>
        /// 设置等待获取海报
        /// </summary>
        /// <param name="waitGetPoster">是否开启获取海报</param>
        /// <returns>受影响的行数</returns>
        public int SetWaitGetPoster(bool waitGetPoster)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            // Writes "1" or "0". SetWaitGetPosterImmediately writes "2" to the same column, and a
            // later call here replaces that value.
            updateFields.Add("si_wait_get_poster", waitGetPoster ? "1" : "0");

            // 假设只有一个记录需要更新，或者通过其他方式确定要更新哪个具体记录
            // 这里简化处理，实际使用中可能需要根据特定条件来确定要更新的记录
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        /// <summary>
        /// 设置整理海报立即执行
        /// </summary>
        /// <returns>受影响的行数</returns>
        public int SetWaitGetPosterImmediately()
        {
            // Any earlier 0 or 1 is overwritten by "2"; only SetWaitGetPoster sets it back.
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            //2立即执行
            updateFields.Add("si_wait_get_poster", "2");

            // 假设只有一个记录需要更新，或者通过其他方式确定要更新哪个具体记录
            // 这里简化处理，实际使用中可能需要根据特定条件来确定要更新的记录
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        
        /// <summary>
        /// 设置禁止注册
        /// </summary>
        /// <param name="ForbiddenReg">是否禁止注册</param>
        /// <returns>受影响的行数</returns>
        public int SetForbiddenReg(bool ForbiddenReg)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            if (ForbiddenReg == true)
            {
                // Stored as the text "1" or "0", in the same way as the other flag setters.
                updateFields.Add("si_forbidden_reg", "1");
            }
            else
            {
                updateFields.Add("si_forbidden_reg", "0");
            }

            // 假设只有一个记录需要更新，或者通过其他方式确定要更新哪个具体记录
            // 这里简化处理，实际使用中可能需要根据特定条件来确定要更新的记录
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }

        /// <summary>
        /// 写入路径选择结果
        /// </summary>
        /// <param name="paths">路径选择结果</param>
        /// <returns>受影响的行数</returns>
        public int SetPaths(string paths)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();

            // The text is stored unchanged; no format is checked here.
            updateFields.Add("si_paths", paths);

            // 假设只有一个记录需要更新，或者通过其他方式确定要更新哪个具体记录
            // 这里简化处理，实际使用中可能需要根据特定条件来确定要更新的记录
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        /// <summary>
        /// 写入开启转换视频
        /// </summary>
        /// <param name="ConvertVideo">是否开启转换视频</param>
        /// <returns>受影响的行数</returns>
        public int SetWaitConvertVideo(bool ConvertVideo)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            if (ConvertVideo == true)
            {
                // Stored as the text "1" or "0", in the same way as the other flag setters.
                updateFields.Add("si_wait_convert_video", "1");
            }
            else
            {
                updateFields.Add("si_wait_convert_video", "0");
            }

            // 假设只有一个记录需要更新，或者通过其他方式确定要更新哪个具体记录
            // 这里简化处理，实际使用中可能需要根据特定条件来确定要更新的记录
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        
        /// <summary>
        /// 保存服务端 token 和会员时间信息。
        /// </summary>
        public int UpdateTokenAndVipInfo(string si_phone, string si_ui_token, string si_stime, string si_etime, string si_server_time)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            // The token is always written, even when it is null or empty. The time fields below
            // are added only when non-empty, so an empty si_etime keeps the previous end time.
            updateFields.Add("si_ui_token", si_ui_token);
            // 兼容性考虑，保留手机号字段处理逻辑
            if (!string.IsNullOrEmpty(si_phone)) // 只有当 si_phone 不为空时才更新该字段
            {
                updateFields.Add("si_phone", ""); // 设置为空字符串
            }
            // 如果 si_phone 为空字符串，则跳过该字段的更新操作
            if (!string.IsNullOrEmpty(si_stime))
            {
                updateFields.Add("si_stime", si_stime);
            }
            if (!string.IsNullOrEmpty(si_etime))
            {
                updateFields.Add("si_etime", si_etime);
            }
            if (!string.IsNullOrEmpty(si_server_time))
            {
                updateFields.Add("si_server_time", si_server_time);
            }

            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }

        /// <summary>
        /// 更新项目级本地服务端时间缓存。
        /// </summary>
        public int UpdateVipTime(string si_phone, string si_stime, string si_etime, string si_server_time)
        {
            // Unlike UpdateTokenAndVipInfo, every field is written unconditionally. An empty
            // argument clears its column, and a non-empty phone is stored as given instead of
            // being blanked.
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            // 添加需要更新的字段
            updateFields.Add("si_phone", si_phone);
            updateFields.Add("si_stime", si_stime);
            updateFields.Add("si_etime", si_etime);
            updateFields.Add("si_server_time", si_server_time);

            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }

        public int UpdateStorageInfo(long freeBytes, long usedBytes, DateTime updatedAt)
        {
            Dictionary<string, object> updateFields = new Dictionary<string, object>();
            updateFields.Add("si_storage_free_bytes", freeBytes);
            updateFields.Add("si_storage_used_bytes", usedBytes);
            // The timestamp uses a fixed yyyy-MM-dd HH:mm:ss pattern with no time-zone part. The
            // byte counts are stored as long values.
            updateFields.Add("si_storage_updated_at", updatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }
        /// <summary>
        /// 查询系统信息
        /// </summary>
        /// <returns>系统信息模型</returns>
        public SystemInfoModel GetTop1Model()
        {
            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            string whereClause = ""; // 因为需求只取一条记录，所以不加 WHERE 条件
            // An empty condition and empty parameter dictionary make QueryTop1Record return
            // whatever single row it selects first.
            DataTable dt = dataHelper.QueryTop1Record("SystemInfo", whereClause, whereParameters);
            // Stays null when the table has no row, so callers must check for null before use.
            SystemInfoModel siModel = null;

            if (dt.Rows.Count > 0)
            {
                string si_homepage_bg_music = dt.Rows[0]["si_homepage_bg_music"].ToString();
                string si_homepage_bg_img = dt.Rows[0]["si_homepage_bg_img"].ToString();

                siModel = new SystemInfoModel();
                siModel.si_id = dt.Rows[0]["si_id"].ToString();
                siModel.si_homepage_bg_music = si_homepage_bg_music;
                siModel.si_homepage_bg_img = si_homepage_bg_img;
                siModel.si_version = dt.Rows[0]["si_version"].ToString();
                // Optional columns are probed with Columns.Contains, so the method still works on
                // a table without them. Each missing column gets a fallback: for example, no
                // si_wait_get_poster column reads as "1", and no si_db_backup_interval_hours
                // column reads as "24". A present but NULL si_mac_address_list would make the cast
                // throw.
                if (dt.Columns.Contains("si_mac_address_list"))
                    siModel.si_mac_address_list = (string)dt.Rows[0]["si_mac_address_list"];
                // Columns read without a Contains check are required; if one is absent, the
                // DataRow indexer throws ArgumentException.
                siModel.si_forbidden_reg = dt.Rows[0]["si_forbidden_reg"].ToString();
                // The "-1" fallback is the same value that InitializeImageRecognitionDefault looks
                // for.
                siModel.si_image_recognition_enabled = dt.Columns.Contains("si_image_recognition_enabled")
                    ? dt.Rows[0]["si_image_recognition_enabled"].ToString()
                    : "-1";
                siModel.si_cert = dt.Rows[0]["si_cert"].ToString();
                siModel.si_shutdown = dt.Rows[0]["si_shutdown"].ToString();
                siModel.si_phone = dt.Rows[0]["si_phone"].ToString();
                siModel.si_paths = dt.Rows[0]["si_paths"].ToString();
                siModel.si_stime = dt.Rows[0]["si_stime"].ToString();
                siModel.si_etime = dt.Rows[0]["si_etime"].ToString();
                siModel.si_server_time = dt.Rows[0]["si_server_time"].ToString();
                siModel.si_ui_token = dt.Rows[0]["si_ui_token"].ToString();
                siModel.si_wait_get_thumbnail = dt.Rows[0]["si_wait_get_thumbnail"].ToString();
                siModel.si_wait_get_poster =
                    dt.Columns.Contains("si_wait_get_poster") ? dt.Rows[0]["si_wait_get_poster"].ToString() : "1";
                siModel.si_wait_convert_video = dt.Rows[0]["si_wait_convert_video"].ToString();
                siModel.si_storage_free_bytes = dt.Columns.Contains("si_storage_free_bytes")
                    ? dt.Rows[0]["si_storage_free_bytes"].ToString()
                    : "0";
                siModel.si_storage_used_bytes = dt.Columns.Contains("si_storage_used_bytes")
                    ? dt.Rows[0]["si_storage_used_bytes"].ToString()
                    : "0";
                siModel.si_storage_updated_at = dt.Columns.Contains("si_storage_updated_at")
                    ? dt.Rows[0]["si_storage_updated_at"].ToString()
                    : "";
                siModel.si_db_backup_enabled = dt.Columns.Contains("si_db_backup_enabled")
                    ? dt.Rows[0]["si_db_backup_enabled"].ToString()
                    : "1";
                siModel.si_db_backup_interval_hours = dt.Columns.Contains("si_db_backup_interval_hours")
                    ? dt.Rows[0]["si_db_backup_interval_hours"].ToString()
                    : "24";
                siModel.si_db_backup_last_success_at = dt.Columns.Contains("si_db_backup_last_success_at")
                    ? dt.Rows[0]["si_db_backup_last_success_at"].ToString()
                    : "";
                siModel.si_db_backup_next_run_at = dt.Columns.Contains("si_db_backup_next_run_at")
                    ? dt.Rows[0]["si_db_backup_next_run_at"].ToString()
                    : "";
                siModel.si_db_backup_last_attempt_at = dt.Columns.Contains("si_db_backup_last_attempt_at")
                    ? dt.Rows[0]["si_db_backup_last_attempt_at"].ToString()
                    : "";
                siModel.si_db_backup_last_result = dt.Columns.Contains("si_db_backup_last_result")
                    ? dt.Rows[0]["si_db_backup_last_result"].ToString()
                    : "";
                siModel.si_db_backup_retry_count = dt.Columns.Contains("si_db_backup_retry_count")
                    ? dt.Rows[0]["si_db_backup_retry_count"].ToString()
                    : "0";

                // URLs are the stored file names with "uploads/" in front. An empty name gives
                // just "uploads/".
                siModel.homepage_bg_music_url = "uploads/" + si_homepage_bg_music;
                siModel.homepage_bg_img_url = "uploads/" + si_homepage_bg_img;
            }
            return siModel;
        }

        /// <summary>
        /// Uses the same single-row read as GetTop1Model but fills only si_version; returns null
        /// when the table is empty.
        /// </summary>
        public SystemInfoModel GetVersion()
        {
            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            string whereClause = ""; // 因为需求只取一条记录，所以不加 WHERE 条件
            DataTable dt = dataHelper.QueryTop1Record("SystemInfo", whereClause, whereParameters);
            SystemInfoModel siModel = null;

            if (dt.Rows.Count > 0)
            {
                siModel = new SystemInfoModel();
                siModel.si_version = dt.Rows[0]["si_version"].ToString();
            }
            return siModel;
        }

        /// <summary>
        /// 更新背景音乐
        /// </summary>
        /// <param name="si_homepage_bg_music">新的主页背景音乐路径</param>
        /// <returns>受影响的行数</returns>
        public int SetBgMusic(string si_homepage_bg_music)
        {

            Dictionary<string, object> updateFields = new Dictionary<string, object>();

            // Stored as given; GetTop1Model later builds homepage_bg_music_url from this value by
            // prefixing "uploads/".
            updateFields.Add("si_homepage_bg_music", si_homepage_bg_music);
            // 调用DataHelper进行更新操作
            return dataHelper.UpdateRecords("SystemInfo", updateFields, null);
        }

    }
}
