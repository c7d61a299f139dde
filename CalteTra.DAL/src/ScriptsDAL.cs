/*
 * Stores and reads scripts in the Scripts table and drives a simple run queue: SetWaitingRun marks
 * a script as waiting, GetWaitRunModel hands out the oldest waiting one, and SetRunResult stores
 * its output and takes it off the queue. Most calls go through the shared DataHelper20251029.
 * ImportFile and the voice branch of SetWaitingRun instead open their own SQLite connection and
 * transaction. ImportFile copies scripts from an export model, skipping names that already exist,
 * and moves each script's voice bindings over to its new id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace CalteTra.DAL
{
    public class ScriptsDAL
    {
        private DataHelper20251029 dataHelper;
        string TableName = "Scripts";
        public ScriptsDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        // 导入与工作流相关的记录：脚本
        public (int imported, int skipped, int voiceBindingsImported) ImportFile(Model.FullExportModel mFullExportModel)
        {
            int imported = 0;
            int skipped = 0;
            int voiceBindingsImported = 0;
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A separate connection is opened here so the duplicate checks, the inserts and
            // VoiceScriptsDAL.InsertForImport all share one transaction.
            using var con = new Microsoft.Data.Sqlite.SqliteConnection(dataHelper._connectionString);
            con.Open();
            var tx = con.BeginTransaction();
            try
            {
                var voiceDal = new VoiceScriptsDAL(dataHelper);
                // Each script is checked and inserted inside the same transaction, so a name
                // repeated within one import is also skipped. For example, two items both named
                // "Backup" give imported=1 and skipped=1.
                foreach (var item in mFullExportModel.Scripts)
                {
                    using (var exists = con.CreateCommand())
                    {
                        exists.Transaction = tx;
                        // The stored name is trimmed and compared case-insensitively to the
                        // incoming name. The incoming name itself is not trimmed.
                        exists.CommandText = "SELECT 1 FROM Scripts WHERE trim(s_name)=@name COLLATE NOCASE LIMIT 1";
                        exists.Parameters.AddWithValue("@name", item.s_name);
                        if (exists.ExecuteScalar() != null) { skipped++; continue; }
                    }
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    // New rows start not waiting and with an empty voice keyword. The appended
                    // SELECT returns the new row id through ExecuteScalar.
                    cmd.CommandText = "INSERT INTO Scripts(s_name,s_script,s_show,s_result,s_addtime,s_waiting_run,s_voice_kw) VALUES(@name,@script,@show,@result,@time,0,''); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@name", item.s_name);
                    cmd.Parameters.AddWithValue("@script", item.s_script);
                    cmd.Parameters.AddWithValue("@show", string.IsNullOrEmpty(item.s_show) ? "1" : item.s_show);
                    cmd.Parameters.AddWithValue("@result", item.s_result ?? "");
                    cmd.Parameters.AddWithValue("@time", now);
                    var newId = Convert.ToInt32(cmd.ExecuteScalar());
                    if (newId <= 0)
                        throw new InvalidOperationException("未能取得导入任务的新ID。");
                    // The exported s_id is the script's id in the source database. Its voice
                    // bindings are looked up by that old id and re-inserted under newId. If s_id
                    // is not an integer, the script is still imported but none of its bindings
                    // are.
                    if (int.TryParse(item.s_id, out var oldId))
                    {
                        foreach (var vs in mFullExportModel.VoiceBindings.Where(item => item.vs_script_id == oldId))
                        {
                            voiceDal.InsertForImport(con, tx, newId, vs, now);
                            voiceBindingsImported++;
                        }
                    }
                    imported++;
                }
                tx.Commit();
                return (imported, skipped, voiceBindingsImported);
            }
            finally
            {
                // When an exception skips Commit, disposing the uncommitted transaction rolls back
                // every insert from this import.
                tx.Dispose();
            }
        }
        /// <summary>
        /// Fills defaults before inserting: empty script and result become "", a missing time
        /// becomes the current local time, and s_show becomes "1". With s_show at "1", the row is
        /// visible to both GetList overloads and is not removed by DelDefaultScript.
        /// </summary>
        public int Insert(Model.ScriptsModel m)
        {
            if (string.IsNullOrEmpty(m.s_script))
                m.s_script = "";
            if (string.IsNullOrEmpty(m.s_addtime))
                m.s_addtime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (string.IsNullOrEmpty(m.s_show))
                m.s_show = "1";

            if (string.IsNullOrEmpty(m.s_result))
                m.s_result = "";
            var cv = new Dictionary<string, Object>();
            cv.Add("s_name", m.s_name);
            cv.Add("s_script", m.s_script);
            cv.Add("s_show", m.s_show);
            cv.Add("s_result", m.s_result);
            cv.Add("s_addtime", m.s_addtime);
            return dataHelper.InsertRecord(TableName, cv);
        }


        /// <summary>
        /// Because the name check and the write happen in a single UPDATE, the row is left
        /// unchanged when another script's trimmed name equals the new name ignoring case.
        /// </summary>
        public int Rename(int scriptId, string name)
        {
            // 原子条件判重：UPDATE ... WHERE NOT EXISTS 子查询(其他id 同名 trim+NOCASE)。
            const string sql = "UPDATE Scripts SET s_name=@name WHERE s_id=@id " +
                               "AND NOT EXISTS (SELECT 1 FROM Scripts AS other " +
                               "WHERE other.s_id<>@id AND trim(other.s_name)=@name COLLATE NOCASE)";
            return dataHelper.UpdateRecords(new Dictionary<string, object>
            {
                ["id"] = scriptId,
                ["name"] = name
            }, sql);
        }


        /// <summary>
        /// Overwrites only the name and script text. The run flag, result, visibility and voice
        /// keyword are left as they are.
        /// </summary>
        public int Change(Model.ScriptsModel m, int s_id)
        {
            var cv = new Dictionary<string, Object>();
            cv.Add("s_name", m.s_name);
            cv.Add("s_script", m.s_script);
            var wherecv = new Dictionary<string, Object>();
            wherecv.Add("s_id", s_id);
            return dataHelper.UpdateRecords(TableName, cv, wherecv, "s_id=@s_id");
        }
        /// <summary>
        /// Queues or dequeues a script and always clears its previous result. In both branches an
        /// empty s_script keeps the stored script, and in the dictionary branch an empty s_voice_kw
        /// keeps the stored keyword.
        /// </summary>
        public int SetWaitingRun(int s_id, string s_script, string s_voice_kw, bool waiting_run)
        {
            if (waiting_run && !string.IsNullOrEmpty(s_voice_kw))
            {
                using var con = new Microsoft.Data.Sqlite.SqliteConnection(dataHelper._connectionString);
                con.Open(); using var tx = con.BeginTransaction();
                // When GetActiveVoiceWrite returns a record, the method returns -1 without
                // writing. The transaction is then disposed uncommitted.
                if (new UserInfoDAL(dataHelper).GetActiveVoiceWrite(tx) != null) return -1;
                using var cmd = con.CreateCommand(); cmd.Transaction = tx;
                // The CASE keeps the existing script when the caller passes null or "", which are
                // both sent as ''.
                cmd.CommandText = "UPDATE Scripts SET s_waiting_run=1,s_result='',s_voice_kw=@voice,s_script=CASE WHEN @script='' THEN s_script ELSE @script END WHERE s_id=@id";
                cmd.Parameters.AddWithValue("@voice", s_voice_kw); cmd.Parameters.AddWithValue("@script", s_script ?? ""); cmd.Parameters.AddWithValue("@id", s_id);
                int r = cmd.ExecuteNonQuery(); tx.Commit(); return r;
            }
            // This branch handles dequeuing, and queuing without a voice keyword. Only non-empty
            // values are added to the update set.
            var cv = new Dictionary<string, Object>();
            if (!string.IsNullOrEmpty(s_script))
                cv.Add("s_script", s_script);
            if (!string.IsNullOrEmpty(s_voice_kw))
                cv.Add("s_voice_kw", s_voice_kw);
            cv.Add("s_result", "");
            if (waiting_run)
            {
                cv.Add("s_waiting_run", 1);
            }
            else
            {
                cv.Add("s_waiting_run", 0);
            }
            var wherecv = new Dictionary<string, Object>();
            wherecv.Add("s_id", s_id);
            return dataHelper.UpdateRecords(TableName, cv, wherecv, "s_id=@s_id");
        }
        /// <summary>
        /// Stores the run output and sets s_waiting_run to 0, so GetWaitRunModel stops returning
        /// this script.
        /// </summary>
        public int SetRunResult(int s_id, string s_result)
        {
            var cv = new Dictionary<string, Object>();
            cv.Add("s_result", s_result);
            cv.Add("s_waiting_run", 0);
            var wherecv = new Dictionary<string, Object>();
            wherecv.Add("s_id", s_id);
            return dataHelper.UpdateRecords(TableName, cv, wherecv, "s_id=@s_id");
        }
        public int Del(int s_id)
        {
            // The id is an int, so concatenating it can only produce a number in the where clause.
            string whereClause = "s_id=" + s_id.ToString();
            return dataHelper.DeleteRecords(TableName, whereClause);
        }
        //删除默认生成的脚本
        public int DelDefaultScript()
        {
            // Removes every row whose s_show is 0, that is, the scripts hidden from both GetList
            // overloads.
            string whereClause = "s_show=0";
            return dataHelper.DeleteRecords(TableName, whereClause);
        }
        //获取等待运行的Model
        public Model.ScriptsModel GetWaitRunModel()
        {
            // Picks the lowest s_id among waiting scripts, so the queue is served in insertion
            // order. It returns null when nothing is waiting.
            var sql = "SELECT  * FROM " + TableName + @" where s_waiting_run=1   ORDER BY s_id asc LIMIT 1";
            var dt = dataHelper.QueryRecords(sql, (Dictionary<string, object>)null);
            Model.ScriptsModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new Model.ScriptsModel();
                m.s_id = dt.Rows[0]["s_id"].ToString();
                m.s_name = dt.Rows[0]["s_name"].ToString();
                m.s_script = dt.Rows[0]["s_script"].ToString();
                m.s_result = dt.Rows[0]["s_result"].ToString();
                // This is the only reader that fills s_voice_kw. It does not fill s_waiting_run.
                m.s_voice_kw = dt.Rows[0]["s_voice_kw"].ToString();
                m.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return m;
        }
        public Model.ScriptsModel GetModelById(int s_id)
        {
            var cv = new Dictionary<string, Object>();
            cv.Add("s_id", s_id);
            var dt = dataHelper.QueryTop1Record(TableName, "s_id=@s_id", cv);
            Model.ScriptsModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new Model.ScriptsModel();
                m.s_id = dt.Rows[0]["s_id"].ToString();
                m.s_name = dt.Rows[0]["s_name"].ToString();
                m.s_script = dt.Rows[0]["s_script"].ToString();
                m.s_result = dt.Rows[0]["s_result"].ToString();
                m.s_waiting_run = dt.Rows[0]["s_waiting_run"].ToString();
                m.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return m;
        }
        public Model.ScriptsModel GetModelByKw(string kw)
        {
            // Null, empty or whitespace-only keywords return null without querying.
            if (string.IsNullOrWhiteSpace(kw)) return null;
            var cv = new Dictionary<string, Object>();
            cv.Add("kw", kw);
            // Matches scripts whose trimmed name appears anywhere inside the keyword text,
            // ignoring case. The longest name wins and ties go to the lowest id. For example, kw
            // "please run Backup Daily" matches both "backup" (6 chars) and "Backup Daily" (12
            // chars) and returns "Backup Daily".
            const string sql = "SELECT s_id,s_name,s_script,s_result,s_waiting_run,s_addtime FROM Scripts " +
                               "WHERE s_name IS NOT NULL AND length(trim(s_name))>0 " +
                               "AND instr(lower(@kw),lower(trim(s_name)))>0 " +
                               "ORDER BY length(trim(s_name)) DESC,s_id ASC LIMIT 1";
            var dt = dataHelper.QueryRecords(sql, cv);
            Model.ScriptsModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new Model.ScriptsModel();
                m.s_id = dt.Rows[0]["s_id"].ToString();
                m.s_name = dt.Rows[0]["s_name"].ToString();
                m.s_script = dt.Rows[0]["s_script"].ToString();
                m.s_result = dt.Rows[0]["s_result"].ToString();
                m.s_waiting_run = dt.Rows[0]["s_waiting_run"].ToString();
                m.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return m;
        }
        public Model.ScriptsModel GetModel(string s_name)
        {
            var cv = new Dictionary<string, Object>();
            cv.Add("s_name", s_name);
            // Unlike ImportFile, Rename and GetModelByKw, this lookup neither trims the name nor
            // applies NOCASE in SQL.
            var dt = dataHelper.QueryTop1Record(TableName, "s_name=@s_name", cv);
            Model.ScriptsModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new Model.ScriptsModel();
                m.s_id = dt.Rows[0]["s_id"].ToString();
                m.s_name = dt.Rows[0]["s_name"].ToString();
                m.s_script = dt.Rows[0]["s_script"].ToString();
                m.s_result = dt.Rows[0]["s_result"].ToString();
                m.s_waiting_run = dt.Rows[0]["s_waiting_run"].ToString();
                m.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return m;
        }
        public List<Model.ScriptsModel> GetList(Model.PageInfo pi)
        {
            List<Model.ScriptsModel> ms = new List<Model.ScriptsModel>();
            int index = pi.PageIndex;
            int size = pi.PageSize;
            String tbName = TableName;
            String where = "s_show=1";
            int OrderByType = 1;
            // The caller's PageInfo is modified: any order field it set is replaced with s_id.
            pi.OrderByFld = "s_id";
            var fldName = pi.OrderByFld;
            // Pages only visible rows (s_show=1), ordered by s_id.
            var dt = dataHelper.QueryRecordsWithPagination(tbName, fldName, true, index, size, where, OrderByType, null);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Model.ScriptsModel m = new Model.ScriptsModel();
                m.s_id = dt.Rows[i]["s_id"].ToString();
                m.s_name = dt.Rows[i]["s_name"].ToString();
                m.s_waiting_run = dt.Rows[i]["s_waiting_run"].ToString();
                m.s_result = dt.Rows[i]["s_result"].ToString();
                m.s_script = dt.Rows[i]["s_script"].ToString();
                m.s_addtime = dt.Rows[i]["s_addtime"].ToString();
                ms.Add(m);
            }
            return ms;
        }
        public List<Model.ScriptsModel> GetList()
        {
            // Returns every visible script with a positive id. An empty table yields an empty
            // list, never null.
            var dt = dataHelper.QueryRecords(TableName, "s_id>0 and s_show=1", (Dictionary<string, object>)null);
            List<Model.ScriptsModel> ms = new List<Model.ScriptsModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    Model.ScriptsModel m = new Model.ScriptsModel();
                    m.s_id = dt.Rows[i]["s_id"].ToString();
                    m.s_name = dt.Rows[i]["s_name"].ToString();
                    m.s_result = dt.Rows[i]["s_result"].ToString();
                    m.s_waiting_run = dt.Rows[i]["s_waiting_run"].ToString();
                    m.s_script = dt.Rows[i]["s_script"].ToString();
                    m.s_addtime = dt.Rows[i]["s_addtime"].ToString();
                    ms.Add(m);


                }
            }
            return ms;

        }

    }
}
