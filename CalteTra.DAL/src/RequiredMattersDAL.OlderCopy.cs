/*
 * Maps rows of the RequiredMatters table to RequiredMattersModel objects and back through the
 * injected data helper, for single reads, paged and id-list reads, inserts, updates and deletes.
 * Every read copies each column with ToString, so numbers and dates reach callers as text and a
 * NULL column arrives as an empty string. GetNoticeList returns rows whose notice date and time
 * have passed. AddMin and AddHours rewrite a row's notice date and time counted from the current
 * moment, and AddDay and AddMonths rewrite only its date, so with a positive amount the row stops
 * matching GetNoticeList until that moment arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalteTra.DAL
{
    public class RequiredMattersDAL
    {
        /// <summary>
        /// Set once in the constructor; every query and write below goes through it.
        /// </summary>
        private DataHelper20251029 dataHelper;
        public RequiredMattersDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// Returns null when no row has the id, otherwise a model built from the first returned
        /// row; id 42 gives the filter "rm_id=42".
        /// </summary>
        public CalteTra.Model.RequiredMattersModel GetModel(int id)
        {
            System.Data.DataTable dt = dataHelper.QueryTop1Record("RequiredMatters", "rm_id=" + id, null);
            CalteTra.Model.RequiredMattersModel model = null;
            if (dt.Rows.Count > 0)
            {
                model = new CalteTra.Model.RequiredMattersModel();
                model.rm_id = dt.Rows[0]["rm_id"].ToString();
                model.rm_tt = dt.Rows[0]["rm_tt"].ToString();
                model.rm_repeat_time = dt.Rows[0]["rm_repeat_time"].ToString();
                model.rm_man = dt.Rows[0]["rm_man"].ToString();
                model.rm_emotion = dt.Rows[0]["rm_emotion"].ToString();
                model.rm_ct = dt.Rows[0]["rm_ct"].ToString();
                model.rm_type = dt.Rows[0]["rm_type"].ToString();
                model.rm_notice_date = dt.Rows[0]["rm_notice_date"].ToString();
                model.rm_notice_day = dt.Rows[0]["rm_notice_day"].ToString();
                model.rm_notice_week = dt.Rows[0]["rm_notice_week"].ToString();
                model.rm_notice_time = dt.Rows[0]["rm_notice_time"].ToString();
                model.rm_notice_next_date = dt.Rows[0]["rm_notice_next_date"].ToString();
                model.rm_voice = dt.Rows[0]["rm_voice"].ToString();
                model.rm_addtime = dt.Rows[0]["rm_addtime"].ToString();
            }
            return model;
        }

        /// <summary>
        /// rm_tt, rm_ct and rm_type are always sent, even when null. Each other field is sent only
        /// when non-empty, so an empty value leaves that column out of the insert instead of
        /// writing "". rm_id is never sent.
        /// </summary>
        public int Insert(CalteTra.Model.RequiredMattersModel m)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("rm_tt", m.rm_tt);
            param.Add("rm_ct", m.rm_ct);
            param.Add("rm_type", m.rm_type);
            // Example: if rm_notice_time "08:00" is the only optional value set, the dictionary
            // holds four entries: rm_tt, rm_ct, rm_type and rm_notice_time.
            if (!string.IsNullOrEmpty(m.rm_notice_date))
            {
                param.Add("rm_notice_date", m.rm_notice_date);
            }
            if (!string.IsNullOrEmpty(m.rm_repeat_time))
            {
                param.Add("rm_repeat_time", m.rm_repeat_time);
            }
            if (!string.IsNullOrEmpty(m.rm_man))
            {
                param.Add("rm_man", m.rm_man);
            }
            if (!string.IsNullOrEmpty(m.rm_emotion))
            {
                param.Add("rm_emotion", m.rm_emotion);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_day))
            {
                param.Add("rm_notice_day", m.rm_notice_day);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_week))
            {
                param.Add("rm_notice_week", m.rm_notice_week);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_time))
            {
                param.Add("rm_notice_time", m.rm_notice_time);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_next_date))
            {
                param.Add("rm_notice_next_date", m.rm_notice_next_date);
            }
            if (!string.IsNullOrEmpty(m.rm_voice))
            {
                param.Add("rm_voice", m.rm_voice);
            }
            if (!string.IsNullOrEmpty(m.rm_addtime))
            {
                param.Add("rm_addtime", m.rm_addtime);
            }
            return dataHelper.InsertRecord("RequiredMatters", param);
        }


        public int Delete(int id)
        {
            return dataHelper.DeleteRecords("RequiredMatters", "rm_id=" + id);
        }



        /// <summary>
        /// Pages through rows whose rm_type contains Type, ordered by rm_id ascending. A null Type
        /// becomes "", giving the pattern '%%', which matches every row whose rm_type is not NULL;
        /// a NULL rm_type never matches LIKE.
        /// </summary>
        public List<CalteTra.Model.RequiredMattersModel> GetList(CalteTra.Model.PageInfo pi, string Type)
        {
            List<CalteTra.Model.RequiredMattersModel> modelList = new List<CalteTra.Model.RequiredMattersModel>();

            int pageindex = pi.PageIndex;
            int pagesize = pi.PageSize;
            string TableName = "RequiredMatters";
            // '||' concatenates on the database side, so the text stays a parameter and is wrapped
            // in wildcards there: Type "work" becomes '%work%'.
            string where = "rm_type like '%' || @type || '%'";
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("type", Type ?? "");

            bool isDesc = false;
            // The caller's sort field is overwritten with rm_id, and the caller's PageInfo keeps
            // that change after the call.
            pi.OrderByFld = "rm_id";
            string fieldOrder = pi.OrderByFld;


            System.Data.DataTable dt = dataHelper.QueryRecordsWithPagination(TableName, fieldOrder, isDesc, pageindex, pagesize, where, 1, param);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                CalteTra.Model.RequiredMattersModel model = new CalteTra.Model.RequiredMattersModel();
                model.rm_id = dt.Rows[i]["rm_id"].ToString();
                model.rm_tt = dt.Rows[i]["rm_tt"].ToString();
                model.rm_repeat_time = dt.Rows[i]["rm_repeat_time"].ToString();
                model.rm_man = dt.Rows[i]["rm_man"].ToString();
                model.rm_emotion = dt.Rows[i]["rm_emotion"].ToString();
                model.rm_ct = dt.Rows[i]["rm_ct"].ToString();
                model.rm_type = dt.Rows[i]["rm_type"].ToString();
                model.rm_notice_date = dt.Rows[i]["rm_notice_date"].ToString();
                model.rm_notice_day = dt.Rows[i]["rm_notice_day"].ToString();
                model.rm_notice_week = dt.Rows[i]["rm_notice_week"].ToString();
                model.rm_notice_time = dt.Rows[i]["rm_notice_time"].ToString();
                model.rm_notice_next_date = dt.Rows[i]["rm_notice_next_date"].ToString();
                model.rm_voice = dt.Rows[i]["rm_voice"].ToString();
                model.rm_addtime = dt.Rows[i]["rm_addtime"].ToString();

                modelList.Add(model);
            }

            return modelList;
        }

        /// <summary>
        /// Deletes all listed ids in one statement: {3, 7} gives " rm_id in (3,7)", and an empty
        /// array gives " rm_id in ()".
        /// </summary>
        public int DeleteAll(int[] IdArr)
        {
            string ids = " rm_id in (" + string.Join(",", IdArr) + ")";
            return dataHelper.DeleteRecords("RequiredMatters", ids);
        }

        /// <summary>
        /// Same id-list filter as DeleteAll, but returns the rows; no ORDER BY is added, and the
        /// result is an empty list, not null, when nothing matches.
        /// </summary>
        public List<CalteTra.Model.RequiredMattersModel> GetListWidthIdArr(int[] IdArr)
        {
            System.Data.DataTable dt = dataHelper.QueryRecords("RequiredMatters", " rm_id in (" + string.Join(",", IdArr) + ") ", null);
            List<CalteTra.Model.RequiredMattersModel> modelList = new List<CalteTra.Model.RequiredMattersModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    CalteTra.Model.RequiredMattersModel model = new CalteTra.Model.RequiredMattersModel();
                    model.rm_id = dt.Rows[i]["rm_id"].ToString();
                    model.rm_tt = dt.Rows[i]["rm_tt"].ToString();
                    model.rm_repeat_time = dt.Rows[i]["rm_repeat_time"].ToString();
                    model.rm_man = dt.Rows[i]["rm_man"].ToString();
                    model.rm_emotion = dt.Rows[i]["rm_emotion"].ToString();
                    model.rm_ct = dt.Rows[i]["rm_ct"].ToString();
                    model.rm_type = dt.Rows[i]["rm_type"].ToString();
                    model.rm_notice_date = dt.Rows[i]["rm_notice_date"].ToString();
                    model.rm_notice_day = dt.Rows[i]["rm_notice_day"].ToString();
                    model.rm_notice_week = dt.Rows[i]["rm_notice_week"].ToString();
                    model.rm_notice_time = dt.Rows[i]["rm_notice_time"].ToString();
                    model.rm_notice_next_date = dt.Rows[i]["rm_notice_next_date"].ToString();
                    model.rm_voice = dt.Rows[i]["rm_voice"].ToString();
                    model.rm_addtime = dt.Rows[i]["rm_addtime"].ToString();

                    modelList.Add(model);
                }
            }
            return modelList;
        }

        /// <summary>
        /// Returns due reminders. AND binds tighter than OR, so a row matches when its date is
        /// today or earlier and its time is before the current minute, or when its date is any
        /// earlier day whatever its time. Dates and times compare as text, which orders correctly
        /// because both sides use zero-padded "YYYY-MM-DD" and "HH:MM", the forms AddHours and
        /// AddMin write.
        /// </summary>
        public List<CalteTra.Model.RequiredMattersModel> GetNoticeList()
        {
            List<CalteTra.Model.RequiredMattersModel> modelList = new List<CalteTra.Model.RequiredMattersModel>();


            // Example at 10:15 local time: a row dated today at "09:30" matches, one dated today
            // at "10:15" does not, one dated yesterday at "23:00" matches. The selected
            // rm_now_date and rm_now_time columns are not copied into the model.
            string sql = "SELECT *,date('now', 'localtime') as rm_now_date,strftime('%H:%M', 'now', 'localtime') as rm_now_time FROM RequiredMatters WHERE rm_notice_date<=date('now', 'localtime') and rm_notice_time<strftime('%H:%M', 'now', 'localtime') or rm_notice_date<date('now', 'localtime') ";


            System.Data.DataTable dt = dataHelper.QueryRecords(sql, null);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                CalteTra.Model.RequiredMattersModel model = new CalteTra.Model.RequiredMattersModel();
                model.rm_id = dt.Rows[i]["rm_id"].ToString();
                model.rm_tt = dt.Rows[i]["rm_tt"].ToString();
                model.rm_repeat_time = dt.Rows[i]["rm_repeat_time"].ToString();
                model.rm_man = dt.Rows[i]["rm_man"].ToString();
                model.rm_emotion = dt.Rows[i]["rm_emotion"].ToString();
                model.rm_ct = dt.Rows[i]["rm_ct"].ToString();
                model.rm_type = dt.Rows[i]["rm_type"].ToString();
                model.rm_notice_date = dt.Rows[i]["rm_notice_date"].ToString();
                model.rm_notice_day = dt.Rows[i]["rm_notice_day"].ToString();
                model.rm_notice_week = dt.Rows[i]["rm_notice_week"].ToString();
                model.rm_notice_time = dt.Rows[i]["rm_notice_time"].ToString();
                model.rm_notice_next_date = dt.Rows[i]["rm_notice_next_date"].ToString();
                model.rm_voice = dt.Rows[i]["rm_voice"].ToString();
                model.rm_addtime = dt.Rows[i]["rm_addtime"].ToString();

                modelList.Add(model);
            }
            return modelList;
        }

        /// <summary>
        /// Updates the row whose rm_id equals m.rm_id. Optional fields follow Insert's rule, so an
        /// update can change them but never clear one to empty; an empty value keeps the stored
        /// one.
        /// </summary>
        public int Update(CalteTra.Model.RequiredMattersModel m)
        {

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("rm_tt", m.rm_tt);
            param.Add("rm_ct", m.rm_ct);
            param.Add("rm_type", m.rm_type);
            if (!string.IsNullOrEmpty(m.rm_notice_date))
            {
                param.Add("rm_notice_date", m.rm_notice_date);
            }
            if (!string.IsNullOrEmpty(m.rm_repeat_time))
            {
                param.Add("rm_repeat_time", m.rm_repeat_time);
            }
            if (!string.IsNullOrEmpty(m.rm_man))
            {
                param.Add("rm_man", m.rm_man);
            }
            if (!string.IsNullOrEmpty(m.rm_emotion))
            {
                param.Add("rm_emotion", m.rm_emotion);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_day))
            {
                param.Add("rm_notice_day", m.rm_notice_day);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_week))
            {
                param.Add("rm_notice_week", m.rm_notice_week);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_time))
            {
                param.Add("rm_notice_time", m.rm_notice_time);
            }
            if (!string.IsNullOrEmpty(m.rm_notice_next_date))
            {
                param.Add("rm_notice_next_date", m.rm_notice_next_date);
            }
            if (!string.IsNullOrEmpty(m.rm_voice))
            {
                param.Add("rm_voice", m.rm_voice);
            }
            if (!string.IsNullOrEmpty(m.rm_addtime))
            {
                param.Add("rm_addtime", m.rm_addtime);
            }


            Dictionary<string, object> w = new Dictionary<string, object>();
            w.Add("rm_id", m.rm_id);

            // Any exception yields 0, the same value as an update that matched no row.
            try
            {
                return dataHelper.UpdateRecords("RequiredMatters", param, w, "rm_id=@rm_id");
            }
            catch (Exception ex)
            {
                return 0;
            }


        }

        /// <summary>
        /// 增加小时
        /// </summary>
        /// <param name="id"></param>
        /// <param name="hours"></param>
        /// <returns></returns>
        public int AddHours(int id, int hours)
        {

            // Local time plus hours, split into date and time text: at 23:30 with hours 2 the date
            // moves to the next day and the time becomes "01:30". Both columns are rewritten.
            var now = DateTime.Now.AddHours(hours);
            // 获取当前日期，并格式化为 yyyy-MM-dd 格式
            string formattedDate = now.ToString("yyyy-MM-dd");

            // 获取当前时间，并格式化为 HH:mm 格式
            string formattedTime = now.ToString("HH:mm");

            string sql = "update RequiredMatters set rm_notice_date='" + formattedDate + "',rm_notice_time = '" + formattedTime + "' where rm_id=" + id;
            return dataHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 增加分钟
        /// </summary>
        /// <param name="id"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        public int AddMin(int id, int min)
        {

            // As AddHours but in minutes: at 10:50 with min 15 the time becomes "11:05" on the
            // same date; near midnight the date rolls over too.
            var now = DateTime.Now.AddMinutes(min);
            // 获取当前日期，并格式化为 yyyy-MM-dd 格式
            string formattedDate = now.ToString("yyyy-MM-dd");

            // 获取当前时间，并格式化为 HH:mm 格式
            string formattedTime = now.ToString("HH:mm");

            string sql = "update RequiredMatters set rm_notice_date='" + formattedDate + "',rm_notice_time = '" + formattedTime + "' where rm_id=" + id;
            return dataHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 增加天数
        /// </summary>
        /// <param name="id"></param>
        /// <param name="days"></param>
        /// <returns></returns>
        public int AddDay(int id, int days)
        {

            // The date comes from the database clock, counted from today and not from the stored
            // notice date; rm_notice_time is unchanged, so with days 1 the row is due tomorrow
            // once that time passes.
            string sql = "update RequiredMatters set rm_notice_date = date('now','localtime', '+" + days + " days') where rm_id = " + id;
            return dataHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 增加月
        /// </summary>
        /// <param name="id"></param>
        /// <param name="months"></param>
        /// <returns></returns>
        public int AddMonths(int id, int months)
        {
            // Same as AddDay with SQLite's months modifier; only rm_notice_date changes.
            string sql = "update RequiredMatters set rm_notice_date = date('now','localtime', '+" + months + " months') where rm_id = " + id;
            return dataHelper.ExecuteNonQuery(sql);
        }




    }


}
