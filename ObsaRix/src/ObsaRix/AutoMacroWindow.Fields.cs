using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaRix.BLL;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using static ObsaRix.BLL.Win32ScreenCaptureService;

namespace ObsaRix
{
    /// <summary>
    /// 自动化任务编辑器：字段、构造函数，以及各部分调用的步骤编辑、参数编辑器与屏幕点选。
    /// </summary>
    public partial class AutoMacroWindow : Window
    {
        private readonly ScriptsBLL mScriptsBLL;
        private readonly ScriptsDAL mScriptsDAL;
        private readonly ActionExecutor _mActionExecutor = new ActionExecutor();
        private readonly AutoMacroKeyboardCapture _mAutoMacroKeyboardCapture;

        /// <summary>The steps of the task being edited, shown in StepsListBox.</summary>
        private readonly ObservableCollection<ActionStepsModel> StepList = new ObservableCollection<ActionStepsModel>();

        /// <summary>The saved task being edited; null for a new task.</summary>
        private ScriptsModel _currentScriptModel;

        private bool _mBooleanTaskOperationBusy;
        private bool _mBooleanWaitingForKey;
        private bool _mBooleanWaitingForKeyCombo;
        private bool _mBooleanUpdatingStepSelection;
        private bool _mBooleanCanDragStep;
        private bool _mBooleanCloseAfterSave;
        private Point _mPointDragStart;

        private readonly List<Dictionary<string, object>> _mListRecordedKeys = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _mListRecordedComboKeys = new List<Dictionary<string, object>>();

        /// <summary>The keyboard step being re-recorded; null when a capture adds a new step.</summary>
        private ActionStepsModel _mActionStepsModelKeyboardEditing;
        /// <summary>The software condition being changed; null when the condition input adds a new block.</summary>
        private ActionStepsModel _mActionStepsModelSoftwareEditing;

        private bool _isEditingVariable;
        private ActionStepsModel _stepBeingEdited;
        private string _oldVariableName;

