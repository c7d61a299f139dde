using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App;
using ObsaRix;
using ObsaRix.BLL;
using ObsaRix.Config.Basic;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;
using static ObsaRix.BLL.AutomationBlockStructure;

namespace App
{
    /// <summary>
    /// ScriptBuilder.xaml 的交互逻辑
    /// </summary>
    public sealed partial class ActionStepsWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
		/// <summary>
		/// 数字验证校验
		/// </summary>
        private void RestrictToDigits(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }
		
        private void HideLoadingPanel(object sender, RoutedEventArgs e) 
		{
            RepeatPanel.Visibility = Visibility.Collapsed;
        }
		
		/// <summary>
		/// 插入等待步骤
		/// </summary>
        private void AddRepeatStep(object sender, RoutedEventArgs e)
		{
            if (!int.TryParse(RepeatCountTextBox.Text, out var waitValue) || waitValue < 1 || waitValue > 100000)
            {
                DarkMessageBox.Show(this, "请输入1-" + 100000 + "之间的整数", "警告", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                RepeatCountTextBox.Focus();
                RepeatCountTextBox.SelectAll();
                return;
            }
            RepeatPanel.Visibility = Visibility.Collapsed;
            InsertStep(
                new ActionStepsModel()
                {
                    as_type = "Wait",
                    as_user_params = new Newtonsoft.Json.Linq.JObject
                    {
                        { "Wait", waitValue }
                    }.ToString(Newtonsoft.Json.Formatting.None)
                }
            );
            InsertStep(
                new ActionStepsModel()
                {
                    as_type = "Detect_Stop",
                    as_user_params = "检查软件是否处于运行状态，如果已被终止操作，则立即停止本脚本命令，智能语音助手软件仍然保持运行状态，也可选择监测屏幕区域图像的变化"
                }
            );
        }
		
		/// <summary>
		/// 关闭监测图片变化窗口
		/// </summary>
        private void ResetRecordingPanel(object sender, RoutedEventArgs e)
		{
            isCopyBusy = false;
            pendingCapture = null;
            ImageDetectPanel.Visibility = Visibility.Collapsed;
            capturedImages.Clear();
        }
		
		/// <summary>
		/// 保存监测图片变化动作
		/// </summary>
        private void SubmitRecordedSteps(object sender, RoutedEventArgs e)
		{
            isCopyBusy = false;
            ImageDetectPanel.Visibility = Visibility.Collapsed;
            if (capturedImages.Count > 0)
            {
                string imagesJson = Newtonsoft.Json.JsonConvert.SerializeObject(capturedImages);
                AddDetectionStep("Detect_Images", imagesJson.ToString());
            }
            pendingCapture = null;
            capturedImages.Clear();
        }
		
		/// <summary>
		/// 重新开始文本识别采集
		/// </summary>
        private void StartNewRecording(object sender, RoutedEventArgs e)
		{
            stepMonitor.Stop();
            capturedTextRegions.Clear();
            TextDetectStatusText.Text = "配置保存成功";
            stepMonitor.Start();
            Focus();
        }

        /// <summary>
        /// 关闭监测文本识别窗口
        /// </summary>
        private void CancelRecording(object sender, RoutedEventArgs e)
		{
            isColorPickBusy = false;
            pendingCapture = null;
            stepMonitor.Stop();
            TextDetectPanel.Visibility = Visibility.Collapsed;
            capturedTextRegions.Clear();
        }
		
		/// <summary>
		/// 保存监测文本识别窗口保存配置
		/// </summary>
        private void SaveRecordedSteps(object sender, RoutedEventArgs e)
		{
            if (capturedTextRegions.Count < 2)
            {
                DarkMessageBox.Show("必须文本识别区域和文本值，2步操作", ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Focus();
                return;
            }
            isColorPickBusy = false;
            stepMonitor.Stop();
            TextDetectPanel.Visibility = Visibility.Collapsed;
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            for (int i = 0; i < capturedTextRegions.Count; i++)
            {
                dictionary.Add(string.Format("{0}{1}", "Label", i + 1), capturedTextRegions[i]["Label"]);
                dictionary.Add(string.Format("{0}{1}{2}", "Label", i + 1, ResourceStrings.Get(-1623136416)), capturedTextRegions[i]["Value"]);
            }
            AddDetectionStep("Detect_Text", Newtonsoft.Json.JsonConvert.SerializeObject(dictionary));
            capturedTextRegions.Clear();
        }
		
		/// <summary>
		/// 添加/编辑窗口名称
		/// </summary>
		/// <param name="isEdit">是否编辑</param>
        private void ShowStepEditor(bool isEdit, ActionStepsModel step)
		{
            isEditingStepName = isEdit;
            editingStep = step;
            if (isEdit && step != null)
            {
                StepNameTitleText.Text = ResourceStrings.Get(-1623152024);
                try
                {
                    var userParams = Newtonsoft.Json.Linq.JObject.Parse(step.as_user_params);
                    StepNameTextBox.Text = userParams["Text"]?.ToString() ?? string.Empty;
                    originalStepName = StepNameTextBox.Text;
                }
                catch
                {
                    StepNameTextBox.Text = string.Empty;
                }
            }
            else
            {
                StepNameTitleText.Text = ResourceStrings.Get(-1623152015);
                StepNameTextBox.Text = ResourceStrings.Get(-1623151974) + DateTime.Now.ToString(ResourceStrings.Get(-1623151977));
            }
            StepNamePanel.Visibility = Visibility.Visible;
            StepNameTextBox.Focus();
            StepNameTextBox.SelectAll();
        }
		
		/// <summary>
		/// 关闭添加/编辑窗口名称
		/// </summary>
        private void HideStepEditor(object sender, RoutedEventArgs e)
		{
            StepNamePanel.Visibility = Visibility.Collapsed;
        }
		
		/// <summary>
		/// 添加单步名称命令
		/// </summary>
        private void ConfirmStepEdit(object sender, RoutedEventArgs e)
		{
            string stepName = StepNameTextBox.Text.Trim();
            if (!Regex.IsMatch(stepName, ResourceStrings.Get(-1623151966)))
            {
                DarkMessageBox.Show("仅限使用字母、数字和下划线，且首字母为字母", ResourceStrings.Get(-1623130450), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                StepNameTextBox.Focus();
                return;
            }
            if ((!isEditingStepName || (isEditingStepName && stepName != originalStepName)) && IsStepNameTaken(stepName))
            {
                DarkMessageBox.Show("已存在名称为 \"" + stepName + "\" 的步骤，请使用其他名称", ResourceStrings.Get(-1623153400), MessageBoxButton.OK, MessageBoxImage.Hand);
                StepNameTextBox.Focus();
                StepNameTextBox.SelectAll();
                return;
            }
            StepNamePanel.Visibility = Visibility.Collapsed;
            if (isEditingStepName && editingStep != null)
            {
                if (stepName != originalStepName)
                {
                    RenameStepReferences(originalStepName, stepName);
                }
            }
            else
            {
                InsertStep(
                    new ActionStepsModel()
                    {
                        as_type = "Step_Goto",
                        as_user_params = ResourceStrings.Get(-1623153403) + stepName + ResourceStrings.Get(-1623153368)
                    }
                );
            }
        }
		
		/// <summary>
		/// 检查是否已存在
		/// </summary>
        private bool IsStepNameTaken(string name)
		{
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (var actionStepsModel in steps)
            {
                if (actionStepsModel.as_type == ResourceStrings.Get(-1623145255) || actionStepsModel.as_type == "Step_Label")
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JObject userParams = Newtonsoft.Json.Linq.JObject.Parse(actionStepsModel.as_user_params);
                        if (userParams[ResourceStrings.Get(-1623142895)] != null && userParams[ResourceStrings.Get(-1623142895)].ToString() == name)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }
		
		/// <summary>
		/// 编辑步骤名称
		/// </summary>
        private void RenameStepReferences(string oldName, string newName)
		{
            if (string.IsNullOrEmpty(oldName))
            {
                return;
            }
            foreach (var actionStepsModel in steps)
            {
                if (actionStepsModel.as_type == ResourceStrings.Get(-1623145255) || actionStepsModel.as_type == "Step_Label")
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JObject userParams = Newtonsoft.Json.Linq.JObject.Parse(actionStepsModel.as_user_params);
                        if (userParams[ResourceStrings.Get(-1623142895)] != null && userParams[ResourceStrings.Get(-1623142895)].ToString() == oldName)
                        {
                            userParams[ResourceStrings.Get(-1623142895)] = newName;
                            actionStepsModel.as_user_params = userParams.ToString(Newtonsoft.Json.Formatting.None);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
		
		/// <summary>
		/// 抓取拖拽处理
		/// </summary>
        private void OnStepDrop(object sender, DragEventArgs e)
		{
            if (!IsIdle() || StepList.SelectedItems.Count != 1)
            {
                return;
            }
            if (e.Data.GetDataPresent(typeof(ActionStepsModel)))
            {
                var draggedStep = e.Data.GetData(typeof(ActionStepsModel)) as ActionStepsModel;
                var targetStep = ((FrameworkElement)e.OriginalSource).DataContext as ActionStepsModel;
                if (draggedStep == null || targetStep == null)
                {
                    return;
                }
                var stepList = this.steps;
                var list = stepList.ToList();
                var sourceIndex = this.steps.IndexOf(draggedStep);
                var targetIndex = this.steps.IndexOf(targetStep);
                if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
                {
                    return;
                }
                if (sourceIndex < targetIndex)
                {
                    stepList.Insert(targetIndex + 1, draggedStep);
                    stepList.RemoveAt(sourceIndex);
                }
                else
                {
                    var index = sourceIndex + 1;
                    if (stepList.Count + 1 > index)
                    {
                        stepList.Insert(targetIndex, draggedStep);
                        stepList.RemoveAt(index);
                    }
                }
                if (!Validate(stepList.ToList(), out var error))
                {
                    stepList.Clear();
                    using (var enumerator2 = list.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            var value = enumerator2.Current;
                            stepList.Add(value);
                        }
                    }
                    DarkMessageBox.Show(this, "无法移动到所选位置: " + error, "错误", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }
		
		/// <summary>
		/// 获取鼠标位置对应的步骤
		/// </summary>
        private ActionStepsModel FindStepAtPoint(ListBox listBox, Point point)
		{
            if (!(listBox.InputHitTest(point) is UIElement dependencyObject))
            {
                return null;
            }
            var item = DependencyProperty.UnsetValue;
            while (item == DependencyProperty.UnsetValue)
            {
                item = listBox.ItemContainerGenerator.ItemFromContainer(dependencyObject);
                if (item == DependencyProperty.UnsetValue)
                {
                    dependencyObject = VisualTreeHelper.GetParent(dependencyObject) as UIElement;
                }
                if (dependencyObject == listBox)
                {
                    return null;
                }
            }
            if (item != DependencyProperty.UnsetValue)
            {
                return item as ActionStepsModel;
            }
            return null;
        }
		
		/// <summary>
		/// 编辑添加/编辑窗口名称
		/// </summary>
        private void EditStepClick(object sender, RoutedEventArgs e)
		{
            var button = sender as Button;
            if (button != null)
            {
                var actionStepsModel = button.DataContext as ActionStepsModel;
                if (actionStepsModel != null && actionStepsModel.as_type == ResourceStrings.Get(-1623145255))
                {
                    ShowStepEditor(true, actionStepsModel);
                }
            }
        }
		
		/// <summary>
		/// 处理步骤项上的操作按钮
		/// </summary>
        private void ExecuteStepAction(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                object dataContext = button.DataContext;
                var actionStepsModel = dataContext as ActionStepsModel;
                if (actionStepsModel != null)
                {
					CopySelectedSteps(() => ShowStepDetailsAsync(actionStepsModel));
                }
            }
        }
		
		/// <summary>
		/// 校验是否合法操作
		/// </summary>
        private bool ValidateSteps()
        {
            string error;
            if (Validate(steps.ToList(), out error))
            {
                return true;
            }
            DarkMessageBox.Show(this, error, ResourceStrings.Get(-1623153323), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }
		
		/// <summary>
		/// 保存操作
		/// </summary>
        private void SaveScript(object sender, RoutedEventArgs e) 
		{
            if (!ValidateSteps2())
            {
                return;
            }
            if (!ValidateSteps())
            {
                return;
            }
            if (steps.Count == 0)
            {
                DarkMessageBox.Show(ResourceStrings.Get(-1623153306), ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (currentTask != null && !string.IsNullOrEmpty(currentTask.s_id))
            {
                var stepList = steps;
                var value = Newtonsoft.Json.JsonConvert.SerializeObject(stepList) ?? string.Empty;
                currentTask.s_script = value;
                if (taskRepository.Change(currentTask, int.Parse(currentTask.s_id)) > 0)
                {
                    ShowNotification("已修改 \"" + currentTask.s_name + "\" 脚本");
                    closeRequested = true;
                    return;
                }
                DarkMessageBox.Show("修改失败，请重试", ResourceStrings.Get(-1623130450), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            else
            {
                ScriptNameTextBox.Text = "新脚本" + DateTime.Now.ToString("MMddHHmmssff");
                SaveDialogPanel.Visibility = Visibility.Visible;
                ScriptNameTextBox.Focus();
                ScriptNameTextBox.SelectAll();
            }
        }
		
		/// <summary>
		/// 关闭命名窗口
		/// </summary>
        private void HideSaveDialog(object sender, RoutedEventArgs e)
		{
            SaveDialogPanel.Visibility = Visibility.Collapsed;
        }
		
		/// <summary>
		/// 保存新脚本命令
		/// </summary>
        private void ConfirmSaveAsNew(object sender, RoutedEventArgs e)
		{
            if (!ValidateSteps2() || !ValidateSteps())
            {
                return;
            }
            string s_name = ScriptNameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(s_name))
            {
                DarkMessageBox.Show("请输入脚本名称", ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ScriptNameTextBox.Focus();
                return;
            }
            if (scriptRepository.GetModel(s_name) != null)
            {
                DarkMessageBox.Show("名称已存在，请使用其他名称", ResourceStrings.Get(-1623130117), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ScriptNameTextBox.Focus();
                return;
            }
            SaveDialogPanel.Visibility = Visibility.Collapsed;
            string value = Newtonsoft.Json.JsonConvert.SerializeObject(steps) ?? string.Empty;
            ScriptsModel scriptsModel = new ScriptsModel();
            scriptsModel.s_name = s_name;
            scriptsModel.s_script = value;
            scriptsModel.s_addtime = DateTime.Now.ToString(ResourceStrings.Get(-1623153561));
            if (currentTask != null)
            {
                scriptsModel.s_id = currentTask.s_id;
            }
            if (taskRepository.Insert(scriptsModel) > 0)
            {
                ShowNotification(string.Format("已保存 \"{0}\" 脚本（共 {1} 步）", s_name, steps.Count));
                closeRequested = true;
                steps.Clear();
                return;
            }
            DarkMessageBox.Show("保存失败请重试名称：" + s_name, "错误", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// 新建脚本
        /// </summary>
        private void ResetScriptEditor(object sender, RoutedEventArgs e) 
		{
            currentTask = null;
            steps.Clear();
            ScriptTitleText.Text = ResourceStrings.Get(-1623153437);
            OpenScriptButton.Content = ResourceStrings.Get(-1623153424);
            NewScriptButton.Visibility = Visibility.Collapsed;
        }
		
		/// <summary>
		/// 快捷方式动作事件
		/// </summary>
        private void HandleEditorShortcut(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var focusedElement = System.Windows.Input.Keyboard.FocusedElement;
            bool isTextInputFocused;
            if ((focusedElement is System.Windows.Controls.Primitives.TextBoxBase || focusedElement is PasswordBox))
            {
                isTextInputFocused = true;
            }
            else
            {
                isTextInputFocused = false;
            }
            bool isTextInput = isTextInputFocused;
            RoutedUICommand routedUICommand = GetCommandForKey(e.Key, Keyboard.Modifiers, isTextInput);
            if (routedUICommand == null)
            {
                return;
            }
            e.Handled = true;
            if (!IsIdle())
            {
                return;
            }
            if (routedUICommand == ApplicationCommands.Copy)
            {
                OnHeaderActionClick(sender, e);
                return;
            }
            if (routedUICommand == ApplicationCommands.Paste)
            {
                OnDetailActionClick(sender, e);
                return;
            }
            if (routedUICommand == ApplicationCommands.Delete)
            {
                OnFooterActionClick(sender, e);
                return;
            }
            if (routedUICommand == ApplicationCommands.SelectAll)
            {
                StepList.SelectAll();
            }
        }
		
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }
            contentLoaded = true;
            Application.LoadComponent(this, new Uri(ResourceStrings.Get(-1623152891), UriKind.Relative));
        }
		
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((ActionStepsWindow)target).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(OnWindowPreviewKeyDown);
                    return;
                case 2:
                    RootGrid = (Grid)target;
                    return;
                case 3:
                    ActionTree = (TreeView)target;
                    ((System.Windows.UIElement)ActionTree).PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(OnActionTreeMouseUp);
                    return;
                case 4:
                    ScriptTitleText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 5:
                    CopyButton = (Button)target;
                    ((System.Windows.Controls.Primitives.ButtonBase)CopyButton).Click += new System.Windows.RoutedEventHandler(OnHeaderActionClick);
                    return;
                case 6:
                    PasteButton = (Button)target;
                    ((System.Windows.Controls.Primitives.ButtonBase)PasteButton).Click += new System.Windows.RoutedEventHandler(OnDetailActionClick);
                    return;
                case 7:
                    DeleteButton = (Button)target;
                    ((System.Windows.Controls.Primitives.ButtonBase)DeleteButton).Click += new RoutedEventHandler(OnFooterActionClick);
                    return;
                case 8:
                    SelectionCountText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 9:
                    StepCountText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 10:
                    StepList = (ListBox)target;
                    StepList.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(HandleEditorShortcut);
                    StepList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(OnStepSelectionChanged);
                    StepList.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(OnStepListMouseDown);
                    StepList.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(OnStepListMouseMove);
                    StepList.Drop += new DragEventHandler(OnStepDrop);
                    return;
                case 13:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(SaveScriptAsync);
                    return;
                case 14:
                    OpenScriptButton = (Button)target;
                    ((System.Windows.Controls.Primitives.ButtonBase)OpenScriptButton).Click += new System.Windows.RoutedEventHandler(ImportScriptAsync);
                    return;
                case 15:
                    NewScriptButton = (Button)target;
                    ((System.Windows.Controls.Primitives.ButtonBase)NewScriptButton).Click += new System.Windows.RoutedEventHandler(ResetScriptEditor);
                    return;
                case 16:
                    DetailsTitleText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 17:
                    DetailsPanel = (StackPanel)target;
                    return;
                case 18:
                    logItems = (TextBox)target;
                    return;
                case 19:
                    ImageDetectPanel = (Grid)target;
                    return;
                case 20:
                    ImageDetectStatusText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 21:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(ResetRecordingPanel);
                    return;
                case 22:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(SubmitRecordedSteps);
                    return;
                case 23:
                    TextDetectPanel = (Grid)target;
                    return;
                case 24:
                    TextDetectStatusText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 25:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(StartNewRecording);
                    return;
                case 26:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(CancelRecording);
                    return;
                case 27:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(SaveRecordedSteps);
                    return;
                case 28:
                    StepNamePanel = (Grid)target;
                    return;
                case 29:
                    StepNameTitleText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 30:
                    StepNameTextBox = (TextBox)target;
                    return;
                case 31:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(HideStepEditor);
                    return;
                case 32:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(ConfirmStepEdit);
                    return;
                case 33:
                    SaveDialogPanel = (Grid)target;
                    return;
                case 34:
                    ScriptNameTextBox = (TextBox)target;
                    return;
                case 35:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(HideSaveDialog);
                    return;
                case 36:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(RunScriptAsync);
                    return;
                case 37:
                    PlaceholderGrid = (Grid)target;
                    return;
                case 38:
                    ActionTypeSelector = (System.Windows.Controls.ComboBox)target;
                    return;
                case 39:
                    PlaceholderText = (System.Windows.Controls.TextBlock)target;
                    return;
                case 40:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(CancelActionTypeSelection);
                    return;
                case 41:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(ConfirmActionTypeSelection);
                    return;
                case 42:
                    RepeatPanel = (Grid)target;
                    return;
                case 43:
                    RepeatCountTextBox = (TextBox)target;
                    ((System.Windows.UIElement)RepeatCountTextBox).PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(RestrictToDigits);
                    return;
                case 44:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(HideLoadingPanel);
                    return;
                case 45:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(AddRepeatStep);
                    return;
                case 46:
                    loadingOverlay = (Border)target;
                    return;
                case 47:
                    LoadingText = (System.Windows.Controls.TextBlock)target;
                    return;
                default:
                    contentLoaded = true;
                    return;
            }
        }
		
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 11:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new System.Windows.RoutedEventHandler(EditStepClick);
                    return;
                case 12:
                    ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new System.Windows.RoutedEventHandler(ExecuteStepAction);
                    return;
                default:
                    return;
            }
        }

        private void ApplyScriptFromPaste()
        {
            CopySelectedSteps(text => System.Windows.Clipboard.SetText(text));
            StepList.Focus();
        }
		
        private void PasteClipboardText()
        {
            PasteSteps(System.Windows.Clipboard.GetText());
            StepList.Focus();
        }
    }
}
