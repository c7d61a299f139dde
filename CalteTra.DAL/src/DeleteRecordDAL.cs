/*
 * Maps DeleteRecordModel objects to rows of the DeleteRecord table, which holds entries for
 * deleted items. Most methods build a values or parameter dictionary and pass it to
 * DataHelper20251029, which turns the keys into @key placeholders. They then copy the returned
 * DataTable back into models, with every field as a string. InsertRecycled instead passes the
 * caller's connection and transaction to BatchRecycleDAL.ExecuteCommand, and its parameter keys
 * carry their own @ prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class DeleteRecordDAL
    {
        DataHelper20251029 dataHelper;

        /// <summary>
        /// Table name passed to the generic DataHelper20251029 calls; the hand-written SQL in this
        /// class names DeleteRecord directly.
        /// </summary>
        string TableName = "DeleteRecord";
        public DeleteRecordDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        /// <summary>
        /// Writes the same columns as Insert. Here, nulls in the sub-path list, image and md5
        /// fields become empty strings, whereas Insert replaces only the sub-path list and stores
        /// the others as NULL.
        /// </summary>
        internal int InsertRecycled(
            DeleteRecordModel record,
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            int timeoutSeconds)
        {
            return BatchRecycleDAL.ExecuteCommand(
                connection,
                transaction,
                "INSERT INTO DeleteRecord(dr_name,dr_path,dr_sub_path_list,dr_files_img,dr_md5_name,dr_type,dr_delete_time,dr_pur_id,dr_delete_user_id) VALUES(@name,@path,@sub,@img,@md5,@type,@time,@id,@user)",
                new Dictionary<string, object>
                {
                    ["@name"] = record.dr_name,
                    ["@path"] = record.dr_path,
                    ["@sub"] = record.dr_sub_path_list ?? "",
                    ["@img"] = record.dr_files_img ?? "",
                    ["@md5"] = record.dr_md5_name ?? "",
                    ["@type"] = record.dr_type,
                    ["@time"] = record.dr_delete_time,
                    ["@id"] = record.dr_pur_id,
                    ["@user"] = record.dr_delete_user_id
                },
                timeoutSeconds);
        }

        /// <summary>
        /// The null sub-path list is replaced on the model itself, so the caller sees the empty
        /// string afterwards. Returns the affected row count from InsertRecord.
        /// </summary>
        public int Insert(DeleteRecordModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("dr_name", m.dr_name);
            values.Add("dr_path", m.dr_path);
            if (m.dr_sub_path_list == null) 
            { 
                m.dr_sub_path_list = "";
            }
            values.Add("dr_sub_path_list", m.dr_sub_path_list);
            values.Add("dr_files_img", m.dr_files_img);
            values.Add("dr_md5_name", m.dr_md5_name);
            values.Add("dr_type", m.dr_type);
            values.Add("dr_delete_time", m.dr_delete_time);
            values.Add("dr_pur_id", m.dr_pur_id);
            values.Add("dr_delete_user_id", m.dr_delete_user_id);


            return dataHelper.InsertRecord(TableName, values);
        }

        public int Del(int dr_id)
        {
            // dr_id is an int, so the concatenated clause contains only digits; returns the number
            // of rows removed.
            return dataHelper.DeleteRecords(TableName, "dr_id=" + dr_id);
        }

        /// <summary>
        /// Admins get every id; other users get only ids they deleted. Ids come back in ascending
        /// order, and a row whose dr_id does not parse as an int is skipped.
        /// </summary>
        public List<int> GetAllIds(int deleteUserId, bool isAdmin)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            string sql = "SELECT dr_id FROM DeleteRecord";
            if (!isAdmin)
            {
                sql += " WHERE dr_delete_user_id=@delete_user_id";
                paras.Add("delete_user_id", deleteUserId);
            }
            sql += " ORDER BY dr_id";

            DataTable dt = dataHelper.QueryRecords(sql, paras);
            List<int> ids = new List<int>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                int id;
                if (int.TryParse(dt.Rows[i]["dr_id"].ToString(), out id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Builds dir/md5 paths for recycled files, trimming trailing slashes from dr_path:
        /// "/data/a/" with md5 "abc" gives "/data/a/abc". Rows with an empty path are dropped. The
        /// set ignores case, so paths that differ only in case count once.
        /// </summary>
        public HashSet<string> GetRecycledFilePathsForScan()
        {
            string sql = "SELECT dr_path, dr_md5_name FROM DeleteRecord WHERE dr_type='file' AND dr_md5_name IS NOT NULL AND dr_md5_name<>''";
            DataTable dt = dataHelper.QueryRecords(sql, new Dictionary<string, object>());
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in dt.Rows)
            {
                // DBNull.ToString() returns an empty string, so a NULL path is caught by the empty
                // check below.
                string dir = row["dr_path"].ToString() ?? string.Empty;
                string md5 = row["dr_md5_name"].ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(md5))
                {
                    paths.Add(dir.TrimEnd('/') + "/" + md5);
                }
            }
            return paths;
        }

        /// <summary>
        /// Returns null when no row has this dr_id; otherwise every column is copied as text, with
        /// NULL columns becoming empty strings.
        /// </summary>
        public DeleteRecordModel GetModel(int dr_id) {

            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("dr_id", dr_id);
            DataTable dt= dataHelper.QueryTop1Record(TableName, "dr_id=@dr_id", paras);
            DeleteRecordModel md = null;
            if (dt.Rows.Count > 0)
            {
                md = new DeleteRecordModel();
                md.dr_id = dt.Rows[0]["dr_id"].ToString();
                md.dr_name = dt.Rows[0]["dr_name"].ToString();
                md.dr_path = dt.Rows[0]["dr_path"].ToString();
                md.dr_sub_path_list = dt.Rows[0]["dr_sub_path_list"].ToString();
                md.dr_files_img = dt.Rows[0]["dr_files_img"].ToString();
                md.dr_md5_name = dt.Rows[0]["dr_md5_name"].ToString();
                md.dr_type = dt.Rows[0]["dr_type"].ToString();

                md.dr_delete_time = dt.Rows[0]["dr_delete_time"].ToString();
                md.dr_pur_id = dt.Rows[0]["dr_pur_id"].ToString();
                md.dr_delete_user_id = dt.Rows[0]["dr_delete_user_id"].ToString();


            }
            return md;
        }
        /// <summary>
        /// pi.PageIndex is 1-based: PageIndex 2 with PageSize 10 returns rows 11 to 20. A non-empty
        /// Kw filters dr_name by substring with LIKE, and % or _ inside Kw still act as wildcards.
        /// </summary>
        public List<DeleteRecordModel> GetList(PageInfo pi)
        {
            List<DeleteRecordModel> list=new List<DeleteRecordModel>();
            int pageIndex = pi.PageIndex;
            int pageSize = pi.PageSize;
            string tableName = TableName;
            string whereClause = "";
            Dictionary<string, object> paras = null;
            if (!string.IsNullOrEmpty(pi.Kw))
            {
                whereClause = "dr_name like '%' || @kw || '%'";
                paras = new Dictionary<string, object>();
                paras.Add("kw", pi.Kw);
            }
  
            // orderBy 1 with name-style ordering on dr_id sorts by the id's integer value, highest
            // ids first.
            int orderBy = 1;
            string OrderbyFld = "dr_id";
            
            DataTable dt= dataHelper.QueryRecordsWithPagination(tableName, OrderbyFld, true, pageIndex, pageSize, whereClause, orderBy, paras);

            for(int i=0; i<dt.Rows.Count; i++)
            {
                DeleteRecordModel md = new DeleteRecordModel();
                md.dr_id = dt.Rows[i]["dr_id"].ToString();
                md.dr_name = dt.Rows[i]["dr_name"].ToString();
                md.dr_path = dt.Rows[i]["dr_path"].ToString();
                md.dr_sub_path_list = dt.Rows[i]["dr_sub_path_list"].ToString();
                md.dr_files_img = dt.Rows[i]["dr_files_img"].ToString();
                md.dr_md5_name = dt.Rows[i]["dr_md5_name"].ToString();
                md.dr_type = dt.Rows[i]["dr_type"].ToString();

                md.dr_delete_time = dt.Rows[i]["dr_delete_time"].ToString();
                md.dr_pur_id = dt.Rows[i]["dr_pur_id"].ToString();
                md.dr_delete_user_id = dt.Rows[i]["dr_delete_user_id"].ToString();

                list.Add(md);
            }
            return list;
        }
        /// <summary>
        /// Prefix match on dr_path: "/a/b" also matches "/a/bc" and "/a/b/x". Only dr_id is filled
        /// in the returned models.
        /// </summary>
        public List<DeleteRecordModel> GetPathList(string dr_path)
        {
            Dictionary<string, object> paras = new Dictionary<string, object>();
            paras.Add("dr_path", dr_path);

            List<DeleteRecordModel> list = new List<DeleteRecordModel>();
            DataTable dt= dataHelper.QueryRecords(TableName, "dr_path like @dr_path||'%'", paras);
            for(int i = 0; i < dt.Rows.Count; i++)
            {
                DeleteRecordModel md = new DeleteRecordModel();
                md.dr_id = dt.Rows[i]["dr_id"].ToString();
                list.Add(md);
            }
            return list;
        }
    }
}
