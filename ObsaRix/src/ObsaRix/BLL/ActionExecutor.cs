using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using ObsaRix.Utils;
using CalteTra.Model;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using Condition = System.Windows.Automation.Condition;

namespace ObsaRix.BLL
{
    /// <summary>
    /// 自动化任务执行器：按顺序执行任务脚本（ActionStepsModel 列表）中的步骤。
    /// 坐标均为屏幕物理像素；执行中随时按 ESC 停止。LoopStart 与 If…Start 打开一段，BlockEnd 关闭；
    /// 条件不成立时跳过整段。IfCondition、ConditionDataExists、ConditionColor 不成对，条件不成立时跳过下一步。
    /// 返回执行结果文字（写入任务的执行结果），失败时以原因开头，例如“窗口元素定位失败：…”。
    /// </summary>
    public class ActionExecutor
    {
        /// <summary>GlobalVariables key holding the latest recognized voice text, read by IfVoiceContainsStart.</summary>
        public const string LatestVoiceTextVariable = "LatestVoiceText";

        public Action<string> OnLogMessage { get; set; }

        public Dictionary<string, string> GlobalVariables { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        private sealed class AutomationStopException : Exception
        {
            public AutomationStopException(string message) : base(message) { }
        }

        private bool _baiduNoticeShown;

        /// <summary>
        /// Runs the steps in order with stepDelayMs between them. When playCommentSpeech is true,
        /// comment steps with Speak on play the audio AutomationCommentSpeech.PrepareTaskAsync made.
        /// </summary>
        public string ExecuteFullTask(IList<ActionStepsModel> steps, int stepDelayMs, bool playCommentSpeech = false)
        {
            var list = steps.ToList();
            _baiduNoticeShown = false;
            var blocks = AutomationBlockStructure.MatchBlocks(list);
            // Remaining passes of each running loop, keyed by its LoopStart index.
            var loops = new Dictionary<int, int>();
            var loopStack = new Stack<int>();
            try
            {
                int i = 0;
                while (i < list.Count)
                {
                    CheckStop();
                    var step = list[i];
                    var parameters = ParseParameters(step);
                    Log($"第 {i + 1} 步：{step.DisplayName}");
                    int next = i + 1;
                    switch (step.as_type)
                    {
                        case "LoopStart":
                            int count = GetInt(parameters, "LoopCount", 1);
                            if (count < 1 || !blocks.ContainsKey(i)) { next = blocks.TryGetValue(i, out int skip) ? skip + 1 : list.Count; break; }
                            loops[i] = count;
                            loopStack.Push(i);
                            break;
                        case "BlockEnd":
                            if (blocks.TryGetValue(i, out int start) && list[start].as_type == "LoopStart" && loops.ContainsKey(start))
                            {
                                if (--loops[start] > 0) next = start + 1;
                                else { loops.Remove(start); if (loopStack.Count > 0) loopStack.Pop(); }
                            }
                            break;
                        case "LoopBreak":
                            if (loopStack.Count > 0)
                            {
                                int loopStart = loopStack.Pop();
                                loops.Remove(loopStart);
                                next = blocks[loopStart] + 1;
                            }
                            break;
                        case "IfCondition":
                        case "ConditionDataExists":
                        case "ConditionColor":
                            if (!EvaluateSingleCondition(step.as_type, parameters))
                            {
                                Log("条件不成立，跳过下一步。");
                                next = i + 2;
                            }
                            break;
                        default:
                            if (AutomationBlockStructure.IsBlockStart(step))
                            {
                                if (!EvaluateBlockCondition(step.as_type, parameters, i + 1))
                                {
                                    Log("条件不成立，跳过大括号内的步骤。");
                                    next = blocks.TryGetValue(i, out int end) ? end + 1 : list.Count;
                                }
                            }
                            else
                            {
                                ExecuteStep(step.as_type, parameters, i + 1, playCommentSpeech);
                            }
                            break;
                    }
                    i = next;
                    if (stepDelayMs > 0 && i < list.Count) Sleep(stepDelayMs);
                }
                string result = $"执行成功（共 {list.Count} 步）";
                Log(result);
                return result;
            }
            catch (AutomationStopException ex)
            {
                Log(ex.Message);
                return ex.Message;
            }
            catch (Exception ex)
            {
                string result = "执行失败：" + ex.Message;
                Log(result);
                return result;
            }
        }

        private void ExecuteStep(string type, JObject p, int stepNumber, bool playCommentSpeech)
        {
            switch (type)
            {
                case "Comment":
                    string text = p["Text"]?.ToString() ?? "";
                    Log("// " + text);
                    if (playCommentSpeech && AutomationCommentSpeech.IsSpeechEnabled(p) && !string.IsNullOrWhiteSpace(text))
                    {
                        string audio = AutomationCommentSpeech.GetAudioPath(text);
                        if (File.Exists(audio)) PlayAudio(audio);
                        else Log("注释语音尚未生成，已跳过朗读。");
                    }
                    break;
                case "Delay":
                    Sleep(GetInt(p, "DelayMs", 0));
                    break;
                case "MouseMove":
                    SetCursorPos(GetInt(p, "X", 0), GetInt(p, "Y", 0));
                    break;
                case "MouseMoveRelative":
                    GetCursorPos(out var current);
                    SetCursorPos(current.X + GetInt(p, "OffsetX", 0), current.Y + GetInt(p, "OffsetY", 0));
                    break;
                case "MouseMoveActiveWindow":
                    MoveToActiveWindowAnchor(p);
                    break;
                case "MouseClick":
                    MouseButton(p, true, true);
                    break;
                case "MouseDoubleClick":
                    MouseButton(p, true, true);
                    Thread.Sleep(60);
                    MouseButton(p, true, true);
                    break;
                case "MousePress":
                    MouseButton(p, true, false);
                    break;
                case "MouseRelease":
                    MouseButton(p, false, true);
                    break;
                case "KeyPress":
                    var keys = p["Keys"] is JArray array ? array : new JArray(p);
                    foreach (var key in keys)
                    {
                        int vk = key["Key"]?.Value<int>() ?? 0;
                        if (vk == 0) continue;
                        SendKey(vk, false);
                        SendKey(vk, true);
                        Thread.Sleep(50);
                    }
                    break;
                case "KeyCombo":
                    var combo = Enumerable.Range(1, 3).Select(n => GetInt(p, "Key" + n, 0)).Where(vk => vk != 0).ToList();
                    foreach (int vk in combo) { SendKey(vk, false); Thread.Sleep(30); }
                    for (int n = combo.Count - 1; n >= 0; n--) { SendKey(combo[n], true); Thread.Sleep(30); }
                    break;
                case "OpenApp":
                    OpenApp(p["Path"]?.ToString() ?? "", p["ActivateIfRunning"]?.Type == JTokenType.Boolean && p["ActivateIfRunning"].Value<bool>());
                    break;
                case "OpenWebpage":
                    string url = p["Url"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(url)) throw new AutomationStopException("打开网页失败：未填写网页链接");
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    if (p["WaitForElement"]?.Type == JTokenType.Boolean && p["WaitForElement"].Value<bool>())
                    {
                        if (p["ReadyElement"] is not JObject ready)
                            throw new AutomationStopException("窗口元素定位失败：尚未选取要等待的页面元素");
                        int timeout = GetInt(p, "WaitTimeoutSeconds", 30);
                        if (!WaitUntil(() => FindWindowElement(ready) != null, timeout))
                            throw new AutomationStopException($"窗口元素定位失败：{timeout} 秒内未等到页面元素");
                    }
                    break;
                case "OpenFolder":
                    string folder = p["FolderPath"]?.ToString() ?? "";
                    if (!Directory.Exists(folder)) throw new AutomationStopException("打开文件夹失败：文件夹不存在 " + folder);
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                    break;
                case "ActiveWindow":
                    string title = p["WindowTitle"]?.ToString() ?? "";
                    IntPtr window = FindTopWindow(t => t.Contains(title, StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrEmpty(title) || window == IntPtr.Zero) throw new AutomationStopException("激活窗口失败：未找到标题包含“" + title + "”的窗口");
                    ActivateWindow(window);
                    break;
                case "CopyFile":
                    string file = p["FilePath"]?.ToString() ?? "";
                    if (!File.Exists(file)) throw new AutomationStopException("复制文件失败：文件不存在 " + file);
                    OnUiThread(() => Clipboard.SetFileDropList(new StringCollection { file }));
                    break;
                case "PasteFile":
                    PressCtrlV();
                    break;
                case "PasteText":
                    string paste = p["TextToPaste"]?.ToString() ?? "";
                    OnUiThread(() => Clipboard.SetText(paste));
                    PressCtrlV();
                    break;
                case "SetVariable":
                    GlobalVariables[p["VarName"]?.ToString() ?? ""] = p["VarValue"]?.ToString() ?? "";
                    break;
                case "SelectInputMethod":
                    SelectInputMethod(p["InputMethodId"]?.ToString(), p["InputMethodName"]?.ToString());
                    break;
                case "WaitForConfirmation":
                    string message = p["Message"]?.ToString() ?? "";
                    var answer = OnUiThread(() => DarkMessageBox.Show(message, "等待确认", MessageBoxButton.OKCancel, MessageBoxImage.Question));
                    if (answer != MessageBoxResult.OK) throw new AutomationStopException("已停止：用户取消了确认");
                    break;
                case "WaitForColorChange":
                    WaitForColor(p);
                    break;
                case "WaitForKeyword":
                    WaitForKeyword(p, stepNumber);
                    break;
                case "OcrMouseMove":
                case "OcrMouseMoveActiveWindow":
                case "OcrMouseMoveRegion":
                    OcrMouseMove(type, p, stepNumber);
                    break;
                case "MouseMoveWindowElement":
                    var element = WaitForElement(p, GetInt(p, "TimeoutSeconds", 10));
                    var bounds = element.Current.BoundingRectangle;
                    SetCursorPos((int)(bounds.X + bounds.Width / 2), (int)(bounds.Y + bounds.Height / 2));
                    break;
                case "WaitForWindowElementDisappear":
                    int disappearTimeout = GetInt(p, "TimeoutSeconds", 30);
                    if (!WaitUntil(() => FindWindowElement(p) == null, disappearTimeout))
                        throw new AutomationStopException($"等待窗口元素消失超时（{disappearTimeout} 秒）");
                    break;
                case "PlayAudio":
                    string audioPath = p["FilePath"]?.ToString() ?? "";
                    if (!File.Exists(audioPath)) throw new AutomationStopException("播放音频失败：文件不存在 " + audioPath);
                    PlayAudio(audioPath);
                    break;
                case "PlayImage":
                case "PlayVideo":
                    PlayVisual(type == "PlayVideo", p);
                    break;
                default:
                    Log($"未知的步骤类型 {type}，已跳过。");
                    break;
            }
        }

        #region 条件

        private bool EvaluateSingleCondition(string type, JObject p)
        {
            switch (type)
            {
                case "ConditionDataExists":
                    string path = p["CheckPath"]?.ToString() ?? "";
                    return File.Exists(path) || Directory.Exists(path);
                case "ConditionColor":
                    return string.Equals(Win32ScreenCaptureService.GetPixelColorHex(GetInt(p, "X", 0), GetInt(p, "Y", 0)),
                        NormalizeColor(p["Color"]?.ToString()), StringComparison.OrdinalIgnoreCase);
                default:
                    GlobalVariables.TryGetValue(p["VarName"]?.ToString() ?? "", out string value);
                    value ??= "";
                    string compare = p["CompareValue"]?.ToString() ?? "";
                    string op = (p["Operator"]?.ToString() ?? "==").Trim();
                    bool numeric = double.TryParse(value, out double left) & double.TryParse(compare, out double right);
                    int order = numeric ? left.CompareTo(right) : string.CompareOrdinal(value, compare);
                    return op switch
                    {
                        "==" or "=" or "等于" => order == 0,
                        "!=" or "<>" or "不等于" => order != 0,
                        ">" or "大于" => order > 0,
                        "<" or "小于" => order < 0,
                        ">=" or "大于等于" => order >= 0,
                        "<=" or "小于等于" => order <= 0,
                        "包含" or "contains" => value.Contains(compare, StringComparison.Ordinal),
                        _ => throw new AutomationStopException("条件判断失败：不支持的逻辑运算符 " + op)
                    };
            }
        }

        private bool EvaluateBlockCondition(string type, JObject p, int stepNumber)
        {
            switch (type)
            {
                case "IfImeModeStart":
                    return (p["ImeMode"]?.ToString() ?? "中文") == (IsForegroundImeChinese() ? "中文" : "英文");
                case "IfActiveWindowStart":
                    string software = p["TargetSoftware"]?.ToString() ?? "";
                    IntPtr foreground = GetForegroundWindow();
                    GetWindowThreadProcessId(foreground, out uint pid);
                    string processName = "";
                    try { processName = Process.GetProcessById((int)pid).ProcessName; } catch (ArgumentException) { }
                    return !string.IsNullOrWhiteSpace(software) &&
                           (processName.Contains(software, StringComparison.OrdinalIgnoreCase) ||
                            GetWindowTitle(foreground).Contains(software, StringComparison.OrdinalIgnoreCase));
                case "IfOperatingSystemStart":
                    string system = p["OperatingSystem"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(system)) throw new AutomationStopException($"第 {stepNumber} 步未选择目标系统");
                    // Windows 11 reports version 10.0 with build 22000 or later.
                    string actual = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
                    return system == actual;
                case "IfAdministratorStart":
                    using (var identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                case "IfVoiceContainsStart":
                    string keyword = p["Keyword"]?.ToString() ?? "";
                    return !string.IsNullOrEmpty(keyword) &&
                           GlobalVariables.TryGetValue(LatestVoiceTextVariable, out string voice) &&
                           voice != null && voice.Contains(keyword, StringComparison.Ordinal);
                case "IfScreenContainsStart":
                    string screenKeyword = p["Keyword"]?.ToString()?.Trim() ?? "";
                    if (screenKeyword.Length == 0) throw new AutomationStopException($"第 {stepNumber} 步未填写屏幕关键字");
                    return FindText(screenKeyword, Win32ScreenCaptureService.GetMonitorBounds(), 1, IsOcrDebug(p), stepNumber).Count > 0;
                default:
                    Log($"未知的条件类型 {type}，按不成立处理。");
                    return false;
            }
        }

        #endregion

        #region 识字 (Windows.Media.Ocr)

        private void OcrMouseMove(string type, JObject p, int stepNumber)
        {
            string target = p["TargetText"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(target)) throw new AutomationStopException($"第 {stepNumber} 步未填写要寻找的屏幕文字");
            NoticeBaiduFallback(p);
            Rectangle[] regions;
            if (type == "OcrMouseMoveActiveWindow")
            {
                GetWindowRect(GetForegroundWindow(), out var rect);
                regions = new[] { Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom) };
            }
            else if (type == "OcrMouseMoveRegion")
            {
                GetCursorPos(out var cursor);
                int x1 = cursor.X + GetInt(p, "StartX", 0), y1 = cursor.Y + GetInt(p, "StartY", 0);
                int x2 = cursor.X + GetInt(p, "EndX", 200), y2 = cursor.Y + GetInt(p, "EndY", 200);
                regions = new[] { Rectangle.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2)) };
            }
            else regions = Win32ScreenCaptureService.GetMonitorBounds();

            var hits = FindText(target, regions, 1, IsOcrDebug(p), stepNumber);
            int occurrence = GetInt(p, "OccurrenceIndex", 0);
            Rectangle hit;
            if (occurrence <= 0)
            {
                if (hits.Count != 1) throw new AutomationStopException($"识字失败：“{target}”找到 {hits.Count} 处，需要唯一");
                hit = hits[0];
            }
            else
            {
                if (hits.Count < occurrence) throw new AutomationStopException($"识字失败：“{target}”只找到 {hits.Count} 处，没有第 {occurrence} 处");
                hit = hits[occurrence - 1];
            }
            SetCursorPos(hit.Left + hit.Width / 2 + GetInt(p, "OffsetX", 0), hit.Top + hit.Height / 2 + GetInt(p, "OffsetY", 0));
        }

