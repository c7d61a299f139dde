/*
 * Runs a background loop that keeps stored download task records and the aria2 engine in step.
 * Each pass of ProcessOnceAsync reads the engine task list and the records. It matches each record
 * to an engine task by gid, by task id or by files under the task directory, carries out the
 * requested pause, resume or delete, copies progress back into the record, and saves the records.
 * Completed downloads are moved into the user's download folder and registered through FileBLL,
 * while engine tasks that no record claims are registered directly and shown beside the records.
 * Start, Stop and the worker's finally block share mLock, mWorkerTask and mRestartAfterStop, so a
 * Start made while a cancelled worker is still unwinding starts a new worker once it exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    public sealed partial class DownloadTaskService
    {
        private readonly DownloadTaskBLL mDownloadTaskBLL;
        private readonly FileBLL mFileBLL;
        private readonly Aria2Service mAria2Service;
        /// <summary>
        /// Absolute form of the uploads root; task directories, the _aria2 root and user download
        /// folders are all built under it, and every prefix check compares against paths derived
        /// from it.
        /// </summary>
        private readonly string mUploadsPath;
        /// <summary>
        /// Guards mCancellationTokenSource, mWorkerTask and mRestartAfterStop between Start, Stop
        /// and the worker's finally block.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// Gids of engine-only completed tasks whose files all registered; held only in memory, so
        /// a new instance registers those files again.
        /// </summary>
        private readonly HashSet<string> mCompletedRegisteredGids = new HashSet<string>();
        private CancellationTokenSource mCancellationTokenSource;
        private Task mWorkerTask;
        /// <summary>
        /// Set when Start is called while a cancelled worker has not yet finished; the worker's
        /// finally block reads and clears it.
        /// </summary>
        private bool mRestartAfterStop;
        /// <summary>
        /// Replaced as a whole list each pass rather than changed in place, so GetDisplayTasks can
        /// copy it without taking the lock.
        /// </summary>
        private List<Aria2TaskStatus> mDisplayTasks = new List<Aria2TaskStatus>();
        private string mEngineStatus = "正在启动下载引擎";

        public DownloadTaskService(DataHelper20251029 mDataHelper20251029, string uploadsPath, Aria2Service mAria2Service = null)
        {
            mUploadsPath = Path.GetFullPath(uploadsPath);
            mDownloadTaskBLL = new DownloadTaskBLL(mDataHelper20251029);
            mFileBLL = new FileBLL(mDataHelper20251029);
            // Without an injected engine, one is created with its working directory at
            // <uploads>/_aria2, the same root used for task directories and checked by
            // DeleteDirectoryPreservingLinks.
            this.mAria2Service = mAria2Service ?? new Aria2Service(Path.Combine(mUploadsPath, "_aria2"), null);
        }

        public Aria2Service Engine => mAria2Service;
        public string EngineStatus => Volatile.Read(ref mEngineStatus);
        /// <summary>
        /// Returns a copy, so callers may sort or edit it without touching the list the worker
        /// published.
        /// </summary>
        public List<Aria2TaskStatus> GetDisplayTasks() => Volatile.Read(ref mDisplayTasks).ToList();

        public void Start()
        {
            lock (mLock)
            {
                // A worker already exists. If it is cancelled but still running, a restart is
                // remembered for when it exits; otherwise the running worker is kept.
                if (mWorkerTask != null && !mWorkerTask.IsCompleted)
                {
                    if (mCancellationTokenSource?.IsCancellationRequested == true)
                        mRestartAfterStop = true;
                    return;
                }

                mRestartAfterStop = false;
                // The previous source belongs to a finished worker, so it is disposed before a new
                // one replaces it.
                mCancellationTokenSource?.Dispose();
                mCancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = mCancellationTokenSource.Token;
                mWorkerTask = Task.Run(() => Run(cancellationToken));
            }
        }

        public void Stop()
        {
            lock (mLock)
            {
                // Clearing the flag here drops a restart that an earlier Start asked for during
                // the same shutdown.
                mRestartAfterStop = false;
                mCancellationTokenSource?.Cancel();
            }
        }

        public void Shutdown()
        {
            Stop();
            mAria2Service.Stop();
        }

        public DownloadTaskModel CreateDesktopTask(string address)
        {
            // Each call gets a fresh request id of 32 hex digits from the guid "N" format.
            return CreateDesktopTask(address, Guid.NewGuid().ToString("N"));
        }

        public DownloadTaskModel CreateDesktopTask(string address, string requestId)
        {
            // A null result from the BLL becomes an exception, so callers get either a record or
            // an exception.
            return mDownloadTaskBLL.CreateTask(
                1,
                1,
                address,
                requestId) ?? throw new InvalidOperationException("下载任务创建失败");
        }

        public bool SetDesktopState(string gid, string desired)
        {
            // The gid is looked up among the records the worker sees, ignoring case; an unknown
            // gid returns false without touching storage.
            var task = mDownloadTaskBLL.GetForWorker()
                .FirstOrDefault(t => string.Equals(t.Gid, gid, StringComparison.OrdinalIgnoreCase));
            return task != null &&
                   mDownloadTaskBLL.SetDesiredState(task.TaskId, null, desired);
        }

        public void PauseAllDesktop()
        {
            mDownloadTaskBLL.PauseAll(null);
        }

        private async Task Run(CancellationToken cancellationToken)
        {
            // Tracks whether aria2 started successfully; any failure clears it, so the next
            // iteration starts the engine again.
            var engineReady = false;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (!engineReady)
                        {
                            await mAria2Service.StartAsync();
                            engineReady = true;
                        }
                        await ProcessOnceAsync(cancellationToken);
                        Volatile.Write(ref mEngineStatus, "下载引擎已运行");
                        // A healthy loop runs one pass about every second plus the time the pass
                        // takes.
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Only cancellation of this worker's own token ends the loop; any other
                        // cancellation exception falls to the general handler and is retried.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, from the engine or from a pass, marks the engine not
                        // ready and waits five seconds before retrying.
                        engineReady = false;
                        Volatile.Write(ref mEngineStatus, "下载引擎异常，正在重试");
                        LogUtils.LogInfo($"Aria2 下载调度异常：{ex.GetType().Name}", LogType.LogErr);
                        // If cancellation arrives during this wait, the exception leaves the loop
                        // for the outer catch, and the session save below is skipped.
                        await Task.Delay(5000, cancellationToken);
                    }
                }

                // On a normal exit the session is saved only if the engine was last known to be
                // running.
                if (engineReady)
                    await mAria2Service.SaveSessionAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"Aria2 下载调度退出：{ex.GetType().Name}", LogType.LogErr);
            }
            finally
            {
                bool restart;
                lock (mLock)
                {
                    // Clearing mWorkerTask under the lock lets the Start below create a new worker
                    // instead of treating this still-running task as alive.
                    mWorkerTask = null;
                    restart = mRestartAfterStop;
                    mRestartAfterStop = false;
                }
                // Start is called outside the lock because it takes the lock itself.
                if (restart)
                    Start();
            }
        }

        public async Task ProcessOnceAsync(CancellationToken cancellationToken)
        {
            var engineTasks = await mAria2Service.GetTasksAsync();
            var records = mDownloadTaskBLL.GetForWorker();
            // Gids that GetManagedGids yields for each record are collected first; engine tasks in
            // this set are shown through their record, and ApplyDesiredStateAsync adds gids it
            // adopts during the pass.
            var ownedGids = new HashSet<string>(records.SelectMany(GetManagedGids));
            var refreshedRecords = new List<DownloadTaskModel>();

            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Completed, registered records are skipped unless a delete is requested; they
                // still appear in the display list but are not saved again.
                if (record.Status == DownloadTaskStatus.Completed &&
                    record.Registered &&
                    record.DesiredState != DownloadDesiredState.Delete)
                {
                    continue;
                }

                try
                {
                    await ApplyDesiredStateAsync(record, engineTasks, ownedGids);
                }
                catch (Exception ex)
                {
                    // A failed record keeps the fields updated before the error, gets an error
                    // message, and is still saved.
                    record.ErrorMessage = "处理下载控制命令失败";
                    LogUtils.LogInfo($"处理下载任务 {record.TaskId} 的控制命令失败：{ex.GetType().Name}", LogType.LogErr);
                }
                refreshedRecords.Add(record);
            }

            mDownloadTaskBLL.SaveSnapshots(refreshedRecords);
            // Computed after the record loop, so gids adopted during matching are excluded as
            // well.
            var displayTasks = engineTasks.Where(task => !ownedGids.Contains(task.Gid)).ToList();

            foreach (var task in displayTasks)
            {
                // Each completed engine-only download is registered once per instance. Its gid is
                // remembered only when every file registered, so a partial failure retries all its
                // files on the next pass.
                if (task.Status != DownloadTaskStatus.Completed || mCompletedRegisteredGids.Contains(task.Gid))
                    continue;
                var allRegistered = true;
                foreach (var path in task.FilePaths)
                {
                    // The third argument is the user id, fixed at 1 here, while
                    // FinalizeAuthorizedCompletion passes the record's own user.
                    var reason = mFileBLL.RegisterCompletedDownload(mUploadsPath, path, 1);
                    if (!string.IsNullOrEmpty(reason)) allRegistered = false;
                }
                if (allRegistered) mCompletedRegisteredGids.Add(task.Gid);
            }

            // Records are shown from their stored fields, which this pass has already updated in
            // place. Table DownloadTask keeps no origin, so web and desktop records both show.
            foreach (var task in records)
            {
                // FilePathsJson must hold a JSON array; a stored JSON null gives an empty list.
                displayTasks.Add(new Aria2TaskStatus
                {
                    OwnerUserId = task.UserId,
                    Gid = task.Gid,
                    DisplayName = task.FileName,
                    SourceAddress = task.SourceAddress,
                    Status = task.Status,
                    TotalLength = task.TotalBytes,
                    CompletedLength = task.CompletedBytes,
                    DownloadSpeed = task.SpeedBytes,
                    ErrorMessage = task.ErrorMessage,
                    FilePaths = JsonConvert.DeserializeObject<List<string>>(task.FilePathsJson) ?? new List<string>()
                });
            }

            // The new list is published whole; readers keep whichever list they already read.
            Volatile.Write(ref mDisplayTasks, displayTasks);
        }

        /// <summary>
        /// Brings one record in step with its aria2 task and changes the record in place for the
        /// caller to save. A record that matches no engine task is submitted again, paused, or only
        /// filed, depending on its state.
        /// </summary>
        private async Task ApplyDesiredStateAsync(
            DownloadTaskModel record,
            List<Aria2TaskStatus> engineTasks,
            HashSet<string> ownedGids)
        {
            // Each record owns <uploads>/_aria2/user_<UserId>/<TaskId>; user 7 with task ab12
            // gives <uploads>/_aria2/user_7/ab12.
            var directoryPath = Path.Combine(
                mUploadsPath,
                "_aria2",
                $"user_{record.UserId}",
                record.TaskId);

            var matchedTask =
                engineTasks.FirstOrDefault(task => string.Equals(task.Gid, record.Gid, StringComparison.OrdinalIgnoreCase));
            if (matchedTask == null)
            {
                matchedTask = engineTasks.FirstOrDefault(task => string.Equals(
                    task.BelongsToTaskId,
                    record.TaskId,
                    StringComparison.OrdinalIgnoreCase));
                if (matchedTask == null)
                {
                    // Ending the prefix with one separator makes the test match whole directory
                    // names: .../ab12/ accepts .../ab12/x.iso but not .../ab123/x.iso.
                    var normalizedDirectoryPath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar) +
                                                  Path.DirectorySeparatorChar;
                    var sameDirectoryTasks = engineTasks.Where(task =>
                        task.FilePaths.Any(path =>
                            Path.GetFullPath(path).StartsWith(normalizedDirectoryPath, StringComparison.OrdinalIgnoreCase))).ToList();
                    // Two engine tasks writing into one task directory cannot be told apart, so
                    // the record fails this pass instead of picking one.
                    if (sameDirectoryTasks.Count > 1)
                        throw new InvalidOperationException("同一任务目录匹配到多个 Aria2 任务");
                    matchedTask = sameDirectoryTasks.FirstOrDefault();
                }

                if (matchedTask != null)
                {
                    // An adopted task joins ownedGids at once, so it is not also shown or
                    // registered as an engine-only task.
                    ownedGids.Add(matchedTask.Gid);
                    await mAria2Service.SaveSessionAsync();
                    record.Gid = matchedTask.Gid;
                }
            }

            // When aria2 reports a followedBy gid, the record moves to that gid; if the follow-up
            // is missing from this pass's engine list, the record waits for the next pass.
            if (matchedTask != null && !string.IsNullOrEmpty(matchedTask.FollowedByGid))
            {
                var followedByGid = matchedTask.FollowedByGid;
                ownedGids.Add(followedByGid);
                await mAria2Service.SaveSessionAsync();
                record.Gid = followedByGid;
                matchedTask = engineTasks.FirstOrDefault(task => string.Equals(
                    task.Gid,
                    followedByGid,
                    StringComparison.OrdinalIgnoreCase));
                if (matchedTask == null)
                    return;
            }

            if (record.DesiredState == DownloadDesiredState.Delete)
            {
                // A completed download that is being deleted is still filed into the user's folder
                // first; a failure here is only logged, and deletion goes on.
                if (matchedTask?.Status == DownloadTaskStatus.Completed && !record.Registered)
                {
                    record.Status = DownloadTaskStatus.Completed;
                    record.FilePathsJson = JsonConvert.SerializeObject(matchedTask.FilePaths);
                    try
                    {
                        FinalizeAuthorizedCompletion(record, directoryPath);
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo(
                            $"删除前确认文件授权失败 {record.TaskId}：{ex.GetType().Name}",
                            LogType.LogErr);
                    }
                }
                if (matchedTask != null)
                {
                    await mAria2Service.RemoveAsync(matchedTask.Gid, matchedTask.Status);
                }

                // Also removes the engine task whose follow-up is the record's current gid, which
                // is the parent left behind after the record moved to its follow-up.
                var removeFollowerTask = engineTasks.FirstOrDefault(task =>
                    !string.IsNullOrEmpty(record.Gid) &&
                    string.Equals(task.FollowedByGid, record.Gid, StringComparison.OrdinalIgnoreCase));
                if (removeFollowerTask != null)
                {
                    await mAria2Service.RemoveAsync(removeFollowerTask.Gid, removeFollowerTask.Status);
                }

                // The task directory is cleared only when neither the record nor the engine
                // reports completion, so a delete does not remove finished files.
                if (record.Status != DownloadTaskStatus.Completed && matchedTask?.Status != DownloadTaskStatus.Completed)
                {
                    DeleteDirectoryPreservingLinks(directoryPath);
                }
                record.Status = DownloadTaskStatus.Deleted;
                record.SpeedBytes = 0;
                // Marking the revision applied records that the delete request has been carried
                // out.
                record.AppliedRevision = record.Revision;
                await mAria2Service.SaveSessionAsync();
                return;
            }

            if (matchedTask == null)
            {
                // With no engine task, a completed record only needs filing, which is retried each
                // pass until it succeeds.
                if (record.Status == DownloadTaskStatus.Completed)
                {
                    FinalizeAuthorizedCompletion(record, directoryPath);
                    return;
                }
                // An errored record without an engine task is left as it is and is not added to
                // aria2 again.
                if (record.Status == DownloadTaskStatus.Error)
                    return;
                // A pause request for a download the engine does not hold is met by marking the
                // record paused, without adding it.
                if (record.DesiredState == DownloadDesiredState.Pause)
                {
                    record.Status = DownloadTaskStatus.Paused;
                    record.SpeedBytes = 0;
                    record.AppliedRevision = record.Revision;
                    return;
                }
                // Otherwise the download is submitted again with the record's gid, and the
                // revision counts as applied.
                Directory.CreateDirectory(directoryPath);
                await mAria2Service.AddUriAsync(record.SourceAddress, directoryPath, record.Gid);
                await mAria2Service.SaveSessionAsync();
                record.AppliedRevision = record.Revision;
                record.Status = DownloadTaskStatus.Waiting;
                record.ErrorMessage = string.Empty;
            }
            else
            {
                // Commands are sent only for an unapplied revision and only while the task can
                // still change; a finished or failed task leaves the revision unapplied.
                if (record.Revision != record.AppliedRevision &&
                    matchedTask.Status != DownloadTaskStatus.Completed &&
                    matchedTask.Status != DownloadTaskStatus.Error)
                {
                    // Pause is sent only when the task is not already paused and resume only when
                    // it is paused; in either case the revision counts as applied.
                    if (record.DesiredState == DownloadDesiredState.Pause &&
                        matchedTask.Status != DownloadTaskStatus.Paused)
                    {
                        await mAria2Service.PauseAsync(record.Gid);
                    }
                    if (record.DesiredState == DownloadDesiredState.Resume &&
                        matchedTask.Status == DownloadTaskStatus.Paused)
                    {
                        await mAria2Service.ResumeAsync(record.Gid);
                    }
                    await mAria2Service.SaveSessionAsync();
                    record.AppliedRevision = record.Revision;
                }
                record.Status = matchedTask.Status;
                record.TotalBytes = matchedTask.TotalLength;
                record.CompletedBytes = matchedTask.CompletedLength;
                // Speed is reported only for active tasks, so paused, waiting and finished tasks
                // show 0.
                record.SpeedBytes = matchedTask.Status == DownloadTaskStatus.Active
                    ? matchedTask.DownloadSpeed
                    : 0;
                record.ErrorMessage = matchedTask.Status == DownloadTaskStatus.Error
                    ? "下载失败，请检查链接或文件源"
                    : string.Empty;
                // Names starting with [METADATA] are not copied, so the previous file name stays.
                if (!string.IsNullOrWhiteSpace(matchedTask.DisplayName) &&
                    !matchedTask.DisplayName.StartsWith("[METADATA]"))
                {
                    record.FileName = matchedTask.DisplayName;
                }
                record.FilePathsJson = JsonConvert.SerializeObject(matchedTask.FilePaths);
                if (record.Status == DownloadTaskStatus.Completed)
                {
                    // Saving here stores the completed state and engine file paths before any file
                    // is moved.
                    mDownloadTaskBLL.SaveSnapshot(record);
                    FinalizeAuthorizedCompletion(record, directoryPath);
                }
            }
        }

        /// <summary>
        /// Files every downloaded path into the user's index and throws on the first problem.
        /// Each file is first moved from the task directory into the user's download folder.
        /// Registered stays false, so the next pass retries the whole list, including files already
        /// filed.
        /// </summary>
        private void FinalizeAuthorizedCompletion(DownloadTaskModel record, string directoryPath)
        {
            // The folder is prepared with the record's PermissionId; any error text from FileBLL
            // stops the call before a file moves.
            var error = mFileBLL.EnsureUserDownloadFolder(mUploadsPath, record.UserId, record.PermissionId);
            if (!string.IsNullOrEmpty(error))
                throw new InvalidOperationException(error);
            var filePaths = JsonConvert.DeserializeObject<List<string>>(record.FilePathsJson) ?? new List<string>();
            // A completed task with no files throws on every pass and is never marked registered.
            if (filePaths.Count == 0)
                throw new InvalidOperationException("下载任务没有可登记的文件");
            var normalizedDirectoryPath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar) +
                                          Path.DirectorySeparatorChar;
            // EnsureUserDownloadFolder 建好的用户下载目录（下载文件/账号N），下载窗口也看这里
            var userFolder = Path.Combine(mUploadsPath, FileBLL.DownloadFolderName, "账号" + record.UserId);
            var filedPaths = new List<string>();
            foreach (var filePath in filePaths)
            {
                // Every path must lie inside the task directory; one path outside it stops the
                // whole call.
                if (!Path.GetFullPath(filePath).StartsWith(normalizedDirectoryPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("下载文件不在任务目录中");
                // The path below the task directory is kept: .../ab12/sub/a.txt goes to
                // <uploads>/<DownloadFolderName>/账号7/sub/a.txt for user 7.
                var target = Path.Combine(userFolder, Path.GetRelativePath(normalizedDirectoryPath, Path.GetFullPath(filePath)));
                // A source that no longer exists is not moved, and its computed target path is
                // registered as it stands.
                if (File.Exists(filePath))
                {
                    // 同名文件已在下载目录时，与 FileBLL.Insert 一样加上时间戳
                    if (File.Exists(target))
                        target = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(target));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(filePath, target);
                }
                // A registration error stops the call; files moved before it stay in the user
                // folder.
                error = mFileBLL.RegisterCompletedDownload(mUploadsPath, target, record.UserId);
                if (!string.IsNullOrEmpty(error))
                    throw new InvalidOperationException(error);
                filedPaths.Add(target);
            }
            // The recorded paths become the final locations in the user folder, replacing the
            // engine paths.
            record.FilePathsJson = JsonConvert.SerializeObject(filedPaths);
            record.Registered = true;
            record.ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Clears the files of a task directory; a path outside &lt;uploads&gt;/_aria2 is ignored,
        /// and a reparse point anywhere from the directory up to that root throws.
        /// </summary>
        private void DeleteDirectoryPreservingLinks(string path)
        {
            var root = Path.GetFullPath(Path.Combine(mUploadsPath, "_aria2"))
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // Paths outside the root, or directories that no longer exist, return without doing
            // anything.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(full))
                return;
            var directory = new DirectoryInfo(full);
            // Walks from the task directory up through its parents while they lie under the root,
            // the root itself included.
            for (var parent = directory;
                 parent != null &&
                 (parent.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(parent.FullName, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
                 parent = parent.Parent)
            {
                if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("任务目录中存在不受控的符号链接");
            }
            DeleteDirectoryPreservingLinks(directory);
        }

        /// <summary>
        /// Deletes every file in the tree and recurses into subdirectories, while the directories
        /// themselves stay; a directory or file that is a reparse point throws.
        /// </summary>
        private static void DeleteDirectoryPreservingLinks(DirectoryInfo directory)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("符号链接不能作为任务清理范围");
            foreach (var file in directory.GetFiles())
            {
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("任务目录中存在不受控的文件符号链接");
                file.Delete();
            }
            foreach (var child in directory.GetDirectories())
                DeleteDirectoryPreservingLinks(child);
        }
    }
}
