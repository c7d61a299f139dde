/*
 * Runs one background worker that claims pending package-download tasks one at a time and zips
 * their files into a package folder under the uploads path. Start and Stop share _syncRoot, the
 * cancellation source, the worker task and a restart flag. The worker's finally block clears the
 * task and calls Start again when a restart was requested. For each task, ProcessTaskAsync builds
 * the entry list and writes a zip to a temporary file with periodic progress updates. It then
 * renames the zip into place and registers it; on cancellation the task goes back to pending, and
 * on other errors it is marked failed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    public sealed class PackageDownloadService : IDisposable
    {
        private readonly string _uploadsPath;
        private readonly PackageDownloadTaskBLL _taskBll;
        private readonly FileBLL _fileBll;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Replaced on each fresh start and cancelled by Stop, so each worker only watches the
        /// token it was started with.
        /// </summary>
        private CancellationTokenSource _cancellationSource;
        private Task _workerTask;
        /// <summary>
        /// Set when Start is called while a cancelled worker is still finishing, or after an
        /// unexpected worker error; read and cleared in the worker's finally block.
        /// </summary>
        private bool _restartRequested;
        public PackageDownloadService(DataHelper20251029 dataHelper, string uploadsPath)
        {
            // Resolved to an absolute path once; the same value is passed to entry building and
            // package registration.
            _uploadsPath = Path.GetFullPath(uploadsPath);
            _taskBll = new PackageDownloadTaskBLL(dataHelper);
            _fileBll = new FileBLL(dataHelper);
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                // A live worker is never duplicated; if it is already cancelled, the request is
                // remembered so the worker restarts itself when it ends.
                if (_workerTask != null && !_workerTask.IsCompleted)
                {
                    if (_cancellationSource?.IsCancellationRequested == true)
                        _restartRequested = true;
                    return;
                }
                _restartRequested = false;
                // The previous source is disposed only here, after its worker has completed.
                _cancellationSource?.Dispose();
                _cancellationSource = new CancellationTokenSource();
                var cancellationToken = _cancellationSource.Token;
                _workerTask = Task.Run(() => RunWorkerAsync(cancellationToken));
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                // Clearing the flag keeps a remembered restart from reviving the worker after
                // Stop.
                _restartRequested = false;
                _cancellationSource?.Cancel();
            }
        }

        private async Task RunWorkerAsync(CancellationToken cancellationToken)
        {
            try
            {
                _taskBll.RecoverInterruptedTasks();
                while (!cancellationToken.IsCancellationRequested)
                {
                    var task = _taskBll.ClaimNextPendingTask();
                    if (task == null)
                    {
                        // When nothing is pending, polls again after one second; cancellation
                        // during the wait ends the loop through OperationCanceledException.
                        await Task.Delay(1000, cancellationToken);
                        continue;
                    }
                    await ProcessTaskAsync(task, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("[PackageDownloadService] 背景服务异常:" + ex, LogType.LogErr);
                try
                {
                    // The pause keeps a repeating failure from restarting the worker in a tight
                    // loop.
                    await Task.Delay(1000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
                lock (_syncRoot)
                {
                    // Unless Stop was called, the finally block below starts a new worker after
                    // this short pause.
                    if (!cancellationToken.IsCancellationRequested) _restartRequested = true;
                }
            }
            finally
            {
                bool restart;
                lock (_syncRoot)
                {
                    // Cleared before Start is called, so Start sees no running worker and creates
                    // a new one.
                    _workerTask = null;
                    restart = _restartRequested;
                    _restartRequested = false;
                }
                // Called outside the lock because Start takes _syncRoot itself.
                if (restart) Start();
            }
        }

        private async Task ProcessTaskAsync(PackageDownloadTaskModel task, CancellationToken cancellationToken)
        {
            var packageDirectory = Path.Combine(_uploadsPath, "离线资料包");
            // Only the file-name part of the archive name is kept, so the package lands directly
            // in the package folder.
            var fileName = Path.GetFileName(task.pdt_archive_name);
            var destination = Path.Combine(packageDirectory, fileName);
            // The zip is written under a separate name and moved to the final name only once it is
            // complete.
            var temporary = destination + ".部分";
            try
            {
                Directory.CreateDirectory(packageDirectory);
                DeleteIfExists(temporary);
                // Earlier results for the same name are removed first, since FileMode.CreateNew
                // fails on an existing temporary file and File.Move fails on an existing
                // destination.
                DeleteIfExists(destination);

                var entries = _taskBll.BuildEntries(task, _uploadsPath);
                // Entries with a size of zero or less become directory entries and are not copied;
                // only positive-size entries count toward the file and byte totals.
                var filesToPack = entries.Where(entry => entry.FileSize > 0).ToList();
                var totalBytes = filesToPack.Sum(entry => entry.FileSize);
                _taskBll.SetPrepared(task.pdt_id, filesToPack.Count, totalBytes);

                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
                {
                    foreach (var directoryEntry in entries.Where(entry => entry.FileSize <= 0))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Trailing slashes are reduced to exactly one, which marks the entry as a
                        // directory inside the zip.
                        archive.CreateEntry(directoryEntry.ArchivePath.TrimEnd('/') + "/");
                    }

                    var packedCount = 0;
                    var packedBytes = 0L;
                    var lastReportedBytes = 0L;
                    var lastReportedAt = DateTime.UtcNow;
                    var buffer = new byte[1024 * 1024];
                    for (var index = 0; index < filesToPack.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entry = filesToPack[index];
                        var archiveEntry = archive.CreateEntry(entry.ArchivePath, CompressionLevel.Fastest);
                        await using var input = new FileStream(entry.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
                        await using var zipStream = archiveEntry.Open();
                        int readBytes;
                        while ((readBytes = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                        {
                            await zipStream.WriteAsync(buffer.AsMemory(0, readBytes), cancellationToken);
                            packedBytes += readBytes;
                            // Progress is written after every 4 MiB packed or every second,
                            // whichever comes first; with 1 MiB reads inside one second, the
                            // fourth read reaches 4 MiB and triggers an update.
                            if (packedBytes - lastReportedBytes >= 4 * 1024 * 1024 ||
                                DateTime.UtcNow - lastReportedAt >= TimeSpan.FromSeconds(1))
                            {
                                // The file count here excludes the file still being copied.
                                _taskBll.UpdateProgress(task.pdt_id, packedCount, packedBytes);
                                lastReportedBytes = packedBytes;
                                lastReportedAt = DateTime.UtcNow;
                            }
                        }
                        packedCount++;
                        _taskBll.UpdateProgress(task.pdt_id, packedCount, packedBytes);
                    }
                }

                // A cancellation arriving after the archive is closed still discards the temporary
                // file instead of publishing it.
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temporary, destination);
                var error = _fileBll.RegisterCompletedPackage(_uploadsPath, destination, task.pdt_user_id, task.pdt_user_permission_id);
                // A non-blank registration message becomes an exception, so the catch below
                // deletes the moved package and marks the task failed.
                if (!string.IsNullOrWhiteSpace(error)) throw new InvalidOperationException(error);
                _taskBll.SetCompleted(task.pdt_id, filesToPack.Count, totalBytes);
            }
            catch (OperationCanceledException)
            {
                DeleteIfExists(temporary);
                // Cancelled tasks go back to pending rather than failed, and the rethrow ends the
                // worker loop.
                _taskBll.ReturnToPending(task.pdt_id);
                throw;
            }
            catch (Exception ex)
            {
                // Both files are removed so a failed task leaves no partial or unregistered
                // package behind.
                DeleteIfExists(temporary);
                DeleteIfExists(destination);
                _taskBll.SetFailed(task.pdt_id, ex.Message);
                LogUtils.LogInfo("[PackageDownloadService] 任務失敗:" + task.pdt_task_id + "；" + ex, LogType.LogErr);
            }
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        public void Dispose()
        {
            Stop();
            // Stop only signals cancellation; the worker is not awaited here.
            _cancellationSource?.Dispose();
        }
    }
}