        private void WaitForKeyword(JObject p, int stepNumber)
        {
            string target = p["TargetText"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(target)) throw new AutomationStopException($"第 {stepNumber} 步未填写要等待的关键字");
            NoticeBaiduFallback(p);
            int occurrences = Math.Max(1, GetInt(p, "Occurrences", 1));
            int timeout = GetInt(p, "Timeout", 30);
            bool debug = IsOcrDebug(p);
            bool Found(double scale) => FindText(target, Win32ScreenCaptureService.GetMonitorBounds(), scale, debug, stepNumber).Count >= occurrences;
            if (WaitUntil(() => Found(1), timeout)) return;
            // After the timeout each enlarged pass runs once.
            foreach (double scale in new[] { 2.0, 3.0 })
            {
                CheckStop();
                Log($"原图未找到，按 {scale} 倍补查…");
                if (Found(scale)) return;
            }
            throw new AutomationStopException($"等待关键字超时：{timeout} 秒内未找到 {occurrences} 处“{target}”");
        }

        private void NoticeBaiduFallback(JObject p)
        {
            if (p["OcrMode"]?.ToString() == "允许百度兜底" && !_baiduNoticeShown)
            {
                _baiduNoticeShown = true;
                Log("未配置百度识字服务，仅使用本地识别。");
            }
        }

