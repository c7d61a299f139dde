/*
 * Hosts a WPF window that creates aria2 download tasks through DownloadTaskService and mirrors
 * their status in a filtered list. A one-second DispatcherTimer and each user action call
 * UpdateProgressAsync, which merges the service's status snapshot into the Tasks collection by
 * gid. The same collection feeds both the "downloading" and "completed" tabs through one filtered
 * view. Pause, resume and remove either go to the service's desktop state queue or, when it
 * declines, straight to the aria2 engine. Two gid sets and two busy flags keep the timer refresh
 * from overwriting rows that a user action is still changing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;

namespace ObsaRix
{
    /// <summary>
    /// Aria2DownloaderWindow.xaml 的交互逻辑
    /// </summary>
    public partial class Aria2DownloaderWindow : Window
    {
        /// <summary>
        /// Supplies the task snapshots, the engine status text and the desktop task commands;
        /// Service below reaches the aria2 engine through it.
        /// </summary>
        private readonly DownloadTaskService _mDownloadTaskService;
        public ObservableCollection<DownloadItem> Tasks { get; } = new();
        /// <summary>
        /// Default view over Tasks; its filter shows only the rows of the selected tab, so both
        /// tabs share one collection.
        /// </summary>
        private readonly ICollectionView _taskView;
        /// <summary>
        /// Gids whose removal is in flight; UpdateProgressAsync skips them so a refresh cannot add
        /// a row back while it is being removed.
        /// </summary>
        private readonly HashSet<string> _removingTaskGids = new(StringComparer.Ordinal);
        /// <summary>
        /// Gids with a pause or resume in flight; refreshes still update progress for these rows
        /// but leave their Status and StatusText alone.
        /// </summary>
        private readonly HashSet<string> _switchingTaskGids = new(StringComparer.Ordinal);
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Reentrancy guard for UpdateProgressAsync, because timer ticks and button handlers can
        /// overlap across awaits.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Set while single or batch task creation runs; it disables both start buttons and makes
        /// repeated clicks return early.
        /// </summary>
        private bool _isCreatingTask;
        private bool _showCompleted;
        private static readonly string WebSitePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
        private static readonly string WebsiteUploadsPath = System.IO.Path.Combine(WebSitePath, "wwwroot", "uploads");
        /// <summary>
        /// Downloads land in Website/wwwroot/uploads/下载文件 under the application base directory;
        /// DeleteIncompleteFiles deletes nothing outside this folder.
        /// </summary>
        private static readonly string DownloadDirectory = System.IO.Path.Combine(WebsiteUploadsPath, "下载文件");

        /// <summary>
        /// Opens the modal batch import dialog, whose callback adds the addresses one at a time and
        /// reports progress after each one. The counters are declared outside the callback so that
        /// a retry with the same list continues where the last attempt stopped.
        /// </summary>
        private async void BatchDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_isCreatingTask)
            {
                return;
            }

            _isCreatingTask = true;
            UpdateStartDownloadButtonState();

            string[]? previousAddresses = null;
            string[] requestIds = Array.Empty<string>();
            var added = 0;
            try
            {
                // ShowDialog blocks this handler until the dialog closes, so the finally block
                // only runs after every import attempt has finished.
                _ = new DownloadTextImportWindow(this, async (addresses, progress) =>
                {
                    // A new or changed list starts over with fresh request ids. Submitting the
                    // identical list again keeps the ids and the added count. Example: with 25
                    // addresses and a failure on the 13th, added is 12, so the retry starts at
                    // index 12 and passes that address's original id again.
                    if (previousAddresses is null || !previousAddresses.SequenceEqual(addresses))
                    {
                        previousAddresses = addresses;
                        requestIds = addresses.Select(_ => Guid.NewGuid().ToString("N")).ToArray();
                        added = 0;
                    }

                    SetSelectedTab(false);
                    while (added < addresses.Length)
                    {
                        // Copies the index so the Task.Run lambda does not read added after it has
                        // changed.
                        var index = added;
                        try
                        {
                            await Task.Run(() => _mDownloadTaskService.CreateDesktopTask(addresses[index], requestIds[index]));
                        }
                        catch (Exception ex)
                        {
                            // Wraps the failure in a message giving the confirmed count and the
                            // 1-based position of the failed address; the exception goes back to
                            // the dialog and added is left unchanged for a retry.
                            throw new InvalidOperationException(
                                $"已添加 {added} / {addresses.Length} 个任务，第{index + 1}个任务未确认成功：{ex.Message}",
                                ex);
                        }

                        added++;
                        progress.Report(added);
                        // Refreshes the list only after every tenth task, so a long batch does not
                        // rebuild the view after each address.
                        if (added % 10 == 0)
                        {
                            await UpdateProgressAsync();
                        }
                    }

                    await UpdateProgressAsync();
                    // After a full pass the state is cleared, so submitting the same list again
                    // creates a new set of tasks instead of resuming.
                    previousAddresses = null;
                    requestIds = Array.Empty<string>();
                    added = 0;
                }).ShowDialog();
            }
            finally
            {
                _isCreatingTask = false;
                UpdateStartDownloadButtonState();
                // Runs one final refresh after the dialog closes, even when the import ended with
                // an error.
                await UpdateProgressAsync();
            }
        }

        private Aria2Service Service => _mDownloadTaskService.Engine;

        /// <summary>
        /// Binds the list to the filtered view and creates the timer without starting it; the
        /// engine only starts once the window has loaded.
        /// </summary>
        public Aria2DownloaderWindow(DownloadTaskService mDownloadTaskService)
        {
            InitializeComponent();

            _mDownloadTaskService = mDownloadTaskService;
            _taskView = CollectionViewSource.GetDefaultView(Tasks);
            _taskView.Filter = FilterTask;
            DownloadList.ItemsSource = _taskView;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += async (s, e) => await UpdateProgressAsync();
            Loaded += async (s, e) => await InitializeAsync();
            // Selects the downloading tab and sets its brushes. It runs after InitializeComponent
            // because it looks up resources and named tab controls.
            SetSelectedTab(false);
        }

        /// <summary>
        /// Starts the download service, fills the list once, and then starts the one-second
        /// polling. If Start throws, the timer is never started, so the list stays empty until the
        /// window is reopened.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                _mDownloadTaskService.Start();
                EngineStatusText.Text = _mDownloadTaskService.EngineStatus;

                await UpdateProgressAsync();
                _timer.Start();
            }
            catch (Exception ex)
            {
                EngineStatusText.Text = "下载引擎启动失败";
                DarkMessageBox.Show("Aria2启动失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds one task from the input box. The address is checked before the busy flag, so an
        /// invalid address always gets a message, even while another creation is running.
        /// </summary>
        private async void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            var input = MagnetInput.Text;

            if (string.IsNullOrWhiteSpace(input))

            {
                DarkMessageBox.Show(
                    "请先输入磁力链接或下载地址。",
                    "提示"
                );

                MagnetInput.Focus();
                return;
            }

            var address = input.Trim();
            var isMagnet = address.StartsWith(
                "magnet:",
                StringComparison.OrdinalIgnoreCase
            );

            // Accepts only absolute http, https or ftp URIs; a relative path or any other scheme
            // counts as invalid unless the text starts with magnet:.
            var isUrl = Uri.TryCreate(
                address,
                UriKind.Absolute,
                out var uri
            ) && (
                uri.Scheme == Uri.UriSchemeHttp ||
                uri.Scheme == Uri.UriSchemeHttps ||
                uri.Scheme == Uri.UriSchemeFtp
            );
            if (!isMagnet && !isUrl)
            {
                DarkMessageBox.Show(
                    "请输入正确的磁力链接、HTTP、HTTPS或FTP地址。",
                    "提示"
                );

                return;
            }

            if (_isCreatingTask)
            {
                return;
            }

            _isCreatingTask = true;
            UpdateStartDownloadButtonState();

            try
            {
                // The service call runs on a worker thread so the window stays responsive. The
                // input is cleared only after it succeeds, which keeps the text available for
                // another try after a failure.
                await Task.Run(() => _mDownloadTaskService.CreateDesktopTask(address));

                MagnetInput.Text = "";
                SetSelectedTab(false);

                await UpdateProgressAsync();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("创建下载任务失败：" + ex.Message, "下载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isCreatingTask = false;
                UpdateStartDownloadButtonState();
            }
        }

        private void MagnetInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateStartDownloadButtonState();
        }

        /// <summary>
        /// The null checks cover TextChanged firing while InitializeComponent is still connecting
        /// the named controls. Single start needs non-blank text and no creation in progress; batch
        /// import only needs no creation in progress.
        /// </summary>
        private void UpdateStartDownloadButtonState()
        {
            if (StartDownloadButton is null || MagnetInput is null)
            {
                return;
            }

            StartDownloadButton.IsEnabled = !_isCreatingTask && !string.IsNullOrWhiteSpace(MagnetInput.Text);
            if (BatchDownloadButton is not null)
            {
                BatchDownloadButton.IsEnabled = !_isCreatingTask;
            }
        }

        /// <summary>
        /// Reconciles Tasks with the service's current snapshot. Rows whose gid is missing from the
        /// snapshot are removed. Rows that follow a successor gid are merged, and every other row
        /// is created or updated in place. Duplicates are then removed and the counts and filter
        /// are refreshed. Any exception is shown in the engine status text and not in a dialog,
        /// because this method runs every second.
        /// </summary>
        private async Task UpdateProgressAsync()
        {
            if (_isUpdating)
            {
                return;
            }

            _isUpdating = true;

            try
            {
                var statuses = _mDownloadTaskService.GetDisplayTasks();
                EngineStatusText.Text = _mDownloadTaskService.EngineStatus;
                var currentGids = new HashSet<string>(statuses.Select(item => item.Gid));

                foreach (var item in Tasks.Where(item => !currentGids.Contains(item.Gid)).ToList())
                {
                    Tasks.Remove(item);
                }

                // Drops removal markers for gids the engine no longer reports, so the set does not
                // keep stale entries.
                _removingTaskGids.RemoveWhere(gid => !currentGids.Contains(gid));

                foreach (var taskStatus in statuses)
                {
                    if (_removingTaskGids.Contains(taskStatus.Gid))
                    {
                        continue;
                    }

                    // Skips a predecessor whose successor is being removed, so that the merge
                    // below cannot rename the old row to that gid and bring it back.
                    if (!string.IsNullOrWhiteSpace(taskStatus.FollowedByGid) &&
                        _removingTaskGids.Contains(taskStatus.FollowedByGid))
                    {
                        continue;
                    }

                    // A status with FollowedByGid has been continued under another gid, as aria2
                    // does when a magnet's metadata download is followed by the real download. If
                    // only the old row exists, it is renamed to the new gid so it keeps its place
                    // and source address. If both exist, the old row is dropped after passing its
                    // source address on. The old status is never used for display.
                    if (!string.IsNullOrWhiteSpace(taskStatus.FollowedByGid))
                    {
                        var previousModel = Tasks.FirstOrDefault(item => item.Gid == taskStatus.Gid);
                        var followingModel = Tasks.FirstOrDefault(item => item.Gid == taskStatus.FollowedByGid);

                        if (previousModel is not null && followingModel is null)
                        {
                            previousModel.Gid = taskStatus.FollowedByGid;
                        }
                        else if (previousModel is not null &&
                                 followingModel is not null &&
                                 !ReferenceEquals(previousModel, followingModel))
                        {
                            if (string.IsNullOrWhiteSpace(followingModel.SourceAddress))
                            {
                                followingModel.SourceAddress = previousModel.SourceAddress;
                            }

                            Tasks.Remove(previousModel);
                        }

                        continue;
                    }

                    var model = Tasks.FirstOrDefault(item => item.Gid == taskStatus.Gid);

                    if (model is null)
                    {
                        model = new DownloadItem
                        {
                            Gid = taskStatus.Gid,
                            SourceAddress = taskStatus.SourceAddress
                        };

                        Tasks.Add(model);
                    }

                    // While a pause or resume is in flight, the engine may still report the
                    // previous state, so the status fields keep the local transition text.
                    var isLocalTransition = _switchingTaskGids.Contains(taskStatus.Gid);
                    if (!isLocalTransition)
                    {
                        model.Status = taskStatus.Status;
                    }

                    // Names starting with [METADATA] are not shown, so the row keeps its last real
                    // name. A positive OwnerUserId adds an account prefix to the name.
                    if (!string.IsNullOrWhiteSpace(taskStatus.DisplayName) &&
                        !taskStatus.DisplayName.StartsWith("[METADATA]"))
                    {
                        model.FileName = taskStatus.OwnerUserId > 0
                            ? $"[账号{taskStatus.OwnerUserId}] {taskStatus.DisplayName}"
                            : taskStatus.DisplayName;
                    }

                    // Unknown or zero total length shows 0 percent. Example: 512 of 2048 bytes
                    // gives 512.0 / 2048 * 100 = 25.
                    model.Progress = taskStatus.TotalLength <= 0
                        ? 0
                        : (double)taskStatus.CompletedLength /
                          taskStatus.TotalLength * 100;

                    model.SizeDisplay =
                        FormatBytes(taskStatus.CompletedLength) +
                        " / " +
                        FormatBytes(taskStatus.TotalLength);

                    model.Speed = taskStatus.Status == "complete"
                        ? "下载完成"
                        : FormatSpeed(taskStatus.DownloadSpeed);

                    model.TimeRemaining = GetRemainingTime(taskStatus);
                    if (!isLocalTransition)
                    {
                        model.StatusText = GetStatusText(taskStatus);
                    }

                    model.FilePaths = taskStatus.FilePaths;
                    model.PrimaryFilePath = taskStatus.FilePaths.FirstOrDefault() ?? "";
                    if (string.IsNullOrWhiteSpace(model.SourceAddress) && !string.IsNullOrWhiteSpace(taskStatus.SourceAddress))
                    {
                        model.SourceAddress = taskStatus.SourceAddress;
                    }

                    // Forces 100 percent on completion and stamps CompletedTime only the first
                    // time, so later refreshes keep the first local time this window saw the task
                    // as complete.
                    if (taskStatus.Status == "complete")
                    {
                        model.Progress = 100;

                        model.CompletedTime = string.IsNullOrWhiteSpace(model.CompletedTime)
                            ? DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                            : model.CompletedTime;

                        if (!string.IsNullOrWhiteSpace(taskStatus.ErrorMessage))
                        {
                            model.StatusText = taskStatus.ErrorMessage;
                        }
                    }
                }

                await Task.CompletedTask;

                RemoveDuplicateTaskItems();
                
                RefreshTaskView();
            }
            catch (Exception ex)
            {
                EngineStatusText.Text = "下载引擎连接异常：" + ex.Message;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Keeps one row per gid; rows with a blank gid are never grouped. The kept row is a
        /// registered row first, then the one with the most file paths; ties go to the row that
        /// comes first in Tasks, because OrderByDescending is stable.
        /// </summary>
        private void RemoveDuplicateTaskItems()
        {
            var duplicateGroups = Tasks
                .Where(item => !string.IsNullOrWhiteSpace(item.Gid))
                .GroupBy(item => item.Gid, StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .ToList();

            for (var i = 0; i < duplicateGroups.Count; i++)
            {
                var duplicates = duplicateGroups[i].ToList();
                var selected = duplicates
                    .OrderByDescending(item => item.IsRegistered)
                    .ThenByDescending(item => item.FilePaths.Count)
                    .First();

                for (var j = 0; j < duplicates.Count; j++)
                {
                    if (!ReferenceEquals(duplicates[j], selected))
                    {
                        Tasks.Remove(duplicates[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Divides the remaining bytes by the current speed using long division, so the seconds are
        /// rounded down. Example: 10,000,000 bytes left at 1,000,000 B/s gives 10 seconds, shown as
        /// 剩余 00:00:10. Hours come from TotalHours, so a wait of more than a day shows more than 24
        /// hours.
        /// </summary>
        private string GetRemainingTime(Aria2TaskStatus status)
        {
            if (status.Status == "complete")
            {
                return "已完成";
            }

            // Zero speed would divide by zero. When no bytes remain or the total is unknown, there
            // is nothing to estimate.
            if (status.DownloadSpeed <= 0 || status.TotalLength <= status.CompletedLength)
            {
                return "计算中";
            }

            var seconds =
                (status.TotalLength - status.CompletedLength) /
                status.DownloadSpeed;

            var t = TimeSpan.FromSeconds(seconds);

            return
                $"剩余 {(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
        }

        /// <summary>
        /// Any non-blank engine error message wins over the status text. An active task with a zero
        /// total length is still looking for sources. Unknown status strings are shown as they are.
        /// </summary>
        private string GetStatusText(Aria2TaskStatus status)
        {
            if (!string.IsNullOrWhiteSpace(status.ErrorMessage))
            {
                return status.ErrorMessage;
            }

            return status.Status switch
            {
                "active" when status.TotalLength == 0 => "正在寻找资源",
                "active" => "正在下载",
                "waiting" => "等待下载",
                "paused" => "已暂停",
                "complete" => "已保存到NAS文件管理",
                "error" when !string.IsNullOrWhiteSpace(status.ErrorMessage) => "下载失败：" + status.ErrorMessage,
                "error" => "下载失败",
                "removed" => "已移除",
                _ => status.Status
            };
        }
        /// <summary>
        /// A row appears in the downloading tab or in the completed tab, depending on whether its
        /// IsCompleted matches the selected tab.
        /// </summary>
        private bool FilterTask(object value)
        {
            return value is DownloadItem item && item.IsCompleted == _showCompleted;
        }

        /// <summary>
        /// Both counts come from the whole Tasks collection, so each tab's count stays correct
        /// while the other tab is shown.
        /// </summary>
        private void RefreshTaskView()
        {
            DownloadingCountText.Text = Tasks.Count(item => !item.IsCompleted).ToString();
            CompletedCountText.Text = Tasks.Count(item => item.IsCompleted).ToString();
            _taskView.Refresh();
        }

        /// <summary>
        /// Stores the chosen tab for FilterTask, swaps the background and foreground brushes of the
        /// two tab buttons, and refreshes the view.
        /// </summary>
        private void SetSelectedTab(bool showCompleted)
        {
            _showCompleted = showCompleted;
            var selectedBrush = (Brush)FindResource("DownloaderSelectedBrush");
            var activeText = (Brush)FindResource("DownloaderAccentBrush");
            var inactiveText = (Brush)FindResource("DownloaderMutedBrush");

            DownloadingTab.Background = showCompleted ? Brushes.Transparent : selectedBrush;
            CompletedTab.Background = showCompleted ? selectedBrush : Brushes.Transparent;
            DownloadingTab.Foreground = showCompleted ? inactiveText : activeText;
            CompletedTab.Foreground = showCompleted ? activeText : inactiveText;
            RefreshTaskView();
        }

        private void DownloadingTab_Click(object sender, RoutedEventArgs e)
        {
            SetSelectedTab(false);
        }

        private void CompletedTab_Click(object sender, RoutedEventArgs e)
        {
            SetSelectedTab(true);
        }

        /// <summary>
        /// Marks all desktop tasks as paused in the service first and then tells the engine to
        /// pause everything; a failure in either step ends the attempt with one message.
        /// </summary>
        private async void PauseAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _mDownloadTaskService.PauseAllDesktop();
                await Service.PauseAllAsync();
                await UpdateProgressAsync();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("暂停任务失败：" + ex.Message, "提示");
            }
        }

        /// <summary>
        /// Creates the download folder first so the shell always has a folder to open, even before
        /// any download has run.
        /// </summary>
        private void OpenDownloadDirectory_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(DownloadDirectory);

            Process.Start(
                new ProcessStartInfo
                {
                    FileName = DownloadDirectory,
                    UseShellExecute = true
                }
            );
        }

        /// <summary>
        /// Toggles one task between paused and running. The gid goes into _switchingTaskGids first,
        /// so a second click while the first is still running does nothing and refreshes keep the
        /// transition text.
        /// </summary>
        private async void PauseOrResume_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button ||
                button.DataContext is not DownloadItem item)
            {
                return;
            }

            var gid = item.Gid;
            if (string.IsNullOrWhiteSpace(gid) || !_switchingTaskGids.Add(gid))
            {
                return;
            }

            var isPaused = item.IsPaused;
            item.IsStateChanging = true;
            item.StatusText = isPaused ? "正在继续..." : "正在暂停...";

            try
            {
                // When the service accepts the desktop state change, it carries out the change
                // itself and the row only shows that the request was queued. Otherwise the engine
                // is called directly, and the row is set to waiting or paused without waiting for
                // the next refresh.
                if (_mDownloadTaskService.SetDesktopState(gid, isPaused ? "run" : "pause"))
                {
                    item.StatusText = "操作已提交，等待后台执行";
                    return;
                }
                if (isPaused)
                {
                    await Service.ResumeAsync(gid);
                    item.Status = "waiting";
                    item.StatusText = "等待下载";
                }
                else
                {
                    await Service.PauseAsync(gid);
                    item.Status = "paused";
                    item.StatusText = "已暂停";
                    item.Speed = "0 B/s";
                    item.TimeRemaining = "--:--:--";
                }
            }
            catch (Exception ex)
            {
                // After a failure, the gid is released before the refresh so it can write the
                // task's real engine state back into the row.
                DarkMessageBox.Show("切换任务状态失败：" + ex.Message, "提示");
                _switchingTaskGids.Remove(gid);
                item.IsStateChanging = false;
                await UpdateProgressAsync();
            }
            finally
            {
                _switchingTaskGids.Remove(gid);
                item.IsStateChanging = false;
            }
        }

        /// <summary>
        /// Copies the row's original address to the clipboard. The button is disabled while the
        /// retries run, so repeated clicks cannot start overlapping attempts.
        /// </summary>
        private async void CopyDownloadAddress_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button ||
                button.DataContext is not DownloadItem item)
            {
                return;
            }

            var sourceAddress = string.IsNullOrWhiteSpace(item.SourceAddress)
                ? null
                : item.SourceAddress;
            if (sourceAddress is null)
            {
                DarkMessageBox.Show("当前历史任务没有可复制的原始链接。", "提示");
                return;
            }

            try
            {
                button.IsEnabled = false;
                if (!await SetClipboardTextWithRetryAsync(sourceAddress))
                {
                    DarkMessageBox.Show("剪贴板正被其他程序占用，请稍后再次点击复制链接。", "提示");
                }
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Makes up to 10 attempts about 100 ms apart, roughly 0.9 s of waiting in all, and retries
        /// only on COMException. The true argument keeps the text on the clipboard after the
        /// application exits.
        /// </summary>
        private static async Task<bool> SetClipboardTextWithRetryAsync(string text)
        {
            const int attempts = 10;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text, true);
                    return true;
                }
                catch (COMException) when (attempt < attempts)
                {
                    await Task.Delay(100);
                }
                catch (COMException)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes a task after the user confirms. For a completed task only the record is removed.
        /// For an unfinished one the engine task is cancelled and its partial files are deleted.
        /// </summary>
        private async void RemoveTask_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button ||
                button.DataContext is not DownloadItem item)
            {
                return;
            }
            if (DarkMessageBox.Show(
                    item.IsCompleted ? "仅移除任务记录，已经下载的NAS文件会保留。是否继续？" : "将取消任务并删除未完成的临时文件。是否继续？",
                    "移除下载任务",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                ) != MessageBoxResult.Yes)
            {
                return;
            }

            // These values are read before any await, because a refresh during the removal can
            // rename the row's gid or replace its file list.
            var gid = item.Gid;
            var status = item.Status;
            var isCompleted = item.IsCompleted;
            var filePaths = item.FilePaths.ToList();

            // Returns early if this gid is already being removed, so the removal runs only once.
            if (!_removingTaskGids.Add(gid))
            {
                return;
            }

            button.IsEnabled = false;

            try
            {
                // If the service takes the removal, the row stays until a refresh no longer finds
                // its gid. Otherwise the engine removes the task now, the partial files are
                // deleted, and the row is dropped at once.
                if (!_mDownloadTaskService.SetDesktopState(gid, "remove"))
                {
                    await Service.RemoveAsync(gid, status);
                    if (!isCompleted)
                    {
                        DeleteIncompleteFiles(filePaths);
                    }

                    Tasks.Remove(item);
                }
                else
                {
                    item.StatusText = "正在移除，等待后台执行…";
                }
                RefreshTaskView();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("移除任务失败：" + ex.Message, "提示");
                
            }
            finally
            {
                _removingTaskGids.Remove(gid);
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the first file of the task with the shell; if that file no longer exists, the
        /// download folder opens instead.
        /// </summary>
        private void OpenCompletedFile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button ||
                button.DataContext is not DownloadItem item)
            {
                return;
            }

            var path = File.Exists(item.PrimaryFilePath)
                ? item.PrimaryFilePath
                : DownloadDirectory;

            Process.Start(
                new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                }
            );
        }

        /// <summary>
        /// Deletes each listed file and its .aria2 control file, but only when the full path lies
        /// inside the download folder. The trailing separator keeps a sibling folder whose name
        /// starts the same way from matching. IO errors are ignored for each file, so one locked
        /// file does not stop the rest.
        /// </summary>
        private static void DeleteIncompleteFiles(List<string> filePaths)
        {
            var uploadRoot = Path.GetFullPath(DownloadDirectory)
                .TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;

            for (var i = 0; i < filePaths.Count; i++)
            {
                var path = Path.GetFullPath(filePaths[i]);
                if (!path.StartsWith(
                        uploadRoot,
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    continue;
                }

                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    if (File.Exists(path + ".aria2"))
                    {
                        File.Delete(path + ".aria2");
                    }
                }
                catch
                {
                    // 任务已经停止；遗留文件会留在上传目录中，不影响主流程。
                }
            }
        }

        /// <summary>
        /// Divides by 1024 until the integer value falls below 1024 or the unit reaches TB, and
        /// prints up to two decimals. Example: 1536 gives one step, value 1.5, and the result
        /// 1.5KB. Negative input skips the loop and prints plain bytes.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes == 0)
            {
                return "0B";
            }

            string[] units =
            {
                "B",
                "KB",
                "MB",
                "GB",
                "TB"
            };

            int index = 0;
            double value = bytes;

            while (bytes >= 1024 && index < units.Length - 1)
            {
                bytes /= 1024;
                value /= 1024;
                index++;
            }

            return $"{value:0.##}{units[index]}";
        }

        /// <summary>
        /// Uses binary thresholds with one decimal. Example: 1,572,864 B/s is at least 1,048,576,
        /// so it prints 1.5 MB/s. Anything under 1024 is printed as whole bytes.
        /// </summary>
        private string FormatSpeed(long bytesPerSecond)
        {
            if (bytesPerSecond >= 1024 * 1024)
            {
                return (bytesPerSecond / 1048576.0)
                    .ToString("0.0") + " MB/s";
            }

            if (bytesPerSecond >= 1024)
            {
                return (bytesPerSecond / 1024.0)
                    .ToString("0.0") + " KB/s";
            }

            return bytesPerSecond + " B/s";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops polling so the timer no longer fires refreshes against a closed window.
            _timer?.Stop();
            base.OnClosed(e);
        }
    }
}
