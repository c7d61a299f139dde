/*
 * Builds the parameter editor for one macro step by switching on the step's type string and adding
 * labelled controls to DynamicParamContainer. Keyboard steps go to their own editor before any
 * JSON is read. Every other step first has its as_user_params text parsed into one JObject, which
 * all of that step's controls share. Each control writes its edit into that JObject and then
 * re-serializes the whole object back into step.as_user_params, so the string always holds the
 * latest state of every field. OCR steps reuse a helper that adds the occurrence index,
 * recognition mode and diagnostic-screenshot options, and a combo box helper covers fixed choice
 * lists.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObsaRix.BLL;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;
using Border = System.Windows.Controls.Border;
using ComboBox = System.Windows.Controls.ComboBox;
using ContentAlignment = System.Drawing.ContentAlignment;
using Control = System.Windows.Controls.Control;
using Cursor = System.Windows.Input.Cursor;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListView = System.Windows.Controls.ListView;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Stopwatch = System.Diagnostics.Stopwatch;
using Timer = System.Windows.Forms.Timer;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ObsaRix
{
    public partial class AutoMacroWindow : Window
    {
        /// <summary>
        /// Chooses which editor controls to add for the step. Types that no case names fall through
        /// to a label saying there is nothing to configure. Types that do have a case but take no
        /// inputs, such as PasteFile or IfAdministratorStart, still need a parseable parameter
        /// string to show their explanation text.
        /// </summary>
        private void BuildDynamicParamUI(ActionStepsModel step)
        {
            // This switch runs before the empty and parse checks, so KeyPress and KeyCombo steps
            // always get their editor, even when as_user_params is missing or is not JSON.
            switch (step.as_type)
            {
                case "KeyPress":
                case "KeyCombo":
                    CreateKeyboardStepEditor(step);
                    return;
            }

            // A null or empty parameter string returns before anything is added, so the panel
            // stays blank. Not even the default "no parameters" label appears.
            if (string.IsNullOrEmpty(step.as_user_params)) return;

            JObject jObj;
            // A parse failure is swallowed and gives the same blank result. JObject.Parse also
            // fails when the text is valid JSON but not an object, for example an array.
            try { jObj = JObject.Parse(step.as_user_params); } catch { return; }

            switch (step.as_type)
            {
                case "Delay":
                    CreateParamInput("延时时间 (毫秒)：", "DelayMs", jObj, step);
                    break;

                case "Comment":
                    CreateCommentInputs(jObj, step);
                    break;

                case "MouseMove":
                    CreateScreenCoordinateInputs(jObj, step);
                    break;

                case "WaitForColorChange":
                    CreateColorWaitEditor(jObj, step);
                    break;

                // This variant and OcrMouseMoveActiveWindow add the same three editors. Only this
                // one adds the note about scanning every monitor and ordering matches across the
                // whole desktop.
                case "OcrMouseMove":
                    CreateParamInput("要寻找的屏幕文字：", "TargetText", jObj, step);
                    CreateOcrOffsetInputs(jObj, step);
                    CreateOcrOptions(jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "识别所有显示器；第几处关键字按整个桌面从上到下、同行从左到右排列。诊断截图按显示器分别保存。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：正数向右/下偏移，负数向左/上偏移", Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0) });
                    break;

                case "OcrMouseMoveActiveWindow":
                    CreateParamInput("要寻找的屏幕文字：", "TargetText", jObj, step);
                    CreateOcrOffsetInputs(jObj, step);
                    CreateOcrOptions(jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：正数向右/下偏移，负数向左/上偏移", Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0) });
                    break;

                // The region variant has no target offsets. Its four inputs give the corners of
                // the recognition box relative to the mouse position at run time, and it still
                // gets the shared OCR options.
                case "OcrMouseMoveRegion":
                    CreateParamInput("要寻找的屏幕文字：", "TargetText", jObj, step);
                    CreateParamInput("区域起点 X (距离鼠标)：", "StartX", jObj, step);
                    CreateParamInput("区域起点 Y (距离鼠标)：", "StartY", jObj, step);
                    CreateParamInput("区域终点 X (距离鼠标)：", "EndX", jObj, step);
                    CreateParamInput("区域终点 Y (距离鼠标)：", "EndY", jObj, step);
                    CreateOcrOptions(jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：系统会自动读取执行时的鼠标坐标。这里的参数是相对于鼠标的偏移量。例如填 (0,0) 和 (200,200)，就是从当前鼠标位置开始，向右下角画一个 200x200 的正方形进行识字。", Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;

                case "MouseMoveRelative":
                    CreateParamInput("X轴 相对偏移：", "OffsetX", jObj, step);
                    CreateParamInput("Y轴 相对偏移：", "OffsetY", jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：正数向右/下偏移，负数向左/上偏移。", Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0) });
                    break;

                // Both types share one editor over the same JObject, so their parameter keys are
                // read and written in the same way.
                case "MouseMoveWindowElement":
                case "WaitForWindowElementDisappear":
                    CreateWindowElementEditor(jObj, step);
                    break;

                case "MouseMoveActiveWindow":
                    CreateComboBoxParam("基准位置：", "Anchor", new[] { "左上角", "右上角", "左下角", "右下角", "中心点" }, jObj, step);
                    CreateParamInput("X轴 偏移：", "OffsetX", jObj, step);
                    CreateParamInput("Y轴 偏移：", "OffsetY", jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：正数向右/下偏移，负数向左/上偏移。", Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0) });
                    break;

                // All four mouse button actions store the button as free text under Button;
                // nothing here limits it to Left or Right.
                case "MouseRelease":
                case "MouseClick":
                case "MousePress":
                case "MouseDoubleClick":
                    CreateParamInput("点击按键 (Left/Right)：", "Button", jObj, step);
                    break;

                case "OpenApp":
                    CreateParamInput("程序完整路径：", "Path", jObj, step);
                    CreateOpenAppOptions(jObj, step);
                    break;

                case "SelectInputMethod":
                    CreateInputMethodEditor(jObj, step);
                    break;

                case "IfActiveWindowStart":
                    CreateSoftwareConditionEditor(jObj, step);
                    break;

                case "OpenWebpage":
                    CreateParamInput("网页链接 (URL)：", "Url", jObj, step);
                    CreateWebpageWaitOptions(jObj, step);
                    break;

                case "OpenFolder":
                    CreateParamInput("文件夹完整路径：", "FolderPath", jObj, step);
                    break;

                case "ActiveWindow":
                    CreateParamInput("窗口标题包含字符：", "WindowTitle", jObj, step);
                    break;

                case "CopyFile":
                    CreateParamInput("文件绝对路径：", "FilePath", jObj, step);
                    break;

                case "PasteFile":
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "执行此步骤时，系统将自动按下 [ Ctrl + V ] 组合键进行粘贴操作。", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
                    break;

                case "PasteText":
                    CreateParamInput("要粘贴的文字：", "TextToPaste", jObj, step);
                    break;

                case "ConditionDataExists":
                    CreateParamInput("要检查的文件路径：", "CheckPath", jObj, step);
                    break;

                case "ConditionColor":
                    CreateParamInput("X 坐标：", "X", jObj, step);
                    CreateParamInput("Y 坐标：", "Y", jObj, step);
                    CreateParamInput("颜色值 (Hex)：", "Color", jObj, step);
                    break;

                case "LoopStart":
                    CreateParamInput("循环次数：", "LoopCount", jObj, step);
                    break;

                case "SetVariable":
                    CreateParamInput("变量名称：", "VarName", jObj, step);
                    CreateParamInput("赋值内容：", "VarValue", jObj, step);
                    break;

                case "IfCondition":
                    CreateParamInput("比对变量名：", "VarName", jObj, step);
                    CreateParamInput("逻辑运算符：", "Operator", jObj, step);
                    CreateParamInput("比对的数值：", "CompareValue", jObj, step);
                    break;

                case "WaitForKeyword":
                    CreateParamInput("要等待的关键字：", "TargetText", jObj, step);
                    CreateParamInput("需出现的次数：", "Occurrences", jObj, step);
                    CreateParamInput("原图等待时间 (秒)：", "Timeout", jObj, step);

                    // WaitForKeyword shows OcrMode as a checkbox instead of the combo box used by
                    // CreateOcrOptions, but it writes the same two strings, so either editor reads
                    // the value back. The box starts checked only on an exact match. A missing or
                    // other value shows unchecked, and nothing is written until the box is
                    // toggled.
                    var useBaiduChk = new CheckBox { Content = "允许百度兜底", IsChecked = jObj["OcrMode"]?.ToString() == "允许百度兜底", Margin = new Thickness(0, 8, 0, 8) };
                    // The handlers are attached after IsChecked is set in the initializer, so
                    // setting the starting state does not rewrite the JSON. Plain ToString()
                    // stores indented JSON, while the combo box helper stores it compact; both
                    // parse the same.
                    useBaiduChk.Checked += (_, _) => { jObj["OcrMode"] = "允许百度兜底"; step.as_user_params = jObj.ToString(); };
                    useBaiduChk.Unchecked += (_, _) => { jObj["OcrMode"] = "仅本地"; step.as_user_params = jObj.ToString(); };
                    DynamicParamContainer.Children.Add(useBaiduChk);
                    CreateOcrDiagnosticOption(jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock
                    {
                        Text = "等待期间按原分辨率检查所有显示器；超时后依次补查1倍、2倍、3倍，每阶段仅一次、最多15秒。找到立即继续。勾选百度兜底后，本地补查均未找到时再按显示器上传截图各识别一次（最多15秒，每任务最多3次请求，相同画面短期复用）。全部未找到则停止脚本，ESC可随时停止。",
                        Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap
                    });
                    break;

                case "WaitForConfirmation":
                    CreateParamInput("提示内容：", "Message", jObj, step);
                    break;

                case "PlayAudio":
                    CreateMediaPathInput("音频文件：", "FilePath", "音频文件|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma|所有文件|*.*", jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock
                    {
                        Text = "* 音频自然播放结束后，脚本才会继续执行下一步。",
                        Foreground = Brushes.Gray, Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap
                    });
                    break;

                case "PlayImage":
                    var imagePreview = CreateImagePreviewHost();
                    // The size callback is declared as null first because the file-picker lambda
                    // must capture it before CreateProportionalSizeEditor returns it. The ?. skips
                    // the call while it is still unassigned. Passing true when a new file is
                    // picked resets Width and Height to the new image's own size.
                    Action<int, int, bool> synchronizeImageSize = null;
                    CreateMediaPathInput("图片文件：", "FilePath", "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", jObj, step,
                        filePath => UpdateImagePreview(imagePreview, filePath, (width, height) => synchronizeImageSize?.Invoke(width, height, true)));
                    DynamicParamContainer.Children.Add(imagePreview);
                    synchronizeImageSize = CreateProportionalSizeEditor(jObj, step, "图片宽度(px)：", "图片高度(px)：", "* 宽高及坐标均为屏幕物理像素。宽高按原图片比例联动，修改任意一项会自动计算另一项。");
                    // This is true when Width or Height is missing, not an integer, or not
                    // positive. The Height parse only runs if Width passed. For example, Width
                    // "640" with Height "0" gives true, so the preview's native size replaces both
                    // values. With "640" and "480" it gives false, and the saved size is kept.
                    bool useOriginalImageSize = !int.TryParse(jObj["Width"]?.ToString(), out int imageWidth) || imageWidth <= 0 || !int.TryParse(jObj["Height"]?.ToString(), out int imageHeight) || imageHeight <= 0;
                    // By this point synchronizeImageSize has been assigned, so it is called
                    // directly. Its third argument carries the load-time decision instead of
                    // forcing a reset.
                    UpdateImagePreview(imagePreview, jObj["FilePath"]?.ToString() ?? "", (width, height) => synchronizeImageSize(width, height, useOriginalImageSize));
                    CreateParamInput("屏幕坐标 X(px)：", "X", jObj, step);
                    CreateParamInput("屏幕坐标 Y(px)：", "Y", jObj, step);
                    CreateParamInput("播放时长(秒)：", "DurationSeconds", jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock
                    {
                        Text = "* 图片按设置位置和尺寸显示；到达播放时长后自动关闭，再执行下一步。支持PNG透明背景。",
                        Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
                    });
                    break;

                case "PlayVideo":
                    var videoPreview = CreateVideoPreviewHost();
                    // Same deferred-delegate pattern as the image case. Here the size comes from
                    // the video's first-frame preview, and a newly picked file again forces the
                    // native size.
                    Action<int, int, bool> synchronizeVideoSize = null;
                    CreateMediaPathInput("视频文件：", "FilePath", "视频文件|*.mp4;*.avi;*.mkv;*.mov;*.wmv;*.flv;*.webm;*.m4v|所有文件|*.*", jObj, step,
                        filePath => UpdateVideoFirstFramePreviewAsync(videoPreview, filePath, (width, height) => synchronizeVideoSize?.Invoke(width, height, true)));
                    DynamicParamContainer.Children.Add(videoPreview);
                    synchronizeVideoSize = CreateProportionalSizeEditor(jObj, step, "播放器宽度(px)：", "播放器高度(px)：", "* 宽高及坐标均为屏幕物理像素，不随Windows缩放放大。宽高按原视频比例联动；若大于所在屏幕，仍会按填写尺寸跨屏或超出屏幕。");
                    bool useOriginalVideoSize = !int.TryParse(jObj["Width"]?.ToString(), out int videoWidth) || videoWidth <= 0 || !int.TryParse(jObj["Height"]?.ToString(), out int videoHeight) || videoHeight <= 0;
                    UpdateVideoFirstFramePreviewAsync(videoPreview, jObj["FilePath"]?.ToString() ?? "", (width, height) => synchronizeVideoSize(width, height, useOriginalVideoSize));
                    CreateParamInput("屏幕坐标 X(px)：", "X", jObj, step);
                    CreateParamInput("屏幕坐标 Y(px)：", "Y", jObj, step);
                    // Only video steps get the chroma-key editor. The note below explains that an
                    // empty key colour turns keying off.
                    CreateChromaKeyEditor(jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock
                    {
                        Text = "* 扣色值留空时不启用透明扣色；容差越大，和目标颜色接近的区域越容易变透明。视频自然播放结束后才继续下一步。",
                        Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
                    });
                    break;

                case "IfImeModeStart":
                    // No placeholder is passed, so a missing or unknown ImeMode shows the first
                    // option, 中文. That choice is not written into the JSON until the user changes
                    // the selection.
                    CreateComboBoxParam("期望的输入法状态：", "ImeMode", new[] { "中文", "英文" }, jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：请确保结束大括号 '}' 不要被删除或移位。系统在执行该步骤时，将自动跨进程探测当前前台软件的输入法是中文还是英文。", Foreground = Brushes.Gray, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;

                case "IfOperatingSystemStart":
                    // The placeholder makes a missing or unknown value visibly unselected rather
                    // than defaulting to Windows 10. Picking the placeholder stores an empty
                    // string.
                    CreateComboBoxParam("目标系统（必选）：", "OperatingSystem", new[] { "Windows 10", "Windows 11" }, jObj, step,
                        "请选择系统");
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 必须选择 Windows 10 或 Windows 11；系统不一致时会跳过大括号内的全部步骤。", Foreground = Brushes.OrangeRed, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;

                case "IfAdministratorStart":
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "当前易等程序拥有管理员权限时，执行大括号内的步骤；否则跳过整个代码块，继续执行括号后的步骤。\n\n此条件无需填写参数，不会自动申请管理员权限。即使账号属于管理员组，未以管理员身份运行易等时，也不会执行括号内的步骤。", Foreground = Brushes.LightGray, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;

                case "IfVoiceContainsStart":
                    CreateParamInput("语音比对关键字：", "Keyword", jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "* 提示：系统将从内存全局变量中实时读取最新的语音识别结果。如果用户刚刚说出的话中包含此关键字，则触发执行大括号内的动作。", Foreground = Brushes.Gray, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;

                case "IfScreenContainsStart":
                    CreateParamInput("屏幕关键字（必填）：", "Keyword", jObj, step);
                    CreateOcrDiagnosticOption(jObj, step);
                    DynamicParamContainer.Children.Add(new TextBlock { Text = "执行到此处时，仅检测一次所有显示器当前可见的文字。包含关键字则执行大括号内步骤，否则跳过。忽略空白与英文大小写；不等待文字出现，不移动鼠标，不上传截图。识字组件不可用时停止任务并提示。", Foreground = Brushes.LightGray, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;

                // Reached only for unknown types whose parameters parsed as a JSON object.
                default:
                    var noParamsLabel = new TextBlock { Text = "此操作无可用配置参数，或参数不可修改。", Foreground = Brushes.Gray };
                    DynamicParamContainer.Children.Add(noParamsLabel);
                    break;
            }
        }

        /// <summary>
        /// Adds the options shared by the three OCR mouse-move steps: which match to use, the
        /// recognition mode, and the diagnostic screenshot checkbox, followed by an explanatory
        /// note.
        /// </summary>
        private void CreateOcrOptions(JObject parameters, ActionStepsModel step)
        {
            // Gives a missing OccurrenceIndex the value 0 so the input shows it. The default lives
            // only in the JObject until some control re-serializes the step. A key that is present
            // with a JSON null is a non-null JToken, so it is left as it is.
            parameters["OccurrenceIndex"] ??= 0;
            CreateParamInput("第几处关键字（1起；0表示必须唯一）：", "OccurrenceIndex", parameters, step);
            // With no placeholder, a missing OcrMode shows 仅本地, the first option, without writing
            // it into the JSON.
            CreateComboBoxParam("OCR识别模式：", "OcrMode", new[] { "仅本地", "允许百度兜底" }, parameters, step);
            CreateOcrDiagnosticOption(parameters, step);
            DynamicParamContainer.Children.Add(new TextBlock
            {
                Text = "第几处关键字按从上到下、同行从左到右选择，编号从1开始；0表示必须唯一。序号超过实际找到的数量会停止，不会改选其它目标。默认仅使用Windows本地识别。允许百度兜底会上传当前识别范围截图，每个识别范围至多一次、每任务最多3次；相同画面30秒内复用。诊断截图需单独开启，可能包含隐私。",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 10)
            });
        }

        /// <summary>
        /// Adds a per-step checkbox that stores OcrDebug as 保存截图 when checked and 不保存截图 when
        /// unchecked. It starts checked only when the saved value is exactly 保存截图. The handlers are
        /// attached after the initial state is set, so opening the editor does not change the JSON.
        /// </summary>
        private void CreateOcrDiagnosticOption(JObject parameters, ActionStepsModel step)
        {
            var diagnosticChk = new CheckBox { Content = "生成截图并标记识别内容", IsChecked = parameters["OcrDebug"]?.ToString() == "保存截图", Margin = new Thickness(0, 8, 0, 8) };
            diagnosticChk.Checked += (_, _) => { parameters["OcrDebug"] = "保存截图"; step.as_user_params = parameters.ToString(); };
            diagnosticChk.Unchecked += (_, _) => { parameters["OcrDebug"] = "不保存截图"; step.as_user_params = parameters.ToString(); };
            DynamicParamContainer.Children.Add(diagnosticChk);
            DynamicParamContainer.Children.Add(new TextBlock
            {
                Text = "仅对当前步骤生效，其它OCR步骤需分别勾选。勾选后在程序 ScreenShot 目录按步骤号保存红框识别图和文字记录；同一步、同一倍率保留最新画面。未勾选则不保存，可能包含屏幕隐私，仅本地保存。",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
        }

        /// <summary>
        /// Adds a labelled combo box that maps a fixed list of strings to jsonKey. When
        /// requiredPlaceholder is given, it is listed first and stands for an empty value. The list
        /// shown must contain at least one item, because the initial selection falls back to
        /// Items[0].
        /// </summary>
        private void CreateComboBoxParam(string labelText, string jsonKey, string[] options, JObject jObj, ActionStepsModel step, string requiredPlaceholder = null)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 10) };
            var label = new TextBlock { Text = labelText, Width = 150, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold };
            var combo = new ComboBox { Width = 150, VerticalAlignment = VerticalAlignment.Center };
            MainWindowAppearance.StyleComboBox(combo);

            // OcrMode is laid out vertically and stretched to full width, so its longer option
            // text is not cut off by the fixed 150 width used for the other combo boxes.
            if (jsonKey == "OcrMode")
            {
                panel.Orientation = Orientation.Vertical;
                label.Width = double.NaN;
                label.TextWrapping = TextWrapping.Wrap;
                label.Margin = new Thickness(0, 0, 0, 6);
                combo.Width = double.NaN;
                combo.HorizontalAlignment = HorizontalAlignment.Stretch;
                combo.HorizontalContentAlignment = HorizontalAlignment.Left;
            }

            if (!string.IsNullOrWhiteSpace(requiredPlaceholder)) combo.Items.Add(requiredPlaceholder);

            foreach (var opt in options) combo.Items.Add(opt);

            string savedValue = jObj[jsonKey]?.ToString() ?? "";
            // A saved value is selected only if it is one of the real options. Anything else,
            // including an empty string or text equal to the placeholder, selects Items[0]: the
            // placeholder when one was given, otherwise the first option. This runs before the
            // handler is attached, so the initial selection writes nothing.
            combo.SelectedItem = options.Contains(savedValue) ? savedValue : combo.Items[0];

            combo.SelectionChanged += (s, e) =>
            {
                if (combo.SelectedItem != null)
                {
                    string selected = combo.SelectedItem.ToString() ?? "";
                    // The placeholder is stored as "". On the next load "" is not in options, so
                    // the placeholder is shown again and the round trip stays consistent.
                    jObj[jsonKey] = selected == requiredPlaceholder ? "" : selected;
                    // Saves the whole shared JObject in compact form, so edits made earlier by
                    // this step's other controls are stored along with this one.
                    step.as_user_params = jObj.ToString(Newtonsoft.Json.Formatting.None);
                }
            };

            // The label is added before the combo box, so it appears left of it in the horizontal
            // layout and above it in the vertical OcrMode layout.
            panel.Children.Add(label);
            panel.Children.Add(combo);
            DynamicParamContainer.Children.Add(panel);
        }
    }
}
