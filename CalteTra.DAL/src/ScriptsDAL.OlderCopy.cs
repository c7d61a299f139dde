/*
 * Stores named scripts in the Scripts table and runs a queue through the s_waiting_run flag and
 * the s_result column. SetWaitingRun marks a row as queued and clears its result, GetWaitRunModel
 * hands out the queued row with the lowest s_id, and SetRunResult stores the output and clears the
 * flag, so a row stays queued until its result is written. The s_show column splits rows into
 * listed ones, value 1, which both GetList overloads return, and hidden ones, value 0, which
 * DelDefaultScript removes. Single lookups return null when no row matches.
 */
using System;
using System.Collections.Generic;

using CalteTra.Model;


namespace CalteTra.DAL
{
    public class ScriptsDAL
    {
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// Used by every query; GetList(PageInfo) declares a local of the same name and value.
        /// </summary>
        private string TableName = "Scripts";

        public ScriptsDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }


        /// <summary>
        /// Fills missing values first: empty s_script and s_result become "", an empty s_addtime
        /// becomes the current local time in "yyyy-MM-dd HH:mm:ss" form, and an empty s_show
        /// becomes "1" so the script is listed. These defaults are written back into the caller's
        /// model; s_name is sent as given.
        /// </summary>
        public int Insert(CalteTra.Model.ScriptsModel m)
        { 

            if (string.IsNullOrEmpty(m.s_script))
            {
                m.s_script = "";
            }
            if (string.IsNullOrEmpty(m.s_addtime))
            {
                m.s_addtime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            } 

            if (string.IsNullOrEmpty(m.s_show))
            {
                m.s_show = "1";
            } 
            if (string.IsNullOrEmpty(m.s_result))
            {
                m.s_result = "";
            }


            Dictionary<string, object> param = new Dictionary<string, object>();

            param.Add("s_name", m.s_name); 
            param.Add("s_script", m.s_script);
            param.Add("s_show", m.s_show);
            param.Add("s_result", m.s_result);
            param.Add("s_addtime", m.s_addtime);
          


            return dataHelper.InsertRecord(TableName, param);
        }


        /// <summary>
        /// Overwrites only the name and script of row s_id; result, flag, visibility and time keep
        /// their values.
        /// </summary>
        public int Change(CalteTra.Model.ScriptsModel m, int s_id)
        {

            Dictionary<string, object> param = new Dictionary<string, object>();
             
            param.Add("s_name", m.s_name); 
            param.Add("s_script", m.s_script);

            Dictionary<string, object> w = new Dictionary<string, object>();
            w.Add("s_id", s_id);

            return dataHelper.UpdateRecords(TableName, param, w, "s_id=@s_id");
        }


        /// <summary>
        /// s_result is always cleared and s_waiting_run set to 1 or 0. Script text and voice
        /// keyword are written only when non-empty, so null or "" keeps the stored ones. Example:
        /// (5, null, "open", true) keeps row 5's script, sets its keyword to "open", empties its
        /// result and queues it.
        /// </summary>
        public int SetWaitingRun(int s_id,string s_script,string s_voice_kw, bool waiting_run)
        {

            Dictionary<string, object> param = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(s_script))
            { 
                param.Add("s_script", s_script);
            } 
            
            if (!string.IsNullOrEmpty(s_voice_kw))
            {
                param.Add("s_voice_kw", s_voice_kw);
            }
           
             
             param.Add("s_result", "");
             

            if (waiting_run)
            {
                param.Add("s_waiting_run", 1);
            }
            else
            {
                param.Add("s_waiting_run", 0);
            }
           

            Dictionary<string, object> w = new Dictionary<string, object>();
            w.Add("s_id", s_id);
        
