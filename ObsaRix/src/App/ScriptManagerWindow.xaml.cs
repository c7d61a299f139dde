/*
 * Drives a WPF window that lists stored scripts and lets the user create, edit, rename, run,
 * delete, export and import them, plus open a voice keyword window per script. Every data action
 * goes through scriptsBll, and every action that can change rows ends by calling LoadScripts so
 * the list is re-read from the store. Long imports run on the thread pool behind SetBusy, which
 * disables the UI and makes Window_Closing refuse to close. Log text from background work reaches
 * the UI through WriteLog, which marshals onto the dispatcher. Column widths and toolbar placement
 * are recomputed by AdjustLayout whenever size, viewport or content height changes.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRix.BLL;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace App
{
    /// <summary>
    /// 二脚本管理器对话框。
    /// </summary>
    public sealed partial class ScriptManagerWindow : Window
    {
        private readonly DataHelper20251029 dataHelper;
        /// <summary>
        /// Nullable, but the explicit constructor always assigns it before LoadScripts runs, which
        /// is why later uses apply the null-forgiving operator.
        /// </summary>
        private ScriptsBLL? scriptsBll;
        private ScriptsDAL? scriptsDal;
        private VoiceScriptsDAL? voiceScriptsDal;
        private readonly ActionExecutor actionExecutor = new ActionExecutor();
        /// <summary>
        /// Non-null only while the rename box is open; CloseRenameBox resets it, and a null value
        /// makes confirm a no-op.
        /// </summary>
        private ScriptsModel? renamingScript;
        /// <summary>
        /// Set only through SetBusy; export, both imports and Window_Closing check it.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Cached once found, so the visual tree is searched only until the list's ScrollViewer
        /// exists.
        /// </summary>
        private ScrollViewer? listScrollViewer;
        /// <summary>
        /// Zero means the action cell template has not been measured yet; after the first
        /// measurement the value is reused.
        /// </summary>
        private double actionsColumnWidth;

        /// <summary>
        /// 创建独立打开的二脚本管理器。
        /// </summary>
        public ScriptManagerWindow() : this(new DataHelper20251029(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623130445), ResourceStrings.aac(-1623132927))))
        {
        }

        /// <summary>
        /// 使用显式数据库连接创建二脚本管理器。
        /// </summary>
        /// <param name="dataHelper">当前使用的数据库连接。</param>
        internal ScriptManagerWindow(DataHelper20251029 dataHelper)
        {
            // Checked before InitializeComponent, so a null connection fails before any UI is
            // built.
            ArgumentNullException.ThrowIfNull(dataHelper);
            InitializeComponent();
            this.dataHelper = dataHelper;
            scriptsBll = new ScriptsBLL(dataHelper);
            scriptsDal = new ScriptsDAL(dataHelper);
            voiceScriptsDal = new VoiceScriptsDAL(dataHelper);
            Closing += Window_Closing;
            actionExecutor.OnLogMessage = WriteLog;
            // Must come last: it needs scriptsBll and the list view created by
            // InitializeComponent.
            LoadScripts();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes against the work area, not the full screen. For a 1920x1040 area: MaxWidth
            // 1888, MinWidth 720, Width min(1040, max(720, 1728)) = 1040; MaxHeight 1008,
            // MinHeight 440, Height min(650, max(440, 832)) = 650; the window is then centred at
            // offset 440, 195.
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(320d, workArea.Width - 32d);
            // On a small area the minimum shrinks to fit. A 600-wide area gives MaxWidth 568,
            // MinWidth 568, so Width is 568 rather than 90 percent (540).
            MinWidth = Math.Min(720d, MaxWidth);
            Width = Math.Min(1040d, Math.Max(MinWidth, workArea.Width * 0.9));
            MaxHeight = Math.Max(280d, workArea.Height - 32d);
            MinHeight = Math.Min(440d, MaxHeight);
            Height = Math.Min(650d, Math.Max(MinHeight, workArea.Height * 0.8));
            Left = workArea.Left + (workArea.Width - Width) / 2d;
            Top = workArea.Top + (workArea.Height - Height) / 2d;
            AdjustLayout();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => AdjustLayout();

        private void lvActions_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Reacts only to viewport size changes and to extent height changes, which can show or
            // hide the vertical scrollbar and so change the usable width. Plain scrolling changes
            // none of these and is ignored.
            if (e.ViewportWidthChange != 0d || e.ViewportHeightChange != 0d || e.ExtentHeightChange != 0d)
            {
                AdjustLayout();
            }
        }

        private void AdjustLayout()
        {
            // Below 760 the toolbar moves to row 1, spans both columns and gets a 12 top margin.
            // Otherwise it sits beside the list header in row 0, column 1.
            if (rootGrid != null && toolbarPanel != null && rootGrid.ActualWidth > 0d)
            {
                var isNarrow = rootGrid.ActualWidth < 760d;
                Grid.SetRow(toolbarPanel, isNarrow ? 1 : 0);
                Grid.SetColumn(toolbarPanel, isNarrow ? 0 : 1);
                Grid.SetColumnSpan(toolbarPanel, isNarrow ? 2 : 1);
                toolbarPanel.Margin = new Thickness(0d, isNarrow ? 12d : 0d, 0d, 0d);
            }
            // Skipped until the list has been laid out, because ActualWidth is 0 before that.
            if (scriptsListView != null && nameColumn != null && actionsColumn != null && scriptsListView.ActualWidth > 0d)
            {
                if (listScrollViewer == null)
                {
                    listScrollViewer = FindScrollViewer(scriptsListView);
                }
                var viewportWidth = listScrollViewer?.ViewportWidth ?? 0d;
                // Falls back to the list's own width when no ScrollViewer was found or its
                // viewport is not measured yet.
                if (viewportWidth <= 0d) viewportWidth = Math.Max(0d, scriptsListView.ActualWidth - 4d);
                var availableWidth = Math.Max(0d, viewportWidth - 4d);
                double actionsWidth;
                FrameworkElement templateContent;
                // Measures a throwaway instance of the actions cell template with unlimited space.
                // Its desired width plus 12 padding, rounded up, becomes the fixed preferred width
                // for the actions column.
                if (actionsColumnWidth <= 0d)
                {
                    templateContent = (FrameworkElement)actionsColumn.CellTemplate.LoadContent();
                    templateContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    actionsColumnWidth = Math.Ceiling(templateContent.DesiredSize.Width + 12d);
                }
                // The name column keeps at least 32 percent of the width, capped at 180. With 796
                // available and a 300 actions width: min name 180, actions min(300, 616) = 300,
                // name 496. With 396 available: min name 126.72, actions 269.28, name 126.72.
                var minNameWidth = Math.Min(180d, availableWidth * 0.32);
                actionsWidth = Math.Min(actionsColumnWidth, availableWidth - minNameWidth);
                var nameWidth = availableWidth - actionsWidth;
                // Widths are reassigned only when they differ by more than 0.1, so near-equal
                // values do not start another layout pass.
                if (Math.Abs(actionsColumn.Width - actionsWidth) > 0.1)
                {
                    actionsColumn.Width = actionsWidth;
                }
                if (Math.Abs(nameColumn.Width - nameWidth) > 0.1)
                {
                    nameColumn.Width = nameWidth;
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found in the list's visual tree,
        /// or null if the template has not produced one yet.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var sv = child as ScrollViewer;
                if (sv != null)
                {
                    return sv;
                }
                var scrollViewer = FindScrollViewer(child);
                if (scrollViewer != null)
                {
                    return scrollViewer;
                }
            }
            return null;
        }
        private void btnStartRename_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the row's script; any other context is ignored.
            if (!(sender is Button button) || !(button.DataContext is ScriptsModel script))
            {
                return;
            }
            renamingScript = script;
            nameTextBox.Text = script.s_name;
            renameStatusText.Text = string.Empty;
            renameBorder.Visibility = Visibility.Visible;
            // Focus plus SelectAll lets typing replace the old name at once.
            nameTextBox.Focus();
            nameTextBox.SelectAll();
        }

        private void btnConfirmRename_Click(object sender, RoutedEventArgs e)
        {
            if (renamingScript == null)
            {
                return;
            }
            try
            {
                // s_id is stored as text; a non-numeric id goes to the catch, so the message shows
                // in the rename box and the box stays open.
                if (!int.TryParse(renamingScript.s_id, out var scriptId))
                {
                    throw new InvalidOperationException("脚本ID无效，无法重命名。");
                }
                // The name returned by Rename, not the raw text box value, is written back to the
                // row, passed to an owning ActionStepsWindow and logged.
                var value = scriptsBll!.Rename(scriptId, nameTextBox.Text);
                renamingScript.s_name = value;
                if (base.Owner is ActionStepsWindow baseOwner)
                {
                    baseOwner.bza(scriptId, value);
                }
                // Closes the box before reloading, which clears renamingScript, so a later confirm
                // does nothing.
                CloseRenameBox();
                LoadScripts();
                WriteLog("脚本已重命名为：" + value);
            }
            catch (Exception ex)
            {
                renameStatusText.Text = "操作失败：" + ex.Message;
                WriteLog("脚本重命名失败：" + ex.Message);
                nameTextBox.Focus();
            }
        }

        private void btnCancelRename_Click(object sender, RoutedEventArgs e) => CloseRenameBox();

        private void TxtRename_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marked handled so Enter and Escape stop at the text box after confirming or
                // cancelling.
                e.Handled = true;
                btnConfirmRename_Click(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseRenameBox();
            }
        }

        private void CloseRenameBox()
        {
            renameBorder.Visibility = Visibility.Collapsed;
            renamingScript = null;
            nameTextBox.Clear();
            renameStatusText.Text = string.Empty;
        }

        private void WriteLog(string message)
        {
            // Invoke is synchronous and runs on the UI thread, so WriteLog can be called from the
            // executor and thread-pool work. The caller waits until the text is appended.
            base.Dispatcher.Invoke(() => AppendLog(message));
        }

        private void LoadScripts()
        {
            try
            {
                var request = new ScriptsRequest();
                // Only page 1 with 200 rows is requested. On failure a message box is shown and
                // the current ItemsSource is left unchanged.
                request.PageSize = 200;
                request.PageIndex = 1;
                JsonDataResponse<ScriptsModel> response = scriptsBll!.GetList(request);
                scriptsListView.ItemsSource = response.Data;
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("加载脚本失败：" + ex.Message, "移动端", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e) => OpenEditor(null);

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: ScriptsModel script })
            {
                OpenEditor(script);
            }
        }

        private void OpenEditor(ScriptsModel? script)
        {
            try
            {
                // Passing null creates a new script; a non-null script is handed to the editor
                // with bza before it is shown modally.
                var editor = new ActionStepsWindow(dataHelper)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                if (script != null)
                {
                    editor.bza(script);
                }
                editor.ShowDialog();
            }
            catch (Exception arg)
            {
                WriteLog("打开编辑窗口失败：" + arg.Message);
                // The dialog shows fixed text while the log keeps the exception message.
                DarkMessageBox.Show(this, "操作失败：连接出错", "编辑器", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // Runs on success and on failure. Skipped if this window is gone or the dispatcher
                // is shutting down, since reloading and activating would then act on a dead
                // window.
                if (base.IsVisible && !base.Dispatcher.HasShutdownStarted)
                {
                    LoadScripts();
                    base.Activate();
                }
            }
        }

        private async void btnRun_Click(object sender, RoutedEventArgs e)
        {
            // Rows with an empty s_script are ignored; malformed JSON throws into the catch.
            if (sender is Button { DataContext: ScriptsModel script } && !string.IsNullOrEmpty(script.s_script))
            {
                try
                {
                    var steps = JsonConvert.DeserializeObject<List<ActionStepsModel>>(script.s_script);
                    // A null or empty step list returns without logging anything.
                    if (steps != null && steps.Count != 0)
                    {
                        logTextBox.Clear();
                        WriteLog("正在执行脚本: " + script.s_name + ResourceStrings.aac(-1623135195));
                        // Cleared before each run so variables from an earlier run do not carry
                        // over.
                        actionExecutor.GlobalVariables.Clear();
                        // Steps run on a thread pool thread; an exception thrown there comes back
                        // through the await into the catch.
                        await Task.Run(() => ExecuteScriptSteps(steps));
                        WriteLog("脚本执行完成");
                    }
                }
                catch (Exception arg2)
                {
                    DarkMessageBox.Show("执行出错: " + arg2.Message, "移动端", MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
        }

        private void SetBusy(bool busy)
        {
            isBusy = busy;
            // Disabling the toolbar, list and rename box blocks new actions; isBusy also makes
            // Window_Closing cancel.
            toolbarPanel.IsEnabled = !busy;
            scriptsListView.IsEnabled = !busy;
            renameBorder.IsEnabled = !busy;
        }

        private void btnVoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: ScriptsModel scriptRecord })
            {
                return;
            }

            // The voice window needs a numeric id; any other id shows a message instead.
            if (int.TryParse(scriptRecord.s_id, out var scriptId))
            {
                new VoiceKeywordWindow(scriptId, scriptRecord.s_name)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                }.ShowDialog();
                return;
            }
            DarkMessageBox.Show(ResourceStrings.aac(-1623135944), "移动端", MessageBoxButton.OK, MessageBoxImage.None);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: ScriptsModel scriptRecord })
            {
                return;
            }

            if (DarkMessageBox.Show(ResourceStrings.aac(-1623135915) + scriptRecord.s_name + ResourceStrings.aac(-1623135874), ResourceStrings.aac(-1623135863), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // A non-numeric id makes Convert.ToInt32 throw, which is caught like a delete
                    // failure.
                    scriptsBll!.Del(Convert.ToInt32(scriptRecord.s_id));
                }
                catch (Exception ex)
                {
                    WriteLog("删除失败：" + ex.Message);
                    DarkMessageBox.Show("删除失败: " + ex.Message, "移动端", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                // Reloads whether or not the delete succeeded, but only after the user confirmed.
                LoadScripts();
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                return;
            }

            if (sender is not Button { DataContext: ScriptsModel scriptRecord })
            {
                return;
            }

            try
            {
                // The bundle is built before the save dialog opens, so a failure here reports an
                // error without asking for a file.
                var bundle = scriptsBll!.CreateScriptExport(scriptRecord);
                var dialog = new SaveFileDialog
                {
                    Title = "导出设备脚本",
                    Filter = "JSON文件|*.json|所有文件|*.*",
                    FileName = ScriptsBLL.GetScriptExportFileName(scriptRecord.s_name)
                };

                if (dialog.ShowDialog() == true)
                {
                    var json = JsonConvert.SerializeObject(bundle, Formatting.Indented);
                    // WriteAllText replaces an existing file at the chosen path.
                    File.WriteAllText(dialog.FileName, json);
                    WriteLog($"已导出脚本 {scriptRecord.s_name}，包含 {bundle.VoiceBindings.Count} 条语音映射");
                    DarkMessageBox.Show("脚本导出成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                WriteLog("导出失败：" + ex.Message);
                DarkMessageBox.Show("导出失败: " + ex.Message, "移动端", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private async void btnImport_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                return;
            }

            var dialog = CreateScriptImportDialog();
            if (dialog.ShowDialog(this) == true)
            {
                // Paths are taken before SetBusy, so the background import works on a fixed array.
                var importedFilePaths = dialog.FileNames;
                SetBusy(true);

                try
                {
                    WriteLog($"开始导入 {importedFilePaths.Length} 个脚本文件");
                    (int, int, int, int) result = await Task.Run(() => scriptsBll!.ImportScriptsFromJsonFiles(importedFilePaths, OverwriteScriptsOnImportConflict));
                    var message = $"{ResourceStrings.aac(-1623135053)}{result.Item1}{ResourceStrings.aac(-1623135034)}{result.Item2}{ResourceStrings.aac(-1623135005)}{result.Item3}{ResourceStrings.aac(-1623134456)}{result.Item4}{ResourceStrings.aac(-1623134447)}";
                    WriteLog($"{ResourceStrings.aac(-1623134358)}{result.Item1}{ResourceStrings.aac(-1623134321)}{result.Item2}{ResourceStrings.aac(-1623134306)}{result.Item3}{ResourceStrings.aac(-1623134295)}{result.Item4}{ResourceStrings.aac(-1623134809)}");
                    // A non-zero fourth count switches the icon to a warning.
                    DarkMessageBox.Show(this, message, ResourceStrings.aac(-1623134280), MessageBoxButton.OK, result.Item4 > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                catch (Exception arg)
                {
                    WriteLog("导入失败：" + arg.Message);
                    DarkMessageBox.Show(this, "导入失败: " + arg.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    // Always clears the busy state and reloads, so imported rows show even when an
                    // exception stopped the import part way.
                    SetBusy(false);
                    LoadScripts();
                }
            }
        }

        private async void btnImportFolder_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                return;
            }

            var dialog = new OpenFolderDialog
            {
                Title = ResourceStrings.aac(-1623133576)
            };
            if (dialog.ShowDialog(this) == true)
            {
                var folderName = dialog.FolderName;
                SetBusy(true);

                try
                {
                    WriteLog(ResourceStrings.aac(-1623133543));
                    (int, int) result = await Task.Run(() => ImportScriptsFromFolder(folderName));
                    // When both counts are zero a single fixed message replaces the counts and
                    // folder path. A non-zero second count gives a warning icon.
                    var message = result.Item1 != 0 || result.Item2 != 0
                        ? $"{ResourceStrings.aac(-1623133474)}{result.Item1}{ResourceStrings.aac(-1623133459)}{result.Item2}{ResourceStrings.aac(-1623133450)}{folderName}{ResourceStrings.aac(-1623134947)}"
                        : ResourceStrings.aac(-1623134896);
                    WriteLog($"{ResourceStrings.aac(-1623134861)}{result.Item1}{ResourceStrings.aac(-1623134828)}{result.Item2}{ResourceStrings.aac(-1623134809)}");
                    DarkMessageBox.Show(this, message, ResourceStrings.aac(-1623134786), MessageBoxButton.OK, result.Item2 > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    WriteLog(ResourceStrings.aac(-1623134781) + ex.Message);
                    DarkMessageBox.Show(this, ResourceStrings.aac(-1623134740) + ex.Message, ResourceStrings.aac(-1623134729), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    SetBusy(false);
                    LoadScripts();
                }
            }
        }

        private static OpenFileDialog CreateScriptImportDialog()
        {
            return new OpenFileDialog
            {
                Title = "导入设备脚本",
                Filter = "JSON文件|*.json|所有文件|*.*",
                Multiselect = true,
                CheckFileExists = true
            };
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (!isBusy)
            {
                return;
            }
            // Cancels the close while an import runs and logs a message instead; once
            // SetBusy(false) runs, the window can close.
            e.Cancel = true;
            WriteLog(ResourceStrings.aac(-1623136036));
        }
    }
}
