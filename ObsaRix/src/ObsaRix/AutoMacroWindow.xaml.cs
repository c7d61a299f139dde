/*
 * Builds the parameter editors for one selected automation step and handles multi-selection, copy
 * and paste in the step list. Each editor reads its starting value from the step's parameter
 * JObject. On every change it writes the value back into that object and reserializes it compactly
 * into the step's as_user_params, so the step always carries the current JSON. Selection changes
 * go through RefreshStepSelectionUi, which rebuilds DynamicParamContainer. While the code changes
 * the list or selection itself, _mBooleanUpdatingStepSelection suppresses that refresh, and
 * _mBooleanTaskOperationBusy both blocks re-entry and disables step editing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ObsaRix.BLL;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using static ObsaRix.BLL.Win32ScreenCaptureService;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = ObsaRix.Utils.DarkMessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Stopwatch = System.Diagnostics.Stopwatch;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;

namespace ObsaRix
{
    public partial class AutoMacroWindow : Window
    {
        /// <summary>
        /// Shows a modal picker of installed input methods and returns the chosen id and display
        /// name. It returns null when already busy, when none are installed, on cancel, or on any
        /// exception. The option whose id matches selectedId, ignoring case, is preselected; if
        /// none matches, nothing is selected and the confirm button starts disabled.
        /// </summary>
        private AutomationInputMethodSelection ChooseInputMethod(string selectedId)
        {
            // Re-entry guard: a second call while the flag is set returns null at once, and the
            // finally block clears the flag on every exit path, including the early returns below.
            if (_mBooleanTaskOperationBusy) return null;
            _mBooleanTaskOperationBusy = true;
            try
            {
                var options = AutomationInputMethod.GetInstalledInputMethods();
                // An empty list means the system has no usable input method, so the user is told
                // and null is returned without opening the picker.
                if (options.Count == 0)
                {
                    MessageBox.Show(this, "没有找到可用输入法，请先在Windows中添加并启用输入法。", "选择输入法", MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                // Width is capped at 540, or at the work area width minus 40 on narrow screens;
                // the height follows the content.
                var selector = new Window
                {
                    Owner = this,
                    Title = "选择输入法",
                    Width = Math.Min(540, SystemParameters.WorkArea.Width - 40),
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Background,
                    Foreground = Foreground,
                    FontFamily = FontFamily,
                    ShowInTaskbar = false
                };
                // Merging the owner's resources lets the ad-hoc dialog pick up the same styles as
                // this window.
                selector.Resources.MergedDictionaries.Add(Resources);
                var layout = new StackPanel { Margin = new Thickness(24) };
                layout.Children.Add(new TextBlock { Text = "请选择输入法或英文模式", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
                var combo = new ComboBox
                {
                    ItemsSource = options,
                    MinHeight = 40,
                    MaxDropDownHeight = 280,
                    IsTextSearchEnabled = true,
                    Margin = new Thickness(0, 0, 0, 14),
                    SelectedItem = options.FirstOrDefault(option => string.Equals(option.InputMethodId, selectedId, StringComparison.OrdinalIgnoreCase))
                };
                // The item template and the TextSearch path both use DisplayName, so the list
                // shows that text and typing jumps to items by it rather than by the object's
                // ToString.
                var itemTemplate = new FrameworkElementFactory(typeof(TextBlock));
                itemTemplate.SetBinding(TextBlock.TextProperty, new Binding(nameof(AutomationInputMethodOption.DisplayName)));
                combo.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
                TextSearch.SetTextPath(combo, nameof(AutomationInputMethodOption.DisplayName));
                MainWindowAppearance.StyleComboBox(combo);
                layout.Children.Add(combo);
                layout.Children.Add(new TextBlock
                {
                    Text = "只保存此步骤的目标，执行时才切换。“英文输入（英文模式）”使用英语键盘直接输入字母；若尚未加载英语键盘，会尝试加载Windows自带的美式英语布局，无需下载语言包。不能加载时会提示添加英语（美国）键盘。选择具体输入法时，不额外改变它的中英文模式。",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 20)
                });
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                var cancel = new Button { Content = "取消", IsCancel = true, MinWidth = 76, Margin = new Thickness(0, 0, 10, 0) };
                var confirm = new Button { Content = "确认选择", IsDefault = true, MinWidth = 100, IsEnabled = combo.SelectedItem != null };
                // Confirm is enabled only while a real option is selected, so the dialog cannot
                // confirm with an empty choice.
                combo.SelectionChanged += (_, _) => confirm.IsEnabled = combo.SelectedItem is AutomationInputMethodOption;
                // Setting DialogResult closes the modal dialog with true; the cancel button's
                // IsCancel closes it with false, and so does Esc.
                confirm.Click += (_, _) => selector.DialogResult = true;
                buttons.Children.Add(cancel);
                buttons.Children.Add(confirm);
                layout.Children.Add(buttons);
                selector.Content = layout;
                selector.Loaded += (_, _) => combo.Focus();
                // Null unless the dialog was confirmed and an option is still selected.
                if (selector.ShowDialog() != true || combo.SelectedItem is not AutomationInputMethodOption selected) return null;
                return new AutomationInputMethodSelection
                {
                    InputMethodId = selected.InputMethodId,
                    InputMethodName = selected.DisplayName
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the error log, while the user sees only its message.
                LogUtils.LogInfo($"[选择输入法] {ex}", LogType.LogErr);
                MessageBox.Show(this, $"无法读取系统输入法：{ex.Message}", "选择输入法", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            finally
            {
                _mBooleanTaskOperationBusy = false;
            }
        }

        /// <summary>
        /// Shows the stored target name and lets the user pick again. A new pick replaces the whole
        /// parameter object with the selection's serialized properties, so any other keys this step
        /// held are dropped.
        /// </summary>
        private void CreateInputMethodEditor(JObject parameters, ActionStepsModel step)
        {
            string selectedName = parameters["InputMethodName"]?.ToString() ?? "";
            var summary = new TextBlock { Text = string.IsNullOrWhiteSpace(selectedName) ? "尚未选择输入法" : $"目标输入法：{selectedName}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
            var button = new Button { Content = "重新选择输入法", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            button.Click += (_, _) =>
            {
                // The stored id is passed so the picker opens on the current choice.
                var selected = ChooseInputMethod(parameters["InputMethodId"]?.ToString());
                // Cancel or failure leaves the parameters, the saved JSON and the summary
                // untouched.
                if (selected == null) return;
                parameters.RemoveAll();
                parameters.Merge(JObject.FromObject(selected));
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None);
                summary.Text = $"目标输入法：{selected.InputMethodName}";
            };
            DynamicParamContainer.Children.Add(summary);
            DynamicParamContainer.Children.Add(button);
            DynamicParamContainer.Children.Add(new TextBlock { Text = "执行到此步骤时，只有与目标不一致才切换。“英文输入（英文模式）”会使用真实英语键盘，读取目标软件的实际布局确认后再继续；无法确认则停止并提示原因。具体输入法卸载或禁用后请重新选择。执行前请先激活目标软件并点击需要输入的文本框。", TextWrapping = TextWrapping.Wrap });
        }

        // 动态屏幕坐标：填坐标 / 点选
        private void CreateScreenCoordinateInputs(JObject parameters, ActionStepsModel step)
        {
            // Both inputs save typed text as JSON strings through the shared input builder, and
            // the capture button below offers a second way to set the same keys.
            var inputX = CreateParamInput("X 坐标：", "X", parameters, step);
            var inputY = CreateParamInput("Y 坐标：", "Y", parameters, step);
            var captureButton = new Button
            {
                Content = "重选坐标",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 10),
                ToolTip = "点击屏幕上的目标位置更新当前步骤；按 Esc 取消，保留原坐标。"
            };
            // StartMouseCapture calls back with the picked point; the comment on the button says
            // Esc cancels and keeps the old values.
            captureButton.Click += (_, _) => StartMouseCapture((x, y) =>
            {
                // The captured values are stored as numbers and saved at once.
                parameters["X"] = x;
                parameters["Y"] = y;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None);
                // Setting Text raises TextChanged on each input, which writes the key again from
                // the text and reserializes. Invariant culture keeps the digits free of
                // locale-specific formatting.
                inputX.Text = x.ToString(CultureInfo.InvariantCulture);
                inputY.Text = y.ToString(CultureInfo.InvariantCulture);
            });
            DynamicParamContainer.Children.Add(captureButton);
        }

        // 动态偏移量：X/Y 两格横向均分
        private void CreateOcrOffsetInputs(JObject parameters, ActionStepsModel step)
        {
            // Two equal star columns split the width evenly. MinWidth 0 on the hosts lets them
            // shrink instead of pushing the grid wider.
            var offsets = new Grid();
            offsets.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            offsets.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var xHost = new StackPanel { MinWidth = 0, Margin = new Thickness(0, 0, 6, 0) };
            var yHost = new StackPanel { MinWidth = 0, Margin = new Thickness(6, 0, 0, 0) };
            // Passing a host panel makes the builder add each input there rather than to
            // DynamicParamContainer.
            CreateNestedParamInput("X 坐标偏移量：", "OffsetX", parameters, step, null, xHost);
            CreateNestedParamInput("Y 坐标偏移量：", "OffsetY", parameters, step, null, yHost);
            // Only the Y host needs a column set; the X host stays in the default column 0.
            Grid.SetColumn(yHost, 1);
            offsets.Children.Add(xHost);
            offsets.Children.Add(yHost);
            DynamicParamContainer.Children.Add(offsets);
        }

        /// <summary>
        /// 启动 EXE：程序已运行时是否激活而不另开窗口
        /// </summary>
        private void CreateOpenAppOptions(JObject parameters, ActionStepsModel step)
        {
            // The box starts checked only when the stored value is a JSON boolean true. A missing
            // key, a string "true" or any other type leaves it unchecked, and the && keeps
            // Value<bool>() from running on non-boolean tokens.
            var activate = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = "如果程序开启则激活，不另开窗口。",
                    TextWrapping = TextWrapping.Wrap
                },
                IsChecked = parameters["ActivateIfRunning"]?.Type == JTokenType.Boolean && parameters["ActivateIfRunning"].Value<bool>(),
                IsThreeState = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 0, 10),
                ToolTip = "按所选EXE的完整路径查找当前登录会话的程序，恢复最小化窗口并尝试置前；未运行才启动。托盘/后台程序或系统禁止激活时会报错，不重复启动。"
            };
            // The handlers are attached after IsChecked is set in the initializer, so building the
            // editor writes nothing. Each toggle stores an explicit true or false and saves.
            activate.Checked += (_, _) =>
            {
                parameters["ActivateIfRunning"] = true;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None);
            };
            activate.Unchecked += (_, _) =>
            {
                parameters["ActivateIfRunning"] = false;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None);
            };
            DynamicParamContainer.Children.Add(activate);
        }

        // 统一参数输入框：占满可用宽度，文字顶端开始，长内容保持多行
        private TextBox CreateParamInput(string labelText, string jsonKey, JObject parameters, ActionStepsModel step)
            => CreateNestedParamInput(labelText, jsonKey, parameters, step, null, null);

        /// <summary>
        /// Creates a labelled text box bound to one key. Edits are written into parameters, but
        /// when saveParameters is given, that object is serialized instead. This lets a key inside
        /// a nested object save the whole outer object that contains it. A null container means the
        /// group goes into DynamicParamContainer.
        /// </summary>
        private TextBox CreateNestedParamInput(string labelText, string jsonKey, JObject parameters, ActionStepsModel step, JObject saveParameters, StackPanel container)
        {
            // Only these three keys get the tall, wrapping editor that accepts Return and Tab;
            // every other key is a single line that scrolls sideways.
            bool isMultiline = jsonKey is "TextToPaste" or "Message" or "VarValue";
            var group = new StackPanel { Margin = new Thickness(0, 5, 0, 10) };
            group.Children.Add(new TextBlock { Text = labelText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6), FontWeight = FontWeights.Bold });
            var input = new TextBox
            {
                Padding = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                TextAlignment = TextAlignment.Left,
                MinHeight = isMultiline ? 120 : 34,
                MaxHeight = isMultiline ? 220 : double.PositiveInfinity,
                AcceptsReturn = isMultiline,
                AcceptsTab = isMultiline,
                TextWrapping = isMultiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = isMultiline ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
                Text = parameters[jsonKey]?.ToString() ?? ""
            };
            // Every keystroke stores the full text as a string under the key and reserializes, so
            // the step's JSON never lags behind the box.
            input.TextChanged += (_, _) =>
            {
                parameters[jsonKey] = input.Text;
                step.as_user_params = (saveParameters ?? parameters).ToString(Newtonsoft.Json.Formatting.None);
            };
            // The box is wrapped in a grid that can overlay a placeholder chosen by the step type
            // and key.
            group.Children.Add(CreatePlaceholderHost(input, GetParamPlaceholder(step.as_type, jsonKey)));
            if (isMultiline)
            {
                var expandButton = new Button { Content = "放大编辑", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
                // The larger editor gets the same TextBox, so its changes flow through the same
                // TextChanged saving.
                expandButton.Click += (_, _) => OpenExpandedTextEditor(input, labelText);
                group.Children.Add(expandButton);
            }
            (container ?? DynamicParamContainer).Children.Add(group);
            return input;
        }

        /// <summary>
        /// Maps a key to hint text. TargetText has a different hint only for WaitForKeyword steps,
        /// and unknown keys get an empty string, which means no overlay.
        /// </summary>
        private static string GetParamPlaceholder(string actionType, string jsonKey) => jsonKey switch
        {
            "TargetText" => actionType == "WaitForKeyword" ? "请输入要等待的关键字" : "请输入要寻找的屏幕文字",
            "Keyword" => "请输入要匹配的关键字",
            "TextToPaste" => "请输入要粘贴的文字，支持多行",
            "Message" => "请输入提示内容",
            "VarName" => "请输入变量名称",
            "VarValue" => "请输入赋值内容",
            "CompareValue" => "请输入比对值",
            "WindowTitle" => "请输入窗口标题包含的文字",
            "Url" => "请输入完整网页链接",
            "FolderPath" or "FilePath" or "Path" or "CheckPath" => "请输入完整路径",
            "Color" => "请输入颜色值，例如 #FFFFFF",
            _ => ""
        };

        // 在输入框上叠加灰色占位提示文字
        private static Grid CreatePlaceholderHost(TextBox input, string text)
        {
            // The input is added before the placeholder, so the hint draws on top.
            // IsHitTestVisible false lets clicks pass through the hint to the box.
            var host = new Grid();
            host.Children.Add(input);
            // With no hint text, the grid just holds the box and no handlers are attached.
            if (string.IsNullOrEmpty(text)) return host;
            var placeholder = new TextBlock
            {
                Text = text,
                Foreground = Brushes.Gray,
                Opacity = 0.72,
                Margin = new Thickness(input.Padding.Left + 2, input.Padding.Top + 2, input.Padding.Right + 2, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap,
                IsHitTestVisible = false,
                Focusable = false
            };
            host.Children.Add(placeholder);
            input.GotKeyboardFocus += (_, _) => UpdatePlaceholder();
            input.LostKeyboardFocus += (_, _) => UpdatePlaceholder();
            input.TextChanged += (_, _) => UpdatePlaceholder();
            // This first call sets the right state before the box is shown, since no focus or text
            // event has fired yet.
            UpdatePlaceholder();
            return host;
            // The hint is hidden while the box has focus or any text. Hidden rather than Collapsed
            // keeps the grid's size stable.
            void UpdatePlaceholder() => placeholder.Visibility = input.IsKeyboardFocusWithin || !string.IsNullOrEmpty(input.Text) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Renumbers every step 1-based after any add, remove, move or replace. Inserting at index
        /// 0, for example, turns the old first step into step 2. Inserting several steps one by one
        /// runs this once per insert.
        /// </summary>
        private void StepList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // 重新编号，使显示序号与列表顺序一致。
            for (int i = 0; i < StepList.Count; i++)
                StepList[i].StepNumber = i + 1;
        }

        /// <summary>
        /// Editing the list is blocked while a task operation runs or while a key or key
        /// combination is being captured.
        /// </summary>
        private bool CanEditStepSelection => !_mBooleanTaskOperationBusy && !_mBooleanWaitingForKey && !_mBooleanWaitingForKeyCombo;

        /// <summary>
        /// Updates the selection status, the button states and the parameter panel. It does nothing
        /// while a programmatic selection or list change is in progress; SetStepSelection calls it
        /// once at the end instead.
        /// </summary>
        private void RefreshStepSelectionUi()
        {
            if (_mBooleanUpdatingStepSelection) return;
            int selectedCount = StepsListBox.SelectedItems.Count;
            // Each control is touched only when it is not null.
            if (StepSelectionStatusText != null) StepSelectionStatusText.Text = selectedCount == 0 ? "Ctrl／Shift 可多选" : $"已选 {selectedCount} 步";
            if (StepCopyButton != null) StepCopyButton.IsEnabled = CanEditStepSelection && selectedCount > 0;
            if (StepDeleteButton != null) StepDeleteButton.IsEnabled = CanEditStepSelection && selectedCount > 0;
            // Paste needs no selection: with nothing selected, steps are appended at the end.
            if (StepPasteButton != null) StepPasteButton.IsEnabled = CanEditStepSelection;

            // The editors are rebuilt on every refresh, so they are always created fresh from the
            // selected step's current JSON.
            DynamicParamContainer.Children.Clear();

            // 仅单选时显示可编辑参数；多选保持列表批量操作状态
            if (selectedCount == 1 && StepsListBox.SelectedItems[0] is ActionStepsModel step)
                BuildDynamicParamUI(step);
            else
                DynamicParamContainer.Children.Add(new TextBlock
                {
                    Text = selectedCount > 1 ? $"已选择 {selectedCount} 步，可复制、删除或粘贴。\n选择单个步骤后可编辑参数。" : "请在左侧列表中选择一项操作以配置参数",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = MainWindowAppearance.Muted,
                    Margin = new Thickness(0, 30, 0, 0)
                });
        }

        /// <summary>
        /// Selects exactly the given steps that are still in StepList and skips any that are not.
        /// The selection UI is refreshed once at the end.
        /// </summary>
        private void SetStepSelection(IEnumerable<ActionStepsModel> steps)
        {
            // The sequence is materialized first, so it is read only once and before the selection
            // is cleared.
            var selected = steps.ToArray();
            // The flag keeps each Clear and Add from rebuilding the panel; the refresh runs once
            // after the finally block.
            _mBooleanUpdatingStepSelection = true;
            try
            {
                StepsListBox.SelectedItems.Clear();
                var currentSteps = StepList.ToHashSet();
                foreach (var step in selected)
                    if (currentSteps.Contains(step)) StepsListBox.SelectedItems.Add(step);
            }
            finally { _mBooleanUpdatingStepSelection = false; }
            RefreshStepSelectionUi();
        }

        /// <summary>
        /// Copies the selected steps as JSON through the writer the caller supplies. It does
        /// nothing when editing is blocked or when none of the selected items map to an index in
        /// StepList.
        /// </summary>
        private void CopySelectedSteps(Action<string> writeClipboard)
        {
            if (!CanEditStepSelection) return;
            var indices = AutomationStepEditing.GetSelectedIndices(StepList, StepsListBox.SelectedItems.Cast<ActionStepsModel>());
            if (indices.Length == 0) return;
            string json = AutomationStepEditing.CopyToJson(StepList, indices);
            writeClipboard(json);
            PrintLog($"已复制 {indices.Length} 步，可用 Ctrl+V 粘贴。");
        }

        /// <summary>
        /// Parses the clipboard text into steps, inserts them right after the current selection or
        /// at the end, and then selects them.
        /// </summary>
        private void PasteStepText(string clipboardText)
        {
            if (!CanEditStepSelection) return;
            var copiedSteps = AutomationStepEditing.ReadFromJson(clipboardText);
            // This is the same as Count + copied > 10000, written so that no sum is computed. For
            // example, 9995 existing steps plus 6 pasted gives 9995 > 9994, so it throws before
            // anything is inserted.
            if (StepList.Count > 10000 - copiedSteps.Count) throw new InvalidOperationException("粘贴后超过10000步，请分批整理任务。");
            var selectedIndices = AutomationStepEditing.GetSelectedIndices(StepList, StepsListBox.SelectedItems.Cast<ActionStepsModel>());
            // Pasting starts one past the last index returned: with selected indices 2 and 5, the
            // first pasted step lands at 6.
            int insertIndex = selectedIndices.Length == 0 ? StepList.Count : selectedIndices[^1] + 1;
            _mBooleanUpdatingStepSelection = true;
            try
            {
                // Inserting at insertIndex + i keeps the copied order. The flag stops selection
                // refreshes while the list changes, but renumbering still runs on each insert.
                for (int i = 0; i < copiedSteps.Count; i++) StepList.Insert(insertIndex + i, copiedSteps[i]);
            }
            finally { _mBooleanUpdatingStepSelection = false; }
            // The pasted steps become the selection, and the first one is scrolled into view.
            SetStepSelection(copiedSteps);
            StepsListBox.ScrollIntoView(copiedSteps[0]);
            PrintLog($"已粘贴 {copiedSteps.Count} 步。");
        }

    }
}
