/*
 * Moves a batch of selected files and folders into the recycle bin inside one SQLite transaction,
 * together with the disk renames handed in by the caller. Execute first checks that each selected
 * folder still holds exactly as many files and subfolders as the passed lists contain for it. It
 * then marks each file and folder recycled, writes each DeleteRecordModel, runs the renames, and
 * only then commits. A count mismatch, any step that does not affect exactly one row, or a failing
 * rename throws, and everything is rolled back. One time budget covers the whole run: each
 * database step gets the seconds still left, and the run fails once the budget is spent.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using CalteTra.Model;

namespace CalteTra.DAL
{
    // 共用同一个 SQLite 事务批量回收文件和目录，避免文件回收与目录处理只部分生效。
    public sealed class BatchRecycleDAL
    {
        private readonly DataHelper20251029 _mDataHelper20251029;

        public BatchRecycleDAL(DataHelper20251029 helper)
        {
            _mDataHelper20251029 = helper;
        }

        // 数据库回收和回收站同属一个业务单元：先写回收记录，再把文件改名到回收站。
        // 提交前执行磁盘改名；若这里抛错，SQLite 事务会回滚，避免数据库改名而文件仍在原处。
        // 提交前循环执行磁盘改名；循环与提交都受上层总预算约束，不能依赖异步任务线程本地变量。
        public void Execute(IReadOnlyList<FileModel> files, IReadOnlyList<FloderListModel> folders, IReadOnlyList<DeleteRecordModel> records, int userId, int permissionId, string deleteTime, Action<Action> renameFiles, TimeSpan timeout)
        {
            // remaining turns the unspent part of timeout into whole seconds for SQLite timeouts,
            // rounding up and never going below 1. For example, 2.3 s left gives 3 and 0.2 s left
            // gives 1; with nothing left it throws TimeoutException instead.
            Stopwatch watch = Stopwatch.StartNew();
            Func<int> remaining = delegate ()
            {
                TimeSpan left = timeout - watch.Elapsed;
                if (left <= TimeSpan.Zero)
                {
                    throw new TimeoutException("批量删除超过3分钟，请减少本次选择数量后重试。");
                }
                return Math.Max(1, (int)Math.Ceiling(left.TotalSeconds));
            };
            using (SqliteConnection connection = new SqliteConnection(_mDataHelper20251029._connectionString))
            {
                // The timeout is set before Open and again after it, so both the open and the
                // first commands get the budget left at that moment.
                connection.DefaultTimeout = remaining();
                connection.Open();
                connection.DefaultTimeout = remaining();
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // These DAL objects are used only with the connection and transaction
                        // passed into each call, so all their writes join this transaction.
                        FileDAL fileDal = new FileDAL(_mDataHelper20251029);
                        FloderListDAL folderDal = new FloderListDAL(_mDataHelper20251029);
                        DeleteRecordDAL recordDal = new DeleteRecordDAL(_mDataHelper20251029);
                        foreach (DeleteRecordModel root in records.Where(r => r.dr_type == "folder"))
                        {
                            // 根目录记录是用户点击的条目；每一级子文件和子文件夹也必须整批回收。
                            // 用记录原有边界做边界安全前缀，避免 /a/b 误匹配 /a/bc。
                            string prefix = root.dr_path.TrimEnd('/') + "/";
                            // A file belongs to this root if its route is the root path itself or
                            // lies under prefix, compared without regard to case. Folders are
                            // counted the same way on the next line.
                            int expectedFiles = files.Count(f => f.f_route.Equals(root.dr_path, StringComparison.OrdinalIgnoreCase) || f.f_route.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                            int expectedFolders = folders.Count(f => f.fl_path.Equals(root.dr_path, StringComparison.OrdinalIgnoreCase) || f.fl_path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                            if (fileDal.CountActiveRecycleFiles(root.dr_path, connection, transaction, remaining()) != expectedFiles || folderDal.CountActiveRecycleFolders(root.dr_path, connection, transaction, remaining()) != expectedFolders)
                            {
                                // 勾选时的统计与当前事务中的活动记录不一致，说明目录在预览和执行之间被他人修改。
                                // 直接失败可避免只删除了预览时看到的一部分内容。
                                throw new InvalidOperationException("目录内容已发生变化，请刷新后重新选择：" + root.dr_name);
                            }
                        }

                        foreach (FileModel file in files)
                        {
                            // Each MarkRecycled call must affect exactly one row. A result of 0
                            // means the row was changed, removed or not permitted, and any other
                            // count is refused as well.
                            if (fileDal.MarkRecycled(file, userId, permissionId, deleteTime, connection, transaction, remaining()) != 1)
                            {
                                throw new InvalidOperationException("文件已被修改、删除或无权删除，请刷新后重试：" + file.f_files_rel_name);
                            }
                        }

                        foreach (FloderListModel folder in folders)
                        {
                            if (folderDal.MarkRecycled(folder, userId, permissionId, connection, transaction, remaining()) != 1)
                            {
                                throw new InvalidOperationException("文件夹已被修改、删除或无权删除，请刷新后重试：" + folder.fl_name);
                            }
                        }

                        // Records are written only after every file and folder has been marked,
                        // and a failure at any point is undone by the rollback below.
                        foreach (DeleteRecordModel record in records)
                        {
                            if (recordDal.InsertRecycled(record, connection, transaction, remaining()) != 1)
                            {
                                throw new InvalidOperationException("文件写入回收站失败。");
                            }
                        }

                        // The callback gives renameFiles a way to check the budget: calling it
                        // throws TimeoutException once time is up, which lands in the catch below
                        // and rolls the transaction back.
                        renameFiles(() => remaining());
                        // 提交需要短暂等待 SQLite 写锁；使用剩余时间而不是沿用改名耗尽后的连接。
                        connection.DefaultTimeout = remaining();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // If the rollback itself fails, both errors are raised together in one
                        // AggregateException. Otherwise the original exception is rethrown with
                        // its stack intact.
                        try { transaction.Rollback(); }
                        catch (Exception rollbackError) { throw new AggregateException("删除失败且数据库回滚异常，需要检查日志。", ex, rollbackError); }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one parameterized statement on the given connection inside the given transaction.
        /// Null values are bound as DBNull so that SQLite receives NULL, and the method returns the
        /// affected-row count from ExecuteNonQuery.
        /// </summary>
        internal static int ExecuteCommand(SqliteConnection connection, SqliteTransaction transaction, string sql, Dictionary<string, object> values, int timeoutSeconds)
        {
            using (var command = connection.CreateCommand())
            {
                // 命令单独设置时限，不依赖连接字符串中是否已经设置时限。
                command.Transaction = transaction;
                command.CommandText = sql;
                command.CommandTimeout = timeoutSeconds;
                foreach (var pair in values)
                {
                    command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
                }
                return command.ExecuteNonQuery();
            }
        }
    }
}