        private static bool IsOcrDebug(JObject p) => p["OcrDebug"]?.ToString() == "保存截图";

        /// <summary>
        /// Screen rectangles of every occurrence of target in the regions, ignoring white space and
        /// letter case, ordered top to bottom and, on one line, left to right.
        /// </summary>
        private List<Rectangle> FindText(string target, Rectangle[] regions, double scale, bool debug, int stepNumber)
        {
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                         ?? throw new AutomationStopException("识字组件不可用：请在Windows中安装识字语言包");
            string wanted = NormalizeText(target);
            var hits = new List<Rectangle>();
            for (int r = 0; r < regions.Length; r++)
            {
                var region = regions[r];
                if (region.Width <= 0 || region.Height <= 0) continue;
                using var capture = Win32ScreenCaptureService.CaptureScreen(region);
                using var image = scale == 1 ? new Bitmap(capture) : new Bitmap(capture, (int)(capture.Width * scale), (int)(capture.Height * scale));
                var result = RecognizeAsync(engine, image).GetAwaiter().GetResult();
                var found = new List<Windows.Foundation.Rect>();
                foreach (var line in result.Lines)
                {
                    var text = new StringBuilder();
                    var owner = new List<int>();
                    var words = line.Words.ToList();
                    for (int w = 0; w < words.Count; w++)
                        foreach (char c in NormalizeText(words[w].Text)) { text.Append(c); owner.Add(w); }
                    string lineText = text.ToString();
                    for (int at = lineText.IndexOf(wanted, StringComparison.Ordinal); at >= 0 && wanted.Length > 0;
                         at = lineText.IndexOf(wanted, at + 1, StringComparison.Ordinal))
                    {
                        var covered = words.Skip(owner[at]).Take(owner[at + wanted.Length - 1] - owner[at] + 1).Select(word => word.BoundingRect).ToList();
                        double left = covered.Min(b => b.X), top = covered.Min(b => b.Y);
                        double right = covered.Max(b => b.X + b.Width), bottom = covered.Max(b => b.Y + b.Height);
                        found.Add(new Windows.Foundation.Rect(left, top, right - left, bottom - top));
                        hits.Add(new Rectangle(region.Left + (int)(left / scale), region.Top + (int)(top / scale),
                            (int)((right - left) / scale), (int)((bottom - top) / scale)));
                    }
                }
                if (debug) SaveDiagnostic(image, found, result.Text, stepNumber, scale, r);
            }
            // Hits whose vertical centres lie within half a line of each other form one row.
            var rows = new List<List<Rectangle>>();
            foreach (var hit in hits.OrderBy(h => h.Top))
            {
                var row = rows.LastOrDefault();
                if (row != null && Math.Abs(row[0].Top + row[0].Height / 2 - (hit.Top + hit.Height / 2)) <= Math.Max(row[0].Height, hit.Height) / 2)
                    row.Add(hit);
                else rows.Add(new List<Rectangle> { hit });
            }
            return rows.SelectMany(row => row.OrderBy(h => h.Left)).ToList();
        }

