/*
 * Moves the local database forward from a stored version number, one threshold block at a time.
 * UpgradeToVersion tests the given version against a series of thresholds. Each block it passes
 * either adds or reshapes columns through a DataHelper20251029 bound to the window's connection
 * string, or re-runs create-table statements picked from SystemData.GetCreateTableSql by substring
 * match. Blocks are cumulative, so an older database passes through every later block, in source
 * order rather than version order. A few blocks also move files under the download and data
 * directories, rename records through fileBll, seed permission rows, or import website records.
 * After the version blocks, a fixed set of create statements and three maintenance calls run on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;
using System.IO;
using CalteTra.BLL;
using CalteTra.BLL.Base;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.DAL.Base;
using CalteTra.Utils;
using CalteTra.DAL.Platform;
using CalteTra.BLL.Search;
using CalteTra.BLL.Platform;
using CalteTra.StringUtils;
using CalteTra.DAL.Search;
using System.Collections.Concurrent;
using System.Windows.Threading;
using CalteTra.PinYiNanZi;
using System.Security.Cryptography;
using ObsaRix.View.Package;
using System.Windows.Forms;
using ObsaRix.View;
using ObsaRix.Data;
using ObsaRix.Utils;


namespace App
{
    /// <summary>
    /// MainWindow3.xaml 的交互逻辑
    /// </summary>
    public sealed partial class MainWindow3 : Window
    {
        #region 升级



        /// <summary>
        /// Version is the version the database was last upgraded to, and each block whose threshold
        /// it meets is applied. Example: 3.22 runs the &lt;=3.29, &lt;=3.26, &lt;=3.24, &lt;=3.23
        /// and &lt;=3.22 blocks at the top and skips both &lt;=3.21 blocks. It then runs the later
        /// &lt;=3.25 and second &lt;=3.26 blocks and the unconditional tail. 1.5 runs every block,
        /// including the 1.2–1.6 file block. Version is a double, so thresholds are compared
        /// numerically.
        /// </summary>
        public void UpgradeToVersion(double Version)
        {

            // This log comes before any schema change; the log that carries the version number
            // comes only after the first five blocks have run.
            LogUtils.LogInfo("开始进行数据库升级检测", LogType.UpdateInfo);

            // All schema edits in this method go through this one helper, opened on the window's
            // connectionString; file, permission and website record changes go through the
            // separate BLL and DAL fields instead.
            var manager = new DataHelper20251029(connectionString);

            // 清理书签 (v<3.29)
            if (Version <= 3.29)
            {
                // AddColumn's optional fourth argument varies across calls: "DROP COLUMN",
                // string.Empty, a resource string, or none at all. What each form does is decided
                // inside DataHelper20251029.
                manager.AddColumn("website_record", "wr_bookmarks", "TEXT", "DROP COLUMN");
            }

            // 播放进度 (v<3.26)
            if (Version <= 3.26)
            {
                manager.AddColumn("play_progress_record", "ppr_route", "TEXT", "DROP COLUMN");
                // The <=1.94 block further down passes "DROP COLUMN" for this same ppr_id column.
                // A database at or below 1.94 gets both calls, this one first.
                manager.AddColumn("play_progress_record", "ppr_id", "INTEGER");
                manager.AddColumn("play_progress_record", "user_id", "INTEGER");
                // The column name comes from ResourceStrings.aac by key; the key gives no hint of
                // the name.
                manager.AddColumn("play_progress_record", ResourceStrings.aac(-1623172496), "TEXT", "DROP COLUMN");


                // 执行建表SQL
                foreach (string createSql in SystemData.GetCreateTableSql())
                {
                    // This is an ordinal substring test, so any statement whose text contains
                    // either table name runs. That includes a statement for a longer name that
                    // contains one of them. Statements that do not match are left alone.
                    if (createSql.Contains("download_progress_record", StringComparison.Ordinal) ||
                        createSql.Contains("play_progress_record", StringComparison.Ordinal))
                    {
                        // These create statements run after the column edits above, so the columns
                        // on play_progress_record are handled first.
                        manager.ExecuteNonQuery(createSql);
                    }
                }
            }


            // 章节收藏 (v<3.24)
            if (Version <= 3.24)
            {
                // A database at or below 3.24 also enters the 3.23 block next. That block re-runs
                // the create statement for collection_file_record after these column changes.
                manager.AddColumn("collection_file_record", "chapter_id", "INTEGER", "DROP COLUMN");
                manager.AddColumn("collection_file_record", "chapter_name", "TEXT", "DROP COLUMN");
                manager.AddColumn("collection_file_record", ResourceStrings.aac(-1623173883), "INTEGER", "DROP COLUMN");
                manager.AddColumn("collection_file_record", ResourceStrings.aac(-1623173848), "TEXT");
                manager.AddColumn("collection_file_record", "f_file_path", "TEXT", "DROP COLUMN");
            }

            // v<3.23: 重建表（建议谨慎！）
            if (Version <= 3.23)
            {
                manager.AddColumn("file", "is_rename", "char(1)");
                var createSqlList = SystemData.GetCreateTableSql();
                // Where is deferred: the filter is evaluated only when the foreach below
                // enumerates it, over the list fetched once on the previous line.
                var targetTables = createSqlList.Where(
                    s => s.Contains("download_progress_record", StringComparison.Ordinal) ||
                         s.Contains("play_progress_record", StringComparison.Ordinal) ||
                         s.Contains("collection_file_record", StringComparison.Ordinal)
                );

                foreach (string createSql in targetTables)
                {
                    manager.ExecuteNonQuery(createSql);
                }
            }



            if (Version <= 3.22)
            {
                // This is a single column change on report_the_data whose fourth argument is a
                // resource string.
                manager.AddColumn("report_the_data", "API_energy",  "text", ResourceStrings.aac(-1623173734));
            }

            // This is the first of two <=3.21 blocks. The second sits near the end and runs for
            // the same versions, but only after all older-version blocks.
            if (Version <= 3.21)

            {
                //重新建表 small_pic_err_record
                var createSqlList = SystemData.GetCreateTableSql();
                // The same createSqlList is filtered again at targetTables2, so both filters read
                // the one list fetched above.
                var targetTables = createSqlList.Where(
                    s => s.Contains("small_pic_err_record", StringComparison.Ordinal) ||
                         s.Contains("file_license", StringComparison.Ordinal)
                ); 

                foreach (string createSql in targetTables)
                {
                    manager.ExecuteNonQuery(createSql);
                }


                manager.AddColumn("report_the_data","doubao_quota_count",  "text", "DROP COLUMN");
                manager.AddColumn("report_the_data","doubao_quota_count_update_time", "text", "DROP COLUMN");

                // The deepseek columns go to a table whose name comes from a resource string,
                // while the doubao columns above go to report_the_data.
                manager.AddColumn(ResourceStrings.aac(-1623173676),"deepseek_quota_count",  "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623173676),"deepseek_quota_count_update_time", "text", "DROP COLUMN");

                // Each of the four resource names is appended to the same resource prefix and run
                // as its own statement, in array order.
                foreach (string name in new string[] { ResourceStrings.aac(-1623174126), ResourceStrings.aac(-1623174084), ResourceStrings.aac(-1623174057), ResourceStrings.aac(-1623174030) })
                {
                    manager.ExecuteNonQuery(ResourceStrings.aac(-1623173994) + name);
                }


                // These create statements run only after the four statements above have executed.
                var targetTables2 = createSqlList.Where(
                    s => s.Contains("report_the_data_doubao", StringComparison.Ordinal) ||
                        s.Contains("report_the_data_deepseek", StringComparison.Ordinal)
                ); 

                foreach (string createSql in targetTables2)
                {
                    manager.ExecuteNonQuery(createSql);
                }





            }

            // Version.ToString() uses the current culture, so the logged number may use a comma as
            // its decimal separator.
            LogUtils.LogInfo("正在升级数据库" + Version.ToString(), LogType.UpdateInfo);

            // The range is half-open: 1.2 and 1.5 enter but 1.6 does not, while the next block
            // (<=1.6) does take 1.6.
            if (Version >= 1.2 && Version < 1.6)
            {
                // 重载处理的文件
                var reloadFileList = fileBll.GetReNameFiles();
                if (reloadFileList.Count > 0)
                {
                    // The target folder is downloadDirectory plus a resource string. It is created
                    // once, before the loop, if it is missing.
                    string newFilePath = downloadDirectory + ResourceStrings.aac(-1623173931);
                    if (!Directory.Exists(newFilePath))
                    {
                        Directory.CreateDirectory(newFilePath);
                    }
                    foreach (var item in reloadFileList)
                    {
                        var newFileName = item.f_files_name;
                        var oldImageFile = item.f_files_img;

                        // f_route is turned into a Windows path and joined to downloadDirectory
                        // and the file name with no separator added. GetFileNameWithoutExtension
                        // then keeps only the last segment, minus its final extension. Example:
                        // route "a/b/" and name "ep1.mp4" give downloadDirectory + "a\b\ep1.mp4",
                        // so the result is "ep1".
                        var newFileNameWithoutExtension = Path.GetFileNameWithoutExtension(downloadDirectory + item.f_route.Replace('/', '\\') + item.f_files_name);


                        // This is the sibling file with the same bare name and
                        // FileLicenseHelper.FileExtension, e.g. "a\b\ep1" plus that extension. It
                        // is deleted only when it exists, so a missing file raises no error.
                        var filePath = downloadDirectory + item.f_route.Replace('/', '\\') + newFileNameWithoutExtension + FileLicenseHelper.FileExtension;
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }

                        // The stored image path is relative to dataDirectory: a backslash is
                        // inserted and forward slashes become backslashes. Example: "img/c1.jpg"
                        // becomes dataDirectory + "\img\c1.jpg".
                        var oldImagePath = dataDirectory + $"\\{oldImageFile.Replace('/', '\\')}";
                        var oldImageFileName = Path.GetFileName(oldImagePath);
                        // Only the old image's file name is kept and appended to downloadDirectory
                        // plus a resource string, so any sub-folders in the old path are dropped.
                        var newImagePath = downloadDirectory + ResourceStrings.aac(-1623173898) + oldImageFileName;

                        if (File.Exists(oldImagePath))
                        {

                            // Copy with overwrite followed by delete acts as a move that replaces
                            // any same-named file. When the old image is absent this is skipped,
                            // and the record is still renamed below.
                            File.Copy(oldImagePath, newImagePath, true);
                            File.Delete(oldImagePath);
                        }
                        string result = string.Empty;
                        // This is built from the same route and name as
                        // newFileNameWithoutExtension, so it yields the same bare name.
                        var newFileNameResoult = Path.GetFileNameWithoutExtension(downloadDirectory + item.f_route.Replace('/', '\\') + newFileName);
                        // The record is renamed by id, passing 1, downloadDirectory and the bare
                        // name. If f_id holds a non-numeric string, Convert.ToInt32 throws and the
                        // upgrade stops at this item.
                        fileBll.Rename(1, downloadDirectory, Convert.ToInt32(item.f_id), newFileNameResoult, out result);
                    }
                }

                // This runs in the same 1.2–1.6 range whether or not any files were reloaded
                // above.
                var sumllErrorFileList = fileBll.GeSmallPicErrRecord();
                //清除一次错误的小图标记
                if (sumllErrorFileList.Count > 0)
                {
                    foreach (var item in sumllErrorFileList)
                    {
                        var newfilePath = item.f_files_img.Replace("@XiaoTu_", "@JinKa_");
                        fileBll.RenameSmallPic(Convert.ToInt32(item.f_id),  newfilePath, string.Empty);
                    }
                }
            }


            if (Version <= 1.6)
            {

                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    // IndexOf(string) here is a culture-sensitive substring test. Any statement
                    // whose text merely mentions either name also runs.
                    if (sql.IndexOf("collection_file_record") != -1 || sql.IndexOf("file_path_record") != -1)
                    {
                        manager.ExecuteNonQuery(sql);

                    }
                }


            }

            // This is the same table as the first <=3.26 block, which runs earlier for any version
            // that reaches this block.
            if (Version <= 1.94)
            {
                //增加文件大小
                manager.AddColumn("play_progress_record", "f_file_size", "text");
                manager.AddColumn("play_progress_record", "ppr_id", "INTEGER", "DROP COLUMN");
                manager.AddColumn("play_progress_record", "p_check_root", "INTEGER", "DROP COLUMN");
                // This is a data change made through fileBll rather than the schema helper, and it
                // runs after the column edits in this block.
                fileBll.SetExtensionsLower();
            }

            if (Version < 2.0)
            {


                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    // "v2.0.0" is matched as plain text, not as a table name. Every statement that
                    // carries it runs here together with the file_watch_record statement.
                    if (sql.IndexOf("v2.0.0") != -1 || sql.IndexOf("file_watch_record") != -1)
                    {
                        manager.ExecuteNonQuery(sql);

                    }
                }

                manager.AddColumn("play_progress_record", "ppr_play_x", "INTEGER", string.Empty);
                manager.AddColumn("play_progress_record", "ppr_play_speed", "REAL", string.Empty);
                manager.AddColumn("play_progress_record", "ppr_play_volume", "REAL", string.Empty);
                manager.AddColumn("play_progress_record", "is_running", "CHAR(1)", string.Empty);
                manager.AddColumn("play_progress_record", ResourceStrings.aac(-1623173533), "INTEGER", string.Empty);
                // AddColumn's return value is written to the console; here both the column name
                // and its type come from resource strings.
                Console.WriteLine(manager.AddColumn("play_progress_record", ResourceStrings.aac(-1623173495), ResourceStrings.aac(-1623173478), string.Empty));


            }

            if (Version < 2.19)
            {
                // The return value of this AddColumn call is printed to the console, just like the
                // two calls printed in the blocks around it.
                Console.WriteLine(manager.AddColumn("file", "f_author", "TEXT", string.Empty));
            }


            if (Version <= 2.41)
            {
                manager.AddColumn("file", "f_file_size", "text", "DROP COLUMN");
                Console.WriteLine(manager.AddColumn("file", "f_language", "TEXT"));
            }
            if (Version <= 2.45)
            {
                manager.AddColumn("file", "f_author_url", "text", string.Empty);
                manager.AddColumn("file", "f_story_info_url", "text", string.Empty);
                manager.AddColumn("file", "f_story_info_text", "text", string.Empty);
                manager.AddColumn("file", "is_console", "text");
            }
            if (Version <= 2.46)
            {
                // b_tags_sort is handled again in the 2.62 block. A database at or below 2.46 gets
                // both calls, this one first.
                manager.AddColumn("bookmark_record", "b_tags_sort", "text", "DROP COLUMN");
                manager.AddColumn("bookmark_record", "b_tag_path", "text", "DROP COLUMN");
            }
            if (Version <= 2.62)
            {
                manager.AddColumn("bookmark_record", "b_tags_sort", "text", "DROP COLUMN");
                manager.AddColumn("img_dir_two_record", "b_tag_path_two", "text", "DROP COLUMN");
                manager.AddColumn("img_dir_two_record", "b_tags_sort_two", "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172399), "b_tag_path", "text", "DROP COLUMN");
                manager.AddColumn("website_record", ResourceStrings.aac(-1623174661), "text", "DROP COLUMN");



                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    // The first test already matches report_the_data_backups_details and
                    // report_the_data_backups_app, since both contain "report_the_data_backups". A
                    // matching statement still runs only once, however many tests hit it.
                    if (sql.IndexOf("report_the_data_backups") != -1
                        || sql.IndexOf("report_the_data_backups_details") != -1
                        || sql.IndexOf("report_the_data_today") != -1
                        || sql.IndexOf("report_the_data_backups_app") != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }


                // The two rows are seeded only when the permission list is empty, so running this
                // again on a seeded database adds nothing. The count comes from permissionListBll,
                // but the rows are added through permissionListDal.
                if (permissionListBll.GetList().Count == 0)
                {
                    PermissionListModel permissionListModel = new PermissionListModel();
                    permissionListModel.pl_name = "管理员权限";
                    this.permissionListDal.Add(permissionListModel);

                    PermissionListModel permissionListModel2 = new PermissionListModel();
                    permissionListModel2.pl_name = "用户权限";
                    this.permissionListDal.Add(permissionListModel2);
                }

                // This runs whether or not rows were just seeded, and is followed by
                // arr.SetPermission(1, 1).
                this.fileBll.UpdateAdminUserId();
                arr.SetPermission(1, 1);

            }

            if (Version <= 2.64)
            {
                manager.AddColumn("file", "video_type", "text", "DROP COLUMN");
            }
            if (Version <= 2.72)
            {
                manager.AddColumn("bookmark_record", "b_is_bind", "text", string.Empty);
            }
            if (Version <= 2.75)
            {
                manager.AddColumn("user_info", "api_url", "text", "DROP COLUMN");
                manager.AddColumn("user_info", "public_api_url", "text");
                manager.AddColumn("user_info", "public_img_url", "text");
                manager.AddColumn("img_dir_two_record", "is_recommend", "char(1)", "DROP COLUMN");


                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    // "content_record" is also a substring of content_record_pic,
                    // content_record_cantainer, content_record_picture and content_record_docment.
                    // Any of their statements in the list run here too, ahead of the later blocks
                    // that target them by name.
                    if (sql.IndexOf("user_info") != -1
                        || sql.IndexOf("content_record") != -1
                        || sql.IndexOf("content_record_pic") != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }

                // Only when a website record exists is its wr_json handed to ImportWebsiteRecords;
                // a null result means nothing is imported.
                var oldData = websiteRecordBll.GetData();
                if (oldData != null)
                {
                    var old_json = oldData.wr_json;
                    ImportWebsiteRecords(old_json);
                }



            }
            if (Version <= 2.83)
            {
                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    if (sql.IndexOf("content_record_cantainer") != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }

            }

            if (Version <= 2.85)
            {
                // This block runs one named SQL constant directly instead of filtering the create
                // list.
                manager.ExecuteNonQuery(SystemData.CreateTableWatchRecordUpPictureSql);
            }
            if (Version <= 2.86)
            {
                manager.AddColumn("content_record", "aa_content", "text");
            }
            if (Version <= 2.95)
            {
                manager.AddColumn("content_record", "sort", "INTEGER");
                manager.AddColumn("content_record", "title_source_code", "TEXT", ResourceStrings.aac(-1623133192));
                manager.AddColumn("content_record", "title", "TEXT");
                manager.AddColumn("content_record", "save_path", "TEXT");
                manager.AddColumn("content_record", "ex", "TEXT");
                manager.AddColumn("content_record", "base64images", "TEXT", string.Empty);
                manager.AddColumn("content_record", "is_baidu_read", "TEXT", string.Empty);
                manager.AddColumn("content_record", "is_baidu_read_response", "TEXT", string.Empty);
                manager.AddColumn("content_record", "is_ai_pic", "char(1)", "DROP COLUMN");

                manager.AddColumn("file", "is_recommend", "char(1)", string.Empty);
                manager.AddColumn("file", "is_nsfw", "char(1)", "DROP COLUMN");

                // The column names and the column type in these three calls come from resource
                // strings.
                manager.AddColumn("content_record_pic", ResourceStrings.aac(-1623174548), ResourceStrings.aac(-1623173686), "DROP COLUMN");
                manager.AddColumn("content_record_pic", ResourceStrings.aac(-1623174544), ResourceStrings.aac(-1623173686), ResourceStrings.aac(-1623139278));
                manager.AddColumn("content_record_pic", ResourceStrings.aac(-1623174525), "TEXT");


                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();


                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    // The filter term is a resource string, matched as a substring like the
                    // literal table names elsewhere.
                    if (sql.IndexOf(ResourceStrings.aac(-1623174500)) != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }
            }

            if (Version <= 2.98)
            {
                manager.AddColumn("img_dir_two_record", "img_dir_two_name", "TEXT", string.Empty);
                // The table and column names here come from resource strings; the type is
                // datetime.
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623174454), "datetime", "DROP COLUMN");
                manager.AddColumn("content_record", "pic_update_day", "datetime", "DROP COLUMN");
                manager.AddColumn("content_record", "baidu_open_success", "char(1)");
                manager.AddColumn("content_record", "is_upload_success", "char(1)");
                manager.AddColumn("content_record", "adjust", "char(1)", string.Empty);

                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();

                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    if (sql.IndexOf("content_record_picture") != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }


            }

            if (Version <= 3.01)
            {

                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();

                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    if (sql.IndexOf("recently_read_novel_record") != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }


            }

            if (Version <= 3.03)
            {
                // This adds one column to content_record_picture, whose create statement ran in
                // the <=2.98 block for any version that reaches here.
                manager.AddColumn("content_record_picture", "pcr_url_win", "text", string.Empty);

            }


            if (Version <= 3.08)
            {

                manager.AddColumn("content_record", "source", "char(1)");
            }

            if (Version <= 3.09)
            {
                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();

                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    // content_record_docment_vector_relation contains content_record_docment, so
                    // the first test alone already matches both statements.
                    if (sql.IndexOf("content_record_docment", StringComparison.Ordinal) != -1
                    || sql.IndexOf("content_record_docment_vector_relation", StringComparison.Ordinal) != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }
            }

            if (Version <= 3.15)
            {

                manager.AddColumn("report_the_data", "API_token_count", "text", "DROP COLUMN");
                manager.AddColumn("document_content_data", "file_write_time", "datetime");
                manager.AddColumn("document_content_data", "file_last_modification_time", "datetime");
                // These two named SQL constants run directly, between the column edits above and
                // those below.
                manager.ExecuteNonQuery(SystemData.CreateTableNovelRecordHistorySql);
                manager.ExecuteNonQuery(SystemData.CreateTableNovelRecordHistoryCheckDetailSql);
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175191), "text", ResourceStrings.aac(-1623139278));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175178), "text", ResourceStrings.aac(-1623175660));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175645), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175616), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175583), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175546), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623175513), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623175488), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623175448), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623175440), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623176936), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623176924), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623176896), ResourceStrings.aac(-1623176852));
                manager.AddColumn("report_the_data", ResourceStrings.aac(-1623176847), ResourceStrings.aac(-1623173686), "DROP COLUMN");
                manager.AddColumn("report_the_data", ResourceStrings.aac(-1623176826), ResourceStrings.aac(-1623173408));
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623176799), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623176757), "text", "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623176740), ResourceStrings.aac(-1623176852));
                manager.AddColumn(ResourceStrings.aac(-1623172155), ResourceStrings.aac(-1623176731), ResourceStrings.aac(-1623173686), ResourceStrings.aac(-1623139278));

                // These calls target a table whose name comes from a resource string, with
                // resource-string column names and types.
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177204), ResourceStrings.aac(-1623175014));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177198), ResourceStrings.aac(-1623174209), ResourceStrings.aac(-1623133192));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177182), ResourceStrings.aac(-1623173569));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177164), ResourceStrings.aac(-1623173478));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177123), ResourceStrings.aac(-1623173478));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177120), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177104), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177086), ResourceStrings.aac(-1623172110));
                manager.AddColumn(ResourceStrings.aac(-1623174794), ResourceStrings.aac(-1623177072), "text", "DROP COLUMN");

                // The drop runs only when the named column is missing. The loop below includes the
                // same resource-named table in its filter, so its create statement runs after the
                // drop. The two AddColumn calls after the loop then act on that table.
                if (!manager.ColumnExists(ResourceStrings.aac(-1623177049), ResourceStrings.aac(-1623177019)))
                {
                    manager.ExecuteNonQuery(SystemData.DropIncomeAndExpenditureDetailsTableSql);
                }

                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    if (sql.IndexOf(ResourceStrings.aac(-1623173676), StringComparison.Ordinal) != -1
                        || sql.IndexOf(ResourceStrings.aac(-1623173743), StringComparison.Ordinal) != -1
                        || sql.IndexOf(ResourceStrings.aac(-1623176982), StringComparison.Ordinal) != -1
                        || sql.IndexOf(ResourceStrings.aac(-1623177049), StringComparison.Ordinal) != -1
                        || sql.IndexOf(ResourceStrings.aac(-1623176973), StringComparison.Ordinal) != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }

                manager.AddColumn(ResourceStrings.aac(-1623177049), ResourceStrings.aac(-1623176422), ResourceStrings.aac(-1623173686), "DROP COLUMN");
                manager.AddColumn(ResourceStrings.aac(-1623177049), ResourceStrings.aac(-1623176403), ResourceStrings.aac(-1623173569));

                // The list is fetched again and filtered for one more resource term; this pass
                // runs after the column changes above.
                List<string> sqlList2 = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList2.Count; index++)
                {
                    string sql = sqlList2[index];
                    if (sql.IndexOf(ResourceStrings.aac(-1623160904), StringComparison.Ordinal) != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }

                // Every rule statement from GetBrowserBookmarkRuleSql runs, in list order, with no
                // filter applied.
                foreach (string ruleSql in ObsaRix.Data.SystemData.GetBrowserBookmarkRuleSql())
                {
                    manager.ExecuteNonQuery(ruleSql);
                }

            }

            if (Version <= 3.17)
            {
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623176394), ResourceStrings.aac(-1623174209), ResourceStrings.aac(-1623133192));
            }

            if (Version <= 3.21)
            {
                // This is the second <=3.21 block. It runs for the same versions as the first one
                // near the top, but after every older-version block.
                manager.AddColumn(ResourceStrings.aac(-1623173158), ResourceStrings.aac(-1623176358), ResourceStrings.aac(-1623173478));

                string[] contains_string = new string[] { ResourceStrings.aac(-1623176346),
                    ResourceStrings.aac(-1623176305),
                    ResourceStrings.aac(-1623176304),
                    ResourceStrings.aac(-1623176263) };
                foreach (string sql in ObsaRix.Data.SystemData.GetCreateTableSql())
                {
                    // string.Contains(string) is an ordinal, case-sensitive test; a statement runs
                    // when it contains any of the four resource fragments.
                    if (contains_string.Any(s => sql.Contains(s)))
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }
            }

            if (Version <= 3.25)
            {
                manager.AddColumn(ResourceStrings.aac(-1623172399), ResourceStrings.aac(-1623176256), ResourceStrings.aac(-1623172110));
            }

            // This is the second <=3.26 block; it runs after the first one near the top and after
            // every older-version block.
            if (Version <= 3.26)
            {
                List<string> sqlList = ObsaRix.Data.SystemData.GetCreateTableSql();
                for (int index = 0; index < sqlList.Count; index++)
                {
                    string sql = sqlList[index];
                    if (sql.IndexOf(ResourceStrings.aac(-1623176236), StringComparison.Ordinal) != -1
                        || sql.IndexOf(ResourceStrings.aac(-1623176196), StringComparison.Ordinal) != -1)
                    {
                        manager.ExecuteNonQuery(sql);
                    }
                }
            }

            // These fragments are used on every call, whatever Version is. A prefix such as
            // "CREATE TABLE report_the_data_backups" also matches any statement for a longer name
            // that begins the same way.
            string[] nocontains_string = new string[] { "CREATE TABLE img_dir_two_record",
                "CREATE TABLE img_dir_record",
                ResourceStrings.aac(-1623176599),
                "CREATE TABLE watch_record_backups_details",
                ResourceStrings.aac(-1623176530),
                "CREATE TABLE report_the_data_backups",};
            var sqlList_nocontains = ObsaRix.Data.SystemData.GetCreateTableSql();
            for (int index = 0; index < sqlList_nocontains.Count; index++)
            {
                string sql = sqlList_nocontains[index];
                // A statement runs when its text contains any listed fragment, and only once even
                // if several fragments match.
                if (nocontains_string.Any(s => sql.Contains(s)))
                {
                    manager.ExecuteNonQuery(sql);
                }

            }



            // These three calls run on every call, whatever Version is, after all schema steps, in
            // this order.
            this.fileBll.RefreshAllEpisodeMetadata();
            ResetDefaultScript();
            EnsureFolderRecords();


            // This is reached only if nothing above threw; no step is wrapped in a handler, so an
            // exception skips this log and every remaining step.
            LogUtils.LogInfo("数据库升级完成", LogType.UpdateInfo);

        }




        #endregion
    }
}
