/*
 * Builds the editing panel for one automation step and manages multi-step copy, paste and delete
 * for the step list. Each parameter editor reads its start value from a JObject of the step's
 * parameters. Every edit writes back into that object and re-serializes it as compact JSON into
 * the step's as_user_params. Bulk list changes set suppressSelectionSync, change steps, clear the
 * flag in a finally block, then call ReselectSteps, so RefreshSelectionState rebuilds DetailsPanel
 * once instead of once per item. User-triggered edits go through ExecuteStepEdit, which does
 * nothing while a busy flag is set and shows InvalidOperationException and ExternalException
 * messages in a dialog.
 */
using ObsaRix.BLL;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App
{
    /// <summary>
    /// WinTaskStepDetail.xaml 的交互逻辑
    /// </summary>
    public sealed partial class ActionStepsWindow : Window
    {
        /// <summary>
        /// Adds a description, a configuration button and a usage hint to DetailsPanel, in that
        /// order; the button captures p and passes it to OpenStepConfiguration on each click.
        /// </summary>
        private void AddSummarySection(JObject f, ActionStepsModel? p)
        {
            // A missing key and a present but blank value both end up empty, so either case shows
            // the built-in explanation instead of the "当前配置：" prefix.
            string summary = f["summary"]?.ToString() ?? string.Empty;
            TextBlock textBlock = new TextBlock { Text = (string.IsNullOrWhiteSpace(summary) ? "说明：勾选本动作会完整执行一次截图 OCR、巡查策略打勾和 AFK 钻机复位。本程序会先自动锁定版本，再尝试专用的黎明公敌 B 级抽卡设置；如果会话内设置已失效，再切到单抽奖池并按设置完成截图识别。" : "当前配置：" + summary), TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 12) };
            Button button = new Button { Content = "配置抽卡专用流程", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            button.Click += delegate
            {
                this.OpenStepConfiguration(p);
            };
            DetailsPanel.Children.Add(textBlock);
            DetailsPanel.Children.Add(button);
            DetailsPanel.Children.Add(new TextBlock
            {
                Text = "提示：同一个任务包中只能有一个本动作，且建议放在修炼、内斗等可停车语句之前，便于运行完成后登录“FP活动属性”查看日志，建议再填写不小于 3 的截图次数。",
                TextWrapping = TextWrapping.Wrap
            });
        }
        /// <summary>
        /// Adds editors for json_filename and plan_params, then a button that opens the designer.
        /// Both editors write straight into f, so the click handler reads f again on every click
        /// and picks up the latest typed value.
        /// </summary>
        private void AddActionButtonRow(JObject f, ActionStepsModel? p)
        {
            TextBox nameBox = this.CreateParamEditor("方案文件", "json_filename", f, p);
            TextBox valueBox = this.CreateParamEditor("方案参数", "plan_params", f, p);
            Button button = new Button
            {
                Content = "打开地图辅助 UI",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 2, 0, 10),
                ToolTip = "停止脚本并打开 Plan Designer UI"
            };
            button.Click += delegate
            {
                // Path resolution order: a blank value falls back to the default plan path for the
                // current plan name; a relative value is anchored at the application base
                // directory; an absolute value is used as typed.
                string path = f["json_filename"]?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = PlanFileLocator.GetDefaultPlanPath(PlanSettings.GetCurrentPlanName(), false);
                }
                else
                {
                    if (!Path.IsPathRooted(path))
                    {
                        path = Path.Combine(AppContext.BaseDirectory, path);
                    }
                }
                // An extension-less name is accepted: for "plans/a", if that file is missing but
                // "plans/a.json" exists, the .json path is opened. This also applies to the
                // default path.
                if (!File.Exists(path) && File.Exists(path + ".json"))
                {
                    path += ".json";
                }
                PlanDesignerLauncher.Open(path);
            };
            DetailsPanel.Children.Add(button);
        }
        /// <summary>
        /// Places the X and Y coordinate editors side by side in two equal star-sized columns. The
        /// inner 6-unit margins on each panel leave a 12-unit gap between them.
        /// </summary>
        private void AddTwoColumnParams(JObject f, ActionStepsModel? p)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new System.Windows.GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new System.Windows.GridLength(1.0, GridUnitType.Star)
            });
            StackPanel stackPanel = new StackPanel
            {
                MinWidth = 0.0,
                Margin = new System.Windows.Thickness(0.0, 0.0, 6.0, 0.0)
            };
            StackPanel stackPanel2 = new StackPanel
            {
                MinWidth = 0.0,
                Margin = new System.Windows.Thickness(6.0, 0.0, 0.0, 0.0)
            };
            // Passing a panel as the last argument makes BuildParamEditorInPanel add the editor to
            // that panel instead of DetailsPanel.
            this.BuildParamEditorInPanel("坐标X", "bm_throw_destination_axis_x", f, p, null, stackPanel);
            this.BuildParamEditorInPanel("坐标Y", "bm_throw_destination_axis_y", f, p, null, stackPanel2);
            // Without this call both panels would sit in column 0 and overlap; stackPanel relies
            // on the default column 0.
            Grid.SetColumn(stackPanel2, 1);
            grid.Children.Add(stackPanel);
            grid.Children.Add(stackPanel2);
            DetailsPanel.Children.Add(grid);
        }
        /// <summary>
        /// The box starts checked only when throw_when_failed is a JSON boolean true. A missing
        /// key, or a string such as "true", starts unchecked. Toggling always stores a real
        /// boolean.
        /// </summary>
        private void AddBooleanToggle(JObject f, ActionStepsModel? p)
        {
            CheckBox checkBox = new CheckBox
            {
                Content = new TextBlock { Text = "失败即停止巡查策略", TextWrapping = TextWrapping.Wrap },
                IsChecked = (f["throw_when_failed"]?.Type == JTokenType.Boolean && f["throw_when_failed"].Value<bool>()),
                IsThreeState = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 10.0),
                ToolTip = "运行中出现任一失败项, 立即停止巡查策略"
            };
            checkBox.Checked += delegate
            {
                f["throw_when_failed"] = true;
                // The whole parameter object is serialized on each toggle, so as_user_params
                // always holds every parameter, not only this flag.
                p.as_user_params = f.ToString(Formatting.None, new JsonConverter[0]);
            };
            checkBox.Unchecked += delegate
            {
                f["throw_when_failed"] = false;
                p.as_user_params = f.ToString(Formatting.None, new JsonConverter[0]);
            };
            DetailsPanel.Children.Add(checkBox);
        }
        private TextBox CreateParamEditor(string f, string p, JObject @as, ActionStepsModel by)
        {
            return this.BuildParamEditorInPanel(f, p, @as, by, null, null);
        }
        private TextBox BuildParamEditorInPanel(string f, string p, JObject @as, ActionStepsModel by, JObject? @do, StackPanel? @if)
        {
            // These three keys get a multi-line editor: 120 to 220 units tall, Enter and Tab
            // accepted, wrapping on, horizontal scrolling off. Every other key gets a single-line
            // box at least 34 units tall that scrolls sideways.
            bool flag = p == "TimeKeyword" || p == "MonoNum" || p == "VarJsCode";
            StackPanel stackPanel = new StackPanel
            {
                Margin = new System.Windows.Thickness(0.0, 5.0, 0.0, 10.0)
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = f,
                TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 6.0),
                FontWeight = System.Windows.FontWeights.Bold
            });
            TextBox textBox = new TextBox
            {
                Padding = new System.Windows.Thickness(8.0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                TextAlignment = TextAlignment.Left,
                MinHeight = (flag ? 120.0 : 34.0),
                MaxHeight = (flag ? 220.0 : double.PositiveInfinity),
                AcceptsReturn = flag,
                AcceptsTab = flag,
                TextWrapping = ((!flag) ? TextWrapping.NoWrap : TextWrapping.Wrap),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = (flag ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto),
                Text = (@as[p]?.ToString() ?? string.Empty)
            };
            // Shared by TextChanged and the extra button. Each keystroke stores the raw text as a
            // JSON string and re-serializes the entire object.
            void OnValueChanged(object sender, RoutedEventArgs e)
            {
                (@do ?? @as)[p] = textBox.Text;
                by.as_user_params = @as.ToString(Formatting.None, new JsonConverter[0]);
            }
            textBox.TextChanged += OnValueChanged;
            // The hint depends on both the step type and the key. A key with no hint yields an
            // empty string, and WrapWithPlaceholder then adds no overlay.
            stackPanel.Children.Add(WrapWithPlaceholder(textBox, GetTypeLabel(by.as_type, p)));
            if (flag)
            {
                Button button = new Button
                {
                    Content = "格式化",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0)
                };
                // The button runs the same save handler, storing the box's current text again.
                button.Click += OnValueChanged;
                stackPanel.Children.Add(button);
            }
            (@if ?? DetailsPanel).Children.Add(stackPanel);
            // Returning the box lets callers keep a reference to it; the panel is already attached
            // by this point.
            return textBox;
        }
        /// <summary>
        /// Maps a parameter key to placeholder text. The step type f only matters for TimeSeconds.
        /// Any key not listed, including null, returns an empty string.
        /// </summary>
        private static string GetTypeLabel(string f, string? p)
        {
            string result;
            switch (p)
            {
                case "TimeSeconds":
                    // Only this step type gets the wording that mentions 0 meaning no delay; every
                    // other step type using TimeSeconds gets the generic seconds hint.
                    result = ((f == "强制切换延迟") ? "填入秒数，可使用小数；设置为 0 代表无延迟。" : "填入需要等待的秒数，可使用小数。");
                    return result;
                case "FocusCell":
                case "FinalKey":
                case "Html":
                case "MultiLine":
                    result = "填入动作编号，从 01 开始；也可直接粘贴 42.01、42.02 这样的格式。";
                    return result;
                case "KeyCode":
                    result = "填入单个按键，例如 A、F1、Enter、Escape；也可以写组合键。";
                    return result;
                case "MonoNum":
                    result = "仅保存数字标签；不会额外添加缩进或符号前缀。";
                    return result;
                case "Varchar":
                    result = "直接填本地音频路径，例如 audio\\任务完成.mp3。";
                    return result;
                case "TimeKeyword":
                    result = "填入 1.5、0.9、0.75 等秒数；不要填 1500ms 或 0.9s。";
                    return result;
                case "WinArtCode":
                    result = "直接填五笔文字，会自动转换为拟人化指令";
                    return result;
                case "VarJsCode":
                    result = "只写变量赋值表达式；不要写 let、var、const 语句。";
                    return result;
                case "WinArtComIdx":
                    result = "补给箱箱子序号（数字）。";
                    return result;
                case "App":
                    result = "点击 App 列表按钮选择网页来源 App 的可执行文件。";
                    return result;
                case "Start":
                    result = "填写间隔时间的起始时分。";
                    return result;
            }
            result = string.Empty;
            return result;
        }
        /// <summary>
        /// Returns a Grid with the text box and, when p is non-empty, a gray hint laid over it. The
        /// hint is not hit-testable and not focusable, so clicks and focus still reach the box.
        /// </summary>
        private static Grid WrapWithPlaceholder(TextBox f, string? p)
        {
            Grid grid = new Grid();
            grid.Children.Add(f);
            if (string.IsNullOrEmpty(p))
            {
                return grid;
            }
            TextBlock textBlock = new TextBlock
            {
                Text = p,
                Foreground = Brushes.Gray,
                Opacity = 0.72,
                Margin = new System.Windows.Thickness(f.Padding.Left + 2.0, f.Padding.Top + 2.0, f.Padding.Right + 2.0, 0.0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap,
                IsHitTestVisible = false,
                Focusable = false
            };
            grid.Children.Add(textBlock);
            // The hint shows only when the box is unfocused and empty; typing or focusing hides
            // it.
            void UpdatePlaceholder()
            {
                textBlock.Visibility = (f.IsKeyboardFocused || !string.IsNullOrEmpty(f.Text)) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            f.GotKeyboardFocus += delegate
            {
                UpdatePlaceholder();
            };
            // On focus loss, visibility is decided by the text alone.
            f.LostKeyboardFocus += delegate
            {
                textBlock.Visibility = string.IsNullOrEmpty(f.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            };
            f.TextChanged += delegate
            {
                UpdatePlaceholder();
            };
            // Sets the initial state, so a box that is prefilled with a value starts with its hint
            // hidden.
            UpdatePlaceholder();
            return grid;
        }
        /// <summary>
        /// Shaped as a CollectionChanged handler. On any change it renumbers every step from 1, so
        /// after removing the second of three steps the remaining two become 1 and 2.
        /// </summary>
        private void RenumberSteps(object f, NotifyCollectionChangedEventArgs p)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                steps[i].StepNumber = i + 1;
            }
        }
        /// <summary>
        /// The three flags are checked together; if any one is set, copy, paste, delete and edit
        /// actions are blocked.
        /// </summary>
        private bool IsIdle()
        {
            return !isBusy && !isCopyBusy && !isColorPickBusy;
        }
        /// <summary>
        /// Syncs the selection-count text and button states, then rebuilds DetailsPanel from
        /// scratch. Any editors currently open are replaced on each call.
        /// </summary>
        private void RefreshSelectionState()
        {
            if (suppressSelectionSync)
            {
                return;
            }
            // The control fields are null-checked because this can run before they are assigned.
            int count = StepList.SelectedItems.Count;
            if (SelectionCountText != null)
            {
                SelectionCountText.Text = ((count != 0) ? $"已选 {count} 项 · Ctrl+C 复制，Ctrl+V 粘贴，Delete 删除" : "Shift/Ctrl 可选中多项 · Ctrl+C 复制，Ctrl+V 粘贴，Delete 删除");
            }
            if (CopyButton != null)
            {
                CopyButton.IsEnabled = IsIdle() && count > 0;
            }
            if (DeleteButton != null)
            {
                DeleteButton.IsEnabled = IsIdle() && count > 0;
            }
            if (PasteButton != null)
            {
                PasteButton.IsEnabled = IsIdle();
            }
            DetailsPanel.Children.Clear();
            // Shows the details editor only when exactly one step is selected. Zero or several
            // selections show a message instead.
            if (count == 1 && StepList.SelectedItems[0] is ActionStepsModel selectedStep)
            {
                DisplaySelectedStep(selectedStep);
            }
            else
            {
                DetailsPanel.Children.Add(new TextBlock
                {
                    Text = ((count <= 1) ? "未选中任何步骤" : $"已选择 {count} 步。多选时可直接复制或删除，或按住 Ctrl 操作单步。"),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ResourceFactory.GetMutedForeground(),
                    Margin = new System.Windows.Thickness(0.0, 30.0, 0.0, 0.0)
                });
            }
        }
        /// <summary>
        /// Replaces the selection with the given steps, skipping any that are no longer in steps,
        /// then refreshes once at the end.
        /// </summary>
        private void ReselectSteps(IEnumerable<ActionStepsModel> f)
        {
            // Evaluated before the selection is cleared, so a lazy sequence that reads from
            // SelectedItems still yields the old items.
            ActionStepsModel[] array = f.ToArray();
            suppressSelectionSync = true;
            try
            {
                StepList.SelectedItems.Clear();
                HashSet<ActionStepsModel> hashSet = steps.ToHashSet();
                foreach (ActionStepsModel actionStepsModel in array)
                {
                    if (hashSet.Contains(actionStepsModel))
                    {
                        StepList.SelectedItems.Add(actionStepsModel);
                    }
                }
            }
            finally
            {
                suppressSelectionSync = false;
            }
            RefreshSelectionState();
        }
        /// <summary>
        /// Serializes the selected steps to JSON through AutomationStepEditing and hands the text
        /// to f. Nothing happens when the editor is busy or nothing is selected.
        /// </summary>
        private void CopySelectedSteps(Action<string> f)
        {
            if (!IsIdle())
            {
                return;
            }
            int[] selectedIndices = AutomationStepEditing.GetSelectedIndices(this.steps, StepList.SelectedItems.Cast<ActionStepsModel>());
            if (selectedIndices.Length == 0)
            {
                return;
            }
            string content = AutomationStepEditing.CopyToJson(steps, selectedIndices);
            f(content);
            ReportStatus($"已复制 {selectedIndices.Length} 步动作。");
        }
        /// <summary>
        /// Parses steps from JSON, inserts them after the selection, selects them, and scrolls to
        /// the first one. Exceptions from parsing or from the limit check propagate to the caller.
        /// </summary>
        private void PasteSteps(string f)
        {
            if (!IsIdle())
            {
                return;
            }
            List<ActionStepsModel> list = AutomationStepEditing.ReadFromJson(f);
            // The limit is checked by subtraction: 9990 existing plus 20 pasted gives 9990 > 9980,
            // which throws before anything is inserted.
            if (steps.Count > 10000 - list.Count)
            {
                throw new InvalidOperationException("粘贴后步骤数量不能超过 10000 步。");
            }
            int[] selectedIndices = AutomationStepEditing.GetSelectedIndices(steps, StepList.SelectedItems.Cast<ActionStepsModel>());
            // Inserts after the index held in the last array slot; for selected indices [2, 5],
            // new steps start at 6. With no selection they are appended at the end.
            int num = ((selectedIndices.Length == 0) ? steps.Count : (selectedIndices[selectedIndices.Length - 1] + 1));
            suppressSelectionSync = true;
            int num2;
            try
            {
                for (num2 = 0; num2 < list.Count; num2++)
                {
                    steps.Insert(num + num2, list[num2]);
                }
            }
            finally
            {
                suppressSelectionSync = false;
            }
            ReselectSteps(list);
            StepList.ScrollIntoView(list[0]);
            ReportStatus($"已粘贴 {list.Count} 步动作。");
        }
        /// <summary>
        /// Asks p to confirm, then removes the selected steps plus any extra records
        /// GetRemovalIndices adds. If p returns false, nothing changes.
        /// </summary>
        private void DeleteSelectedSteps(IEnumerable<ActionStepsModel> f, Func<string, bool> p)
        {
            if (!IsIdle())
            {
                return;
            }
            int[] selectedIndices = AutomationStepEditing.GetSelectedIndices(this.steps, f);
            if (selectedIndices.Length == 0)
            {
                return;
            }
            int[] removalIndices = AutomationStepEditing.GetRemovalIndices(steps, selectedIndices);
            string text = $"确定删除选中的 {selectedIndices.Length} 步动作？";
            // The prompt mentions extra records only when the removal set is larger than the
            // selection.
            if (removalIndices.Length > selectedIndices.Length)
            {
                text += $"\n另有 {removalIndices.Length - selectedIndices.Length} 条旧版附属动作记录会一起删除。";
            }
            if (!p(text))
            {
                return;
            }
            // Captured before removal; ReselectSteps later keeps only the captured steps that are
            // still in the list.
            ActionStepsModel[] array = StepList.SelectedItems.Cast<ActionStepsModel>().Where((ActionStepsModel step) => steps.Contains(step)).ToArray();
            suppressSelectionSync = true;
            try
            {
                int[] array2 = removalIndices;
                // Walks the indices from the end of the array, so with ascending indices each
                // removal leaves the positions still to be removed unchanged.
                for (int num = array2.Length - 1; num >= 0; num--)
                {
                    int index = array2[num];
                    steps.RemoveAt(index);
                }
            }
            finally
            {
                suppressSelectionSync = false;
            }
            if (array.Length == 0 && steps.Count > 0)
            {
                // Falls back to the step now at the first removal index, clamped to the last step.
                // Removing index 4 from a list left with 4 steps selects index 3.
                array = new ActionStepsModel[1] { steps[Math.Min(removalIndices[0], steps.Count - 1)] };
            }
            ReselectSteps(array);
            ReportStatus($"已删除 {removalIndices.Length} 条动作记录。");
        }
        private static RoutedUICommand? GetCommandForKey(Key f, ModifierKeys p, bool @as)
        {
            if (@as)
            {
                return null;
            }
            if (p == ModifierKeys.Control)
            {
                return f switch
                {
                    Key.C => ApplicationCommands.Copy,
                    Key.V => ApplicationCommands.Paste,
                    Key.A => ApplicationCommands.SelectAll,
                    _ => null,
                };
            }
            if (f != Key.Delete || p != ModifierKeys.None)
            {
                return null;
            }
            return ApplicationCommands.Delete;
        }
        /// <summary>
        /// Runs a step edit only when idle. Only InvalidOperationException and ExternalException
        /// are turned into a warning dialog; any other exception propagates.
        /// </summary>
        private void ExecuteStepEdit(Action f)
        {
            if (!IsIdle())
            {
                return;
            }
            try
            {
                f();
            }
            catch (Exception p) when (p is InvalidOperationException || p is ExternalException)
            {
                DarkMessageBox.Show(this, "动作编辑失败：" + p.Message, "任务步骤", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// Each of these three handlers routes its action through ExecuteStepEdit, so the same idle
        /// check and error dialog apply.
        /// </summary>
        private void OnHeaderActionClick(object f, RoutedEventArgs p)
        {
            this.ExecuteStepEdit(ApplyScriptFromPaste);
        }
        private void OnDetailActionClick(object f, RoutedEventArgs p)
        {
            this.ExecuteStepEdit(PasteClipboardText);
        }
        private void OnFooterActionClick(object f, RoutedEventArgs p)
        {
            this.ExecuteStepEdit(ConfirmSelectedSteps);
        }
        /// <summary>
        /// Adds an editor for device_storage_path followed by an import button. The editor is added
        /// first even though the button is created earlier. Any exception from the async import is
        /// shown in a dialog instead of escaping the handler.
        /// </summary>
        private void AddFieldWithButton(JObject f, ActionStepsModel? p)
        {
            Button button = new Button
            {
                Content = "导入设备",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 2, 0, 10)
            };
            button.Click += async delegate
            {
                try
                {
                    await this.CopyFileToDeviceForModelAsync(p);
                }
                catch (Exception ex)
                {
                    DarkMessageBox.Show(this, ex.Message, "导入设备");
                }
            };
            this.CreateParamEditor("音频文件", "device_storage_path", f, p);
            DetailsPanel.Children.Add(button);
        }
        /// <summary>
        /// Returns false only when no step is selected. It returns true even when the step is not
        /// in the list or is not of the WinArtMp3Path type, in which case nothing changes.
        /// </summary>
        private bool UpdateSelectedParam(string f)
        {
            ActionStepsModel? actionStepsModel = selectedStep;
            if (actionStepsModel is null)
            {
                return false;
            }
            if (steps.Contains(actionStepsModel) && actionStepsModel.as_type == "WinArtMp3Path")
            {
                // Parses the stored JSON again, so invalid as_user_params throws here.
                // RefreshSelectionState then rebuilds the editors so they show the new path.
                JObject jObject = JObject.Parse(actionStepsModel.as_user_params);
                jObject["device_storage_path"] = f;
                actionStepsModel.as_user_params = jObject.ToString(Formatting.None, new JsonConverter[0]);
                RefreshSelectionState();
            }
            return true;
        }
        /// <summary>
        /// Increments editorGeneration, clears selectedStep, closes the action-type drop-down and
        /// collapses PlaceholderGrid.
        /// </summary>
        private void ResetEditorState()
        {
            editorGeneration++;
            selectedStep = null;
            ActionTypeSelector.IsDropDownOpen = false;
            PlaceholderGrid.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
