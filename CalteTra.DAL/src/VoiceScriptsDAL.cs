/*
 * Maps rows of the VoiceScripts table to and from VoiceScriptsModel objects; each row ties a
 * keyword text (vs_kw) to a script id. Most methods build a dictionary of column names and values
 * and pass it, with a condition text, to the data helper given at construction. Reads copy the
 * first returned DataTable row, or every row, into a model field by field. InsertForImport instead
 * runs its own parameterised INSERT on a connection and transaction owned by the caller, so it
 * commits or rolls back with the rest of that work. Single lookups return null when no row
 * matches, and GetList returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class VoiceScriptsDAL
    {
        /// <summary>
        /// Only assigned in the constructor, never created or disposed here, so its lifetime
        /// belongs to whoever constructs this class.
        /// </summary>
        private DataHelper20251029 dataHelper;
        string TableName = "VoiceScripts";
        public VoiceScriptsDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// Fills defaults on the caller's model object before inserting: a null or empty keyword
        /// becomes "", and an empty add time becomes the local time as yyyy-MM-dd HH:mm:ss. The
        /// result is whatever InsertRecord returns.
        /// </summary>
        public int Insert(VoiceScriptsModel m)
        {
            if (string.IsNullOrEmpty(m.vs_kw))
                m.vs_kw = "";
            if (string.IsNullOrEmpty(m.vs_addtime))
            {
                m.vs_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            Dictionary<string, object> keyValue = new Dictionary<string, object>();
            keyValue.Add("vs_kw", m.vs_kw);
            keyValue.Add("vs_script_id", m.vs_script_id);
            keyValue.Add("vs_addtime", m.vs_addtime);
            return dataHelper.InsertRecord(TableName, keyValue);
        }
        /// <summary>
        /// 导入时在调用方的连接与事务中插入，语音关键字指向新脚本 id
        /// </summary>
        public int InsertForImport(Microsoft.Data.Sqlite.SqliteConnection con, Microsoft.Data.Sqlite.SqliteTransaction tx, int scriptId, VoiceScriptsModel m, string now)
        {
            // The command is enlisted in tx by hand because Microsoft.Data.Sqlite throws when a
            // command runs on a connection with an open transaction without Transaction set. The
            // scriptId argument is stored instead of m.vs_script_id, and the time comes from the
            // caller, so every row of one import can share one timestamp.
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO VoiceScripts(vs_kw,vs_script_id,vs_addtime) VALUES(@kw,@script_id,@time)";
            cmd.Parameters.AddWithValue("@kw", m.vs_kw ?? "");
            cmd.Parameters.AddWithValue("@script_id", scriptId);
            cmd.Parameters.AddWithValue("@time", now);
            // ExecuteNonQuery returns the number of affected rows, 1 for a successful single
            // insert.
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Rewrites only keyword and script id on the row with this vs_id; vs_addtime keeps its
        /// value. Unlike Insert, a null keyword is passed on unchanged.
        /// </summary>
        public int Change(VoiceScriptsModel m)
        {
            Dictionary<string, object> keyValue = new Dictionary<string, object>();
            keyValue.Add("vs_kw", m.vs_kw);
            keyValue.Add("vs_script_id", m.vs_script_id);

            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("vs_id", m.vs_id);
            return dataHelper.UpdateRecords(TableName, keyValue, where, "vs_id=@vs_id");
        }
        public int DelByScriptId(int vs_script_id)
        {
            // The int is formatted into the condition, so the text is only digits, e.g.
            // vs_script_id=42; every mapping for that script is removed.
            return dataHelper.DeleteRecords(TableName, "vs_script_id=" + vs_script_id.ToString());
        }
        public int DelByKeyword(string vs_kw)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("vs_kw", vs_kw);
            // Exact, parameterised match; removes every row with this keyword, not just one.
            return dataHelper.DeleteRecords(TableName, "vs_kw=@vs_kw", p);
        }
        /// <summary>
        /// Primary-key lookup. Convert.ToInt32 throws if vs_id or vs_script_id holds DBNull, while
        /// ToString turns a DBNull keyword or time into "".
        /// </summary>
        public VoiceScriptsModel GetModel(int vs_id)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("vs_id", vs_id);
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "vs_id=@vs_id", p);
            VoiceScriptsModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new VoiceScriptsModel();
                model.vs_id = Convert.ToInt32(dt_item.Rows[0]["vs_id"]);
                model.vs_kw = dt_item.Rows[0]["vs_kw"].ToString();
                model.vs_script_id = Convert.ToInt32(dt_item.Rows[0]["vs_script_id"]);
                model.vs_addtime = dt_item.Rows[0]["vs_addtime"].ToString();
               
            }
            return model;
        }
        /// <summary>
        /// 根据关键字获取数据
        /// </summary>
        /// <param name="vs_kw"></param>
        /// <returns></returns>
        public VoiceScriptsModel GetModelByKeyword(string vs_kw)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("vs_kw", vs_kw);
            // Exact match; if several rows share the keyword, only the one row the helper returns
            // first comes back.
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "vs_kw=@vs_kw", p);
            VoiceScriptsModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new VoiceScriptsModel();
                model.vs_id = Convert.ToInt32(dt_item.Rows[0]["vs_id"]);
                model.vs_kw = dt_item.Rows[0]["vs_kw"].ToString();
                model.vs_script_id = Convert.ToInt32(dt_item.Rows[0]["vs_script_id"]);
                model.vs_addtime = dt_item.Rows[0]["vs_addtime"].ToString();

            }
            return model;
        }
        /// <summary>
        /// 查询关键字是否存在
        /// </summary>
        /// <param name="vs_kw"></param>
        /// <returns></returns>
        public VoiceScriptsModel SearchKeyword(string vs_kw)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("vs_kw", vs_kw);
            // Substring match: || joins strings in SQLite, so @vs_kw "play" matches stored "play
            // music" and "replay". SQLite LIKE ignores case for ASCII letters, a % or _ in the
            // input acts as a wildcard, and an empty input matches any non-null keyword.
            DataTable dt_item = dataHelper.QueryTop1Record(TableName, "vs_kw like '%' || @vs_kw || '%'", p);
            VoiceScriptsModel model = null;
            if (dt_item.Rows.Count > 0)
            {
                model = new VoiceScriptsModel();
                model.vs_id = Convert.ToInt32(dt_item.Rows[0]["vs_id"]);
                model.vs_kw = dt_item.Rows[0]["vs_kw"].ToString();
                model.vs_script_id = Convert.ToInt32(dt_item.Rows[0]["vs_script_id"]);
                model.vs_addtime = dt_item.Rows[0]["vs_addtime"].ToString();

            }
            return model;
        }

        public List<VoiceScriptsModel> GetList(int vs_script_id)
        {
            
            // No ordering is requested, so the list follows whatever order the database returns
            // the rows in.
            DataTable dt = dataHelper.QueryRecords(TableName, "vs_script_id=" + vs_script_id.ToString(), null);
            List<VoiceScriptsModel> models = new List<VoiceScriptsModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    VoiceScriptsModel model = new VoiceScriptsModel();
                    model.vs_id = Convert.ToInt32(dt.Rows[i]["vs_id"]);
                    model.vs_kw = dt.Rows[i]["vs_kw"].ToString();
                    model.vs_script_id = Convert.ToInt32(dt.Rows[i]["vs_script_id"]);
                    model.vs_addtime = dt.Rows[i]["vs_addtime"].ToString();
                    models.Add(model);
                }

            }
            return models;
        }
    }
}
