/*
 * Reads every File row whose f_id is positive and turns each into a FileModel through the
 * caller-supplied DataHelper. Most columns are kept as text, while f_user_id becomes an int and
 * f_files_size a long. A user id of 0 is reported as 1. GetList runs one query and returns a new
 * list, which is empty when no row matches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using CalteTra.Model;
namespace CalteTra.DAL
{
    public class FileOldDAL
    {
        DataHelper dataHelper;
        public FileOldDAL(DataHelper mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        public List<FileModel> GetList()
        {
            DataTable dt = dataHelper.QueryRecords("File", "f_id>0", null);
            List<FileModel> list = new List<FileModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    FileModel fm = new FileModel();
                    fm.f_id = dt.Rows[i]["f_id"].ToString();
                    fm.f_files_name = dt.Rows[i]["f_files_name"].ToString();
                    fm.f_files_rel_name = dt.Rows[i]["f_files_rel_name"].ToString();
                    fm.f_route = dt.Rows[i]["f_route"].ToString();
                    // The column is turned into a string before conversion, so an empty or
                    // non-numeric value makes Convert.ToInt32 throw a FormatException.
                    fm.f_user_id = Convert.ToInt32(dt.Rows[i]["f_user_id"].ToString());
                    //兼容没有登录的情况
                    if (fm.f_user_id==0)
                    {
                        // Every other non-zero id is kept as stored.
                        fm.f_user_id = 1;
                    }
                    fm.f_conver_to_mp4 = dt.Rows[i]["f_conver_to_mp4"].ToString();
                    fm.f_mp4_file = dt.Rows[i]["f_mp4_file"].ToString();
                    fm.f_type = dt.Rows[i]["f_type"].ToString();
                    fm.f_files_img = dt.Rows[i]["f_files_img"].ToString();
                    // long.Parse throws on an empty or non-numeric size, which ends the whole
                    // read.
                    fm.f_files_size = long.Parse(dt.Rows[i]["f_files_size"].ToString());
                    fm.f_file_extensions = dt.Rows[i]["f_file_extensions"].ToString();
                    fm.f_upload_time = dt.Rows[i]["f_upload_time"].ToString();
                    list.Add(fm);
                }
            }
            return list;
        }
    }
}
