/*
 * Runs the prepared macro step list off the UI thread and records its outcome, handles keyboard
 * shortcuts on the step list, and wires placeholder hints to text inputs. A run validates the
 * steps, clears the log and the executor's global variables, minimizes the window, and then
 * executes every step on a worker thread. When the loaded script has an integer id, the result
 * string is saved to the database. Afterwards the window is restored, an error dialog appears for
 * element-location failures, and a notification sound plays.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRix.BLL;
using ObsaRix.Utils;
using CalteTra.Utils;

namespace ObsaRix
{
    public partial class AutoMacroWindow : Window
    {
        #region 执行控制 (Call ActionExecutor)

        /// <summary>
        /// Failed validation or an empty list returns before the log, the variables or the window
        /// state are touched.
        /// </summary>
        private async Task ExecutePreparedTaskAsync(object sender, RoutedEventArgs e)
        {
            if (!ValidateCommentSteps() || !ValidateTaskStructure())
            {
                return;
            }

            if (StepList.Count == 0)
            {
                DarkMessageBox.Show("当前列表为空，没有可执行的步骤！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            LogTextBox.Clear();
            PrintLog("====== 任务开始 ======");

            // Clearing the shared variables here means values set during a previous run are not
            // visible to this one.
            _mActionExecutor.GlobalVariables.Clear();

            this.WindowState = WindowState.Minimized;
            // The awaited 500 ms lets the minimize take effect before the executor starts.
            await Task.Delay(500);

            string runResult = "";

            // runResult is assigned on a thread-pool thread and read only after the await
            // completes, so the UI thread stays responsive during execution.
            await Task.Run(() =>
            {
                runResult = _mActionExecutor.ExecuteFullTask(StepList, 100, true);
            });

            PrintLog("====== 任务结束 ======\r\n");

            if (_currentScriptModel != null && !string.IsNullOrEmpty(_currentScriptModel.s_id))
            {
                int sId;
                // A non-numeric s_id skips the write silently; for example, "12" updates script
                // 12, while "abc" writes nothing and logs nothing.
                if (int.TryParse(_currentScriptModel.s_id, out sId))
                {
                    int row = mScriptsBLL.SetRunResult(sId, runResult);
                    if (row > 0)
                        PrintLog($"[系统] 已将执行结果同步至数据库：{runResult}");
                    else
                        PrintLog($"[系统] 警告：执行结果同步至数据库失败！");
                }
            }
            else
            {
                PrintLog($"[系统] 提示：当前任务为新建状态且未保存，无法将结果记录到数据库。");
            }

            this.WindowState = WindowState.Normal;

            // The ordinal prefix check picks out element-location failures, which are the only
            // results that get a modal dialog.
            if (runResult.StartsWith("窗口元素定位失败", StringComparison.Ordinal))
                DarkMessageBox.Show(this, runResult, "窗口元素定位失败", MessageBoxButton.OK, MessageBoxImage.Error);

            // 播放提示音
            try
            {
                // 使用程序根目录下的 Audio 文件夹中的 ding.wav
                string audioPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "ding.wav");
                // A missing file is only logged, and exceptions from opening or playing the sound
                // are also caught and logged, so playback never breaks the run flow.
                if (File.Exists(audioPath))
                {
                    MediaPlayer player = new MediaPlayer();
                    player.Open(new Uri(audioPath));
                    player.Play();
                }
                else
                {
                    PrintLog($"[系统] 提示：未找到音频文件 ding.wav，无法播放提示音。请将其放在程序根目录下。");
                }
            }
            catch (Exception ex)
            {
                PrintLog("[系统] 播放提示音失败：" + ex.Message);
            }
        }
        #endregion

        private void StepsListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool hasTextBoxFocus = Keyboard.FocusedElement is TextBoxBase || Keyboard.FocusedElement is PasswordBox;
            RoutedUICommand command = GetStepEditCommand(e.Key, Keyboard.Modifiers, hasTextBoxFocus);
            if (command == null)
                return;

            // A recognized shortcut is marked handled even when editing is disallowed, so it never
            // falls through to the list box's default handling.
            e.Handled = true;
            if (!CanEditStepSelection)
                return;

            if (command == ApplicationCommands.Copy)
                StepCopy_Click(sender, e);
            else if (command == ApplicationCommands.Paste)
                StepPaste_Click(sender, e);
            else if (command == ApplicationCommands.Delete)
                StepDelete_Click(sender, e);
            else if (command == ApplicationCommands.SelectAll)
                StepsListBox.SelectAll();
        }

        public struct POINT { public int X; public int Y; }

        private void BindInputPlaceholderBehavior(TextBox input, TextBlock placeholder)
        {
            // Only event handlers are attached, so the placeholder's initial visibility is not set
            // here; gaining focus hides it at once, while losing focus or changing text
            // re-evaluates it.
            void UpdatePlaceholder()
            {
                // 当文本为空 且 未处于键盘焦点中时显示占位符
                placeholder.Visibility = string.IsNullOrEmpty(input.Text) && !input.IsKeyboardFocusWithin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            input.GotKeyboardFocus += (sender, args) => placeholder.Visibility = Visibility.Collapsed;
            input.LostKeyboardFocus += (sender, args) => UpdatePlaceholder();
            input.TextChanged += (sender, args) => UpdatePlaceholder();
        }

    }
}