            return dataHelper.UpdateRecords(TableName, param, w, "s_id=@s_id");
        }

        /// <summary>
        /// Writing 0 to the flag takes the row out of GetWaitRunModel's reach, so the same script
        /// is not handed out again.
        /// </summary>
        public int SetRunResult(int  s_id, string s_result)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("s_result", s_result);
            param.Add("s_waiting_run", 0);

            Dictionary<string, object> w = new Dictionary<string, object>();

            w.Add("s_id", s_id);

            return dataHelper.UpdateRecords(TableName, param, w, "s_id=@s_id");
        }


        public int Del(int s_id)
        {
            return dataHelper.DeleteRecords(TableName, "s_id=" + s_id);
        }




        // 清空默认脚本
        public int DelDefaultScript()
        {
            // Deletes every hidden row in one call; rows with s_show 1 are untouched.
            return dataHelper.DeleteRecords(TableName, "s_show=0");
        }



        public CalteTra.Model.ScriptsModel GetWaitRunModel()
        {



            // Ascending s_id with LIMIT 1 serves the queue by id: with rows 4 and 9 waiting, row 4
            // is returned until its flag is cleared.
            string sql = "SELECT  * FROM " + this.TableName + " where s_waiting_run=1   ORDER BY s_id asc LIMIT 1";
            System.Data.DataTable dt = dataHelper.QueryRecords(sql, null);
            CalteTra.Model.ScriptsModel model = null;
            if (dt.Rows.Count > 0)
            {
                model = new CalteTra.Model.ScriptsModel();
                model.s_id = dt.Rows[0]["s_id"].ToString();
                model.s_name = dt.Rows[0]["s_name"].ToString();
                model.s_script = dt.Rows[0]["s_script"].ToString();
                model.s_result = dt.Rows[0]["s_result"].ToString();
                // Only this lookup reads s_voice_kw, and it leaves s_waiting_run unset, unlike the
                // other lookups.
                model.s_voice_kw = dt.Rows[0]["s_voice_kw"].ToString();
                model.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return model;
        }


        public CalteTra.Model.ScriptsModel GetModelById(int s_id)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("s_id", s_id);
            System.Data.DataTable dt = dataHelper.QueryTop1Record(TableName, "s_id=@s_id", param);
            CalteTra.Model.ScriptsModel model = null;
            if (dt.Rows.Count > 0)
            {
                model = new CalteTra.Model.ScriptsModel();

                model.s_id = dt.Rows[0]["s_id"].ToString();
                model.s_name = dt.Rows[0]["s_name"].ToString();
                model.s_script = dt.Rows[0]["s_script"].ToString();
                model.s_result = dt.Rows[0]["s_result"].ToString();
                model.s_waiting_run = dt.Rows[0]["s_waiting_run"].ToString();
                model.s_addtime = dt.Rows[0]["s_addtime"].ToString();

            }
            return model;
        }

        /// <summary>
        /// Matches s_name containing kw anywhere, so kw "backup" finds "daily backup"; with several
        /// matches one row comes back and the filter sets no order.
        /// </summary>
        public CalteTra.Model.ScriptsModel GetModelByKw(string kw)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("kw", kw);
            System.Data.DataTable dt = dataHelper.QueryTop1Record(TableName, "s_name like '%' || @kw || '%'", param);
            CalteTra.Model.ScriptsModel model = null;
            if (dt.Rows.Count > 0)
            {
                model = new CalteTra.Model.ScriptsModel();
                model.s_id = dt.Rows[0]["s_id"].ToString();
                model.s_name = dt.Rows[0]["s_name"].ToString();
                model.s_script = dt.Rows[0]["s_script"].ToString();
                model.s_result = dt.Rows[0]["s_result"].ToString();
                model.s_waiting_run = dt.Rows[0]["s_waiting_run"].ToString();
                model.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return model;
        }

        /// <summary>
        /// Exact name match, unlike GetModelByKw's substring search.
        /// </summary>
        public CalteTra.Model.ScriptsModel GetModel(string s_name)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("s_name", s_name);
            System.Data.DataTable dt = dataHelper.QueryTop1Record(TableName, "s_name=@s_name", param);
            CalteTra.Model.ScriptsModel model = null;
            if (dt.Rows.Count > 0)
            {
                model = new CalteTra.Model.ScriptsModel();
                model.s_id = dt.Rows[0]["s_id"].ToString();
                model.s_name = dt.Rows[0]["s_name"].ToString();
                model.s_script = dt.Rows[0]["s_script"].ToString();
                model.s_result = dt.Rows[0]["s_result"].ToString();
                model.s_waiting_run = dt.Rows[0]["s_waiting_run"].ToString();
                model.s_addtime = dt.Rows[0]["s_addtime"].ToString();
            }
            return model;
        }

        /// <summary>
        /// Pages through listed scripts, highest s_id first; the caller's pi.OrderByFld is
        /// overwritten with s_id.
        /// </summary>
        public List<CalteTra.Model.ScriptsModel> GetList(CalteTra.Model.PageInfo pi)
        {
            List<CalteTra.Model.ScriptsModel> modelList = new List<CalteTra.Model.ScriptsModel>();

            int pageindex = pi.PageIndex;
            int pagesize = pi.PageSize;
            string TableName = "Scripts";
            string where = "s_show=1";

            bool isDesc = true;
            pi.OrderByFld = "s_id";
            string fieldOrder = pi.OrderByFld;


            System.Data.DataTable dt = dataHelper.QueryRecordsWithPagination(TableName, fieldOrder, isDesc, pageindex, pagesize, where, 1, null);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                CalteTra.Model.ScriptsModel model = new CalteTra.Model.ScriptsModel();
                model.s_id = dt.Rows[i]["s_id"].ToString();
                model.s_name = dt.Rows[i]["s_name"].ToString();
                model.s_waiting_run = dt.Rows[i]["s_waiting_run"].ToString();
                model.s_result = dt.Rows[i]["s_result"].ToString();
                model.s_script = dt.Rows[i]["s_script"].ToString();
                model.s_addtime = dt.Rows[i]["s_addtime"].ToString();

                modelList.Add(model);
            }

            return modelList;
        }

        /// <summary>
        /// All listed scripts without paging; s_id&gt;0 also leaves out non-positive ids. Returns
        /// an empty list, not null, when none match.
        /// </summary>
        public List<CalteTra.Model.ScriptsModel> GetList()
        {
            System.Data.DataTable dt = dataHelper.QueryRecords(TableName, "s_id>0 and s_show=1", null);
            List<CalteTra.Model.ScriptsModel> modelList = new List<CalteTra.Model.ScriptsModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    CalteTra.Model.ScriptsModel model = new CalteTra.Model.ScriptsModel();
                    model.s_id = dt.Rows[i]["s_id"].ToString();
                    model.s_name = dt.Rows[i]["s_name"].ToString();
                    model.s_result = dt.Rows[i]["s_result"].ToString();
                    model.s_waiting_run = dt.Rows[i]["s_waiting_run"].ToString();
                    model.s_script = dt.Rows[i]["s_script"].ToString();
                    model.s_addtime = dt.Rows[i]["s_addtime"].ToString();

                    modelList.Add(model);
                }
            }
            return modelList;
        }



      



    }
}
