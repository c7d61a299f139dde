/*
 * Stores download tasks in SQLite and passes commands between users and a background worker
 * through two revision counters. SetDesiredState and PauseAll record the wanted state and
 * increment dt_revision. The worker reads pending rows with GetForWorker, acts on them, and writes
 * status back through SaveSnapshots together with the revision it acted on. Insert applies a
 * per-user cap and an overall cap inside its single statement. Every read goes through Read with a
 * fixed WHERE fragment and bound values.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 下载任务表只保存控制索引和快照；文件本身由 Aria2 管理，避免系统盘被文件元数据拖垮。
    /// </summary>
    public class DownloadTaskDAL
    {
        /// <summary>
        /// Supplies the connection string and the UpdateRecords and QueryRecords calls.
        /// SaveSnapshots opens its own connection from the same string.
        /// </summary>
        private readonly DataHelper20251029 _mDataHelper20251029;

        public DownloadTaskDAL(DataHelper20251029 mDataHelper20251029)
        {
            _mDataHelper20251029 = mDataHelper20251029;
        }

        /// <summary>
        /// The result is read back by user and request id rather than by task id. The caller
        /// receives whichever row holds that request, or null when none does, as when a cap blocked
        /// the insert.
        /// </summary>
        public DownloadTaskModel? Insert(DownloadTaskModel mDownloadTaskModel)
        {
            var parameters = new Dictionary<string, object>
            {
                ["id"] = mDownloadTaskModel.TaskId,
                ["user"] = mDownloadTaskModel.UserId,
                ["permission"] = mDownloadTaskModel.PermissionId,
                ["request"] = mDownloadTaskModel.RequestId,
                ["gid"] = mDownloadTaskModel.Gid,
                ["source"] = mDownloadTaskModel.SourceAddress,
                ["name"] = mDownloadTaskModel.FileName,
                ["now"] = DateTime.UtcNow.ToString("O")
            };
            // The SELECT yields no row once the user has 200 tasks that are not removed, or the
            // table has 800, so the insert silently writes nothing. For example, a user already at
            // 200 gets nothing written. Removed rows count toward neither cap.
            const string sql = """
                INSERT OR IGNORE INTO DownloadTask (dt_id,dt_user_id,dt_permission_id,dt_request_id,dt_gid,dt_source,dt_name,dt_created,dt_updated)
                SELECT @id,@user,@permission,@request,@gid,@source,@name,@now,@now
                WHERE (SELECT count(*) FROM DownloadTask WHERE dt_user_id=@user AND dt_status<>'removed')<200
                AND (SELECT count(*) FROM DownloadTask WHERE dt_status<>'removed')<800;
                """;
            _mDataHelper20251029.UpdateRecords(parameters, sql);
            return Read("dt_user_id=@user AND dt_request_id=@request", new Dictionary<string, object>
            {
                ["user"] = mDownloadTaskModel.UserId,
                ["request"] = mDownloadTaskModel.RequestId
            }).FirstOrDefault();
        }

        public bool SetDesiredState(string taskId, int? userId, string desired)
        {
            if (desired is not ("run" or "pause" or "remove")) throw new ArgumentException("不支持的下载操作");
            var parameters = new Dictionary<string, object>
            {
                ["id"] = taskId,
                ["desired"] = desired
            };
            // Removed rows never change, a pending remove can only be repeated, and complete or
            // error tasks accept only remove. For example, pause on a complete task matches no row
            // and returns false. Each accepted command bumps dt_revision so the worker sees it as
            // unapplied, and it clears the old error.
            var sql = "UPDATE DownloadTask SET dt_desired=@desired,dt_revision=dt_revision+1,dt_error='' " +
                      "WHERE dt_id=@id AND dt_status<>'removed' AND (dt_desired<>'remove' OR @desired='remove') " +
                      "AND (dt_status NOT IN ('complete','error') OR @desired='remove')";
            // Without a user id the ownership filter is skipped, so a task belonging to any user
            // can be changed.
            if (userId.HasValue)
            {
                sql += " AND dt_user_id=@user";
                parameters["user"] = userId.Value;
            }
            return _mDataHelper20251029.UpdateRecords(parameters, sql) > 0;
        }

        public int PauseAll(int? userId)
        {
            var parameters = new Dictionary<string, object>();
            // Only tasks whose wanted state is run and that are still active are switched, each
            // with its own revision bump. The return value is the number of rows changed.
            var sql = "UPDATE DownloadTask SET dt_desired='pause',dt_revision=dt_revision+1,dt_error='' " +
                      "WHERE dt_desired='run' AND dt_status NOT IN ('removed','complete','error')";
            if (userId.HasValue)
            {
                sql += " AND dt_user_id=@user";
                parameters["user"] = userId.Value;
            }
            return _mDataHelper20251029.UpdateRecords(parameters, sql);
        }

        public void SaveSnapshot(DownloadTaskModel mDownloadTaskModel)
        {
            SaveSnapshots([mDownloadTaskModel]);
        }

        /// <summary>
        /// 快照保存故意只写“本机已经应用到的修订号”，从而避免工作线程覆盖后续 pause/remove 命令。
        /// </summary>
        public void SaveSnapshots(IEnumerable<DownloadTaskModel> tasks)
        {
            // The sequence is materialised once. An empty batch returns before any connection is
            // opened.
            var snapshots = tasks.ToList();
            if (snapshots.Count == 0) return;
            // dt_desired and dt_revision are never written here, so a command issued while the
            // worker was busy survives. For example, a row with revision 5 and applied 3 that
            // receives a snapshot applied value of 4 stores 4; the row still differs from its
            // revision, so GetForWorker returns it again.
            const string sql = """
                UPDATE DownloadTask SET dt_gid=@gid,dt_name=@name,dt_status=@status,dt_total=@total,dt_completed=@completed,dt_speed=@speed,
                dt_error=@error,dt_registered=@registered,dt_paths=@paths,dt_applied_revision=MAX(dt_applied_revision,@applied),dt_updated=@now WHERE dt_id=@id
                """;
            // All snapshots share one connection and one transaction. An exception before Commit
            // leaves the whole batch unwritten when the transaction is disposed.
            using var connection = new SqliteConnection(_mDataHelper20251029._connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = new SqliteCommand(sql, connection, transaction);
            var now = DateTime.UtcNow.ToString("O");
            foreach (var task in snapshots)
            {
                // The single command is reused, so its parameters are cleared and bound again for
                // each task.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@id", task.TaskId);
                command.Parameters.AddWithValue("@gid", task.Gid);
                command.Parameters.AddWithValue("@name", task.FileName);
                command.Parameters.AddWithValue("@status", task.Status);
                command.Parameters.AddWithValue("@total", task.TotalBytes);
                command.Parameters.AddWithValue("@completed", task.CompletedBytes);
                command.Parameters.AddWithValue("@speed", task.SpeedBytes);
                command.Parameters.AddWithValue("@error", task.ErrorMessage);
                command.Parameters.AddWithValue("@registered", task.Registered ? 1 : 0);
                command.Parameters.AddWithValue("@paths", task.FilePathsJson);
                command.Parameters.AddWithValue("@applied", task.AppliedRevision);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        public List<DownloadTaskModel> GetForUser(int userId)
        {
            // Returns the newest tasks first, limited to 200, the same number as the per-user cap
            // in Insert.
            return Read("dt_user_id=@user AND dt_status<>'removed' ORDER BY dt_created DESC LIMIT 200",
                new Dictionary<string, object> { ["user"] = userId });
        }

        public List<DownloadTaskModel> GetForWorker()
        {
            // Includes removed rows whose latest command has not yet been applied, so the worker
            // can still act on them.
            return Read("dt_status<>'removed' OR dt_revision<>dt_applied_revision", new Dictionary<string, object>());
        }

        public DownloadTaskModel? GetForUser(string taskId, int userId)
        {
            // Returns null for another user's task or a removed one, so callers can use it as an
            // ownership check.
            return Read("dt_id=@id AND dt_user_id=@user AND dt_status<>'removed'",
                new Dictionary<string, object> { ["id"] = taskId, ["user"] = userId }).FirstOrDefault();
        }

        /// <summary>
        /// 所有查询都先写死可控 WHERE，实际用户值一律参数化，避免把下载控制扩展成 SQL 注入入口。
        /// </summary>
        private List<DownloadTaskModel> Read(string where, Dictionary<string, object> values)
        {
            // The where text is appended after WHERE, which is why callers can add ORDER BY and
            // LIMIT to it.
            const string selectPrefix = "SELECT dt_id,dt_user_id,dt_permission_id,dt_request_id,dt_gid,dt_source,dt_name," +
                                        "dt_status,dt_desired,dt_revision,dt_applied_revision,dt_total,dt_completed,dt_speed,dt_error,dt_registered,dt_paths,dt_created,dt_updated " +
                                        "FROM DownloadTask WHERE ";
            var table = _mDataHelper20251029.QueryRecords(selectPrefix + where, values);
            var result = new List<DownloadTaskModel>();
            foreach (DataRow row in table.Rows)
            {
                // Registered is true only for the stored value 1, which matches the 1 or 0 that
                // SaveSnapshots writes.
                result.Add(new DownloadTaskModel
                {
                    TaskId = row["dt_id"]!.ToString()!,
                    UserId = Convert.ToInt32(row["dt_user_id"]),
                    PermissionId = Convert.ToInt32(row["dt_permission_id"]),
                    RequestId = row["dt_request_id"]!.ToString()!,
                    Gid = row["dt_gid"]!.ToString()!,
                    SourceAddress = row["dt_source"]!.ToString()!,
                    FileName = row["dt_name"]!.ToString()!,
                    Status = row["dt_status"]!.ToString()!,
                    DesiredState = row["dt_desired"]!.ToString()!,
                    Revision = Convert.ToInt64(row["dt_revision"]),
                    AppliedRevision = Convert.ToInt64(row["dt_applied_revision"]),
                    TotalBytes = Convert.ToInt64(row["dt_total"]),
                    CompletedBytes = Convert.ToInt64(row["dt_completed"]),
                    SpeedBytes = Convert.ToInt64(row["dt_speed"]),
                    ErrorMessage = row["dt_error"]!.ToString()!,
                    Registered = Convert.ToInt32(row["dt_registered"]) == 1,
                    FilePathsJson = row["dt_paths"]!.ToString()!,
                    CreatedAt = row["dt_created"]!.ToString()!,
                    UpdatedAt = row["dt_updated"]!.ToString()!
                });
            }
            return result;
        }
    }
}
