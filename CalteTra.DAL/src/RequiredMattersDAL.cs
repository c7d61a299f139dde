/*
 * Reads and writes rows of the RequiredMatters table through one helper instance that is injected
 * once and used by every method. Insert and Update build a column-to-value dictionary from a
 * RequiredMattersModel, leaving out optional text columns that are empty. The postpone methods and
 * MarkScriptRun rewrite single columns of one row chosen by rm_id. The read methods turn DataTable
 * rows into models with the same field-by-field mapping: every column is read as text except
 * rm_play_count, which becomes 0 when missing or DBNull. GetNoticeList returns the rows whose
 * notice date and time have already been reached in local time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 待办事项数据访问类
    /// </summary>
    public class RequiredMattersDAL
    {
        /// <summary>
        /// Executes every query and update in this class; assigned only in the constructor.
        /// </summary>
        private readonly DataHelper20251029 _mDataHelper20251029;

        /// <summary>
        /// 构造函数，通过依赖注入传入DataHelper20251029
        /// </summary>
        /// <param name="mdataHelper">数据库助手实例</param>
        public RequiredMattersDAL(DataHelper20251029 mdataHelper)
        {
            // Stored as given, so it must be non-null before any other method is called.
            _mDataHelper20251029 = mdataHelper;
        }

        /// <summary>
        /// 插入自定义待办事项
        /// </summary>
        /// <param name="m">待办模型</param>
        /// <returns>1成功，0失败</returns>
        public int Insert(RequiredMattersModel m)
        {
            // These four columns go into every insert: rm_tt, rm_play_count and rm_type as they
            // are, and rm_ct with null turned into an empty string.
            var values = new Dictionary<string, object>
    {
        { "rm_tt", m.rm_tt },
        { "rm_ct", m.rm_ct ?? "" },
        { "rm_play_count", m.rm_play_count },
        { "rm_type", m.rm_type }
    };

            // 处理可为空的字段
            if (!string.IsNullOrEmpty(m.rm_notice_date)) values.Add("rm_notice_date", m.rm_notice_date);
            // A null or empty optional string is left out of the dictionary, so the insert does
            // not name that column at all rather than writing an empty string.
            if (!string.IsNullOrEmpty(m.rm_repeat_time)) values.Add("rm_repeat_time", m.rm_repeat_time);
            if (!string.IsNullOrEmpty(m.rm_man)) values.Add("rm_man", m.rm_man);
            if (!string.IsNullOrEmpty(m.rm_emotion)) values.Add("rm_emotion", m.rm_emotion);
            if (!string.IsNullOrEmpty(m.rm_notice_day)) values.Add("rm_notice_day", m.rm_notice_day);
            if (!string.IsNullOrEmpty(m.rm_notice_week)) values.Add("rm_notice_week", m.rm_notice_week);
            if (!string.IsNullOrEmpty(m.rm_notice_time)) values.Add("rm_notice_time", m.rm_notice_time);
            if (!string.IsNullOrEmpty(m.rm_notice_next_date)) values.Add("rm_notice_next_date", m.rm_notice_next_date);
            if (!string.IsNullOrEmpty(m.rm_voice)) values.Add("rm_voice", m.rm_voice);
            // A blank script id is stored as "0". For example, "  " becomes "0" while "12" is
            // kept, so this column is always written even when there is no script.
            values.Add("rm_script_id", string.IsNullOrWhiteSpace(m.rm_script_id) ? "0" : m.rm_script_id);
            // Always written, with null turned into "", so a new row has no recorded script run
            // unless the model already carries a key.
            values.Add("rm_script_last_run_key", m.rm_script_last_run_key ?? "");
            // The add time is written only when the model supplies one; otherwise the insert
            // leaves the column out.
            if (!string.IsNullOrEmpty(m.rm_addtime)) values.Add("rm_addtime", m.rm_addtime);

            // Returns the helper's result unchanged, and exceptions from the helper reach the
            // caller, unlike in Update.
            return _mDataHelper20251029.InsertRecord("RequiredMatters", values);
        }

        /// <summary>
        /// 更新待办事项
        /// </summary>
        /// <param name="m">待办模型</param>
        /// <returns>1成功，0失败</returns>
        public int Update(RequiredMattersModel m)
        {
            // Builds the same column set as Insert. Because an empty optional field is left out,
            // the stored value for that column is kept rather than cleared. For example, a model
            // with rm_voice "" leaves the row's current rm_voice untouched.
            var values = new Dictionary<string, object>
    {
        { "rm_tt", m.rm_tt },
        { "rm_ct", m.rm_ct ?? "" },
        { "rm_play_count", m.rm_play_count },
        { "rm_type", m.rm_type }
    };

            // 处理可为空的字段
            if (!string.IsNullOrEmpty(m.rm_notice_date)) values.Add("rm_notice_date", m.rm_notice_date);
            if (!string.IsNullOrEmpty(m.rm_repeat_time)) values.Add("rm_repeat_time", m.rm_repeat_time);
            if (!string.IsNullOrEmpty(m.rm_man)) values.Add("rm_man", m.rm_man);
            if (!string.IsNullOrEmpty(m.rm_emotion)) values.Add("rm_emotion", m.rm_emotion);
            if (!string.IsNullOrEmpty(m.rm_notice_day)) values.Add("rm_notice_day", m.rm_notice_day);
            if (!string.IsNullOrEmpty(m.rm_notice_week)) values.Add("rm_notice_week", m.rm_notice_week);
            if (!string.IsNullOrEmpty(m.rm_notice_time)) values.Add("rm_notice_time", m.rm_notice_time);
            if (!string.IsNullOrEmpty(m.rm_notice_next_date)) values.Add("rm_notice_next_date", m.rm_notice_next_date);
            if (!string.IsNullOrEmpty(m.rm_voice)) values.Add("rm_voice", m.rm_voice);
            // Unlike the optional columns, rm_script_id is always overwritten, with a blank id
            // written as "0".
            values.Add("rm_script_id", string.IsNullOrWhiteSpace(m.rm_script_id) ? "0" : m.rm_script_id);
            // Also always overwritten. A model whose key is null clears any key saved by
            // MarkScriptRun, so a model being updated should carry the loaded
            // rm_script_last_run_key through.
            values.Add("rm_script_last_run_key", m.rm_script_last_run_key ?? "");
            if (!string.IsNullOrEmpty(m.rm_addtime)) values.Add("rm_addtime", m.rm_addtime);

            // The id is passed as a value bound to @rm_id in the where clause.
            var whereValues = new Dictionary<string, object>
    {
        { "rm_id", m.rm_id }
    };

            // Any exception from the helper is caught and reported as 0 instead of propagating, so
            // 0 covers both a failure and whatever the helper returns when nothing changes.
            try
            {
                return _mDataHelper20251029.UpdateRecords("RequiredMatters", values, whereValues, "rm_id=@rm_id");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 保存脚本最近一次执行的事项级别键。
        /// </summary>
        public int MarkScriptRun(int id, string occurrenceKey)
        {
            // Only rm_script_last_run_key is written; a null key is stored as "", which leaves the
            // row with no recorded run.
            var values = new Dictionary<string, object>
            {
                { "rm_script_last_run_key", occurrenceKey ?? "" }
            };

            var whereValues = new Dictionary<string, object>
            {
                { "rm_id", id }
            };

            // Helper exceptions propagate here, unlike in Update.
            return _mDataHelper20251029.UpdateRecords("RequiredMatters", values, whereValues, "rm_id=@rm_id");
        }

        /// <summary>
        /// 按指定小时数延后事项
        /// </summary>
        /// <param name="id">待办ID</param>
        /// <param name="hours">延后小时数</param>
        /// <returns>1成功，0失败</returns>
        public int AddHours(int id, int hours)
        {
            // The new reminder time counts from the current local clock, not from the stored
            // notice time. For example, at 23:30 with hours = 2 the result is 01:30 on the next
            // day, so both date and time are rewritten.
            DateTime newDateTime = DateTime.Now.AddHours(hours);
            string noticeDate = newDateTime.ToString("yyyy-MM-dd");
            // Seconds are dropped. The yyyy-MM-dd and HH:mm text is the form that GetNoticeList
            // compares against as plain strings.
            string noticeTime = newDateTime.ToString("HH:mm");

            string sqlText = "update RequiredMatters set rm_notice_date='" + noticeDate + "',rm_notice_time = '" + noticeTime + "' where rm_id=" + id;
            // Returns the helper's result for the statement as is.
            return _mDataHelper20251029.ExecuteNonQuery(sqlText);
        }

        /// <summary>
        /// 按指定分钟数延后事项
        /// </summary>
        /// <param name="id">待办ID</param>
        /// <param name="min">延后分钟数</param>
        /// <returns>1成功，0失败</returns>
        public int AddMin(int id, int min)
        {
            // Works like AddHours but in minutes. A negative value moves the reminder before now;
            // for example, min = -10 at 09:05 gives 08:55 today.
            DateTime newDateTime = DateTime.Now.AddMinutes(min);
            string noticeDate = newDateTime.ToString("yyyy-MM-dd");
            string noticeTime = newDateTime.ToString("HH:mm");

            string sqlText = "update RequiredMatters set rm_notice_date='" + noticeDate + "',rm_notice_time = '" + noticeTime + "' where rm_id=" + id;
            return _mDataHelper20251029.ExecuteNonQuery(sqlText);
        }

        /// <summary>
        /// 按指定天数延后事项
        /// </summary>
        /// <param name="id">待办ID</param>
        /// <param name="days">延后天数</param>
        /// <returns>1成功，0失败</returns>
        public int AddDay(int id, int days)
        {
            // SQLite's date() counts from today in local time, and only rm_notice_date changes, so
            // the stored rm_notice_time is kept. For example, days = 3 sets the date to three days
            // after today.
            string sqlText = "update RequiredMatters set rm_notice_date = date('now','localtime', '+" + days + " days') where rm_id = " + id;
            return _mDataHelper20251029.ExecuteNonQuery(sqlText);
        }

        /// <summary>
        /// 按指定月数延后事项
        /// </summary>
        /// <param name="id">待办ID</param>
        /// <param name="months">延后月数</param>
        /// <returns>1成功，0失败</returns>
        public int AddMonths(int id, int months)
        {
            // Same pattern with a months modifier. SQLite normalises overflowing days, so stepping
            // from a 31st into a shorter month rolls over into the month after.
            string sqlText = "update RequiredMatters set rm_notice_date = date('now','localtime', '+" + months + " months') where rm_id = " + id;
            return _mDataHelper20251029.ExecuteNonQuery(sqlText);
        }

        /// <summary>
        /// 删除单个待办
        /// </summary>
        /// <param name="id">待办ID</param>
        /// <returns>1成功，0失败</returns>
        public int Delete(int id)
        {
            // The where text is built from the int id, so only the row with that rm_id is
            // targeted; the helper's return value is passed through.
            return _mDataHelper20251029.DeleteRecords(
                tableName: "RequiredMatters",
                whereClause: "rm_id=" + id
            );
        }

        /// <summary>
        /// 批量删除待办
        /// </summary>
        /// <param name="IdArr">待办ID数组</param>
        /// <returns>影响行数</returns>
        public int DeleteAll(int[] IdArr)
        {
            // The ids are joined with commas into an IN list; for example, {3, 7} gives "rm_id in
            // (3,7)" and removes both rows in one statement.
            return _mDataHelper20251029.DeleteRecords(
                tableName: "RequiredMatters",
                whereClause: "rm_id in (" + string.Join(",", IdArr) + ")"
            );
        }

        /// <summary>
        /// 获取单个待办模型
        /// </summary>
        /// <param name="id">待办ID</param>
        /// <returns>待办模型，不存在则返回null</returns>
        public RequiredMattersModel GetModel(int id)
        {
            // Takes the first row matching the id condition. The id is inside the where text, so
            // no parameter dictionary is passed.
            var queryResult = _mDataHelper20251029.QueryTop1Record(
                "RequiredMatters",
                "rm_id=" + id,
                null
            );

            // Stays null when no row matches, which is how a caller sees that the id does not
            // exist.
            RequiredMattersModel model = null;
            if (queryResult.Rows.Count > 0)
            {
                model = new RequiredMattersModel();
                model.rm_id = queryResult.Rows[0]["rm_id"].ToString();
                model.rm_tt = queryResult.Rows[0]["rm_tt"].ToString();
                model.rm_repeat_time = queryResult.Rows[0]["rm_repeat_time"].ToString();
                // rm_play_count is the only column converted to a number. A missing column or
                // DBNull gives 0; otherwise Convert.ToInt32 runs, so a stored 3 becomes 3.
                model.rm_play_count = queryResult.Rows[0].Table.Columns.Contains("rm_play_count") && queryResult.Rows[0]["rm_play_count"] != DBNull.Value ? Convert.ToInt32(queryResult.Rows[0]["rm_play_count"]) : 0;
                // The other columns use ToString(), so DBNull becomes "", but a column absent from
                // the result makes the DataRow indexer throw.
                model.rm_man = queryResult.Rows[0]["rm_man"].ToString();
                model.rm_emotion = queryResult.Rows[0]["rm_emotion"].ToString();
                model.rm_ct = queryResult.Rows[0]["rm_ct"].ToString();
                model.rm_type = queryResult.Rows[0]["rm_type"].ToString();
                model.rm_notice_date = queryResult.Rows[0]["rm_notice_date"].ToString();
                model.rm_notice_day = queryResult.Rows[0]["rm_notice_day"].ToString();
                model.rm_notice_week = queryResult.Rows[0]["rm_notice_week"].ToString();
                model.rm_notice_time = queryResult.Rows[0]["rm_notice_time"].ToString();
                model.rm_notice_next_date = queryResult.Rows[0]["rm_notice_next_date"].ToString();
                model.rm_voice = queryResult.Rows[0]["rm_voice"].ToString();
                model.rm_script_id = queryResult.Rows[0]["rm_script_id"].ToString();
                model.rm_script_last_run_key = queryResult.Rows[0]["rm_script_last_run_key"].ToString();
                model.rm_addtime = queryResult.Rows[0]["rm_addtime"].ToString();
            }
            return model;
        }

        /// <summary>
        /// 检查是否已存在同名事项
        /// </summary>
        /// <param name="title">事项标题</param>
        /// <returns>true：已存在，false：不存在</returns>
        public bool ExistsByTitle(string title)
        {
            // Uses equality on the title and stops after one row, so only the existence of a match
            // is checked.
            string sqlText = @"SELECT 1 FROM RequiredMatters WHERE rm_tt = @title LIMIT 1";
            // A null title is treated as "" and the title is trimmed, so " Buy milk " is checked
            // as "Buy milk". Stored titles are not trimmed by Insert, so a title saved with
            // surrounding spaces does not match.
            var parameters = new Dictionary<string, object>
    {
        { "title", (title ?? "").Trim() }
    };

            DataTable dt = _mDataHelper20251029.QueryRecords(sqlText, parameters);
            return dt.Rows.Count > 0;
        }

        /// <summary>
        /// 分页获取待办列表
        /// </summary>
        /// <param name="pi">分页信息</param>
        /// <param name="Type">类型筛选</param>
        /// <returns>待办列表</returns>
        public List<RequiredMattersModel> GetList(PageInfo pi, string Type)
        {
            var recordList = new List<RequiredMattersModel>();

            int pageIndex = pi.PageIndex;
            int pageSize = pi.PageSize;
            string tableName = "RequiredMatters";
            // Type is matched as a substring with single quotes doubled; for example, "a'b" gives
            // rm_type like '%a''b%'. A null Type gives '%%', which matches every non-NULL rm_type.
            string filterCondition = "rm_type like '%" + Type?.Replace("'", "''") + "%'";
            int orderByType = 1;
            // Overwrites the caller's OrderByFld, so any sort field set on pi is ignored and pi
            // holds "rm_id" after the call.
            pi.OrderByFld = "rm_id";
            string orderField = pi.OrderByFld;

            // The helper does the paging: only the rows of page pageIndex, with pageSize rows per
            // page, that match the filter come back.
            var queryResult = _mDataHelper20251029.QueryRecordsWithPagination(
                tableName, orderField, false, pageIndex, pageSize, filterCondition, orderByType, null
            );

            // Same row-to-model mapping as GetModel, applied to each row in the order the page
            // returns them.
            for (int i = 0; i < queryResult.Rows.Count; i++)
            {
                var item = new RequiredMattersModel();
                item.rm_id = queryResult.Rows[i]["rm_id"].ToString();
                item.rm_tt = queryResult.Rows[i]["rm_tt"].ToString();
                item.rm_repeat_time = queryResult.Rows[i]["rm_repeat_time"].ToString();
                item.rm_play_count = queryResult.Rows[i].Table.Columns.Contains("rm_play_count") && queryResult.Rows[i]["rm_play_count"] != DBNull.Value ? Convert.ToInt32(queryResult.Rows[i]["rm_play_count"]) : 0;
                item.rm_man = queryResult.Rows[i]["rm_man"].ToString();
                item.rm_emotion = queryResult.Rows[i]["rm_emotion"].ToString();
                item.rm_ct = queryResult.Rows[i]["rm_ct"].ToString();
                item.rm_type = queryResult.Rows[i]["rm_type"].ToString();
                item.rm_notice_date = queryResult.Rows[i]["rm_notice_date"].ToString();
                item.rm_notice_day = queryResult.Rows[i]["rm_notice_day"].ToString();
                item.rm_notice_week = queryResult.Rows[i]["rm_notice_week"].ToString();
                item.rm_notice_time = queryResult.Rows[i]["rm_notice_time"].ToString();
                item.rm_notice_next_date = queryResult.Rows[i]["rm_notice_next_date"].ToString();
                item.rm_voice = queryResult.Rows[i]["rm_voice"].ToString();
                item.rm_script_id = queryResult.Rows[i]["rm_script_id"].ToString();
                item.rm_script_last_run_key = queryResult.Rows[i]["rm_script_last_run_key"].ToString();
                item.rm_addtime = queryResult.Rows[i]["rm_addtime"].ToString();
                recordList.Add(item);
            }
            return recordList;
        }

        /// <summary>
        /// 根据ID数组获取待办列表
        /// </summary>
        /// <param name="IdArr">ID数组</param>
        /// <returns>待办列表</returns>
        public List<RequiredMattersModel> GetListWidthIdArr(int[] IdArr)
        {
            // The ids are joined into an IN list; for example, {5, 9} gives "rm_id in (5,9) ". The
            // null dictionary is cast so that the call binds to the overload taking a parameter
            // dictionary.
            var queryResult = _mDataHelper20251029.QueryRecords(
                "RequiredMatters",
                "rm_id in (" + string.Join(",", IdArr) + ") ",
                (Dictionary<string, object>)null
            );

            var recordList = new List<RequiredMattersModel>();
            // Ids with no row are simply absent, and no ordering is applied. An empty result
            // returns an empty list, never null.
            if (queryResult.Rows.Count > 0)
            {
                for (int i = 0; i < queryResult.Rows.Count; i++)
                {
                    var item = new RequiredMattersModel();
                    item.rm_id = queryResult.Rows[i]["rm_id"].ToString();
                    item.rm_tt = queryResult.Rows[i]["rm_tt"].ToString();
                    item.rm_repeat_time = queryResult.Rows[i]["rm_repeat_time"].ToString();
                    item.rm_play_count = queryResult.Rows[i].Table.Columns.Contains("rm_play_count") && queryResult.Rows[i]["rm_play_count"] != DBNull.Value ? Convert.ToInt32(queryResult.Rows[i]["rm_play_count"]) : 0;
                    item.rm_man = queryResult.Rows[i]["rm_man"].ToString();
                    item.rm_emotion = queryResult.Rows[i]["rm_emotion"].ToString();
                    item.rm_ct = queryResult.Rows[i]["rm_ct"].ToString();
                    item.rm_type = queryResult.Rows[i]["rm_type"].ToString();
                    item.rm_notice_date = queryResult.Rows[i]["rm_notice_date"].ToString();
                    item.rm_notice_day = queryResult.Rows[i]["rm_notice_day"].ToString();
                    item.rm_notice_week = queryResult.Rows[i]["rm_notice_week"].ToString();
                    item.rm_notice_time = queryResult.Rows[i]["rm_notice_time"].ToString();
                    item.rm_notice_next_date = queryResult.Rows[i]["rm_notice_next_date"].ToString();
                    item.rm_voice = queryResult.Rows[i]["rm_voice"].ToString();
                    item.rm_script_id = queryResult.Rows[i]["rm_script_id"].ToString();
                    item.rm_script_last_run_key = queryResult.Rows[i]["rm_script_last_run_key"].ToString();
                    item.rm_addtime = queryResult.Rows[i]["rm_addtime"].ToString();
                    recordList.Add(item);
                }
            }

            return recordList;
        }

        /// <summary>
        /// 获取所有待提醒事项列表
        /// </summary>
        /// <returns>待提醒事项列表</returns>
        public List<RequiredMattersModel> GetNoticeList()
        {
            var recordList = new List<RequiredMattersModel>();
            // A row is due when its date is before today, or it is today and its time is at or
            // before the current HH:mm. For example, at 09:30 a row for today at 09:30 is due and
            // one at 09:31 is not. Comparison is textual, so dates must be yyyy-MM-dd and times
            // zero-padded HH:mm. A NULL date never qualifies. The oldest rows come first, with
            // rm_id breaking ties.
            string sqlText = @"SELECT * FROM RequiredMatters WHERE rm_notice_date < date('now', 'localtime') OR (rm_notice_date = date('now', 'localtime') AND rm_notice_time <= strftime('%H:%M', 'now', 'localtime')) ORDER BY rm_notice_date ASC, rm_notice_time ASC, rm_id ASC";

            // The cast selects the overload that takes a parameter dictionary; the SQL has no
            // placeholders.
            DataTable queryResult = _mDataHelper20251029.QueryRecords(sqlText, (Dictionary<string, object>)null);

            // Each due row is mapped the same way as in GetModel.
            for (int i = 0; i < queryResult.Rows.Count; i++)
            {
                var item = new RequiredMattersModel();
                item.rm_id = queryResult.Rows[i]["rm_id"].ToString();
                item.rm_tt = queryResult.Rows[i]["rm_tt"].ToString();
                item.rm_repeat_time = queryResult.Rows[i]["rm_repeat_time"].ToString();
                item.rm_play_count = queryResult.Rows[i].Table.Columns.Contains("rm_play_count") && queryResult.Rows[i]["rm_play_count"] != DBNull.Value ? Convert.ToInt32(queryResult.Rows[i]["rm_play_count"]) : 0;
                item.rm_man = queryResult.Rows[i]["rm_man"].ToString();
                item.rm_emotion = queryResult.Rows[i]["rm_emotion"].ToString();
                item.rm_ct = queryResult.Rows[i]["rm_ct"].ToString();
                item.rm_type = queryResult.Rows[i]["rm_type"].ToString();
                item.rm_notice_date = queryResult.Rows[i]["rm_notice_date"].ToString();
                item.rm_notice_day = queryResult.Rows[i]["rm_notice_day"].ToString();
                item.rm_notice_week = queryResult.Rows[i]["rm_notice_week"].ToString();
                item.rm_notice_time = queryResult.Rows[i]["rm_notice_time"].ToString();
                item.rm_notice_next_date = queryResult.Rows[i]["rm_notice_next_date"].ToString();
                item.rm_voice = queryResult.Rows[i]["rm_voice"].ToString();
                item.rm_script_id = queryResult.Rows[i]["rm_script_id"].ToString();
                item.rm_script_last_run_key = queryResult.Rows[i]["rm_script_last_run_key"].ToString();
                item.rm_addtime = queryResult.Rows[i]["rm_addtime"].ToString();
                recordList.Add(item);
            }
            return recordList;
        }
    }
}
