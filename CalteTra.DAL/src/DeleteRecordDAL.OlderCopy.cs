/*
 * Maps DeleteRecord table rows to and from DeleteRecordModel through the DataHelper20251029 given
 * to the constructor. Every method calls that helper, so it must not be null. Inserts and lookups
 * bind their values as parameters. Reads copy each column with ToString, so NULL columns come back
 * as empty strings. GetList returns pages with the highest dr_id first, optionally filtered by a
 * name substring.
 */
using System.Text.Json;

namespace CalteTra.DAL
{
    //DeleteRecord 数据库操作类
    public class DeleteRecordDAL
    {
        //变量声明      
        private DataHelper20251029 dataHelper;
        private string TableName = "DeleteRecord";
      
        //构造函数
        public DeleteRecordDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;            
        }
        /// <summary>
        /// 新增插入记录
        /// </summary>
        public int Insert(Model.DeleteRecordModel m)
        {
            //得到插入的Model            
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("dr_name", m.dr_name);
            dic.Add("dr_path", m.dr_path);
            // A null sub-path list is stored as an empty string, and the caller's model is changed
            // to match.
            if (m.dr_sub_path_list == null)
            {
                m.dr_sub_path_list = "";
            }
            dic.Add("dr_sub_path_list", m.dr_sub_path_list);
            dic.Add("dr_files_img", m.dr_files_img);
            dic.Add("dr_md5_name", m.dr_md5_name);
            dic.Add("dr_type", m.dr_type);
            dic.Add("dr_delete_time", m.dr_delete_time);
            dic.Add("dr_pur_id", m.dr_pur_id);
            dic.Add("dr_delete_user_id", m.dr_delete_user_id);      
            return dataHelper.InsertRecord(TableName, dic);
        }

        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="dr_id">记录ID</param>
        public int Del(int dr_id)
        {
            // dr_id is an int, so its text holds only digits and an optional minus sign. Returns
            // the number of deleted rows, which is 0 if no row has that id.
            return dataHelper.DeleteRecords(TableName, "dr_id="+dr_id.ToString());
        }
        /// <summary>
        /// Returns null when no row has the id; otherwise every field is filled as text.
        /// </summary>
        public Model.DeleteRecordModel GetModel(int dr_id)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("dr_id", dr_id);
            var dt = dataHelper.QueryTop1Record(TableName, "dr_id=@dr_id", paras);
            Model.DeleteRecordModel m = null;   
            if (dt.Rows.Count > 0)
            {
                m = new Model.DeleteRecordModel();
                m.dr_id = dt.Rows[0]["dr_id"].ToString(); ;
                m.dr_name = dt.Rows[0]["dr_name"].ToString(); ;
                m.dr_path = dt.Rows[0]["dr_path"].ToString(); ;
                m.dr_sub_path_list = dt.Rows[0]["dr_sub_path_list"].ToString(); ;
                m.dr_files_img = dt.Rows[0]["dr_files_img"].ToString(); ;
                m.dr_md5_name = dt.Rows[0]["dr_md5_name"].ToString(); ;
                m.dr_type = dt.Rows[0]["dr_type"].ToString(); ;
                m.dr_delete_time = dt.Rows[0]["dr_delete_time"].ToString(); ;
                m.dr_pur_id = dt.Rows[0]["dr_pur_id"].ToString(); ;
                m.dr_delete_user_id = dt.Rows[0]["dr_delete_user_id"].ToString(); ;
            }
            return m;   
        }
        public List<Model.DeleteRecordModel> GetList(Model.PageInfo pi)
        {
            List<Model.DeleteRecordModel> list = new List<Model.DeleteRecordModel>();
            int PageIndex = pi.PageIndex;
            int PageSize = pi.PageSize;
            string WhereClause = "";
            Dictionary<string, object> paras = null;
            if (!string.IsNullOrEmpty(pi.Kw))
            {
                // Substring match: || wraps the keyword in '%', so a Kw of 'abc' matches any name
                // containing abc. An empty Kw skips the filter and leaves paras null.
                WhereClause = "dr_name like '%' || @kw || '%'";
                paras = new Dictionary<string, object>();
                paras.Add("kw", pi.Kw);
            }
            int OrderBy = 1;
            string OrderByFld = "dr_id";
            // Name ordering on dr_id yields the integer id itself because ids contain no space,
            // and an OrderBy of 1 makes the sort descending.
            var dt = dataHelper.QueryRecordsWithPagination(TableName, OrderByFld, true, PageIndex, PageSize, WhereClause, OrderBy, paras);

         
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Model.DeleteRecordModel m = new Model.DeleteRecordModel();
                m.dr_id = dt.Rows[i]["dr_id"].ToString(); ;
                m.dr_name = dt.Rows[i]["dr_name"].ToString(); ;
                m.dr_path = dt.Rows[i]["dr_path"].ToString(); ;
                m.dr_sub_path_list = dt.Rows[i]["dr_sub_path_list"].ToString(); ;
                m.dr_files_img = dt.Rows[i]["dr_files_img"].ToString(); ;
                m.dr_md5_name = dt.Rows[i]["dr_md5_name"].ToString(); ;
                m.dr_type = dt.Rows[i]["dr_type"].ToString(); ;
                m.dr_delete_time = dt.Rows[i]["dr_delete_time"].ToString(); ;
                m.dr_pur_id = dt.Rows[i]["dr_pur_id"].ToString(); ;
                m.dr_delete_user_id = dt.Rows[i]["dr_delete_user_id"].ToString(); ;
                list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// Finds records whose dr_path starts with the given text, so '/a' matches '/a' and '/a/b'
        /// as well as '/ab'. Only dr_id is filled in the returned models.
        /// </summary>
        public List<Model.DeleteRecordModel> GetPathList(string dr_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("dr_path", dr_path);

            List<Model.DeleteRecordModel> menu = new List<Model.DeleteRecordModel>();
            var dt = dataHelper.QueryRecords("DeleteRecord","dr_path like @dr_path || '%'", paras);
            for (int j = 0; j < dt.Rows.Count; j++)
            {
                Model.DeleteRecordModel en = new Model.DeleteRecordModel();
                en.dr_id = dt.Rows[j]["dr_id"].ToString();              
                menu.Add(en);
            }
            return menu;

        }

    }
}
