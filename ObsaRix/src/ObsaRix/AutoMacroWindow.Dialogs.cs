/*
 * Collects step input through overlay panels and turns it into automation steps in StepList, the
 * window's editable list of ActionStepsModel items, which also handles reordering, saving and
 * running. Key capture, key combo, loop count, software condition and variable dialogs insert
 * steps with InsertNewStep or pass JSON to CommitKeyboardCapture; loops and software conditions
 * add a start step plus a BlockEnd step. The flags _mBooleanWaitingForKey and
 * _mBooleanWaitingForKeyCombo decide which capture path records keys. Drag and drop reorders steps
 * and restores the old order when AutomationBlockStructure.Validate rejects the result. Save and
 * execute go through WithPreparedCommentAudioAsync, which validates, locks the window through
 * _mBooleanTaskOperationBusy, prepares comment audio from a snapshot and only then runs the
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaRix.BLL;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace ObsaRix
{
    /// <summary>
    /// AutoMacroWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AutoMacroWindow : Window
    {
        /// <summary>
        /// Receives a virtual-key code and display name from the keyboard capture and queues the
        /// work on the window's dispatcher, so the list and text block are touched on the UI thread
        /// whatever thread calls it.
        /// </summary>
        private void RecordComboKeyFromHook(int virtualKey, string keyName)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Keys arriving outside combo capture are dropped, and at most three keys are
                // kept; together with the two-key minimum at confirm, a combo always has two or
                // three keys.
                if (!_mBooleanWaitingForKeyCombo || _mListRecordedComboKeys.Count >= 3)
                    return;

                // A key already in the list is ignored, so holding it down or pressing it twice
                // adds it once: Ctrl, Ctrl, C records only Ctrl and C.
                if (_mListRecordedComboKeys.Any(key => Convert.ToInt32(key["Key"]) == virtualKey))
                    return;

                _mListRecordedComboKeys.Add(new Dictionary<string, object>
                {
                    ["Key"] = virtualKey,
                    ["KeyName"] = keyName
                });
                // Keys are shown in press order joined by " + ", marking them as pressed together.
                RecordedComboKeysText.Text = string.Join(" + ", _mListRecordedComboKeys.Select(key => key["KeyName"].ToString()));
            }));
        }

        /// <summary>
        /// The handler runs at window level before focused controls see the key; while a save or
        /// run is being prepared every key is swallowed so nothing can change the steps.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_mBooleanTaskOperationBusy)
            {
                e.Handled = true;
                return;
            }

            if (_mBooleanWaitingForKey)
            {
                // Marked handled so a recorded key cannot also click a focused button or type into
                // a box.
                e.Handled = true;

                // Auto-repeat is skipped so a held key is recorded once, but separate presses of
                // the same key are kept, so A, A records two entries.
                if (e.IsRepeat)
                    return;

                // 获取实际按键，正确处理 Alt 组合键和死键
                Key actualKey = e.Key;
                // WPF reports some keys wrapped as ImeProcessed, System (Alt combinations and F10)
                // or DeadCharProcessed; the real key is taken from the matching property.
                if (actualKey == Key.ImeProcessed)
                    actualKey = e.ImeProcessedKey;
                else if (actualKey == Key.System)
                    actualKey = e.SystemKey;
                else if (actualKey == Key.DeadCharProcessed)
                    actualKey = e.DeadCharProcessedKey;

                // If unwrapping still yields Key.None there is nothing usable to record.
                if (actualKey == Key.None)
                    return;

                // 即使具体按下的是 LeftAlt 等，也映射标准的 Key 枚举值 (如 164)
                int vKey = KeyInterop.VirtualKeyFromKey(actualKey);
                // Entries share the Key/KeyName dictionary shape used by combo capture, with Key
                // holding the Win32 virtual-key code from KeyInterop.
                _mListRecordedKeys.Add(new Dictionary<string, object>
                {
                    ["Key"] = vKey,
                    ["KeyName"] = actualKey.ToString()
                });
                // The ", " separator shows a sequence of presses, unlike the " + " used for
                // combos.
                RecordedKeysText.Text = string.Join(", ", _mListRecordedKeys.Select(key => key["KeyName"].ToString()));
            }
        }
        private void BtnCancelConditionInput_Click(object sender, RoutedEventArgs e)
        {
            CloseSoftwareConditionInput();
        }

        /// <summary>
        /// 增加软件判断
        /// </summary>
        private void BtnConfirmConditionInput_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same CanEditStepSelection guard as drag and drop, so a condition is not
            // added while steps can't be edited.
            if (!CanEditStepSelection)
                return;

            // The combo box text is used, so a typed name is accepted as well as a picked one.
            string softwareName = ConditionSoftwareComboBox.Text.Trim(); ;
            if (string.IsNullOrEmpty(softwareName))
            {
                DarkMessageBox.Show("软件名称不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                ConditionSoftwareComboBox.Focus();
                return;
            }

            // The overlay is closed in both cases; when ApplySoftwareConditionEdit returns true
            // nothing new is inserted, otherwise a new conditional block is added.
            bool applied = ApplySoftwareConditionEdit(softwareName);
            CloseSoftwareConditionInput();
            if (applied)
                return;

            // 1. 插入如果活动窗口开头节点
            string jsonStart = JsonConvert.SerializeObject(new
            {
                TargetSoftware = softwareName
            });
            // The start step carries {"TargetSoftware": name}; a BlockEnd with empty parameters is
            // inserted right after it so the block is closed.
            InsertNewStep(new ActionStepsModel { as_type = "IfActiveWindowStart", as_user_params = jsonStart });

            // 3. 自动生成并插入结束区段节点
            InsertNewStep(new ActionStepsModel { as_type = "BlockEnd", as_user_params = "{ }" });
        }

        /// <summary>
        /// 限制循环次数输入框只能输入数字
        /// </summary>
        private void LoopCountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any composition holding a non-digit is blocked; the confirm handler still parses and
            // range-checks, so text that reaches the box another way is caught there.
            e.Handled = !e.Text.All(char.IsDigit);
        }
        private void BtnCancelLoopInput_Click(object sender, RoutedEventArgs e)
        {
            LoopInputOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 循环输入确认逻辑
        /// </summary>
        private void BtnConfirmLoopInput_Click(object sender, RoutedEventArgs e)
        {
            // TryParse fails on empty text or values beyond int range, and the range check then
            // allows 1 to 100000: "0" is rejected, "250" becomes LoopCount 250.
            if (!int.TryParse(LoopCountTextBox.Text, out int count) || count < 1 || count > 100000)
            {
                DarkMessageBox.Show(this, $"循环次数必须是 1 至 {100000} 之间的整数。",
                    "for 循环", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoopCountTextBox.Focus();
                LoopCountTextBox.SelectAll();
                return;
            }

            // The overlay is hidden only after the count is valid; on failure it stays open with
            // the text selected.
            LoopInputOverlay.Visibility = Visibility.Collapsed;

            // 1. 创建并插入 LoopStart 节点
            var loopStartModel = new ActionStepsModel
            {
                as_type = "LoopStart",
                as_user_params = new JObject { ["LoopCount"] = count }.ToString(Newtonsoft.Json.Formatting.None)
            };
            // LoopStart params are compact JSON such as {"LoopCount":250}, and the BlockEnd
            // inserted next closes the loop body.
            InsertNewStep(loopStartModel);

            // 3. 自动生成并插入结束区段节点
            var loopEndModel = new ActionStepsModel
            {
                as_type = "BlockEnd",
                as_user_params = "{ }"
            };
            InsertNewStep(loopEndModel);
        }

        /// <summary>
        /// 取消按键录制
        /// </summary>
        private void BtnCancelKeyCapture_Click(object sender, RoutedEventArgs e)
        {
            // The capture flag is cleared first so Window_PreviewKeyDown stops recording, and the
            // editing target is dropped so the next capture starts as a new step.
            _mBooleanWaitingForKey = false;
            _mActionStepsModelKeyboardEditing = null;
            KeyCaptureOverlay.Visibility = Visibility.Collapsed;
            _mListRecordedKeys.Clear();
        }

        /// <summary>
        /// 确认按键录制
        /// </summary>
        private void BtnConfirmKeyCapture_Click(object sender, RoutedEventArgs e)
        {
            // Capture ends before anything is committed; with no recorded keys the overlay closes
            // without creating or changing a step.
            _mBooleanWaitingForKey = false;
            KeyCaptureOverlay.Visibility = Visibility.Collapsed;

            if (_mListRecordedKeys.Count > 0)
            {
                // The keys are serialized as a JSON array of {Key, KeyName} objects and committed
                // as a KeyPress step.
                string serializedJson = JsonConvert.SerializeObject(_mListRecordedKeys);
                CommitKeyboardCapture("KeyPress", serializedJson);
            }
            // The editing target is cleared only after the commit call, so it is still set while
            // CommitKeyboardCapture runs.
            _mActionStepsModelKeyboardEditing = null;
            _mListRecordedKeys.Clear();
        }

        private void BtnResetKeyCombo_Click(object sender, RoutedEventArgs e)
        {
            // Capture is stopped around the clear and restarted, and focus returns to the window,
            // because clicking the button took it.
            _mAutoMacroKeyboardCapture.Stop();
            _mListRecordedComboKeys.Clear();
            RecordedComboKeysText.Text = "等待组合键输入...";
            _mAutoMacroKeyboardCapture.Start();
            Focus();
        }

        private void BtnCancelKeyCombo_Click(object sender, RoutedEventArgs e)
        {
            // The flag, editing target and capture are all reset so a later combo dialog starts
            // empty and as a new step.
            _mBooleanWaitingForKeyCombo = false;
            _mActionStepsModelKeyboardEditing = null;
            _mAutoMacroKeyboardCapture.Stop();
            KeyComboCaptureOverlay.Visibility = Visibility.Collapsed;
            _mListRecordedComboKeys.Clear();
        }

        private void BtnConfirmKeyCombo_Click(object sender, RoutedEventArgs e)
        {
            // With fewer than two keys the overlay stays open and capture keeps running, so the
            // user can add more keys.
            if (_mListRecordedComboKeys.Count < 2)
            {
                DarkMessageBox.Show("至少需要两个键", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                Focus();
                return;
            }

            _mBooleanWaitingForKeyCombo = false;
            _mAutoMacroKeyboardCapture.Stop();
            KeyComboCaptureOverlay.Visibility = Visibility.Collapsed;

            var parameters = new Dictionary<string, object>();
            // The list is flattened into numbered pairs: Ctrl then C gives {"Key1": code,
            // "Key1Name": name, "Key2": code, "Key2Name": name}.
            for (int index = 0; index < _mListRecordedComboKeys.Count; index++)
            {
                parameters.Add($"Key{index + 1}", _mListRecordedComboKeys[index]["Key"]);
                parameters.Add($"Key{index + 1}Name", _mListRecordedComboKeys[index]["KeyName"]);
            }
            CommitKeyboardCapture("KeyCombo", JsonConvert.SerializeObject(parameters));

            _mListRecordedComboKeys.Clear();
        }

        /// <summary>
        /// Stores the mode and step for BtnConfirmVariableInput_Click, which reads
        /// _isEditingVariable, _stepBeingEdited and _oldVariableName.
        /// </summary>
        private void OpenVariableInputDialog(bool isEdit, ActionStepsModel stepToEdit)
        {
            _isEditingVariable = isEdit;
            _stepBeingEdited = stepToEdit;

            if (isEdit && stepToEdit != null)
            {
                VariableInputTitle.Text = "修改全局变量名称";
                // 回显旧名称
                try
                {
                    // In edit mode the current VarName is shown and remembered as the old name; if
                    // the parameters are not valid JSON the box is left empty.
                    var j = JObject.Parse(stepToEdit.as_user_params);
                    VariableNameTextBox.Text = j["VarName"]?.ToString() ?? "";
                    _oldVariableName = VariableNameTextBox.Text;
                }
                catch { VariableNameTextBox.Text = ""; }
            }
            else
            {
                VariableInputTitle.Text = "请输入新变量名称";
                // A new name is built from the time, e.g. 14:05:09 gives Var_140509, which already
                // matches the name pattern.
                VariableNameTextBox.Text = "Var_" + DateTime.Now.ToString("HHmmss");
            }

            VariableInputOverlay.Visibility = Visibility.Visible;
            // Focus plus select-all lets typing replace the suggested name at once.
            VariableNameTextBox.Focus();
            VariableNameTextBox.SelectAll();
        }

        private void BtnCancelVariableInput_Click(object sender, RoutedEventArgs e)
        {
            VariableInputOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmVariableInput_Click(object sender, RoutedEventArgs e)
        {
            string varName = VariableNameTextBox.Text.Trim();

            // The name must start with a letter or underscore and hold only letters, digits and
            // underscores: "count_1" passes, "1count", "my var" and empty text fail.
            if (!Regex.IsMatch(varName, "^[a-zA-Z_][a-zA-Z0-9_]*$"))
            {
                DarkMessageBox.Show("变量名不合法！", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                VariableNameTextBox.Focus();
                return;
            }

            // 冲突检查：除非是修改原有的变量名
            if ((!_isEditingVariable || (_isEditingVariable && varName != _oldVariableName)) && IsVariableExists(varName))
            {
                DarkMessageBox.Show("已经存在名为【" + varName + "】的变量！", "冲突", MessageBoxButton.OK, MessageBoxImage.Error);
                VariableNameTextBox.Focus();
                VariableNameTextBox.SelectAll();
                return;
            }

            VariableInputOverlay.Visibility = Visibility.Collapsed;

            // An edit that keeps the name changes nothing; a rename rewrites every matching
            // reference through RenameVariableGlobally.
            if (_isEditingVariable && _stepBeingEdited != null)
            {
                if (varName != _oldVariableName)
                {
                    RenameVariableGlobally(_oldVariableName, varName);
                }
            }
            else
            {
                // A new SetVariable starts with VarValue "0"; the name is placed straight into the
                // JSON text, and the pattern check above limits it to characters that need no
                // escaping.
                InsertNewStep(new ActionStepsModel { as_type = "SetVariable", as_user_params = "{ \"VarName\": \"" + varName + "\", \"VarValue\": \"0\" }" });
            }
        }

        /// <summary>
        /// 检查全局流程中是否已存在同名的 "SetVariable" 节点
        /// </summary>
        private bool IsVariableExists(string varName)
        {
            // An empty name never counts as taken.
            if (string.IsNullOrEmpty(varName)) return false;

            foreach (var step in StepList)
            {
                // Names in both SetVariable and IfCondition steps count, so a name used only in a
                // condition also blocks a new variable.
                if (step.as_type == "SetVariable" || step.as_type == "IfCondition")
                {
                    // Steps whose parameters fail to parse are skipped, not treated as errors.
                    try
                    {
                        var j = JObject.Parse(step.as_user_params);
                        if (j["VarName"] != null && j["VarName"].ToString() == varName)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// 记录修改变量名称时，所有节点引用的变量名称（修改时）
        /// </summary>
        private void RenameVariableGlobally(string oldName, string newName)
        {
            // Without an old name there is nothing to match, so no step is touched.
            if (string.IsNullOrEmpty(oldName)) return;

            foreach (var step in StepList)
            {
                // Only exact VarName matches in SetVariable and IfCondition steps change; JObject
                // keeps the other keys and the step is rewritten as compact JSON in place.
                if (step.as_type == "SetVariable" || step.as_type == "IfCondition")
                {
                    try
                    {
                        var j = JObject.Parse(step.as_user_params);
                        if (j["VarName"] != null && j["VarName"].ToString() == oldName)
                        {
                            j["VarName"] = newName;
                            step.as_user_params = j.ToString(Newtonsoft.Json.Formatting.None);
                        }
                    }
                    catch { }
                }
            }
        }

        private void StepsListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Whether a drag may start is decided on press: steps must be editable, no modifier
            // held so Ctrl or Shift clicks keep their selection role, and the press must not be on
            // a button such as the inline edit or delete.
            _mBooleanCanDragStep = CanEditStepSelection
                && Keyboard.Modifiers == ModifierKeys.None
                && (e.OriginalSource as DependencyObject) is DependencyObject source
                && FindAncestor<Button>(source) == null;
            // The start point is taken in window coordinates, matching the GetPosition(null) used
            // during the move.
            if (_mBooleanCanDragStep)
                _mPointDragStart = e.GetPosition(null);
        }

        private void StepsListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging needs the left button held, a drag allowed at press time and exactly one
            // selected step.
            if (e.LeftButton == MouseButtonState.Pressed && _mBooleanCanDragStep
                && CanEditStepSelection && StepsListBox.SelectedItems.Count == 1
                && Keyboard.Modifiers == ModifierKeys.None)
            {
                if ((e.OriginalSource as DependencyObject) is DependencyObject source
                    && FindAncestor<Button>(source) is not null)
                    return;

                Point mPoiny = e.GetPosition(null);
                // A drag starts only once the pointer moves beyond the system drag distance, so a
                // slightly shaky click just selects.
                if (Math.Abs(mPoiny.X - _mPointDragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(mPoiny.Y - _mPointDragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
                {

                    ListBox listBox = sender as ListBox;
                    if (listBox != null && listBox.SelectedItem != null)
                    {
                        ListBoxItem listBoxItem =
                            FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                        if (listBoxItem != null)
                        {
                            // The flag is cleared before DoDragDrop, which returns only when the
                            // drag ends, so the same press cannot start a second drag.
                            _mBooleanCanDragStep = false;
                            var _dragStepsModel = (ActionStepsModel)listBox.ItemContainerGenerator.
                                ItemFromContainer(listBoxItem);
                            // The step model itself is the drag data; StepsListBox_Drop reads it
                            // back by type.
                            DragDrop.DoDragDrop(listBoxItem, _dragStepsModel, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        private void StepsListBox_Drop(object sender, DragEventArgs e)
        {
            // Drops obey the same editability and single-selection rules as the drag start.
            if (!CanEditStepSelection || StepsListBox.SelectedItems.Count != 1)
                return;

            if (e.Data.GetDataPresent(typeof(ActionStepsModel)))
            {
                ActionStepsModel adData = e.Data.GetData(typeof(ActionStepsModel)) as ActionStepsModel;
                // The target step is the data context of the element under the pointer at drop
                // time.
                ActionStepsModel adTarget = (e.OriginalSource as FrameworkElement).DataContext as ActionStepsModel;

                if (adData == null || adTarget == null) return;

                // A copy of the order is kept so a move that breaks block structure can be undone.
                var previousOrder = StepList.ToList();
                int sourceIndex = StepList.IndexOf(adData);
                int targetIndex = StepList.IndexOf(adTarget);
                if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
                    return;

                // Moving down inserts after the target before removing the source, whose index the
                // insert leaves alone: A,B,C,D with B onto D gives A,B,C,D,B, then A,C,D,B, so B
                // lands after D.
                if (sourceIndex < targetIndex)
                {
                    StepList.Insert(targetIndex + 1, adData);
                    StepList.RemoveAt(sourceIndex);
                }
                else
                {
                    // Moving up, the insert shifts the source one place, so it is removed at
                    // sourceIndex + 1: D onto B gives A,D,B,C,D, then A,D,B,C, so D lands before
                    // B.
                    int removeIndex = sourceIndex + 1;
                    if (StepList.Count + 1 > removeIndex)
                    {
                        StepList.Insert(targetIndex, adData);
                        StepList.RemoveAt(removeIndex);
                    }
                }

                // If the new order breaks block structure, the old order is restored into the same
                // collection so the list box binding stays intact, and the validator's message is
                // shown.
                if (!AutomationBlockStructure.Validate(StepList.ToList(), out var message))
                {
                    StepList.Clear();
                    foreach (var step in previousOrder)
                        StepList.Add(step);
                    DarkMessageBox.Show(this, "拖拽无效：" + message, "非法操作",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Hit-tests the point, then walks up the visual tree until an element maps to a list item;
        /// reaching the list box itself returns null.
        /// </summary>
        private ActionStepsModel GetObjectDataFromPoint(ListBox source, Point point)
        {
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                object data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);

                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }

                    if (element == source)
                    {
                        return null;
                    }
                }

                if (data != DependencyProperty.UnsetValue)
                {
                    var ret = data as ActionStepsModel;
                    return ret;
                }
            }
            return null;
        }

        private void InlineEdit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                var step = btn.DataContext as ActionStepsModel;
                // Inline edit only opens the variable dialog for SetVariable steps; other step
                // types are ignored here.
                if (step != null && step.as_type == "SetVariable")
                {
                    OpenVariableInputDialog(true, step); // 触发编辑模式
                }
            }
        }

        private void InlineDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn?.DataContext is ActionStepsModel step)
            {
                // DeleteSteps gets a confirmation callback that returns true only on Yes, and runs
                // inside TryStepEdit.
                TryStepEdit(() => DeleteSteps(new[] { step },
                    message => DarkMessageBox.Show(this, message, "删除确认",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
            }
        }

        private bool ValidateTaskStructure()
        {
            // On failure the validator's message is shown and the caller stops.
            if (AutomationBlockStructure.Validate(StepList.ToList(), out var message))
                return true;
            DarkMessageBox.Show(this, message, "任务结构", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private async System.Threading.Tasks.Task WithPreparedCommentAudioAsync(
            Func<System.Threading.Tasks.Task> operation
        )
        {
            // Busy state, comment steps and block structure are checked before an empty list, so a
            // second click while busy is simply ignored.
            if (_mBooleanTaskOperationBusy || !ValidateCommentSteps() || !ValidateTaskStructure())
                return;
            if (StepList.Count == 0)
            {
                DarkMessageBox.Show(this, "当前列表为空，请先添加步骤。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting the busy flag also makes Window_PreviewKeyDown swallow every key, and
            // disabling the content blocks mouse edits.
            _mBooleanTaskOperationBusy = true;
            var contentElement = (UIElement)Content;
            contentElement.IsEnabled = false;
            CommentAudioPreparationOverlay.Visibility = Visibility.Visible;
            try
            {
                // 这样任务保存期间用户继续点“取消”或编辑当前卡片，
                // UI/DAL 不会与后台任务争抢脚本操作状态。
                var snapshotJson = JsonConvert.SerializeObject(StepList);
                // The JSON round trip yields separate step objects, so background audio work never
                // touches the items bound to the list.
                var snapshot = JsonConvert.DeserializeObject<List<ActionStepsModel>>(snapshotJson);
                // Preparation runs on a worker thread; progress text is pushed to the UI with
                // Dispatcher.Invoke while PrintLog is called from the worker.
                await System.Threading.Tasks.Task.Run(() =>
                    AutomationCommentSpeech.PrepareTaskAsync(snapshot, message =>
                    {
                        Dispatcher.Invoke(() => CommentAudioPreparationStatus.Text = message);
                        PrintLog(message);
                    }));
                // Comparing the serialized list before and after means any change during
                // preparation aborts the operation through the catch below.
                if (snapshotJson != JsonConvert.SerializeObject(StepList))
                    throw new InvalidOperationException("准备音频期间任务内容发生变化，请重新保存或执行。");

                // The overlay is hidden before the operation, but the window stays disabled and
                // busy until the operation finishes.
                CommentAudioPreparationOverlay.Visibility = Visibility.Collapsed;
                await operation();
            }
            catch (Exception exception)
            {
                // Failures from preparation or the operation are logged and shown; none escape to
                // the async void click handlers.
                PrintLog("操作未完成：" + exception.Message);
                DarkMessageBox.Show(this, exception.Message, "任务操作失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The window is restored whether the operation succeeded, failed or was aborted.
                CommentAudioPreparationOverlay.Visibility = Visibility.Collapsed;
                contentElement.IsEnabled = true;
                _mBooleanTaskOperationBusy = false;
            }
            // Closing waits until after cleanup, and happens only when a save set the flag.
            if (_mBooleanCloseAfterSave)
            {
                _mBooleanCloseAfterSave = false;
                Close();
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // The save is synchronous, so it is wrapped in a completed task.
            await WithPreparedCommentAudioAsync(() =>
            {
                SavePreparedTask(sender, e);
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        private async void BtnConfirmSaveTask_Click(object sender, RoutedEventArgs e)
        {
            // Confirming the name runs audio preparation again, since it also goes through the
            // wrapper.
            await WithPreparedCommentAudioAsync(() =>
            {
                ConfirmSavePreparedTask(sender, e);
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        private async void Execute_Click(object sender, RoutedEventArgs e)
        {
            // The run is awaited inside the wrapper, so the window stays locked until execution
            // finishes.
            await WithPreparedCommentAudioAsync(() => ExecutePreparedTaskAsync(sender, e));
        }

        private void SavePreparedTask(object sender, RoutedEventArgs e)
        {
            if (!ValidateCommentSteps()) return;
            if (!ValidateTaskStructure()) return;

            if (StepList.Count == 0)
            {
                DarkMessageBox.Show("当前列表为空，没有可保存的步骤！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // A loaded script with an id is updated in place; a non-numeric id makes int.Parse
            // throw, which the wrapper catches.
            if (_currentScriptModel != null && !string.IsNullOrEmpty(_currentScriptModel.s_id))
            {
                string txt = JsonConvert.SerializeObject(StepList);
                _currentScriptModel.s_script = txt;
                // A positive result from Change counts as success and schedules the window to
                // close.
                if (mScriptsBLL.Change(_currentScriptModel, int.Parse(_currentScriptModel.s_id)) > 0)
                {
                    PrintLog("====== 任务【" + _currentScriptModel.s_name + "】已成功更新！ ======");
                    _mBooleanCloseAfterSave = true;
                }
                else DarkMessageBox.Show("任务修改失败，数据库无响应。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // 1. 预设缺省任务名
                TaskNameTextBox.Text = "新建自动化任务_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
                // A script without an id asks for a name first, defaulting to the current date and
                // minute in yyyyMMdd_HHmm form; the insert happens in ConfirmSavePreparedTask.
                SaveTaskOverlay.Visibility = Visibility.Visible;
                TaskNameTextBox.Focus();
                TaskNameTextBox.SelectAll();
            }
        }

        private void BtnCancelSaveTask_Click(object sender, RoutedEventArgs e)
        {
            SaveTaskOverlay.Visibility = Visibility.Collapsed;
        }

        private void ConfirmSavePreparedTask(object sender, RoutedEventArgs e)
        {
            if (!ValidateCommentSteps()) return;
            if (!ValidateTaskStructure()) return;

            string name = TaskNameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                DarkMessageBox.Show("任务名称不能为空，请输入名称！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                TaskNameTextBox.Focus();
                return;
            }
            // Names must be unique: an existing script with the same name leaves the overlay open
            // for another name.
            var oldModel = mScriptsDAL.GetModel(name);
            if (oldModel != null)
            {
                DarkMessageBox.Show("已存在同名任务，请不要重复添加！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                TaskNameTextBox.Focus();
                return;
            }

            SaveTaskOverlay.Visibility = Visibility.Collapsed;

            string text = JsonConvert.SerializeObject(StepList);

            ScriptsModel scriptsModel = new ScriptsModel();
            scriptsModel.s_name = name;
            scriptsModel.s_script = text;
            // The time is stored as text in yyyy-MM-dd HH:mm:ss form.
            scriptsModel.s_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (_currentScriptModel != null)
            {
                // When a script model is loaded its id is carried into the new record.
                scriptsModel.s_id = _currentScriptModel.s_id;
            }

            // On success the list is cleared and the window closes once the wrapper finishes; on
            // failure the steps are kept.
            if (mScriptsBLL.Insert(scriptsModel) > 0)
            {
                PrintLog($"====== 任务【{name}】数据已提取并保存，共 {StepList.Count} 步！ ======");
                _mBooleanCloseAfterSave = true;
                StepList.Clear();
            }
            else DarkMessageBox.Show("保存任务脚本失败：" + name, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void BtnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            // 脱离当前编辑的任务模型
            _currentScriptModel = null;

            // 清空时间轴列表
            StepList.Clear();

            // 重置上方标题和底部按钮文案
            CurrentTaskNameLabel.Text = "[新建任务]";
            // With _currentScriptModel cleared, the next save takes the new-task path and asks for
            // a name.
            BtnSaveTask.Content = "保存当前任务";
            BtnCancelEdit.Visibility = Visibility.Collapsed;
        }
    }
}