        private static string NormalizeText(string text) =>
            new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

        private static async System.Threading.Tasks.Task<Windows.Media.Ocr.OcrResult> RecognizeAsync(Windows.Media.Ocr.OcrEngine engine, Bitmap image)
        {
            using var memory = new MemoryStream();
            image.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(memory.ToArray());
                await writer.StoreAsync();
            }
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            using var bitmap = await decoder.GetSoftwareBitmapAsync();
            return await engine.RecognizeAsync(bitmap);
        }

        /// <summary>
        /// Saves the recognized image with red boxes on the matches, and the recognized text, under
        /// ScreenShot; a later pass of the same step, scale and monitor replaces them.
        /// </summary>
        private void SaveDiagnostic(Bitmap image, List<Windows.Foundation.Rect> found, string text, int stepNumber, double scale, int monitor)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScreenShot");
                Directory.CreateDirectory(folder);
                string name = $"步骤{stepNumber}_{scale}倍_显示器{monitor + 1}";
                using (var marked = new Bitmap(image))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(marked))
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.Red, 3))
                        foreach (var box in found)
                            graphics.DrawRectangle(pen, (float)box.X, (float)box.Y, (float)box.Width, (float)box.Height);
                    marked.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
                File.WriteAllText(Path.Combine(folder, name + ".txt"), text ?? "", Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException)
            {
                Log("保存诊断截图失败：" + ex.Message);
            }
        }

        #endregion

        #region 窗口元素 (UI Automation)

        private AutomationElement WaitForElement(JObject p, int timeoutSeconds)
        {
            if (p["Path"] is not JArray path || path.Count == 0) throw new AutomationStopException("窗口元素定位失败：尚未选取窗口元素");
            AutomationElement element = null;
            if (!WaitUntil(() => (element = FindWindowElement(p)) != null, timeoutSeconds))
            {
                var last = path.Last;
                string name = last["Name"]?.ToString();
                throw new AutomationStopException($"窗口元素定位失败：{timeoutSeconds} 秒内未找到“{(string.IsNullOrWhiteSpace(name) ? last["AutomationId"]?.ToString() : name)}”");
            }
            return element;
        }

        /// <summary>
        /// Finds the top-level window the parameters name (WindowMatchMode ExactTitle, TitleContains
        /// or ProcessAndElement), then follows Path, each entry matched by Name, AutomationId and
        /// ControlType among the descendants of the previous one. Null when any part is missing.
        /// </summary>
        internal static AutomationElement FindWindowElement(JObject p)
        {
            if (p["Path"] is not JArray path || path.Count == 0) return null;
            string mode = p["WindowMatchMode"]?.ToString() ?? "ExactTitle";
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                try
                {
                    if (!WindowMatches(window, mode, p)) continue;
                    AutomationElement element = window;
                    foreach (var entry in path)
                    {
                        element = FindDescendant(element, entry);
                        if (element == null) break;
                    }
                    if (element != null) return element;
                }
                catch (ElementNotAvailableException) { }
            }
            return null;
        }

        private static bool WindowMatches(AutomationElement window, string mode, JObject p)
        {
            string title = window.Current.Name ?? "";
            switch (mode)
            {
                case "TitleContains":
                    string keyword = p["WindowTitleKeyword"]?.ToString() ?? "";
                    return keyword.Length > 0 && title.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                case "ProcessAndElement":
                    try { return string.Equals(Process.GetProcessById(window.Current.ProcessId).ProcessName, p["ProcessName"]?.ToString(), StringComparison.OrdinalIgnoreCase); }
                    catch (ArgumentException) { return false; }
                default:
                    return title == (p["WindowTitle"]?.ToString() ?? "");
            }
        }

        private static AutomationElement FindDescendant(AutomationElement parent, JToken entry)
        {
            string name = entry["Name"]?.ToString() ?? "";
            string automationId = entry["AutomationId"]?.ToString() ?? "";
            string controlType = entry["ControlType"]?.ToString() ?? "";
            var conditions = new List<Condition>();
            if (name.Length > 0) conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            if (automationId.Length > 0) conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
            Condition condition = conditions.Count switch
            {
                0 => Condition.TrueCondition,
                1 => conditions[0],
                _ => new AndCondition(conditions.ToArray())
            };
            foreach (AutomationElement candidate in parent.FindAll(TreeScope.Descendants, condition))
                if (controlType.Length == 0 || candidate.Current.ControlType.ProgrammaticName == controlType)
                    return candidate;
            return null;
        }

        #endregion

        #region 媒体

        private void PlayAudio(string path)
        {
            using var ended = new ManualResetEventSlim();
            string error = null;
            MediaPlayer player = null;
            OnUiThread(() =>
            {
                player = new MediaPlayer();
                player.MediaEnded += (_, _) => ended.Set();
                player.MediaFailed += (_, e) => { error = e.ErrorException?.Message; ended.Set(); };
                player.Open(new Uri(path));
                player.Play();
            });
            try
            {
                while (!ended.Wait(100)) CheckStop();
                if (error != null) throw new AutomationStopException("播放音频失败：" + error);
            }
            finally { OnUiThread(() => player?.Close()); }
        }

        /// <summary>
        /// Shows the image for DurationSeconds, or the video to its end, in a borderless top-most
        /// window at X, Y with Width × Height physical pixels (the file's own size when not set).
        /// </summary>
        private void PlayVisual(bool video, JObject p)
        {
            string path = p["FilePath"]?.ToString() ?? "";
            if (!File.Exists(path)) throw new AutomationStopException((video ? "播放视频" : "播放图片") + "失败：文件不存在 " + path);
            if (video && !string.IsNullOrWhiteSpace(p["ChromaKey"]?.ToString()))
                Log("透明扣色未启用：视频按原画面播放。");
            using var ended = new ManualResetEventSlim();
            string error = null;
            Window window = null;
            OnUiThread(() =>
            {
                window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    AllowsTransparency = !video,
                    Background = video ? Brushes.Black : Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                int width = GetInt(p, "Width", 0), height = GetInt(p, "Height", 0);
                if (video)
                {
                    var media = new MediaElement { LoadedBehavior = MediaState.Manual, Stretch = Stretch.Fill, Source = new Uri(path) };
                    media.MediaEnded += (_, _) => ended.Set();
                    media.MediaFailed += (_, e) => { error = e.ErrorException?.Message; ended.Set(); };
                    media.MediaOpened += (_, _) =>
                    {
                        if (width <= 0 || height <= 0) Place(window, GetInt(p, "X", 0), GetInt(p, "Y", 0), media.NaturalVideoWidth, media.NaturalVideoHeight);
                    };
                    window.Content = media;
                    window.Loaded += (_, _) => media.Play();
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(path);
                    bitmap.EndInit();
                    if (width <= 0 || height <= 0) { width = bitmap.PixelWidth; height = bitmap.PixelHeight; }
                    window.Content = new Image { Source = bitmap, Stretch = Stretch.Fill };
                }
                window.SourceInitialized += (_, _) => Place(window, GetInt(p, "X", 0), GetInt(p, "Y", 0), width, height);
                window.Show();
            });
            try
            {
                if (video) { while (!ended.Wait(100)) CheckStop(); }
                else Sleep((int)(GetDouble(p, "DurationSeconds", 3) * 1000));
                if (error != null) throw new AutomationStopException("播放视频失败：" + error);
            }
            finally { OnUiThread(() => window?.Close()); }
        }

        private static void Place(Window window, int x, int y, int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            // Physical pixels: SetWindowPos does not scale by the monitor's DPI as Left/Width do.
            SetWindowPos(new WindowInteropHelper(window).Handle, new IntPtr(-1), x, y, width, height, 0x0010);
        }

        #endregion

        #region 键鼠与窗口

        private void MoveToActiveWindowAnchor(JObject p)
        {
            GetWindowRect(GetForegroundWindow(), out var rect);
            (int x, int y) = (p["Anchor"]?.ToString() ?? "左上角") switch
            {
                "右上角" => (rect.Right, rect.Top),
                "左下角" => (rect.Left, rect.Bottom),
                "右下角" => (rect.Right, rect.Bottom),
                "中心点" => ((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2),
                _ => (rect.Left, rect.Top)
            };
            SetCursorPos(x + GetInt(p, "OffsetX", 0), y + GetInt(p, "OffsetY", 0));
        }

        private static void MouseButton(JObject p, bool down, bool up)
        {
            bool right = string.Equals(p["Button"]?.ToString(), "Right", StringComparison.OrdinalIgnoreCase);
            if (down) SendMouse(right ? 0x0008u : 0x0002u);
            if (down && up) Thread.Sleep(30);
            if (up) SendMouse(right ? 0x0010u : 0x0004u);
        }

        private static void PressCtrlV()
        {
            SendKey(0x11, false);
            SendKey(0x56, false);
            SendKey(0x56, true);
            SendKey(0x11, true);
        }

        private void OpenApp(string path, bool activateIfRunning)
        {
            if (!File.Exists(path)) throw new AutomationStopException("打开应用失败：程序不存在 " + path);
            if (activateIfRunning)
            {
                int sessionId = Process.GetCurrentProcess().SessionId;
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        if (process.SessionId != sessionId ||
                            !string.Equals(process.MainModule?.FileName, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        continue;
                    }
                    if (process.MainWindowHandle == IntPtr.Zero || !ActivateWindow(process.MainWindowHandle))
                        throw new AutomationStopException("打开应用失败：程序已运行，但无法激活它的窗口（托盘或后台程序），未重复启动");
                    Log("程序已运行，已激活窗口。");
                    return;
                }
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }

        private void SelectInputMethod(string id, string name)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new AutomationStopException("选择输入法失败：尚未选择输入法");
            IntPtr foreground = GetForegroundWindow();
            uint thread = GetWindowThreadProcessId(foreground, out _);
            bool english = id == AutomationInputMethod.EnglishModeId;
            IntPtr target = english
                ? LoadKeyboardLayout(AutomationInputMethod.EnglishLayoutId, 0)
                : new IntPtr(unchecked((int)Convert.ToUInt32(id, 16)));
            if (target == IntPtr.Zero) throw new AutomationStopException("选择输入法失败：无法加载英语键盘，请在Windows中添加英语（美国）键盘");
            bool Matches() => english
                ? ((ulong)GetKeyboardLayout(thread).ToInt64() & 0xFFFF) == 0x0409
                : ((ulong)GetKeyboardLayout(thread).ToInt64() & 0xFFFFFFFF) == ((ulong)target.ToInt64() & 0xFFFFFFFF);
            if (Matches()) return;
            PostMessage(foreground, 0x0050, IntPtr.Zero, target);
            if (!WaitUntil(Matches, 2))
                throw new AutomationStopException($"选择输入法失败：目标软件未切换到“{name}”");
        }

        private static bool IsForegroundImeChinese()
        {
            IntPtr ime = ImmGetDefaultIMEWnd(GetForegroundWindow());
            if (ime == IntPtr.Zero) return false;
            // WM_IME_CONTROL: IMC_GETOPENSTATUS (5), then IMC_GETCONVERSIONMODE (1) with IME_CMODE_NATIVE.
            bool open = SendMessage(ime, 0x0283, new IntPtr(5), IntPtr.Zero) != IntPtr.Zero;
            return open && (SendMessage(ime, 0x0283, new IntPtr(1), IntPtr.Zero).ToInt64() & 1) != 0;
        }

        private void WaitForColor(JObject p)
        {
            string color = NormalizeColor(p["Color"]?.ToString());
            if (string.IsNullOrEmpty(color)) throw new AutomationStopException("等待颜色变化失败：尚未选取坐标和颜色");
            int x = GetInt(p, "X", 0), y = GetInt(p, "Y", 0), timeout = GetInt(p, "WaitTimeoutSeconds", 30);
            if (!WaitUntil(() => string.Equals(Win32ScreenCaptureService.GetPixelColorHex(x, y), color, StringComparison.OrdinalIgnoreCase), timeout))
                throw new AutomationStopException($"等待颜色变化超时：{timeout} 秒内（{x}, {y}）未变为 {color}");
        }

        private static string NormalizeColor(string color)
        {
            color = (color ?? "").Trim();
            if (color.Length == 9 && color.StartsWith("#")) color = "#" + color.Substring(3);
            return color;
        }

        private static IntPtr FindTopWindow(Func<string, bool> titleMatches)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows((handle, _) =>
            {
                if (!IsWindowVisible(handle) || !titleMatches(GetWindowTitle(handle))) return true;
                found = handle;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        private static bool ActivateWindow(IntPtr handle)
        {
            if (IsIconic(handle)) ShowWindow(handle, 9);
            return SetForegroundWindow(handle);
        }

        private static string GetWindowTitle(IntPtr handle)
        {
            var title = new StringBuilder(512);
            GetWindowText(handle, title, title.Capacity);
            return title.ToString();
        }

        #endregion

        #region 通用

        private void Log(string message) => OnLogMessage?.Invoke(message);

        private static JObject ParseParameters(ActionStepsModel step)
        {
            if (string.IsNullOrWhiteSpace(step.as_user_params)) return new JObject();
            var token = JToken.Parse(step.as_user_params);
            // KeyPress keeps its keys as an array.
            return token as JObject ?? new JObject { ["Keys"] = token };
        }

        private static int GetInt(JObject p, string key, int fallback) =>
            int.TryParse(p[key]?.ToString(), out int value) ? value : fallback;

        private static double GetDouble(JObject p, string key, double fallback) =>
            double.TryParse(p[key]?.ToString(), out double value) ? value : fallback;

        private static void CheckStop()
        {
            if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) throw new AutomationStopException("已停止：用户按下 ESC");
        }

        private static void Sleep(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                CheckStop();
                Thread.Sleep((int)Math.Min(50, Math.Max(1, milliseconds - watch.ElapsedMilliseconds)));
            }
        }

        private static bool WaitUntil(Func<bool> condition, int timeoutSeconds)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (condition()) return true;
                if (watch.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                Sleep(300);
            }
        }

        private static void OnUiThread(Action action) => Application.Current.Dispatcher.Invoke(action);

        private static T OnUiThread<T>(Func<T> action) => Application.Current.Dispatcher.Invoke(action);

        #endregion

        #region Win32

        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] private struct INPUT { public uint type; public InputUnion u; }
        [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        [StructLayout(LayoutKind.Sequential)] private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)] private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
        [DllImport("user32.dll")] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int command);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] private static extern IntPtr GetKeyboardLayout(uint threadId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadKeyboardLayout(string id, uint flags);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("imm32.dll")] private static extern IntPtr ImmGetDefaultIMEWnd(IntPtr hWnd);

        private static void SendMouse(uint flags)
        {
            var input = new INPUT { type = 0, u = new InputUnion { mi = new MOUSEINPUT { dwFlags = flags } } };
            SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
        }

        private static void SendKey(int virtualKey, bool up)
        {
            // Navigation keys, the right-hand Ctrl/Alt and the Windows keys need the extended flag.
            bool extended = virtualKey is >= 0x21 and <= 0x2E or 0x5B or 0x5C or 0xA3 or 0xA5 or 0x6F or 0x90;
            var input = new INPUT
            {
                type = 1,
                u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)virtualKey, dwFlags = (up ? 0x0002u : 0) | (extended ? 0x0001u : 0) } }
            };
            SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
        }

        #endregion
    }
}
