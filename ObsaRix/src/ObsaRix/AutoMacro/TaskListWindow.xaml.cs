/*
 * Hosts the task list window: it loads up to 200 saved scripts from the database into a list, and
 * each row lets the user run, edit, rename, delete, export or bind voice commands to a script.
 * Each database operation goes through ScriptsBLL, which is built on the same data helper that is
 * also handed to the script editor. Import and batch export run on the thread pool. While they
 * run, a transfer-busy flag disables the toolbar, the list and the rename panel, and it also
 * cancels attempts to close the window. Log lines from the executor and from background work reach
 * the UI through PrintLog. Column widths are recomputed on load, resize and scrollbar changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObsaRix.BLL;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using Microsoft.Win32;

namespace ObsaRix.AutoMacro
{
    public partial class TaskListWindow : Window
    {
        // ------------------------------------------------------------------ 构造

        private readonly DataHelper20251029 _mDataHelper20251029;
        private CalteTra.BLL.ScriptsBLL mScriptsBLL;
        private CalteTra.DAL.ScriptsDAL mScriptsDAL;
        private CalteTra.DAL.VoiceScriptsDAL mVoiceScriptsDAL;
        private ScriptsModel _mScriptsModelRename;
        /// <summary>
        /// Set only by SetTransferBusy. While true, the import and export handlers return at once
        /// and the Closing handler cancels the close.
        /// </summary>
        private bool _mBooleanTransferBusy;
        /// <summary>
        /// Guards BtnExecuteTask_Click against starting a second run while one is being awaited. It
        /// does not block closing the window.
        /// </summary>
        private bool _mBooleanExecuteBusy;
        private ScrollViewer _mScrollViewerTaskList;
        /// <summary>
        /// Cached width of the operations cell template. It is measured once, because the value 0
        /// means "not yet measured".
        /// </summary>
        private double _mDoubleTaskOperationsDesiredWidth;

        /// <summary>
        /// Builds the data helper on the ObsaRix.db file in the Website folder under the
        /// application base directory, then delegates to the internal constructor.
        /// </summary>
        public TaskListWindow() : this(new DataHelper20251029(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website", "ObsaRix.db"))) { }

        // 任务执行器
        private ActionExecutor _executor = new ActionExecutor();
        /// <summary>
        /// Takes the shared data helper so that the BLL, both DALs and any editor opened from here
        /// all use the same database access object.
        /// </summary>
        internal TaskListWindow(DataHelper20251029 dataHelper)
        {
            ArgumentNullException.ThrowIfNull(dataHelper);
            InitializeComponent();
            _mDataHelper20251029 = dataHelper;
            mScriptsBLL = new ScriptsBLL(dataHelper);
            mScriptsDAL = new ScriptsDAL(dataHelper);
            mVoiceScriptsDAL = new CalteTra.DAL.VoiceScriptsDAL(dataHelper);
            // Only a running import or export blocks closing; a running task execution does not.
            Closing += (_, args) =>
            {
                if (!_mBooleanTransferBusy) return;
                // 导入/导出涉及数据库与文件操作，等待线程返回后再关闭，避免半途退出导致状态不明确。
                args.Cancel = true;
                PrintLog("[系统提示] 脚本正在导入/导出，请等待处理完成后再关闭。");
            };
            // 将执行器的日志输出到 LogTextBox
            _executor.OnLogMessage = PrintLog;

            // Runs in the constructor, so if loading fails a message box appears before the window
            // is shown.
            LoadTaskList();
        }
        private void TaskListWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Example on a 1920x1040 work area: MaxWidth 1888, MinWidth 720, Width min(1040,
            // max(720, 1728)) = 1040, Height min(650, max(440, 832)) = 650, Left 440. The window
            // is then centred on the work area.
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(320, workArea.Width - 32);
            MinWidth = Math.Min(720, MaxWidth);
            Width = Math.Min(1040, Math.Max(MinWidth, workArea.Width * 0.9));
            MaxHeight = Math.Max(280, workArea.Height - 32);
            MinHeight = Math.Min(440, MaxHeight);
            Height = Math.Min(650, Math.Max(MinHeight, workArea.Height * 0.8));
            Left = workArea.Left + (workArea.Width - Width) / 2;
            Top = workArea.Top + (workArea.Height - Height) / 2;
            UpdateTaskColumnWidths();
        }

        private void TaskListWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateTaskColumnWidths();
        }

        private void TaskListView_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Pure scroll offset changes are ignored. Viewport changes, such as a vertical
            // scrollbar appearing and narrowing the viewport, and extent height changes, such as
            // rows being added, do trigger a relayout.
            if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0)
                UpdateTaskColumnWidths();
        }

        private void UpdateTaskColumnWidths()
        {
            if (TaskToolbar != null && TaskToolbarActions != null && TaskToolbar.ActualWidth > 0)
            {
                // Below 760 pixels the action buttons move to a second row spanning both columns,
                // with a 12 pixel gap above. Otherwise they sit beside the toolbar in column 1.
                var compactToolbar = TaskToolbar.ActualWidth < 760;
                Grid.SetRow(TaskToolbarActions, compactToolbar ? 1 : 0);
                Grid.SetColumn(TaskToolbarActions, compactToolbar ? 0 : 1);
                Grid.SetColumnSpan(TaskToolbarActions, compactToolbar ? 2 : 1);
                TaskToolbarActions.Margin = new Thickness(0, compactToolbar ? 12 : 0, 0, 0);
            }

            // The named elements can still be null or unmeasured during early size events, so the
            // method bails out until the list has a real width.
            if (TaskListView == null || TaskNameColumn == null || TaskOperationsColumn == null ||
                TaskListView.ActualWidth <= 0)
                return;

            // The lookup only succeeds once the control template is applied. If it returns null,
            // ??= tries again on the next call, and the width falls back to the list's ActualWidth
            // minus 4.
            _mScrollViewerTaskList ??= FindTaskScrollViewer(TaskListView);
            var availableWidth = _mScrollViewerTaskList?.ViewportWidth ?? 0;
            if (availableWidth <= 0)
                availableWidth = Math.Max(0, TaskListView.ActualWidth - 4);

            var usableWidth = Math.Max(0, availableWidth - 4);
            if (_mDoubleTaskOperationsDesiredWidth <= 0)
            {
                // Instantiates the operations cell template, measures it without limits and adds
                // 12 pixels of padding, so the column fits all its buttons.
                var measured = (FrameworkElement)TaskOperationsColumn.CellTemplate.LoadContent();
                measured.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _mDoubleTaskOperationsDesiredWidth = Math.Ceiling(measured.DesiredSize.Width + 12);
            }

            // Example: with 1000 usable pixels and a 300 pixel operations template, the name
            // column gets min(180, 320) = 180 as its floor, operations stays 300 and name gets
            // 700. With 400 usable pixels the floor is 128, operations shrinks to 272 and name
            // gets 128.
            var minimumNameWidth = Math.Min(180, usableWidth * 0.32);
            var operationsWidth = Math.Min(_mDoubleTaskOperationsDesiredWidth, usableWidth - minimumNameWidth);
            var nameWidth = usableWidth - operationsWidth;

            // A 0.1 pixel tolerance avoids reassigning nearly equal widths, which would cause
            // another layout pass on every scroll or size event.
            if (Math.Abs(TaskOperationsColumn.Width - operationsWidth) > 0.1)
                TaskOperationsColumn.Width = operationsWidth;
            if (Math.Abs(TaskNameColumn.Width - nameWidth) > 0.1)
                TaskNameColumn.Width = nameWidth;
        }

        /// <summary>
        /// Walks the visual tree depth first and returns the first ScrollViewer found, or null if
        /// there is none.
        /// </summary>
        private static ScrollViewer FindTaskScrollViewer(DependencyObject element)
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(element, i);
                if (child is ScrollViewer viewer) return viewer;
                var nested = FindTaskScrollViewer(child);
                if (nested != null) return nested;
            }

            return null;
        }

        /// <summary>
        /// 开始修改任务名称。
        /// </summary>
        private void BtnRenameTask_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row's model is kept in _mScriptsModelRename until EndRename clears it,
            // so the Save button knows which script to rename.
            if (sender is not Button {DataContext: ScriptsModel model}) return;
            _mScriptsModelRename = model;
            RenameTextBox.Text = model.s_name;
            RenameMessage.Text = "名称最多100个字符；Enter保存，Esc取消。";
            RenamePanel.Visibility = Visibility.Visible;
            RenameTextBox.Focus();
            RenameTextBox.SelectAll();
        }

        /// <summary>
        /// 保存修改任务名称。
        /// </summary>
        private void BtnSaveName_Click(object sender, RoutedEventArgs e)
        {
            if (_mScriptsModelRename == null) return;
            try
            {
                // s_id is a string, so a non-numeric id raises an error. The catch below shows
                // that error in the rename panel instead of saving.
                if (!int.TryParse(_mScriptsModelRename.s_id, out var scriptId))
                    throw new InvalidOperationException("任务ID无效，请刷新列表后重试。");
                // Rename returns the name it actually stored, and that value, not the raw text box
                // content, is written back to the model and the editor.
                var normalizedName = mScriptsBLL.Rename(scriptId, RenameTextBox.Text);
                _mScriptsModelRename.s_name = normalizedName;
                // 如果此时任务正在编辑器中打开，需同步命令词和当前标题
                if (Owner is AutoMacroWindow ownerWindow)
                    ownerWindow.RefreshTaskName(scriptId, normalizedName);
                EndRename();
                LoadTaskList();
                PrintLog($"[系统提示] 任务名称已修改为：{normalizedName}");
            }
            catch (Exception ex)
            {
                // On failure the panel stays open with the error message and the focus goes back
                // to the text box, so the user can correct the name and retry.
                RenameMessage.Text = "保存失败：" + ex.Message;
                PrintLog("[错误] 修改任务名称失败：" + ex.Message);
                RenameTextBox.Focus();
            }
        }

        /// <summary>
        /// 取消修改任务名称。
        /// </summary>
        private void BtnCancelName_Click(object sender, RoutedEventArgs e)
        {
            EndRename();
        }

        /// <summary>
        /// 改名输入框中按 Enter 保存，按 Esc 取消。
        /// </summary>
        private void RenameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Marking the key handled stops Enter from reaching other handlers. The save
                // handler is reused with this key event as its arguments.
                BtnSaveName_Click(sender, e);
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                EndRename();
            }
        }

        /// <summary>
        /// 结束任务改名编辑状态并隐藏改名面板。
        /// </summary>
        private void EndRename()
        {
            RenamePanel.Visibility = Visibility.Collapsed;
            _mScriptsModelRename = null;
            RenameTextBox.Clear();
            RenameMessage.Text = "";
        }

        /// <summary>向日志框追加一行带时间的日志。</summary>
        /// <param name="message">日志内容</param>
        private void PrintLog(string message)
        {
            // Invoke runs the append on the UI thread. It is needed because the executor, import
            // and export all call PrintLog from thread pool threads.
            Dispatcher.Invoke(() =>
            {
                LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
                LogTextBox.ScrollToEnd();
            });
        }

        // ------------------------------------------------------------------ 任务列表

        /// <summary>加载任务列表。</summary>
        private void LoadTaskList()
        {
            try
            {
                // Only the first page of 200 scripts is requested, so any further scripts are not
                // listed.
                var request = new ScriptsRequest
                {
                    PageSize = 200,
                    PageIndex = 1
                };
                var data = mScriptsBLL.GetList(request);
                TaskListView.ItemsSource = data.Data;
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("加载列表失败: " + ex.Message);
            }
        }

        /// <summary>执行所选任务。</summary>
        /// <param name="e">e</param>
        /// <param name="sender">发送方对象</param>
        private async void BtnExecuteTask_Click(object sender, RoutedEventArgs e)
        {
            if (_mBooleanExecuteBusy) return;
            if (sender is Button btn && btn.DataContext is ScriptsModel script)
            {
                // Rows without script JSON, and scripts whose JSON yields no steps, are ignored
                // without any message.
                if (string.IsNullOrEmpty(script.s_script)) return;

                try
                {
                    // JSON -> List<ActionStepsModel>
                    var stepList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ActionStepsModel>>(script.s_script);
                    if (stepList == null || stepList.Count == 0) return;

                    // The busy flag is set only after the steps parse, and the finally block
                    // clears it again on every path.
                    _mBooleanExecuteBusy = true;
                    LogTextBox.Clear();
                    PrintLog($"====== 开始执行任务：{script.s_name} ======");

                    // 重置变量
                    _executor.GlobalVariables.Clear();

                    // Runs on the thread pool so the window stays responsive. Any exception thrown
                    // during execution also ends up in the catch below.
                    await Task.Run(() => _executor.ExecuteFullTask(stepList, 100, false));

                    PrintLog("====== 任务执行结束 ======\r\n");
                }
                catch (Exception ex)
                {
                    DarkMessageBox.Show("解析任务脚本失败：" + ex.Message);
                }
                finally
                {
                    _mBooleanExecuteBusy = false;
                }
            }
        }

        /// <summary>
        /// 进入脚本编辑器新建脚本。
        /// </summary>
        private void BtnAddScript_Click(object sender, RoutedEventArgs e)
        {
            OpenScriptEditor(null);
        }

        /// <summary>
        /// 编辑任务。
        /// </summary>
        private void BtnEditTask_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: ScriptsModel script })
                OpenScriptEditor(script);
        }


        /// <summary>打开脚本编辑器，关闭后刷新列表。</summary>
        /// <param name="script">脚本</param>
        private void OpenScriptEditor(ScriptsModel script)
        {
            try
            {
                // The editor shares this window's data helper and is owner-centred. ShowDialog
                // blocks until it closes.
                var editor = new AutoMacroWindow(_mDataHelper20251029)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                if (script != null)
                    editor.LoadTaskForEditing(script);
                editor.ShowDialog();
            }
            catch (Exception ex)
            {
                PrintLog("[错误] 打开脚本编辑器失败：" + ex.Message);
                DarkMessageBox.Show(this, "无法打开脚本编辑窗口，请重试。", "脚本编辑",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs even if opening the editor failed. The list is reloaded to pick up edits,
                // but only while this window is still visible and the dispatcher is not shutting
                // down.
                if (IsVisible && !Dispatcher.HasShutdownStarted)
                {
                    LoadTaskList();
                    Activate();
                }
            }
        }

        /// <summary>
        /// 批量导出任务。
        /// </summary>
        private async void BtnBatchExportTasks_Click(object sender, RoutedEventArgs e)
        {
            if (_mBooleanTransferBusy) return;
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "选择脚本批量导出的文件夹"
            };
            if (dialog.ShowDialog(this) != true) return;

            var directory = dialog.FolderName;
            // Disabling the UI here and clearing the flag in finally keeps the window locked for
            // exactly the length of the background export.
            SetTransferBusy(true);
            try
            {
                PrintLog("[系统提示] 开始批量导出，每个脚本保存为独立JSON文件。");
                // PrintLog is passed as the progress callback, so per-file messages from the
                // background export appear in the log box.
                var result = await Task.Run(() => mScriptsBLL.ExportScriptsToFolder(directory, PrintLog));
                // Zero exported and zero failed is taken to mean there were no tasks to export.
                var detail = result.Exported == 0 && result.Failed == 0
                    ? "当前没有可导出的任务。"
                    : $"成功导出：{result.Exported} 个文件\n失败：{result.Failed} 个\n\n保存位置：{directory}\n同名文件已自动编号，未覆盖已有文件；失败详情请查看下方日志。";
                PrintLog($"[系统提示] 批量导出完成：成功{result.Exported}，失败{result.Failed}。");
                DarkMessageBox.Show(this, detail, "批量导出结果",
                    MessageBoxButton.OK, result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                PrintLog("[错误] 批量导出失败：" + ex.Message);
                DarkMessageBox.Show(this, "批量导出失败：" + ex.Message, "导出失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetTransferBusy(false);
            }
        }

        /// <summary>
        /// Toggles the transfer flag together with the enabled state of the toolbar actions, the
        /// list and the rename panel, so the flag and the UI stay in step.
        /// </summary>
        private void SetTransferBusy(bool busy)
        {
            _mBooleanTransferBusy = busy;
            TaskToolbarActions.IsEnabled = !busy;
            TaskListView.IsEnabled = !busy;
            RenamePanel.IsEnabled = !busy;
        }

        /// <summary>
        /// 绑定语音脚本。
        /// </summary>
        private void BtnOpenVoiceAssistant_Click(object sender, RoutedEventArgs e)
        {
            // The voice binding window needs a numeric script id. If s_id does not parse, an error
            // box is shown and no window opens.
            if (sender is Button { DataContext: ScriptsModel model })
            {
                // model.s_id 是字符串类型，需要转为 int
                if (int.TryParse(model.s_id, out int scriptId))
                {
                    // 弹出 VoskTestWindow 窗口，并把点击的脚本 ID 和名称传过去
                    var voiceWin = new VoskTestWindow(scriptId, model.s_name)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    voiceWin.ShowDialog();
                }
                else
                {
                    DarkMessageBox.Show("获取脚本ID失败，无法进行语音绑定！", "错误");
                }
            }
        }

        /// <summary>确认后删除所选任务。</summary>
        /// <param name="e">e</param>
        /// <param name="sender">发送方对象</param>
        private void BtnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: ScriptsModel model })
            {
                if (DarkMessageBox.Show($"确定要删除任务【{model.s_name}】吗？", "删除确认",
                                     MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Deletes by the converted id only after the user confirms with Yes, then
                    // reloads the list from the database.
                    mScriptsBLL.Del(Convert.ToInt32(model.s_id));
                    LoadTaskList();
                }
            }
        }

        /// <summary>导出单个任务及其语音配置。</summary>
        /// <param name="e">e</param>
        /// <param name="sender">发送方对象</param>
        private void BtnExportTask_Click(object sender, RoutedEventArgs e)
        {
            // Single export runs on the UI thread. The export data is built before the save dialog
            // opens, so a failure there is reported before any file is chosen.
            if (_mBooleanTransferBusy) return;
            if (sender is Button { DataContext: ScriptsModel model })
            {
                try
                {
                    var exportData = mScriptsBLL.CreateScriptExport(model);

                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "导出单任务及语音配置",
                        Filter = "JSON 文件 (*.json)|*.json",
                        FileName = CalteTra.BLL.ScriptsBLL.GetScriptExportFileName(model.s_name)
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(exportData, Newtonsoft.Json.Formatting.Indented);
                        // File.WriteAllText replaces any existing file at the chosen path. The log
                        // line then counts the voice bindings included.
                        File.WriteAllText(dialog.FileName, json);
                        PrintLog($"[系统提示] 任务【{model.s_name}】导出成功，包含 {exportData.VoiceBindings.Count} 条语音指令。");
                        DarkMessageBox.Show("任务导出成功！", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    PrintLog("[错误] 导出失败: " + ex.Message);
                    DarkMessageBox.Show("导出失败：" + ex.Message, "错误");
                }
            }
        }
        /// <summary>
        /// 导入任务。
        /// </summary>
        private async void BtnImportTask_Click(object sender, RoutedEventArgs e)
        {
            if (_mBooleanTransferBusy) return;
            var dialog = CreateScriptImportDialog();

            if (dialog.ShowDialog(this) != true) return;

            var selectedFiles = dialog.FileNames;
            SetTransferBusy(true);
            try
            {
                PrintLog($"[系统提示] 开始处理{selectedFiles.Length}个脚本文件。");
                // ImportScriptFiles handles each selected file and reports successes,
                // duplicate-name skips, restored voice bindings and failed files, which are all
                // shown in the summary.
                var result = await Task.Run(() => mScriptsBLL.ImportScriptFiles(selectedFiles, PrintLog));
                var detail = $"成功导入任务：{result.Success} 个\n同名跳过任务：{result.DuplicateSkipped} 个\n恢复语音绑定：{result.VoiceBindings} 条\n失败文件：{result.Failed} 个\n\n同名任务未覆盖；失败文件不影响其他文件，请查看下方日志。";
                PrintLog($"[系统提示] 导入完成：成功{result.Success}，重复跳过{result.DuplicateSkipped}，语音{result.VoiceBindings}，失败文件{result.Failed}。");
                DarkMessageBox.Show(this, detail, "导入结果",
                    MessageBoxButton.OK,
                    result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                PrintLog("[错误] 导入失败：" + ex.Message);
                DarkMessageBox.Show(this, "导入失败：" + ex.Message, "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetTransferBusy(false);
                // The list is reloaded even if the import threw, so any scripts imported before
                // the failure still appear.
                LoadTaskList();
            }
        }

        /// <summary>创建脚本导入用的多选文件对话框。</summary>
        /// <returns>配置好的文件对话框。</returns>
        private static OpenFileDialog CreateScriptImportDialog()
        {
            // Multiselect lets one import handle several JSON files. CheckFileExists rejects names
            // typed for files that do not exist.
            return new OpenFileDialog
            {
                Title = "选择要导入的脚本文件（可多选）",
                Filter = "JSON 文件 (*.json)|*.json",
                Multiselect = true,
                CheckFileExists = true
            };
        }
    }
}