        public AutoMacroWindow() : this(new DataHelper20251029(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website", "ObsaRix.db"))) { }

        public AutoMacroWindow(DataHelper20251029 dataHelper)
        {
            ArgumentNullException.ThrowIfNull(dataHelper);
            InitializeComponent();
            mScriptsBLL = new ScriptsBLL(dataHelper);
            mScriptsDAL = new ScriptsDAL(dataHelper);
            _mAutoMacroKeyboardCapture = new AutoMacroKeyboardCapture(RecordComboKeyFromHook);
            _mActionExecutor.OnLogMessage = PrintLog;
            StepList.CollectionChanged += StepList_CollectionChanged;
            StepsListBox.ItemsSource = StepList;
            StepsListBox.SelectionChanged += (_, _) => RefreshStepSelectionUi();
            // The hook must not outlive the window.
            Closed += (_, _) => _mAutoMacroKeyboardCapture.Dispose();
            RefreshStepSelectionUi();
        }

        /// <summary>Opens a saved task for editing: its steps replace the list and saving updates it.</summary>
        public void LoadTaskForEditing(ScriptsModel script)
        {
            _currentScriptModel = script;
            StepList.Clear();
            var steps = string.IsNullOrEmpty(script.s_script)
                ? null
                : JsonConvert.DeserializeObject<List<ActionStepsModel>>(script.s_script);
            foreach (var step in steps ?? new List<ActionStepsModel>())
                StepList.Add(step);
            CurrentTaskNameLabel.Text = script.s_name;
            BtnSaveTask.Content = "更新当前任务";
            BtnCancelEdit.Visibility = Visibility.Visible;
        }

        /// <summary>Shows a new name given in the task list when that task is open here.</summary>
        public void RefreshTaskName(int scriptId, string name)
        {
            if (_currentScriptModel == null || _currentScriptModel.s_id != scriptId.ToString()) return;
            _currentScriptModel.s_name = name;
            CurrentTaskNameLabel.Text = name;
        }

        /// <summary>向日志框追加一行带时间的日志（任何线程均可调用）。</summary>
        private void PrintLog(string message)
        {
            Dispatcher.Invoke(() =>
            {
                LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
                LogTextBox.ScrollToEnd();
            });
        }

        #region 步骤编辑

        /// <summary>Inserts the step after the last selected one, or at the end, and selects it.</summary>
        private void InsertNewStep(ActionStepsModel step)
        {
            var selected = AutomationStepEditing.GetSelectedIndices(StepList, StepsListBox.SelectedItems.Cast<ActionStepsModel>());
            int index = selected.Length == 0 ? StepList.Count : selected[^1] + 1;
            StepList.Insert(index, step);
            SetStepSelection(new[] { step });
            StepsListBox.ScrollIntoView(step);
        }

        /// <summary>A re-recorded keyboard step keeps its place; otherwise the keys become a new step.</summary>
        private void CommitKeyboardCapture(string type, string parametersJson)
        {
            var editing = _mActionStepsModelKeyboardEditing;
            _mActionStepsModelKeyboardEditing = null;
            if (editing != null && StepList.Contains(editing))
            {
                editing.as_type = type;
                editing.as_user_params = parametersJson;
                RefreshStepSelectionUi();
                return;
            }
            InsertNewStep(new ActionStepsModel { as_type = type, as_user_params = parametersJson });
        }

        private void StartKeyboardCapture(bool combo, ActionStepsModel editing)
        {
            if (!CanEditStepSelection) return;
            _mActionStepsModelKeyboardEditing = editing;
            if (combo)
            {
                _mListRecordedComboKeys.Clear();
                RecordedComboKeysText.Text = "等待组合键输入...";
                _mBooleanWaitingForKeyCombo = true;
                KeyComboCaptureOverlay.Visibility = Visibility.Visible;
                _mAutoMacroKeyboardCapture.Start();
            }
            else
            {
                _mListRecordedKeys.Clear();
                RecordedKeysText.Text = "";
                _mBooleanWaitingForKey = true;
                KeyCaptureOverlay.Visibility = Visibility.Visible;
            }
            Focus();
        }

        private void OpenSoftwareConditionInput(ActionStepsModel editing)
        {
            if (!CanEditStepSelection) return;
            _mActionStepsModelSoftwareEditing = editing;
            string current = "";
            try { current = JObject.Parse(editing.as_user_params ?? "{}")["TargetSoftware"]?.ToString() ?? ""; }
            catch (JsonException) { }
            ConditionSoftwareComboBox.ItemsSource = InstalledSoftwareCatalog.GetSoftwareNames();
            ConditionSoftwareComboBox.Text = current;
            ConditionInputOverlay.Visibility = Visibility.Visible;
            ConditionSoftwareComboBox.Focus();
        }

        private void CloseSoftwareConditionInput()
        {
            ConditionInputOverlay.Visibility = Visibility.Collapsed;
            _mActionStepsModelSoftwareEditing = null;
        }

        /// <summary>Changes the software of the condition being edited; false when a new condition is to be added.</summary>
        private bool ApplySoftwareConditionEdit(string softwareName)
        {
            var step = _mActionStepsModelSoftwareEditing;
            if (step == null || !StepList.Contains(step)) return false;
            JObject parameters;
            try { parameters = JObject.Parse(step.as_user_params ?? "{}"); }
            catch (JsonException) { parameters = new JObject(); }
            parameters["TargetSoftware"] = softwareName;
            step.as_user_params = parameters.ToString(Formatting.None);
            RefreshStepSelectionUi();
            return true;
        }

        /// <summary>Runs a list edit; a rejected edit (bad clipboard text, too many steps) is shown, not thrown.</summary>
        private void TryStepEdit(Action edit)
        {
            try
            {
                edit();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ExternalException)
            {
                DarkMessageBox.Show(this, ex.Message, "编辑步骤", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletes the steps after confirm agrees; a block start or "}" takes its partner with it,
        /// so the remaining list stays balanced.
        /// </summary>
        private void DeleteSteps(IEnumerable<ActionStepsModel> steps, Func<string, bool> confirm)
        {
            if (!CanEditStepSelection) return;
            var selected = AutomationStepEditing.GetSelectedIndices(StepList, steps);
            if (selected.Length == 0) return;
            var removal = AutomationStepEditing.GetRemovalIndices(StepList, selected);
            string message = removal.Length > selected.Length
                ? $"将删除 {removal.Length} 步（包含配对的大括号）。是否继续？"
                : $"确定要删除选中的 {removal.Length} 步吗？";
            if (!confirm(message)) return;
            _mBooleanUpdatingStepSelection = true;
            try
            {
                for (int i = removal.Length - 1; i >= 0; i--) StepList.RemoveAt(removal[i]);
            }
            finally { _mBooleanUpdatingStepSelection = false; }
            RefreshStepSelectionUi();
            PrintLog($"已删除 {removal.Length} 步。");
        }

        private void StepCopy_Click(object sender, RoutedEventArgs e)
        {
            TryStepEdit(() => CopySelectedSteps(text => Clipboard.SetText(text)));
        }

        private void StepPaste_Click(object sender, RoutedEventArgs e)
        {
            TryStepEdit(() => PasteStepText(Clipboard.GetText()));
        }

        private void StepDelete_Click(object sender, RoutedEventArgs e)
        {
            var selected = StepsListBox.SelectedItems.Cast<ActionStepsModel>().ToList();
            TryStepEdit(() => DeleteSteps(selected,
                message => DarkMessageBox.Show(this, message, "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
        }

        /// <summary>Comment steps with speech on need text; the first failing step is selected and named.</summary>
        private bool ValidateCommentSteps()
        {
            foreach (var step in StepList.Where(s => s.as_type == "Comment" && !string.IsNullOrEmpty(s.as_user_params)))
            {
                try
                {
                    var parameters = JObject.Parse(step.as_user_params);
                    AutomationCommentSpeech.Validate(parameters["Text"]?.ToString() ?? "", AutomationCommentSpeech.IsSpeechEnabled(parameters));
                }
                catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
                {
                    SetStepSelection(new[] { step });
                    DarkMessageBox.Show(this, $"第 {step.StepNumber} 步：{ex.Message}", "注释", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ctrl+C, Ctrl+V, Ctrl+A and Delete map to the list's edit commands; while a text box has
        /// focus, or for any other key, null is returned so the key keeps its usual meaning.
        /// </summary>
        private static RoutedUICommand GetStepEditCommand(Key key, ModifierKeys modifiers, bool hasTextBoxFocus)
        {
            if (hasTextBoxFocus) return null;
            if (modifiers == ModifierKeys.Control)
            {
                return key switch
                {
                    Key.C => ApplicationCommands.Copy,
                    Key.V => ApplicationCommands.Paste,
                    Key.A => ApplicationCommands.SelectAll,
                    _ => null
                };
            }
            return modifiers == ModifierKeys.None && key == Key.Delete ? ApplicationCommands.Delete : null;
        }

        /// <summary>The element itself or its nearest ancestor of type T (visual tree, else logical), or null.</summary>
        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T found) return found;
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }

        #endregion

        #region 参数编辑器

        private void CreateKeyboardStepEditor(ActionStepsModel step)
        {
            bool combo = step.as_type == "KeyCombo";
            DynamicParamContainer.Children.Add(new TextBlock { Text = step.DisplayName, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
            var button = new Button { Content = combo ? "重新录制组合键" : "重新录制按键", HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => StartKeyboardCapture(combo, step);
            DynamicParamContainer.Children.Add(button);
        }

        private void CreateCommentInputs(JObject parameters, ActionStepsModel step)
        {
            CreateParamInput("注释内容：", "Text", parameters, step);
            var speak = new CheckBox
            {
                Content = "执行任务时朗读此注释",
                IsChecked = AutomationCommentSpeech.IsSpeechEnabled(parameters),
                Margin = new Thickness(0, 2, 0, 8)
            };
            speak.Checked += (_, _) => { parameters["Speak"] = true; step.as_user_params = parameters.ToString(Formatting.None); };
            speak.Unchecked += (_, _) => { parameters["Speak"] = false; step.as_user_params = parameters.ToString(Formatting.None); };
            DynamicParamContainer.Children.Add(speak);
            DynamicParamContainer.Children.Add(new TextBlock { Text = "* 朗读的语音在保存或执行前用Windows语音合成生成，执行到此步骤时播放完毕再继续。", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        }

        private void CreateColorWaitEditor(JObject parameters, ActionStepsModel step)
        {
            var inputX = CreateParamInput("X 坐标：", "X", parameters, step);
            var inputY = CreateParamInput("Y 坐标：", "Y", parameters, step);
            var inputColor = CreateParamInput("目标颜色：", "Color", parameters, step);
            CreateParamInput("最长等待时间 (秒)：", "WaitTimeoutSeconds", parameters, step);
            var pick = new Button { Content = "点选坐标并取色", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 10) };
            pick.Click += (_, _) => StartMouseCapture((x, y) =>
            {
                // The colour is read after the capture overlay is gone, so it is the target's own.
                inputColor.Text = GetPixelColorHex(x, y);
                inputX.Text = x.ToString();
                inputY.Text = y.ToString();
            });
            DynamicParamContainer.Children.Add(pick);
            DynamicParamContainer.Children.Add(new TextBlock { Text = "* 执行时等待该坐标变为目标颜色后继续；超时则停止任务。", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        }

        private void CreateWindowElementEditor(JObject parameters, ActionStepsModel step)
        {
            CreateWindowMatchModeParam(parameters, step);
            CreateParamInput("窗口标题：", "WindowTitle", parameters, step);
            CreateParamInput("窗口标题包含：", "WindowTitleKeyword", parameters, step);
            CreateParamInput("进程名称：", "ProcessName", parameters, step);
            CreateParamInput("最长查找时间 (秒)：", "TimeoutSeconds", parameters, step);
            DynamicParamContainer.Children.Add(new TextBlock { Text = "目标元素：" + DescribeElement(parameters["Path"] as JArray), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            var pick = new Button { Content = "点选窗口元素", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 10) };
            pick.Click += (_, _) => StartMouseCapture((x, y) =>
            {
                var picked = PickWindowElement(x, y);
                if (picked == null)
                {
                    DarkMessageBox.Show(this, "无法读取该位置的窗口元素，请重试或换一个位置。", "点选窗口元素", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                parameters.Merge(picked, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                parameters["WindowMatchMode"] ??= "ExactTitle";
                step.as_user_params = parameters.ToString(Formatting.None);
                RefreshStepSelectionUi();
            });
            DynamicParamContainer.Children.Add(pick);
        }

        private void CreateWindowMatchModeParam(JObject parameters, ActionStepsModel step)
        {
            var modes = new[] { ("ExactTitle", "窗口标题完全一致"), ("TitleContains", "窗口标题包含"), ("ProcessAndElement", "按进程名称") };
            var panel = new StackPanel { Margin = new Thickness(0, 5, 0, 10) };
            panel.Children.Add(new TextBlock { Text = "窗口匹配方式：", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            var combo = new ComboBox { ItemsSource = modes.Select(mode => mode.Item2).ToList() };
            MainWindowAppearance.StyleComboBox(combo);
            string saved = parameters["WindowMatchMode"]?.ToString() ?? "ExactTitle";
            combo.SelectedIndex = Math.Max(0, Array.FindIndex(modes, mode => mode.Item1 == saved));
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedIndex < 0) return;
                parameters["WindowMatchMode"] = modes[combo.SelectedIndex].Item1;
                step.as_user_params = parameters.ToString(Formatting.None);
            };
            panel.Children.Add(combo);
            DynamicParamContainer.Children.Add(panel);
        }

        private void CreateSoftwareConditionEditor(JObject parameters, ActionStepsModel step)
        {
            string software = parameters["TargetSoftware"]?.ToString() ?? "";
            DynamicParamContainer.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(software) ? "尚未指定软件" : "目标软件：" + software, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
            var button = new Button { Content = "修改软件", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            button.Click += (_, _) => OpenSoftwareConditionInput(step);
            DynamicParamContainer.Children.Add(button);
            DynamicParamContainer.Children.Add(new TextBlock { Text = "* 当前前台软件的进程名或窗口标题包含该名称时，执行大括号内的步骤；否则跳过。", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        }

        private void CreateWebpageWaitOptions(JObject parameters, ActionStepsModel step)
        {
            var wait = new CheckBox
            {
                Content = "等待页面元素出现后再继续",
                IsChecked = parameters["WaitForElement"]?.Type == JTokenType.Boolean && parameters["WaitForElement"].Value<bool>(),
                Margin = new Thickness(0, 2, 0, 8)
            };
            wait.Checked += (_, _) => { parameters["WaitForElement"] = true; step.as_user_params = parameters.ToString(Formatting.None); };
            wait.Unchecked += (_, _) => { parameters["WaitForElement"] = false; step.as_user_params = parameters.ToString(Formatting.None); };
            DynamicParamContainer.Children.Add(wait);
            CreateParamInput("最长等待时间 (秒)：", "WaitTimeoutSeconds", parameters, step);
            DynamicParamContainer.Children.Add(new TextBlock { Text = "页面元素：" + DescribeElement(parameters["ReadyElement"]?["Path"] as JArray), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            var pick = new Button { Content = "点选页面元素", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 10) };
            pick.Click += (_, _) => StartMouseCapture((x, y) =>
            {
                var picked = PickWindowElement(x, y);
                if (picked == null)
                {
                    DarkMessageBox.Show(this, "无法读取该位置的页面元素，请先打开网页再点选。", "点选页面元素", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Page titles change from page to page, so the browser is found by its process.
                picked["WindowMatchMode"] = "ProcessAndElement";
                parameters["ReadyElement"] = picked;
                step.as_user_params = parameters.ToString(Formatting.None);
                RefreshStepSelectionUi();
            });
            DynamicParamContainer.Children.Add(pick);
        }

        private static string DescribeElement(JArray path)
        {
            var last = path?.Last;
            if (last == null) return "未选取";
            string name = last["Name"]?.ToString();
            return $"{(string.IsNullOrWhiteSpace(name) ? last["AutomationId"]?.ToString() : name)}（{last["ControlType"]}）";
        }

        private void CreateMediaPathInput(string labelText, string jsonKey, string filter, JObject parameters, ActionStepsModel step, Action<string> onFileChanged = null)
        {
            var input = CreateParamInput(labelText, jsonKey, parameters, step);
            if (onFileChanged != null) input.TextChanged += (_, _) => onFileChanged(input.Text);
            var browse = new Button { Content = "选择文件…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
            browse.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, CheckFileExists = true };
                if (dialog.ShowDialog(this) == true) input.Text = dialog.FileName;
            };
            DynamicParamContainer.Children.Add(browse);
        }

        private static Border CreatePreviewHost(string emptyText) => new Border
        {
            Height = 160,
            Margin = new Thickness(0, 0, 0, 10),
            Background = MainWindowAppearance.Card,
            BorderBrush = MainWindowAppearance.Outline,
            BorderThickness = new Thickness(1),
            Child = PreviewText(emptyText)
        };

        private static TextBlock PreviewText(string text) => new TextBlock
        {
            Text = text,
            Foreground = MainWindowAppearance.Muted,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        private Border CreateImagePreviewHost() => CreatePreviewHost("未选择图片");

        private Border CreateVideoPreviewHost() => CreatePreviewHost("未选择视频");

        /// <summary>Shows the image and reports its pixel size; a missing or unreadable file shows a note instead.</summary>
        private void UpdateImagePreview(Border host, string filePath, Action<int, int> onSize)
        {
            if (!File.Exists(filePath))
            {
                host.Child = PreviewText("未选择图片或文件不存在");
                return;
            }
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(filePath);
                bitmap.EndInit();
                bitmap.Freeze();
                host.Child = new Image { Source = bitmap, Stretch = Stretch.Uniform };
                onSize(bitmap.PixelWidth, bitmap.PixelHeight);
            }
            catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is UriFormatException)
            {
                host.Child = PreviewText("无法读取图片：" + ex.Message);
            }
        }

        /// <summary>Shows the video's first frame and reports its size; a file that does not open within 5 s shows a note.</summary>
        private async Task UpdateVideoFirstFramePreviewAsync(Border host, string filePath, Action<int, int> onSize)
        {
            if (!File.Exists(filePath))
            {
                host.Child = PreviewText("未选择视频或文件不存在");
                return;
            }
            host.Child = PreviewText("正在读取视频首帧…");
            var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
            try
            {
                var opened = new TaskCompletionSource<bool>();
                player.MediaOpened += (_, _) => opened.TrySetResult(true);
                player.MediaFailed += (_, _) => opened.TrySetResult(false);
                player.Open(new Uri(filePath));
                bool ok = await Task.WhenAny(opened.Task, Task.Delay(5000)) == opened.Task && opened.Task.Result;
                int width = player.NaturalVideoWidth, height = player.NaturalVideoHeight;
                if (!ok || width <= 0 || height <= 0)
                {
                    host.Child = PreviewText("无法读取视频首帧");
                    return;
                }
                player.Pause();
                player.Position = TimeSpan.FromMilliseconds(100);
                // Scrubbing decodes the frame at the new position shortly after it is set.
                await Task.Delay(300);
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                    context.DrawVideo(player, new Rect(0, 0, width, height));
                var frame = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                frame.Render(visual);
                frame.Freeze();
                host.Child = new Image { Source = frame, Stretch = Stretch.Uniform };
                onSize(width, height);
            }
            finally
            {
                player.Close();
            }
        }

        /// <summary>
        /// Width and height inputs that keep the media's aspect ratio. The returned action takes
        /// the media's own size; with reset true it also fills both inputs with that size.
        /// </summary>
        private Action<int, int, bool> CreateProportionalSizeEditor(JObject parameters, ActionStepsModel step, string widthLabel, string heightLabel, string note)
        {
            var widthInput = CreateParamInput(widthLabel, "Width", parameters, step);
            var heightInput = CreateParamInput(heightLabel, "Height", parameters, step);
            DynamicParamContainer.Children.Add(new TextBlock { Text = note, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            double ratio = 0;
            bool synchronizing = false;
            widthInput.TextChanged += (_, _) =>
            {
                if (synchronizing || ratio <= 0 || !int.TryParse(widthInput.Text, out int width) || width <= 0) return;
                synchronizing = true;
                heightInput.Text = Math.Max(1, (int)Math.Round(width / ratio)).ToString();
                synchronizing = false;
            };
            heightInput.TextChanged += (_, _) =>
            {
                if (synchronizing || ratio <= 0 || !int.TryParse(heightInput.Text, out int height) || height <= 0) return;
                synchronizing = true;
                widthInput.Text = Math.Max(1, (int)Math.Round(height * ratio)).ToString();
                synchronizing = false;
            };
            return (width, height, reset) =>
            {
                if (width <= 0 || height <= 0) return;
                ratio = (double)width / height;
                if (!reset) return;
                synchronizing = true;
                widthInput.Text = width.ToString();
                heightInput.Text = height.ToString();
                synchronizing = false;
            };
        }

        private void CreateChromaKeyEditor(JObject parameters, ActionStepsModel step)
        {
            CreateParamInput("透明扣色值 (如 #00FF00，留空不启用)：", "ChromaKey", parameters, step);
            CreateParamInput("扣色容差 (0-100)：", "ChromaTolerance", parameters, step);
        }

        private void OpenExpandedTextEditor(TextBox input, string labelText)
        {
            var editor = new TextBox
            {
                Text = input.Text,
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(8)
            };
            MainWindowAppearance.StyleTextBox(editor);
            var dialog = new Window
            {
                Owner = this,
                Title = labelText.TrimEnd('：', ':'),
                Width = Math.Min(760, SystemParameters.WorkArea.Width - 40),
                Height = Math.Min(540, SystemParameters.WorkArea.Height - 40),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background,
                Foreground = Foreground,
                FontFamily = FontFamily,
                ShowInTaskbar = false
            };
            var root = new DockPanel { Margin = new Thickness(16) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var cancel = new Button { Content = "取消", IsCancel = true, MinWidth = 76, Margin = new Thickness(0, 0, 10, 0) };
            var confirm = new Button { Content = "确定", MinWidth = 76 };
            confirm.Click += (_, _) => dialog.DialogResult = true;
            buttons.Children.Add(cancel);
            buttons.Children.Add(confirm);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(editor);
            dialog.Content = root;
            dialog.Loaded += (_, _) => editor.Focus();
            if (dialog.ShowDialog() == true) input.Text = editor.Text;
        }

        #endregion

        #region 屏幕点选

        [StructLayout(LayoutKind.Sequential)]
        private struct CursorPoint { public int X; public int Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);

        /// <summary>
        /// Minimizes the editor and covers every screen with a clear window; a left click hands the
        /// cursor's screen position to onPicked after the cover is gone, Esc cancels.
        /// </summary>
        private void StartMouseCapture(Action<int, int> onPicked)
        {
            if (!CanEditStepSelection) return;
            var overlay = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                // Nearly clear, but not null, so the window still takes the click.
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Topmost = true,
                ShowInTaskbar = false,
                Cursor = Cursors.Cross,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                Content = new TextBlock
                {
                    Text = "请点击目标位置；按 Esc 取消",
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)),
                    Padding = new Thickness(12, 6, 12, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 40, 0, 0)
                }
            };
            bool picked = false;
            CursorPoint point = default;
            overlay.MouseLeftButtonDown += (_, _) =>
            {
                GetCursorPos(out point);
                picked = true;
                overlay.Close();
            };
            overlay.KeyDown += (_, args) => { if (args.Key == Key.Escape) overlay.Close(); };
            overlay.Closed += async (_, _) =>
            {
                // Gives the desktop a moment to redraw without the cover before anything is read.
                await Task.Delay(150);
                if (picked) onPicked(point.X, point.Y);
                WindowState = WindowState.Normal;
                Activate();
            };
            WindowState = WindowState.Minimized;
            overlay.Show();
            overlay.Activate();
        }

        /// <summary>
        /// The window and element under the point: WindowTitle, ProcessName and Path (from the
        /// window down to the element; ancestors without a name or id are left out). Null when the
        /// point has no readable element.
        /// </summary>
        private static JObject PickWindowElement(int x, int y)
        {
            try
            {
                var element = AutomationElement.FromPoint(new Point(x, y));
                var chain = new List<AutomationElement>();
                for (var current = element; current != null && !Automation.Compare(current, AutomationElement.RootElement);
                     current = TreeWalker.ControlViewWalker.GetParent(current))
                    chain.Add(current);
                if (chain.Count < 2) return null;
                var window = chain[^1];
                var path = new JArray();
                for (int i = chain.Count - 2; i >= 0; i--)
                {
                    var info = chain[i].Current;
                    if (i > 0 && string.IsNullOrEmpty(info.Name) && string.IsNullOrEmpty(info.AutomationId)) continue;
                    path.Add(new JObject
                    {
                        ["Name"] = info.Name ?? "",
                        ["AutomationId"] = info.AutomationId ?? "",
                        ["ControlType"] = info.ControlType.ProgrammaticName
                    });
                }
                return new JObject
                {
                    ["WindowTitle"] = window.Current.Name ?? "",
                    ["ProcessName"] = Process.GetProcessById(window.Current.ProcessId).ProcessName,
                    ["Path"] = path
                };
            }
            catch (Exception ex) when (ex is ElementNotAvailableException || ex is COMException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        #endregion
    }
}
