/*
 * Runs a download manager window that starts a download service when the window loads, then polls
 * it once a second and mirrors each reported task into an observable list of DownloadItem rows.
 * Those rows are shown through a filtered view split into active and completed tabs. Single and
 * batch adds, pause/resume, removal, link copying and file opening call the service or its
 * Aria2Service engine and then trigger the same refresh. RefreshAsync reconciles rows with the
 * service and honours two gid sets: removedGids keeps a row from being rebuilt mid-removal, and
 * changingGids keeps status text from being overwritten mid-toggle. The isAdding and isRefreshing
 * flags stop adds and refreshes from overlapping.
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
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;

namespace App
{
    /// <summary>
    /// MainWindow4.xaml 的交互逻辑
    /// </summary>
    public sealed partial class MainWindow4 : Window
    {
        /// <summary>
        /// Source of task snapshots and entry point for adds and desktop state changes; its Engine
        /// property supplies the Aria2Service used for direct pause, resume and remove calls.
        /// </summary>
        private readonly DownloadTaskService downloadTaskService;
        /// <summary>
        /// Fires RefreshAsync every second, but it is only started once the engine has started
        /// successfully in StartEngineAsync.
        /// </summary>
        private readonly DispatcherTimer refreshTimer;
        /// <summary>
        /// Backing rows for the task list; only RefreshAsync, RemoveDuplicates and the remove
        /// handler add or delete entries.
        /// </summary>
        private readonly ObservableCollection<DownloadItem> downloadItems = new();
        /// <summary>
        /// Default view over downloadItems whose filter splits rows by tab; it must be refreshed by
        /// hand (UpdateCounts) because changes to IsCompleted do not re-filter it.
        /// </summary>
        private readonly ICollectionView itemsView;
        /// <summary>
        /// Gids whose removal is in progress; RefreshAsync skips them so a row is not recreated
        /// while the remove call is still running.
        /// </summary>
        private readonly HashSet<string> removedGids = new(StringComparer.Ordinal);
        /// <summary>
        /// Gids with a pause/resume in flight; RefreshAsync leaves their Status and StatusText
        /// alone so the transitional text stays visible. A failed Add also rejects a second click
        /// on the same row.
        /// </summary>
        private readonly HashSet<string> changingGids = new(StringComparer.Ordinal);
        /// <summary>
        /// Guard so a timer tick and a manually requested refresh cannot reconcile the collection
        /// at the same time.
        /// </summary>
        private bool isRefreshing;
        /// <summary>
        /// Set during a single add or a batch dialog; it disables both add buttons and makes
        /// repeated clicks return early.
        /// </summary>
        private bool isAdding;
        /// <summary>
        /// True when the completed tab is selected; FilterItem shows only rows whose IsCompleted
        /// equals this value.
        /// </summary>
        private bool showCompleted;
        private static readonly string BaseDataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.Get(-1623130445));
        private static readonly string DownloadRootDirectory = Path.Combine(BaseDataDirectory, ResourceStrings.Get(-1623134111), ResourceStrings.Get(-1623134093));
        /// <summary>
        /// Root used to open the download folder and to confine file deletion in
        /// DeleteDownloadedFiles.
        /// </summary>
        private static readonly string DownloadDirectory = Path.Combine(DownloadRootDirectory, ResourceStrings.Get(-1623134067));
        public MainWindow4(DownloadTaskService service)
        {
            this.InitializeComponent();
            downloadTaskService = service;
            // The view wraps the same collection instance that the rest of the class mutates, so
            // additions and removals appear in the list without rebinding.
            itemsView = CollectionViewSource.GetDefaultView(GetDownloadItems());
            itemsView.Filter = FilterItem;
            TaskListBox.ItemsSource = itemsView;
            // Created here but left stopped until StartEngineAsync succeeds, so nothing polls an
            // engine that failed to start.
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refreshTimer.Tick += RefreshTimer_Tick;
            Loaded += Window_Loaded;
            // Starts on the active tab; this also sets the tab brushes and the initial counts.
            SwitchTab(false);
        }

        /// <summary>
        /// Runs the modal batch-add dialog, which calls back into BatchAddContext.AddAsync for each
        /// submitted list. The context lives for the whole dialog, so a failed batch can be resumed
        /// by submitting the same list again.
        /// </summary>
        private async void OpenDialogButton_Click(object sender, RoutedEventArgs e)
        {
            BatchAddContext context = new BatchAddContext();
            context.Owner = this;
            // The context is created before this check, but nothing else happens when an add is
            // already running.
            if (isAdding)
            {
                return;
            }
            isAdding = true;
            UpdateButtonStates();
            // Resets the resume state so the first submission in this dialog always starts from
            // the first URL.
            context.PreviousUrls = null;
            context.Urls = Array.Empty<string>();
            context.DoneCount = 0;
            try
            {
                // ShowDialog blocks until the dialog closes, so the finally block runs only after
                // every batch attempt made from the dialog.
                new BatchAddWindow(this, context.AddAsync).ShowDialog();
            }
            finally
            {
                isAdding = false;
                UpdateButtonStates();
                // Final refresh picks up any tasks added after the last periodic refresh inside
                // AddAsync.
                await RefreshAsync();
            }
        }

        private Aria2Service GetEngine()
        {
            return downloadTaskService.Engine;
        }

        public ObservableCollection<DownloadItem> GetDownloadItems()
        {
            return downloadItems;
        }

        /// <summary>
        /// Starts the service, shows its status, does one refresh and only then starts the
        /// one-second timer. Any exception leaves the timer stopped and shows an error message
        /// instead.
        /// </summary>
        private async Task StartEngineAsync()
        {
            try
            {
                downloadTaskService.Start();
                EngineStatusText.Text = downloadTaskService.EngineStatus;
                await RefreshAsync();
                refreshTimer.Start();
            }
            catch (Exception ex)
            {
                EngineStatusText.Text = ResourceStrings.Get(-1623132629);
                DarkMessageBox.Show(ResourceStrings.Get(-1623132612) + ex.Message, ResourceStrings.Get(-1623130450), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validates one URL from the text box, adds it on a background thread, then clears the box
        /// and shows the active tab. Validation happens before the isAdding check, so an invalid
        /// entry still gets a message while another add is running.
        /// </summary>
        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            string text = UrlTextBox.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                DarkMessageBox.Show(ResourceStrings.Get(-1623132381), ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
                UrlTextBox.Focus();
                return;
            }
            // Only the trimmed text is validated and passed on; surrounding whitespace in the box
            // is ignored.
            string url = text.Trim();
            bool hasKnownPrefix = url.StartsWith(ResourceStrings.Get(-1623132352), StringComparison.OrdinalIgnoreCase);
            bool isWebUrl = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
            if (!hasKnownPrefix && !isWebUrl)
            {
                DarkMessageBox.Show(ResourceStrings.Get(-1623132334), ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (isAdding)
            {
                return;
            }
            isAdding = true;
            UpdateButtonStates();
            try
            {
                try
                {
                    // AddTask is run on the thread pool so the UI thread stays responsive; the
                    // continuation returns to the UI thread before touching controls.
                    await Task.Run(() => downloadTaskService.AddTask(url));
                    UrlTextBox.Text = string.Empty;
                    SwitchTab(false);
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    // The box keeps its text on failure, so the user can correct it and retry.
                    DarkMessageBox.Show(ResourceStrings.Get(-1623132269) + ex.Message, ResourceStrings.Get(-1623132230), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                isAdding = false;
                UpdateButtonStates();
            }
        }

        private void UrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtonStates();
        }

        /// <summary>
        /// The null checks matter because TextChanged can fire while InitializeComponent is still
        /// building the window and later named elements are not yet assigned.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (AddButton == null || UrlTextBox == null)
            {
                return;
            }
            // The add button needs both no add in progress and non-blank text; the dialog button
            // depends only on isAdding.
            AddButton.IsEnabled = !isAdding && !string.IsNullOrWhiteSpace(UrlTextBox.Text);
            if (OpenDialogButton != null)
            {
                OpenDialogButton.IsEnabled = !isAdding;
            }
        }

        /// <summary>
        /// Reconciles downloadItems with the service's current task list. It drops rows whose gid
        /// is no longer reported, follows gid hand-overs via FollowedByGid, creates missing rows
        /// and updates every visible field, then removes duplicate sources and recounts. A call
        /// made while another refresh is running returns immediately without queuing.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (!isRefreshing)
            {
                isRefreshing = true;
                try
                {
                    List<Aria2TaskStatus> tasks = downloadTaskService.GetDisplayTasks();
                    EngineStatusText.Text = downloadTaskService.EngineStatus;
                    // Set of gids the service currently reports, used for both pruning steps
                    // below.
                    HashSet<string> hashSet = new HashSet<string>(tasks.Select(s => s.Gid));
                    // The query is materialised with ToList first because removing items while
                    // enumerating the live collection would throw.
                    foreach (DownloadItem item in (from sss in GetDownloadItems()
                                                   where !hashSet.Contains(sss.Gid)
                                                   select sss).ToList())
                    {
                        GetDownloadItems().Remove(item);
                    }

                    // Forgets removal marks for gids the service no longer reports, so the set
                    // does not grow without bound.
                    removedGids.RemoveWhere((string gid) => !hashSet.Contains(gid));
                    foreach (Aria2TaskStatus status in tasks)
                    {
                        // Skips tasks being removed, and also tasks that hand over to a gid being
                        // removed, so neither recreates a row mid-removal.
                        if (removedGids.Contains(status.Gid) || (!string.IsNullOrWhiteSpace(status.FollowedByGid) && removedGids.Contains(status.FollowedByGid)))
                        {
                            continue;
                        }
                        // A task with FollowedByGid has been replaced by another task. If only the
                        // old row exists it is re-keyed to the new gid; if both exist, the new row
                        // inherits a missing SourceAddress and the old row is dropped. Either way
                        // this status is not used to update fields.
                        if (!string.IsNullOrWhiteSpace(status.FollowedByGid))
                        {
                            DownloadItem downloadItem = GetDownloadItems().FirstOrDefault((DownloadItem x) => x.Gid == status.Gid);
                            DownloadItem downloadItem2 = GetDownloadItems().FirstOrDefault((DownloadItem x) => x.Gid == status.FollowedByGid);
                            if (downloadItem != null && downloadItem2 == null)
                            {
                                downloadItem.Gid = status.FollowedByGid;
                            }
                            else if (downloadItem != null && downloadItem2 != null && downloadItem != downloadItem2)
                            {
                                if (string.IsNullOrWhiteSpace(downloadItem2.SourceAddress))
                                {
                                    downloadItem2.SourceAddress = downloadItem.SourceAddress;
                                }
                                GetDownloadItems().Remove(downloadItem);
                            }
                            continue;
                        }
                        DownloadItem downloadItem3 = GetDownloadItems().FirstOrDefault((DownloadItem x) => x.Gid == status.Gid);
                        if (downloadItem3 == null)
                        {
                            downloadItem3 = new DownloadItem
                            {
                                Gid = status.Gid,
                                SourceAddress = status.SourceAddress
                            };
                            GetDownloadItems().Add(downloadItem3);
                        }
                        // While a toggle is in flight the row's Status and StatusText belong to
                        // ToggleTaskButton_Click; progress, size and speed are still updated.
                        bool flag = changingGids.Contains(status.Gid);
                        if (!flag)
                        {
                            downloadItem3.Status = status.Status;
                        }
                        // Names with the excluded prefix are ignored, so the previous FileName
                        // stays. A positive OwnerUserId is wrapped around the name with two fixed
                        // strings.
                        if (!string.IsNullOrWhiteSpace(status.DisplayName) && !status.DisplayName.StartsWith(ResourceStrings.Get(-1623133698)))
                        {
                            downloadItem3.FileName = ((status.OwnerUserId > 0) ? (ResourceStrings.Get(-1623134195) + status.OwnerUserId + ResourceStrings.Get(-1623134184) + status.DisplayName) : status.DisplayName);
                        }
                        // Percentage of bytes done, e.g. 250 of 1000 bytes gives 25.0; an unknown
                        // total of 0 shows 0 instead of dividing by zero.
                        downloadItem3.Progress = ((status.TotalLength > 0) ? ((double)status.CompletedLength / (double)status.TotalLength * 100.0) : 0.0);
                        downloadItem3.SizeDisplay = FormatSize(status.CompletedLength) + ResourceStrings.Get(-1623132935) + FormatSize(status.TotalLength);
                        // For the finished status the speed column shows a fixed string rather
                        // than the last measured speed.
                        downloadItem3.Speed = ((status.Status == ResourceStrings.Get(-1623134185)) ? ResourceStrings.Get(-1623134176) : FormatSpeed(status.DownloadSpeed));
                        downloadItem3.TimeRemaining = FormatTimeRemaining(status);
                        if (!flag)
                        {
                            downloadItem3.StatusText = FormatStatusText(status);
                        }
                        downloadItem3.FilePaths = status.FilePaths;
                        // Empty string when the task reports no files, which makes
                        // OpenFileButton_Click fall back to the download folder.
                        downloadItem3.PrimaryFilePath = status.FilePaths.FirstOrDefault() ?? string.Empty;
                        // An existing SourceAddress is kept; the service's value only fills a
                        // blank one.
                        if (string.IsNullOrWhiteSpace(downloadItem3.SourceAddress) && !string.IsNullOrWhiteSpace(status.SourceAddress))
                        {
                            downloadItem3.SourceAddress = status.SourceAddress;
                        }
                        // For the finished status progress is forced to 100 and the completion
                        // time is stamped on the first pass only, so later refreshes keep the
                        // original time.
                        if (status.Status == ResourceStrings.Get(-1623134185))
                        {
                            downloadItem3.Progress = 100.0;
                            downloadItem3.CompletedTime = (string.IsNullOrWhiteSpace(downloadItem3.CompletedTime) ? DateTime.Now.ToString(ResourceStrings.Get(-1623134159)) : downloadItem3.CompletedTime);
                            // An error message overrides the status text even for a row whose
                            // toggle is in flight.
                            if (!string.IsNullOrWhiteSpace(status.ErrorMessage))
                            {
                                downloadItem3.StatusText = status.ErrorMessage;
                            }
                        }
                    }
                    await Task.CompletedTask;
                    RemoveDuplicates();
                    UpdateCounts();
                }
                catch (Exception ex)
                {
                    // Any failure is reported in the status line instead of a dialog, so the
                    // once-a-second timer cannot flood the user with message boxes.
                    EngineStatusText.Text = ResourceStrings.Get(-1623134118) + ex.Message;
                }
                finally
                {
                    isRefreshing = false;
                }
            }
        }

        /// <summary>
        /// Collapses rows that share the same non-blank SourceAddress (compared case-sensitively)
        /// down to one. Completed rows win first, then the higher whole-number progress. For
        /// example, 40.7% and 40.2% both truncate to 40, and the stable ordering then keeps
        /// whichever row comes first in the collection.
        /// </summary>
        private void RemoveDuplicates()
        {
            List<IGrouping<string, DownloadItem>> groups = GetDownloadItems()
                .Where(x => !string.IsNullOrWhiteSpace(x.SourceAddress))
                .GroupBy(x => x.SourceAddress, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .ToList();
            for (int i = 0; i < groups.Count; i++)
            {
                List<DownloadItem> items = groups[i].ToList();
                DownloadItem keep = items.OrderByDescending(x => x.IsCompleted).ThenByDescending(x => (int)x.Progress).First();
                for (int j = 0; j < items.Count; j++)
                {
                    if (items[j] != keep)
                    {
                        GetDownloadItems().Remove(items[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an hours:minutes:seconds estimate from remaining bytes and current speed. For
        /// example, 5,000,000 bytes left at 1,000,000 B/s gives 5 seconds, shown as 0, 0 and 5 with
        /// the padding format. Hours come from TotalHours, so estimates over a day show 25 and more
        /// rather than wrapping.
        /// </summary>
        private string FormatTimeRemaining(Aria2TaskStatus status)
        {
            if (status.Status == ResourceStrings.Get(-1623134185))
            {
                return ResourceStrings.Get(-1623134050);
            }
            // Without a positive speed, or with nothing left to fetch (including a total of 0), a
            // fixed placeholder is returned instead of an estimate.
            if (status.DownloadSpeed > 0 && status.TotalLength > status.CompletedLength)
            {
                TimeSpan timeSpan = TimeSpan.FromSeconds((status.TotalLength - status.CompletedLength) / status.DownloadSpeed);
                return ResourceStrings.Get(-1623134044) + ((int)timeSpan.TotalHours).ToString(ResourceStrings.Get(-1623134025)) + ResourceStrings.Get(-1623134002) + timeSpan.Minutes.ToString(ResourceStrings.Get(-1623134025)) + ResourceStrings.Get(-1623134002) + timeSpan.Seconds.ToString(ResourceStrings.Get(-1623134025));
            }
            return ResourceStrings.Get(-1623134039);
        }

        /// <summary>
        /// Maps a raw status value to display text. A non-blank error message takes priority over
        /// every mapping, and unrecognised statuses are shown as-is.
        /// </summary>
        private string FormatStatusText(Aria2TaskStatus status)
        {
            if (!string.IsNullOrWhiteSpace(status.ErrorMessage))
            {
                return status.ErrorMessage;
            }

            string value = status.Status;
            if (value == ResourceStrings.Get(-1623134010))
            {
                // This status shows different text when TotalLength is still 0, i.e. before the
                // size is known.
                return status.TotalLength == 0 ? ResourceStrings.Get(-1623133953) : ResourceStrings.Get(-1623133428);
            }
            if (value == ResourceStrings.Get(-1623132467))
            {
                return ResourceStrings.Get(-1623132449);
            }
            if (value == ResourceStrings.Get(-1623132440))
            {
                return ResourceStrings.Get(-1623132421);
            }
            if (value == ResourceStrings.Get(-1623134185))
            {
                return ResourceStrings.Get(-1623133411);
            }
            if (value == ResourceStrings.Get(-1623133999))
            {
                // Because errors already returned at the top, the error-text branch here cannot be
                // reached and the fixed text is shown.
                return string.IsNullOrWhiteSpace(status.ErrorMessage) ? ResourceStrings.Get(-1623132230) : ResourceStrings.Get(-1623133384) + status.ErrorMessage;
            }
            if (value == ResourceStrings.Get(-1623133971))
            {
                return ResourceStrings.Get(-1623133361);
            }
            return status.Status;
        }

        /// <summary>
        /// Anything other than a DownloadItem is hidden; each row appears on exactly one tab
        /// according to IsCompleted.
        /// </summary>
        private bool FilterItem(object obj)
        {
            if (!(obj is DownloadItem downloadItem))
            {
                return false;
            }
            return downloadItem.IsCompleted == showCompleted;
        }

        /// <summary>
        /// Counts are taken over all rows, not just the filtered view, so both tab badges stay
        /// correct whichever tab is shown.
        /// </summary>
        private void UpdateCounts()
        {
            ActiveCountRun.Text = GetDownloadItems().Count((DownloadItem x) => !x.IsCompleted).ToString();
            CompletedCountRun.Text = GetDownloadItems().Count((DownloadItem x) => x.IsCompleted).ToString();
            // Re-runs FilterItem so rows that just became completed move to the other tab.
            itemsView.Refresh();
        }

        /// <summary>
        /// The selected tab gets the highlight background and the second brush as foreground, while
        /// the other tab gets a transparent background and the third brush.
        /// </summary>
        private void SwitchTab(bool completed)
        {
            showCompleted = completed;
            Brush brush = (Brush)FindResource(ResourceStrings.Get(-1623133350));
            Brush brush2 = (Brush)FindResource(ResourceStrings.Get(-1623133340));
            Brush brush3 = (Brush)FindResource(ResourceStrings.Get(-1623133312));
            ActiveTabButton.Background = (completed ? Brushes.Transparent : brush);
            CompletedTabButton.Background = (completed ? brush : Brushes.Transparent);
            ActiveTabButton.Foreground = (completed ? brush3 : brush2);
            CompletedTabButton.Foreground = (completed ? brush2 : brush3);
            UpdateCounts();
        }

        private void ActiveTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(false);
        }

        private void CompletedTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(true);
        }

        /// <summary>
        /// Pauses through the service and then through the engine directly, and refreshes only if
        /// both calls succeed.
        /// </summary>
        private async void PauseAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                downloadTaskService.PauseAllDesktop();
                await GetEngine().PauseAllAsync();
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(ResourceStrings.Get(-1623132583) + ex.Message, ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Creating the folder first means the shell has something to open even before any
            // download has written to it.
            Directory.CreateDirectory(DownloadDirectory);
            Process.Start(new ProcessStartInfo(DownloadDirectory) { UseShellExecute = true });
        }

        /// <summary>
        /// Pauses or resumes one row. When the service's SetDesktopState accepts the request, the
        /// row only shows a pending message and later refreshes fill in the outcome. Otherwise the
        /// engine is called directly and the row is updated at once. The gid stays in changingGids
        /// for the whole operation so refreshes do not overwrite the interim text.
        /// </summary>
        private async void ToggleTaskButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.DataContext is DownloadItem item))
            {
                return;
            }
            string gid = item.Gid;
            // A blank gid is ignored, and Add returning false means a toggle for this gid is
            // already running, so the second click is dropped.
            if (string.IsNullOrWhiteSpace(gid) || !changingGids.Add(gid))
            {
                return;
            }
            // The direction is read before any await, so a refresh during the call cannot flip
            // what this click does.
            bool isPaused = item.IsPaused;
            item.IsStateChanging = true;
            item.StatusText = isPaused ? ResourceStrings.Get(-1623132553) : ResourceStrings.Get(-1623132564);
            try
            {
                try
                {
                    if (downloadTaskService.SetDesktopState(gid, isPaused ? ResourceStrings.Get(-1623132522) : ResourceStrings.Get(-1623132518)))
                    {
                        item.StatusText = ResourceStrings.Get(-1623132500);
                    }
                    else if (isPaused)
                    {
                        await GetEngine().ResumeAsync(gid);
                        item.Status = ResourceStrings.Get(-1623132467);
                        item.StatusText = ResourceStrings.Get(-1623132449);
                    }
                    else
                    {
                        await GetEngine().PauseAsync(gid);
                        item.Status = ResourceStrings.Get(-1623132440);
                        item.StatusText = ResourceStrings.Get(-1623132421);
                        item.Speed = ResourceStrings.Get(-1623132426);
                        item.TimeRemaining = ResourceStrings.Get(-1623133950);
                    }
                }
                catch (Exception ex)
                {
                    DarkMessageBox.Show(ResourceStrings.Get(-1623133933) + ex.Message, ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
                    // Cleared here as well as in finally so the RefreshAsync below is allowed to
                    // write the real status back into the row.
                    changingGids.Remove(gid);
                    item.IsStateChanging = false;
                    await RefreshAsync();
                }
            }
            finally
            {
                changingGids.Remove(gid);
                item.IsStateChanging = false;
            }
        }

        /// <summary>
        /// Copies the row's source address to the clipboard, with the button disabled during the
        /// retry loop so clicks cannot stack up.
        /// </summary>
        private async void CopyLinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.DataContext is DownloadItem item))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(item.SourceAddress))
            {
                DarkMessageBox.Show(ResourceStrings.Get(-1623132213), ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            try
            {
                button.IsEnabled = false;
                if (!await CopyToClipboardAsync(item.SourceAddress))
                {
                    DarkMessageBox.Show(ResourceStrings.Get(-1623132190), ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Tries the clipboard up to 10 times, 100 ms apart, because it can fail with a
        /// COMException while another process holds it. The filter sends failures on attempts 1 to
        /// 9 to the delay, and the tenth falls through to return false, so the longest wait is
        /// about 900 ms.
        /// </summary>
        private static async Task<bool> CopyToClipboardAsync(string text)
        {
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    Clipboard.SetDataObject(text, copy: true);
                    return true;
                }
                catch (COMException)  when(i < 10)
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
        /// After confirmation, removes one task either through the service's desktop state or
        /// directly on the engine. The direct path deletes partial files for unfinished tasks and
        /// removes the row immediately.
        /// </summary>
        private async void RemoveTaskButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.DataContext is DownloadItem item))
            {
                return;
            }
            if (DarkMessageBox.Show(item.IsCompleted ? ResourceStrings.Get(-1623133841) : ResourceStrings.Get(-1623133894), ResourceStrings.Get(-1623133782), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Values are copied before any await because a refresh may re-key or replace the row
            // while the removal is running.
            string gid = item.Gid;
            string status = item.Status;
            bool isCompleted = item.IsCompleted;
            List<string> filePaths = item.FilePaths.ToList();
            // Marking the gid makes RefreshAsync skip it; a false result means a removal for this
            // gid is already under way.
            if (!removedGids.Add(gid))
            {
                return;
            }
            button.IsEnabled = false;
            try
            {
                try
                {
                    // When the service takes the request, the row stays in place with a pending
                    // message until a later refresh no longer reports it.
                    if (downloadTaskService.SetDesktopState(gid, ResourceStrings.Get(-1623133761)))
                    {
                        item.StatusText = ResourceStrings.Get(-1623133750);
                    }
                    else
                    {
                        await GetEngine().RemoveAsync(gid, status);
                        // Completed downloads keep their files; only unfinished ones have partial
                        // data deleted.
                        if (!isCompleted)
                        {
                            DeleteDownloadedFiles(filePaths);
                        }
                        GetDownloadItems().Remove(item);
                    }
                    UpdateCounts();
                }
                catch (Exception ex)
                {
                    DarkMessageBox.Show(ResourceStrings.Get(-1623133717) + ex.Message, ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            finally
            {
                // The mark is cleared even after success. A row removed above is not re-added
                // while the service still reports the gid, because RefreshAsync then skips the
                // status.
                removedGids.Remove(gid);
                button.IsEnabled = true;
            }
        }

        private void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is DownloadItem downloadItem)
            {
                // Falls back to the download folder when the primary file does not exist,
                // including when PrimaryFilePath is empty.
                Process.Start(new ProcessStartInfo(File.Exists(downloadItem.PrimaryFilePath) ? downloadItem.PrimaryFilePath : DownloadDirectory) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Deletes each listed file and one companion file (the path plus a fixed suffix), but only
        /// for paths that resolve inside DownloadDirectory. Failures on one file are ignored so the
        /// rest are still attempted.
        /// </summary>
        private static void DeleteDownloadedFiles(List<string> filePaths)
        {
            // A trailing separator is added to the prefix so a sibling folder whose name merely
            // starts with the same text (for example Downloads2 next to Downloads) does not match.
            string text = Path.GetFullPath(DownloadDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            for (int i = 0; i < filePaths.Count; i++)
            {
                // GetFullPath resolves relative segments such as .. before the prefix check, so a
                // path cannot step outside the root by traversal.
                string fullPath = Path.GetFullPath(filePaths[i]);
                if (!fullPath.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                    }
                    if (File.Exists(fullPath + ResourceStrings.Get(-1623133267)))
                    {
                        File.Delete(fullPath + ResourceStrings.Get(-1623133267));
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Scales by 1024 until under 1024 or at the largest unit. For example, 1536 bytes runs the
        /// loop once, giving size 1.5 with the second unit. Zero gets its own fixed text, and
        /// negative values stay in the first unit.
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes == 0)
            {
                return ResourceStrings.Get(-1623133256);
            }
            string[] units = new string[] { ResourceStrings.Get(-1623133257), ResourceStrings.Get(-1623133233), ResourceStrings.Get(-1623133242), ResourceStrings.Get(-1623133219), ResourceStrings.Get(-1623133228) };
            int index = 0;
            double size = bytes;
            for (; bytes >= 1024 && index < units.Length - 1; index++)
            {
                // The integer copy only controls the loop condition, while the double carries the
                // fractional value that is displayed.
                bytes /= 1024;
                size /= 1024.0;
            }
            return size.ToString(ResourceStrings.Get(-1623133213)) + units[index];
        }

        /// <summary>
        /// Chooses the unit by threshold: 1,048,576 (1024 × 1024) and above uses the largest unit,
        /// 1024 and above the middle one. For example, 1536 B/s gives 1.5 with the middle unit, and
        /// anything smaller is shown as a whole number.
        /// </summary>
        private string FormatSpeed(long bytesPerSecond)
        {
            if (bytesPerSecond >= 1048576)
            {
                return (bytesPerSecond / 1048576.0).ToString(ResourceStrings.Get(-1623133192)) + ResourceStrings.Get(-1623133194);
            }
            if (bytesPerSecond >= 1024)
            {
                return (bytesPerSecond / 1024.0).ToString(ResourceStrings.Get(-1623133192)) + ResourceStrings.Get(-1623133694);
            }
            return bytesPerSecond.ToString() + ResourceStrings.Get(-1623133666);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer prevents ticks from refreshing a window that has already closed.
            refreshTimer?.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Exceptions inside RefreshAsync are caught there, so this async void handler does not
        /// raise unobserved errors from refresh failures.
        /// </summary>
        private async void RefreshTimer_Tick(object sender, EventArgs e)
        {
            await RefreshAsync();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await StartEngineAsync();
        }

        /// <summary>
        /// Holds resume state for the batch dialog. After a failure, DoneCount stays at the number
        /// of URLs already added, so submitting the identical list again continues from the failed
        /// URL instead of re-adding earlier ones.
        /// </summary>
        private sealed class BatchAddContext
        {
            public MainWindow4 Owner;
            public string[] PreviousUrls;
            public string[] Urls;
            public int DoneCount;

            /// <summary>
            /// Adds URLs one by one on the thread pool, reporting the running count after each. It
            /// refreshes the window every 10 adds and once at the end, then clears the state. A
            /// failure is rethrown with the done count, the total and the 1-based failing position,
            /// leaving the state ready to resume.
            /// </summary>
            public async Task AddAsync(string[] urlList, IProgress<int> progress)
            {
                // Only a list with different contents (compared element by element) restarts from
                // zero; an identical list keeps the earlier DoneCount.
                if (PreviousUrls == null || !PreviousUrls.SequenceEqual(urlList))
                {
                    PreviousUrls = urlList;
                    Urls = urlList.Select(u => u.Trim()).ToArray();
                    DoneCount = 0;
                }
                Owner.SwitchTab(false);
                // Urls is the trimmed copy of urlList, so both have the same length.
                while (DoneCount < urlList.Length)
                {
                    // The index is captured before the background call so the lambda and the error
                    // message refer to the URL being attempted.
                    int index = DoneCount;
                    try
                    {
                        await Task.Run(() => Owner.downloadTaskService.AddTask(Urls[index]));
                    }
                    catch (Exception ex)
                    {
                        // For example, with 25 URLs failing at the 13th, DoneCount is 12, the
                        // message reports 12, 25 and 13, and a retry starts at index 12.
                        throw new InvalidOperationException(ResourceStrings.Get(-1623132952) + DoneCount + ResourceStrings.Get(-1623132935) + urlList.Length + ResourceStrings.Get(-1623132937) + (index + 1) + ResourceStrings.Get(-1623132412) + ex.Message, ex);
                    }
                    DoneCount++;
                    progress.Report(DoneCount);
                    // Periodic refreshes let rows appear during long batches without refreshing
                    // after every single URL.
                    if (DoneCount % 10 == 0)
                    {
                        await Owner.RefreshAsync();
                    }
                }
                await Owner.RefreshAsync();
                // Reset after a full success, so resubmitting the same list afterwards adds
                // everything again.
                PreviousUrls = null;
                Urls = Array.Empty<string>();
                DoneCount = 0;
            }
        }
    }
}
