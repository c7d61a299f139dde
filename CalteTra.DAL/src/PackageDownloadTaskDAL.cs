/*
 * Stores package-download tasks in the PackageDownloadTask table and advances their status. It
 * also looks up the File and FloderList rows a task may pack, all through one DataHelper20251029.
 * A task is inserted as pending, taken by ClaimNextPendingTask, given totals by SetPrepared,
 * advanced by UpdateProgress, and ended by SetCompleted or SetFailed. ReturnToPending and
 * RecoverInterruptedTasks put running work back in the queue with processed counters zeroed.
 * SetPrepared and UpdateProgress only change rows still running. Times are written as local-time
 * strings in yyyy-MM-dd HH:mm:ss form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class PackageDownloadTaskDAL
    {
        /// <summary>
        /// Used by the insert and top-1 query calls, while the update statements spell the table
        /// name out literally, so a rename must change both.
        /// </summary>
        private const string TableName = "PackageDownloadTask";
        private readonly DataHelper20251029 dataHelper;

        public PackageDownloadTaskDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// Writes the model's fields as given and returns what InsertRecordAndGetId gives back.
        /// Status is always 0 whatever the model holds, so every new row starts pending and can be
        /// picked up by ClaimNextPendingTask. The create and update times get the same current
        /// time.
        /// </summary>
        public int Insert(PackageDownloadTaskModel model)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_task_id", model.pdt_task_id);
            parameters.Add("pdt_user_id", model.pdt_user_id);
            parameters.Add("pdt_user_permission_id", model.pdt_user_permission_id);
            parameters.Add("pdt_is_admin", model.pdt_is_admin);
            parameters.Add("pdt_source_path", model.pdt_source_path);
            parameters.Add("pdt_file_ids", model.pdt_file_ids);
            parameters.Add("pdt_folder_ids", model.pdt_folder_ids);
            parameters.Add("pdt_archive_name", model.pdt_archive_name);
            parameters.Add("pdt_archive_path", model.pdt_archive_path);
            parameters.Add("pdt_status", 0);
            parameters.Add("pdt_create_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return dataHelper.InsertRecordAndGetId(TableName, parameters);
        }

        /// <summary>
        /// Both the task id and the owner's user id must match, so a real task id passed with
        /// another user's id yields null, just as an unknown id does.
        /// </summary>
        public PackageDownloadTaskModel? GetModel(string taskId, int userId)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_task_id", taskId);
            parameters.Add("pdt_user_id", userId);
            DataTable table = dataHelper.QueryTop1Record(TableName, "pdt_task_id=@pdt_task_id and pdt_user_id=@pdt_user_id", parameters);
            return table.Rows.Count == 0 ? null : ToModel(table.Rows[0]);
        }

        /// <summary>
        /// Takes the oldest pending task (lowest pdt_id) in two steps: a top-1 select, then an
        /// update guarded by pdt_status=0. If another caller moved the row out of pending between
        /// the two steps, the update changes no rows and null is returned, so two callers never
        /// both get the same task. A null result therefore covers both an empty queue and a lost
        /// claim.
        /// </summary>
        public PackageDownloadTaskModel? ClaimNextPendingTask()
        {
            DataTable pendingTable = dataHelper.QueryTop1Record(TableName, "pdt_status=0 order by pdt_id asc", null);
            if (pendingTable.Rows.Count == 0)
            {
                return null;
            }
            PackageDownloadTaskModel task = ToModel(pendingTable.Rows[0]);
        
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_status", 1);
            parameters.Add("pdt_start_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_worker_heartbeat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_id", task.pdt_id);
            int affectedRows = dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_status=@pdt_status,pdt_start_time=@pdt_start_time,pdt_worker_heartbeat=@pdt_worker_heartbeat,pdt_update_time=@pdt_update_time where pdt_id=@pdt_id and pdt_status=0");
            if (affectedRows <= 0)
            {
                return null;
            }
            // The copy was read while still pending, so its status is set to match the row just
            // written; the new start time and heartbeat are not copied onto it.
            task.pdt_status = 1;
            return task;
        }

        /// <summary>
        /// Returns how many rows changed. Every running row goes back to pending with a fixed
        /// message and its processed counts zeroed. The heartbeat is not checked, so any running
        /// row is reset, including one a live worker still holds. Totals are left in place until
        /// the task is prepared again.
        /// </summary>
        public int RecoverInterruptedTasks()
        {
            // pdt_status：0-pending，1-running，2-completed，3-failed。
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_status", 0);
            parameters.Add("pdt_error_message", "上次打包被程序退出中断，已等待重新执行");
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_status=@pdt_status,pdt_error_message=@pdt_error_message,pdt_processed_files=0,pdt_processed_bytes=0,pdt_update_time=@pdt_update_time where pdt_status=1");
        }

        /// <summary>
        /// Records the totals for a claimed task, restarts progress at zero and clears any earlier
        /// message. The pdt_status=1 guard makes it return 0 for a task that has left the running
        /// status.
        /// </summary>
        public int SetPrepared(int taskId, int totalFiles, long totalBytes)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_total_files", totalFiles);
            parameters.Add("pdt_total_bytes", totalBytes);
            parameters.Add("pdt_processed_files", 0);
            parameters.Add("pdt_processed_bytes", 0L);
            parameters.Add("pdt_error_message", "");
            parameters.Add("pdt_worker_heartbeat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_id", taskId);
            return dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_total_files=@pdt_total_files,pdt_total_bytes=@pdt_total_bytes,pdt_processed_files=@pdt_processed_files,pdt_processed_bytes=@pdt_processed_bytes,pdt_error_message=@pdt_error_message,pdt_worker_heartbeat=@pdt_worker_heartbeat,pdt_update_time=@pdt_update_time where pdt_id=@pdt_id and pdt_status=1");
        }

        /// <summary>
        /// Refreshes the heartbeat along with the counts. A result of 0 means the id does not exist
        /// or the row is no longer running.
        /// </summary>
        public int UpdateProgress(int taskId, int processedFiles, long processedBytes)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_processed_files", processedFiles);
            parameters.Add("pdt_processed_bytes", processedBytes);
            parameters.Add("pdt_worker_heartbeat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_id", taskId);
            return dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_processed_files=@pdt_processed_files,pdt_processed_bytes=@pdt_processed_bytes,pdt_worker_heartbeat=@pdt_worker_heartbeat,pdt_update_time=@pdt_update_time where pdt_id=@pdt_id and pdt_status=1");
        }

        /// <summary>
        /// Processed counts are set to the totals so progress reads as full, e.g. 12 of 12 files.
        /// There is no status condition, so a pending or failed row is overwritten as well.
        /// </summary>
        public int SetCompleted(int taskId, int totalFiles, long totalBytes)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_status", 2);
            parameters.Add("pdt_processed_files", totalFiles);
            parameters.Add("pdt_processed_bytes", totalBytes);
            parameters.Add("pdt_error_message", "");
            parameters.Add("pdt_complete_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_worker_heartbeat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_id", taskId);
            return dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_status=@pdt_status,pdt_processed_files=@pdt_processed_files,pdt_processed_bytes=@pdt_processed_bytes,pdt_error_message=@pdt_error_message,pdt_complete_time=@pdt_complete_time,pdt_worker_heartbeat=@pdt_worker_heartbeat,pdt_update_time=@pdt_update_time where pdt_id=@pdt_id");
        }

        /// <summary>
        /// A null message becomes a fixed default text, and a 2500-character message is stored as
        /// its first 2000 characters. Like SetCompleted, it applies whatever the current status is.
        /// </summary>
        public int SetFailed(int taskId, string errorMessage)
        {
            string safeErrorMessage = errorMessage ?? "打包失败";
            if (safeErrorMessage.Length > 2000)
            {
                safeErrorMessage = safeErrorMessage.Substring(0, 2000);
            }
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_status", 3);
            parameters.Add("pdt_error_message", safeErrorMessage);
            parameters.Add("pdt_worker_heartbeat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_id", taskId);
            return dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_status=@pdt_status,pdt_error_message=@pdt_error_message,pdt_worker_heartbeat=@pdt_worker_heartbeat,pdt_update_time=@pdt_update_time where pdt_id=@pdt_id");
        }

        /// <summary>
        /// Reopens one task with a fixed message and processed counts reset to 0, so a later claim
        /// starts the run over. With no status condition, this also reopens a completed or failed
        /// task.
        /// </summary>
        public int ReturnToPending(int taskId)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("pdt_status", 0);
            parameters.Add("pdt_error_message", "打包程序已退出，等待重新执行");
            parameters.Add("pdt_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("pdt_id", taskId);
            return dataHelper.UpdateRecords(parameters, "update PackageDownloadTask set pdt_status=@pdt_status,pdt_error_message=@pdt_error_message,pdt_processed_files=0,pdt_processed_bytes=0,pdt_update_time=@pdt_update_time where pdt_id=@pdt_id");
        }

        /// <summary>
        /// An empty array returns an empty list with no query; a null array throws at Length. The
        /// ids are joined into the IN list, e.g. [3, 7] gives f_id in (3,7). For non-admins a row
        /// also needs f_show=1 and either the user as owner or the permission id in braces within
        /// f_permission_ids; the braces keep permission 5 from matching a stored {15}. Missing,
        /// deleted or non-permitted ids are dropped without notice.
        /// </summary>
        public List<PackageDownloadSourceFileModel> GetAuthorizedFilesByIds(int[] fileIds, int userId, int permissionId, bool isAdmin)
        {
            if (fileIds.Length == 0)
            {
                return new List<PackageDownloadSourceFileModel>();
            }
            string where = "f_deleted=0 and f_id in (" + string.Join(",", fileIds) + ")";
            if (!isAdmin)
            {
                where += " and f_show=1 and (f_user_id=" + userId + " or f_permission_ids like '%{" + permissionId + "}%')";
            }
            DataTable table = dataHelper.QueryRecords("File", where, null);
            return ReadFiles(table);
        }

        /// <summary>
        /// Applies the same filtering as the file lookup, but to FloderList, whose owner column is
        /// fl_userId.
        /// </summary>
        public List<PackageDownloadSourceFolderModel> GetAuthorizedFoldersByIds(int[] folderIds, int userId, int permissionId, bool isAdmin)
        {
            if (folderIds.Length == 0)
            {
                return new List<PackageDownloadSourceFolderModel>();
            }
            string where = "fl_deleted=0 and fl_id in (" + string.Join(",", folderIds) + ")";
            if (!isAdmin)
            {
                where += " and fl_show=1 and (fl_userId=" + userId + " or fl_permission_ids like '%{" + permissionId + "}%')";
            }
            DataTable table = dataHelper.QueryRecords("FloderList", where, null);
            List<PackageDownloadSourceFolderModel> result = new List<PackageDownloadSourceFolderModel>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                PackageDownloadSourceFolderModel item = new PackageDownloadSourceFolderModel();
                item.FolderId = Convert.ToInt32(table.Rows[i]["fl_id"]);
                item.Path = table.Rows[i]["fl_path"].ToString() ?? "";
                item.Name = table.Rows[i]["fl_name"].ToString() ?? "";
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// SQLite's || appends the % wildcard to the bound route, making this a prefix match: route
        /// "/docs/" finds "/docs/a.txt" and "/docs/sub/b.txt". Non-admins get the same visibility
        /// rule as the id lookups.
        /// </summary>
        public List<PackageDownloadSourceFileModel> GetAuthorizedFilesUnderRoute(string route, int userId, int permissionId, bool isAdmin)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("f_route", route);
            string where = "f_deleted=0 and f_route like @f_route || '%'";
            if (!isAdmin)
            {
                where += " and f_show=1 and (f_user_id=" + userId + " or f_permission_ids like '%{" + permissionId + "}%')";
            }
            DataTable table = dataHelper.QueryRecords("File", where, parameters);
            return ReadFiles(table);
        }

        /// <summary>
        /// Convert throws on a NULL f_id or f_files_size, so those columns must hold values.
        /// </summary>
        private static List<PackageDownloadSourceFileModel> ReadFiles(DataTable table)
        {
            List<PackageDownloadSourceFileModel> result = new List<PackageDownloadSourceFileModel>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                PackageDownloadSourceFileModel item = new PackageDownloadSourceFileModel();
                item.FileId = Convert.ToInt32(table.Rows[i]["f_id"]);
                item.Route = table.Rows[i]["f_route"].ToString() ?? "";
                item.RelativeName = table.Rows[i]["f_files_rel_name"].ToString() ?? "";
                item.FileSize = Convert.ToInt64(table.Rows[i]["f_files_size"]);
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Start, heartbeat and completion times are not read, so returned tasks do not carry them.
        /// Numeric columns must be non-NULL because Convert throws on DBNull.
        /// </summary>
        private static PackageDownloadTaskModel ToModel(DataRow row)
        {
            PackageDownloadTaskModel item = new PackageDownloadTaskModel();
            item.pdt_id = Convert.ToInt32(row["pdt_id"]);
            item.pdt_task_id = row["pdt_task_id"].ToString() ?? "";
            item.pdt_user_id = Convert.ToInt32(row["pdt_user_id"]);
            item.pdt_user_permission_id = Convert.ToInt32(row["pdt_user_permission_id"]);
            item.pdt_is_admin = Convert.ToInt32(row["pdt_is_admin"]);
            item.pdt_source_path = row["pdt_source_path"].ToString() ?? "/";
            item.pdt_file_ids = row["pdt_file_ids"].ToString() ?? "[]";
            item.pdt_folder_ids = row["pdt_folder_ids"].ToString() ?? "[]";
            item.pdt_archive_name = row["pdt_archive_name"].ToString() ?? "";
            item.pdt_archive_path = row["pdt_archive_path"].ToString() ?? "";
            item.pdt_total_files = Convert.ToInt32(row["pdt_total_files"]);
            item.pdt_processed_files = Convert.ToInt32(row["pdt_processed_files"]);
            item.pdt_total_bytes = Convert.ToInt64(row["pdt_total_bytes"]);
            item.pdt_processed_bytes = Convert.ToInt64(row["pdt_processed_bytes"]);
            item.pdt_status = Convert.ToInt32(row["pdt_status"]);
            item.pdt_error_message = row["pdt_error_message"].ToString() ?? "";
            item.pdt_create_time = row["pdt_create_time"].ToString() ?? "";
            item.pdt_update_time = row["pdt_update_time"].ToString() ?? "";
            return item;
        }
    }
}
