/*
 * Shows the macro scripts stored in a SQLite file and lets the user run, edit, delete, export and
 * import them. Export and import also carry each script's voice bindings. The constructor builds
 * one data helper that the scripts BLL and both DALs share, then fills the list. A run parses the
 * script's JSON steps and hands them to the shared ActionExecutor on a worker task, with
 * `_mBooleanExecuteBusy` blocking overlapping runs. Export writes a FullExportModel to JSON.
 * Import reads one back, skips names that already exist, and re-links each voice binding from its
 * exported script id to the newly inserted row's id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObsaRix.BLL;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace ObsaRix.AutoMacro
{
    public partial class TaskListWindow : Window
    {
        // 引入设计师脚本同款的底层编译引擎
        private ObsaRix.BLL.ActionExecutor _executor = new ObsaRix.BLL.ActionExecutor();
        /// <summary>
        /// Guards against a second run starting while one is in progress. It is read and written
        /// only on the UI thread, because the async click handler resumes on the dispatcher after
        /// its await.
        /// </summary>
        private bool _mBooleanExecuteBusy;
        private CalteTra.BLL.ScriptsBLL mScriptsBLL;
        private CalteTra.DAL.ScriptsDAL mScriptsDAL; // ✨ 新增：数据获取 DAL
        private VoiceScriptsDAL mVoiceScriptsDAL;         // ✨ 新增：语音绑定 DAL

        public TaskListWindow()
        {
            InitializeComponent();
            // Although it is named as a connection string, the value is a file path: the
            // application folder's Website subfolder plus ObsaRix.db.
            string connStr = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Website") + "\\" + "ObsaRix" + ".db";
            // A single helper instance backs the scripts BLL, the scripts DAL and the voice DAL,
            // so all three work against the same database file.
            var mSqliteHelper = new CalteTra.DAL.DataHelper20251029(connStr);
            mScriptsBLL = new CalteTra.BLL.ScriptsBLL(mSqliteHelper);
            mScriptsDAL = new CalteTra.DAL.ScriptsDAL(mSqliteHelper);
            mVoiceScriptsDAL = new VoiceScriptsDAL(mSqliteHelper);

            // 绑定日志打印
            _executor.OnLogMessage = PrintLog;

            // This must stay after the data objects are created, since LoadTaskList uses
            // mScriptsBLL.
            LoadTaskList();
        }

        private void PrintLog(string message)
        {
            // Invoke is synchronous, so a caller on the executor's worker thread waits until the
            // line is appended. A call already on the UI thread runs directly, so the method is
            // usable from both.
            Dispatcher.Invoke(() =>
            {
                LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
                LogTextBox.ScrollToEnd();
            });
        }

        private void LoadTaskList()
        {
            try
            {
                // ✨ 使用较大的 PageSize (200)，模拟无翻页限制
                var request = new ScriptsRequest { PageSize = 200, PageIndex = 1 };
                // Only page 1 with a page size of 200 is requested; this list view does not fetch
                // any later pages.
                var response = mScriptsBLL.GetList(request);
                // Each row's buttons get their ScriptsModel as DataContext, which is how every
                // handler below finds its task.
                TaskListView.ItemsSource = response.Data;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载列表失败: {ex.Message}");
            }
        }

        #region 列表操作事件

        // ✨ 执行该任务
        private async void BtnExecuteTask_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that arrive while a run is active are ignored rather than queued.
            if (_mBooleanExecuteBusy) return;
            if ((sender as Button)?.DataContext is ScriptsModel task)
            {
                if (string.IsNullOrEmpty(task.s_script)) return;

                // ✨ 尝试反序列化脚本并执行
                List<CalteTra.Model.ActionStepsModel> stepList;
                try
                {
                    // The stored script is a JSON array of steps. Exceptions raised inside
                    // ExecuteFullTask are rethrown by the await and also reach this try's catch,
                    // so they appear under the same parse-failure message.
                    stepList = JsonConvert.DeserializeObject<List<CalteTra.Model.ActionStepsModel>>(task.s_script);
                    // Returning here skips setting the flag; the finally still runs and leaves it
                    // false.
                    if (stepList == null || stepList.Count == 0) return;

                    _mBooleanExecuteBusy = true;
                    LogTextBox.Clear();
                    PrintLog($"====== 开始执行任务：{task.s_name} ======");

                    // Clearing before each run stops variables set by a previous task from being
                    // seen by this one.
                    _executor.GlobalVariables.Clear();

                    // ✨ 使用 Task.Run 确保高速连续操作时不会卡死 UI 界面
                    await Task.Run(() =>
                    {
                        // 调用全局引擎执行脚本 (传入100ms步长)
                        _executor.ExecuteFullTask(stepList, 100);
                    });

                    PrintLog($"====== 任务执行结束 ======\r\n");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"解析任务脚本失败：{ex.Message}");
                }
                finally
                {
                    // Reset in finally so that a failed parse or run still frees the window for
                    // the next execution.
                    _mBooleanExecuteBusy = false;
                }
            }
        }

        // ✨ 编辑该任务（返回主界面并载入）
        private void BtnEditTask_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is ScriptsModel task)
            {
                // Editing works only when the window that opened this list set itself as Owner and
                // is an AutoMacroWindow; otherwise an error is shown and the list stays open.
                if (this.Owner is AutoMacroWindow mainWindow)
                {
                    // 1. 通知主窗口加载数据
                    mainWindow.LoadTaskForEditing(task);

                    // 2. 彻底调用 Close 关闭当前的列表弹窗
                    this.Close();
                }
                else
                {
                    MessageBox.Show("无法定位主编辑窗口，请确保列表是从编辑界面打开的！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }


        // ✨ 全量备份导出：将所有任务及其绑定的语音指令打包导出
        private void BtnExportAllTasks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike LoadTaskList, this uses the DAL's unpaged GetList, so the backup covers
                // every row that call returns.
                var allScripts = mScriptsDAL.GetList();
                if (allScripts == null || allScripts.Count == 0)
                {
                    MessageBox.Show("当前没有任何任务可以导出！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var fullExport = new FullExportModel();
                fullExport.Scripts = allScripts;

                foreach (var script in allScripts)
                {
                    // A script whose s_id does not parse as an int is still exported, just without
                    // voice bindings.
                    if (int.TryParse(script.s_id, out int sid))
                    {
                        var vs = mVoiceScriptsDAL.GetList(sid);
                        if (vs != null && vs.Count > 0)
                        {
                            fullExport.VoiceBindings.AddRange(vs);
                        }
                    }
                }

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "导出所有任务及其语音配置",
                    Filter = "JSON 文件 (*.json)|*.json",
                    FileName = $"ObsaRix_全量任务备份_{DateTime.Now:yyyyMMdd_HHmm}.json"
                };

                // ShowDialog returns a nullable bool; Cancel gives false, so nothing is written
                // and no message appears.
                if (sfd.ShowDialog() == true)
                {
                    string json = JsonConvert.SerializeObject(fullExport, Formatting.Indented);
                    // WriteAllText replaces any existing file at the chosen path.
                    System.IO.File.WriteAllText(sfd.FileName, json);

                    PrintLog($"[系统提示] 成功导出全量备份：共 {allScripts.Count} 个脚本任务，{fullExport.VoiceBindings.Count} 个语音绑定指令。");
                    MessageBox.Show("全量备份导出成功！\n请妥善保管您的备份文件。", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                PrintLog($"[错误] 导出全部任务失败：{ex.Message}");
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 打开设计师配置的语音指令小助手
        private void BtnOpenVoiceAssistant_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is ScriptsModel selectedScript)
            {
                // Voice bindings are keyed by an integer script id, so a non-numeric s_id cannot
                // be bound.
                if (int.TryParse(selectedScript.s_id, out int scriptId))
                {
                    // 将脚本ID和名称传给小助手窗口
                    var voiceWindow = new VoskTestWindow(scriptId, selectedScript.s_name)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    // The voice window is modal and owned by this list, so the list is blocked
                    // until it closes.
                    voiceWindow.ShowDialog();
                }
                else
                {
                    MessageBox.Show("获取脚本ID失败，无法进行语音绑定！", "错误");
                }
            }
        }


        // ✨ 删除该任务
        private void BtnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is ScriptsModel task)
            {
                if (MessageBox.Show($"确定要删除任务【{task.s_name}】吗？", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The string id is converted to int for the delete. The list is then reloaded
                    // so the removed row disappears.
                    mScriptsBLL.Del(Convert.ToInt32(task.s_id));
                    LoadTaskList(); // 删除后强制刷新UI
                }
            }
        }

        // ✨ 单任务导出：把脚本及其配置的语音一起导出
        private void BtnExportTask_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is ScriptsModel task)
            {
                try
                {
                    var fullExport = new FullExportModel();
                    // The file uses the same FullExportModel shape as the full backup, holding one
                    // script, so the import handler reads both kinds of file the same way.
                    fullExport.Scripts.Add(task);

                    // 查出该脚本绑定的语音指令
                    if (int.TryParse(task.s_id, out int sid))
                    {
                        var vs = mVoiceScriptsDAL.GetList(sid);
                        if (vs != null && vs.Count > 0)
                        {
                            fullExport.VoiceBindings.AddRange(vs);
                        }
                    }

                    var sfd = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "导出单任务及语音配置",
                        Filter = "JSON 文件 (*.json)|*.json",
                        FileName = $"ObsaRix_单任务备份_{task.s_name}_{DateTime.Now:yyyyMMdd_HHmm}.json"
                    };

                    // Cancelling the dialog leaves nothing written and nothing logged.
                    if (sfd.ShowDialog() == true)
                    {
                        string json = JsonConvert.SerializeObject(fullExport, Formatting.Indented);
                        System.IO.File.WriteAllText(sfd.FileName, json);

                        PrintLog($"[系统提示] 任务【{task.s_name}】导出成功，包含 {fullExport.VoiceBindings.Count} 条语音指令。");
                        MessageBox.Show("任务导出成功！", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    PrintLog($"[错误] 导出失败: {ex.Message}");
                    MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ✨ 导入任务 (防撞名、重名跳过、恢复语音指令)
        private void BtnImportTask_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择要导入的任务备份文件 (*.json)",
                    Filter = "JSON 文件 (*.json)|*.json"
                };

                if (ofd.ShowDialog() == true)
                {
                    string json = System.IO.File.ReadAllText(ofd.FileName);
                    // This name snapshot is taken once, before the loop. Scripts inserted during
                    // this import are not added to it, so the duplicate check compares only
                    // against rows present beforehand.
                    var existingScripts = mScriptsDAL.GetList() ?? new List<ScriptsModel>();
                    int successCount = 0;
                    int skipCount = 0;
                    int voiceSuccessCount = 0;

                    // ✨ 尝试解析为全量备份，如果解析失败可能是老版本的单体 ScriptsModel 备份
                    FullExportModel fullImport = null;
                    // A failed parse is swallowed and leaves fullImport null, which falls through
                    // to the single-script attempt below.
                    try { fullImport = JsonConvert.DeserializeObject<FullExportModel>(json); } catch { }

                    // A file holding one bare script object has no Scripts property. Its Scripts
                    // list stays as constructed and empty, so the count check routes it to the
                    // single-script path.
                    if (fullImport == null || fullImport.Scripts == null || fullImport.Scripts.Count == 0)
                    {
                        // This second parse has no inner try, so malformed JSON ends in the outer
                        // catch with the file-damaged message.
                        var singleScript = JsonConvert.DeserializeObject<ScriptsModel>(json);
                        if (singleScript != null && !string.IsNullOrEmpty(singleScript.s_script))
                        {
                            fullImport = new FullExportModel();
                            fullImport.Scripts.Add(singleScript);
                        }
                    }

                    if (fullImport != null && fullImport.Scripts != null && fullImport.Scripts.Count > 0)
                    {
                        foreach (var newScript in fullImport.Scripts)
                        {
                            // Names are compared with ==, which is exact and case-sensitive; any
                            // match counts as a duplicate and the script is skipped.
                            if (existingScripts.Any(x => x.s_name == newScript.s_name))
                            {
                                skipCount++; continue;
                            }

                            // The exported id is kept only to find this script's bindings in the
                            // file. It is cleared before Insert, and the new id is read back by
                            // name afterwards.
                            string originalScriptId = newScript.s_id;
                            newScript.s_id = null;
                            newScript.s_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                            if (mScriptsBLL.Insert(newScript) > 0)
                            {
                                successCount++;

                                // The new row is found again by name. The skip check above keeps
                                // this name from matching a row that existed before the import.
                                var inserted = mScriptsDAL.GetModel(newScript.s_name);
                                if (inserted != null && int.TryParse(inserted.s_id, out int newSid))
                                {
                                    if (fullImport.VoiceBindings != null)
                                    {
                                        // For example, a script exported with s_id "7" takes every
                                        // binding whose vs_script_id is 7. Those bindings are
                                        // removed from the pool so none is inserted twice, then
                                        // rewritten to point at the new row's id, say 15.
                                        var bindingsToInsert = fullImport.VoiceBindings.Where(v => v.vs_script_id.ToString() == originalScriptId).ToList();
                                        fullImport.VoiceBindings.RemoveAll(v => bindingsToInsert.Contains(v));
                                        foreach (var vs in bindingsToInsert)
                                        {
                                            vs.vs_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                            vs.vs_script_id = Convert.ToInt32(inserted.s_id);
                                            if (mVoiceScriptsDAL.Insert(vs) > 0)
                                            {
                                                voiceSuccessCount++;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        PrintLog($"[系统提示] 导入完成: 成功 {successCount} 个，跳过重复 {skipCount} 个，恢复语音 {voiceSuccessCount} 条。");
                        MessageBox.Show($"备份导入处理完毕！\n\n成功导入任务：{successCount} 个\n跳过重复任务：{skipCount} 个\n恢复语音指令：{voiceSuccessCount} 条", "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The list is reloaded so newly imported scripts appear without reopening
                        // the window.
                        LoadTaskList();
                    }
                    else
                    {
                        MessageBox.Show("导入失败：文件内容无法解析，或不包含任何有效任务。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                PrintLog($"[错误] 文件解析失败: {ex.Message}");
                MessageBox.Show($"文件解析失败，请检查文件是否损坏。\n\n具体错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
