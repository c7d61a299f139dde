/*
 * Bindable model of one automation step. The step's type and its parameter JSON map to server
 * fields, and DisplayName turns the two into a readable Chinese label for display. Setting as_type
 * or as_user_params raises change events for that property and for DisplayName, so a bound row
 * refreshes its label. StepNumber is a local position number that neither serializer writes.
 * Comment steps also get their own colors through ItemBackground and ItemForeground.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalteTra.Model
{
    public class ActionStepsModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for StepNumber; it holds 0 until a value is assigned.
        /// </summary>
        private int _mInt32StepNumber;

        // 实现 INotifyPropertyChanged 接口
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so the StepNumber
        /// setter can call this with no argument. The other setters pass names explicitly because
        /// they also announce DisplayName.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The id and order fields are plain auto-properties that raise no PropertyChanged, so
        /// changing them does not refresh bindings. Ignore leaves them out of Newtonsoft output
        /// while they are null.
        /// </summary>
        [JsonProperty("s_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? as_s_id { get; set; }
        [JsonProperty("order", NullValueHandling = NullValueHandling.Ignore)]
        public string? as_order { get; set; }
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string? as_id { get; set; }
        private string? _as_type; // 私有字段
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string? as_type
        {
            get => _as_type;
            set
            {
                // Equal values return early, so assigning the same type again raises no events.
                if (_as_type != value)
                {
                    _as_type = value;
                    OnPropertyChanged(nameof(as_type));
                    OnPropertyChanged(nameof(DisplayName)); // 更新显示名称
                }
            }
        }
        private string? _as_user_params;
        /// <summary>
        /// The parameters are a JSON string that is parsed only when DisplayName is read. A change
        /// here must announce DisplayName too, because most labels show parameter values.
        /// </summary>
        [JsonProperty("user_params", NullValueHandling = NullValueHandling.Ignore)]
        public string? as_user_params
        {
            get => _as_user_params;
            set
            {
                if (_as_user_params != value)
                {
                    _as_user_params = value;
                    OnPropertyChanged(nameof(as_user_params));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }
        /// <summary>
        /// Both Newtonsoft.Json and System.Text.Json skip this property, so the number never
        /// appears in either serializer's JSON and is never read back from it.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int StepNumber 
        { 
            get => _mInt32StepNumber; 
            set
            {
                if(_mInt32StepNumber==value) { return; }
                _mInt32StepNumber = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilt on every read and never stored. Only Newtonsoft's JsonIgnore applies here, so
        /// System.Text.Json would still serialize it.
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // Each type starts from a fixed label. A type not listed, such as IfCondition,
                // falls back to its raw name, and later steps may replace or extend that label.
                string baseName = as_type switch
                {
                    "MouseMove" => "移动到(屏幕坐标)",
                    "MouseMoveRelative" => "移动到(相对当前坐标)",
                    "MouseClick" => "点击",
                    "MouseDoubleClick" => "双击",
                    "MousePress" => "按下",
                    "MouseRelease" => "松开",
                    "KeyPress" => "按下键盘按键",
                    "KeyCombo" => "按下组合键",
                    "Comment" => "注释",
                    "Delay" => "延时",
                    "WaitForKeyword" => "等待出现关键字",
                    "WaitForConfirmation" => "等待确认",
                    "PlayAudio" => "播放音频",
                    "PlayImage" => "播放图片",
                    "PlayVideo" => "播放视频",
                    "OpenApp" => "打开应用",
                    "SelectInputMethod" => "选择输入法",
                    "OpenWebpage" => "打开网页",
                    "OpenFolder" => "打开文件夹",
                    "ActiveWindow" => "激活窗口",
                    "OcrMouseMove" => "识字移动鼠标",
                    "OcrMouseMoveActiveWindow" => "识字移动鼠标(窗口内)",
                    "OcrMouseMoveRegion" => "识字移动鼠标(区域内)",
                    "MouseMoveActiveWindow" => "移动到(当前窗口坐标)",
                    "MouseMoveWindowElement" => "鼠标移动到窗口元素",
                    "WaitForWindowElementDisappear" => "等待窗口元素消失",
                    "WaitForColorChange" => "等待颜色变化",
                    "CopyFile" => "复制文件到剪贴板",
                    "PasteFile" => "粘贴文件 (Ctrl+V)",
                    "PasteText" => "粘贴指定文字",
                    "Condition" => "条件判断",
                    "LoopStart" => "for 循环",
                    "LoopBreak" => "跳出循环",
                    "FileCopy" => "文件复制",
                    // 条件流控开始标记
                    "IfImeModeStart" => "如果当前输入法是",
                    "IfActiveWindowStart" => "如果当前软件是",
                    "IfOperatingSystemStart" => "如果系统是",
                    "IfVoiceContainsStart" => "如果语音指令包含",
                    "IfScreenContainsStart" => "如果 (屏幕包含关键字：未填写) {",
                    "IfAdministratorStart" => "如果 (拥有管理员权限) {",

                    // 块结束标记
                    "BlockEnd" => "}",

                    _ => as_type
                };

                // 👉 添加鼠标按钮信息 (如果适用)
                if (!string.IsNullOrEmpty(as_type) && as_type != "MouseMoveWindowElement" && as_type.Contains("Mouse") && !string.IsNullOrEmpty(as_user_params))
                {
                    // This is a substring test on the raw JSON text, not on a parsed field. A
                    // quoted "Left" anywhere in the parameters matches, and both suffixes are
                    // added if both words appear. Every type whose name contains Mouse qualifies
                    // except MouseMoveWindowElement, and that includes the Ocr types. For example,
                    // MouseClick with a "Left" value reads "点击左键". The test runs before the try,
                    // so the suffix survives a parse failure.
                    if (as_user_params.Contains("\"Left\"")) { baseName += "左键"; }
                    if (as_user_params.Contains("\"Right\"")) { baseName += "右键"; }
                }

                // Any exception while parsing or formatting is swallowed, and the label built so
                // far is returned. Invalid JSON therefore shows just the base label, plus any
                // mouse-button suffix added above.
                try
                {
                    // Null or empty parameters skip all parameter-based detail.
                    if (!string.IsNullOrEmpty(as_user_params))
                    {
                        // 必须要解析 JSON 才能读取属性
                        Newtonsoft.Json.Linq.JToken jsonToken = Newtonsoft.Json.Linq.JToken.Parse(as_user_params);

                        // This check stands alone. Afterward, control still enters the
                        // KeyCombo/IfCondition/JObject chain below, but no branch there matches
                        // KeyPress.
                        if (as_type == "KeyPress")
                        {
                            // 可能是数组或单个键盘对象
                            string displayKeys = "";
                            if (jsonToken is Newtonsoft.Json.Linq.JArray arr)
                            {
                                // Entries whose KeyName is missing or empty are dropped before the
                                // rest are joined with ", ".
                                var keys = arr.Select(t => t["KeyName"]?.ToString()).Where(k => !string.IsNullOrEmpty(k));
                                displayKeys = string.Join(", ", keys);
                            }
                            else if (jsonToken is Newtonsoft.Json.Linq.JObject obj && obj.ContainsKey("KeyName"))
                            {
                                displayKeys = obj["KeyName"]?.ToString() ?? "";
                            }

                            if (!string.IsNullOrEmpty(displayKeys))
                            {
                                // The joined keys are cut to 20 characters plus "...". For
                                // example, Control, Shift and Escape join to 22 characters and
                                // show as "Control, Shift, Esca...".
                                if (displayKeys.Length > 20) displayKeys = displayKeys.Substring(0, 20) + "...";
                                baseName += $"（{displayKeys}）";
                            }
                        }

                        if (as_type == "KeyCombo")
                        {
                            if (jsonToken is Newtonsoft.Json.Linq.JObject param)
                            {
                                var keys = new List<string>();
                                // Up to three keys are read in fixed order, Key1Name to Key3Name,
                                // and a missing key is simply left out. For example, Key1Name
                                // "Ctrl" with Key2Name "C" gives "按下组合键（Ctrl + C）".
                                if (param.ContainsKey("Key1Name")) keys.Add(param["Key1Name"]!.ToString());
                                if (param.ContainsKey("Key2Name")) keys.Add(param["Key2Name"]!.ToString());
                                if (param.ContainsKey("Key3Name")) keys.Add(param["Key3Name"]!.ToString());

                                if (keys.Count > 0)
                                {
                                    baseName += $"（{string.Join(" + ", keys)}）";
                                }
                            }
                        }
                        else if (as_type == "IfCondition")
                        {
                            // IfCondition has no switch entry, so its whole label is replaced. An
                            // absent field interpolates as empty text:
                            // {"VarName":"x","Operator":">","CompareValue":3} reads "if (x > 3)",
                            // and an empty object reads "if (  )".
                            if (jsonToken is Newtonsoft.Json.Linq.JObject param)
                            {
                                baseName = $"if ({param["VarName"]} {param["Operator"]} {param["CompareValue"]})";
                            }
                        }
                        else if (jsonToken is Newtonsoft.Json.Linq.JObject paramObj)
                        {
                            // From here on, only object-shaped parameters reach the branches. Most
                            // branches need their type plus a key, and when that key is missing
                            // the switch label stays as it is. Delay appends milliseconds, so
                            // DelayMs 500 gives "延时（500毫秒）". LoopStart replaces the label, so
                            // LoopCount 3 gives "for（重复 3 次）{", where {{ yields one literal brace.
                            // MouseMove needs both X and Y, and MouseMoveRelative needs both
                            // offsets.
                            if (as_type == "Delay" && paramObj.ContainsKey("DelayMs"))
                                baseName += $"（{paramObj["DelayMs"]}毫秒）";
                            else if (as_type == "Comment")
                            {
                                if (jsonToken is Newtonsoft.Json.Linq.JObject commentParam)
                                {
                                    // The label becomes "// " plus the Text value, so a missing
                                    // Text leaves just "// ".
                                    var text = commentParam.ContainsKey("Text") ? commentParam["Text"]!.ToString() : "";
                                    baseName = $"// {text}";
                                }
                            }
                            else if (as_type == "LoopStart" && paramObj.ContainsKey("LoopCount"))
                                baseName = $"for（重复 {paramObj["LoopCount"]} 次）{{";
                            else if (as_type == "MouseMove" && paramObj.ContainsKey("X") && paramObj.ContainsKey("Y"))
                                baseName += $"（{paramObj["X"]}，{paramObj["Y"]}）";
                            else if (as_type == "MouseMoveRelative" && paramObj.ContainsKey("OffsetX") && paramObj.ContainsKey("OffsetY"))
                                baseName += $"（X偏移: {paramObj["OffsetX"]}，Y偏移: {paramObj["OffsetY"]}）";
                            else if (as_type == "OpenApp" && paramObj.ContainsKey("Path"))
                            {
                                string value = paramObj["Path"]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(value))
                                {
                                    // Only the file name is shown, so C:\Tools\app.exe displays as
                                    // "打开应用（app.exe）". An empty Path adds nothing.
                                    string fileName = System.IO.Path.GetFileName(value);
                                    baseName += $"（{fileName}）";
                                }
                            }
                            else if ((as_type == "PlayAudio" || as_type == "PlayImage" || as_type == "PlayVideo") && paramObj.ContainsKey("FilePath"))
                            {
                                // The three playback types share one branch and show only the file
                                // name from FilePath.
                                string value = paramObj["FilePath"]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(value))
                                {
                                    string fileName = System.IO.Path.GetFileName(value);
                                    baseName += $"（{fileName}）";
                                }
                            }
                            else if (as_type == "OpenFolder" && paramObj.ContainsKey("FolderPath"))
                            {
                                // Folders and URLs, unlike file paths, are shown in full.
                                string value = paramObj["FolderPath"]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(value))
                                    baseName += $"（{value}）";
                            }
                            else if (as_type == "OpenWebpage" && paramObj.ContainsKey("Url"))
                            {
                                string value = paramObj["Url"]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(value))
                                    baseName += $"（{value}）";
                                // The flag must be a real JSON boolean, so a string "true" is not
                                // accepted. The element suffix is added only when the flag is
                                // true.
                                if (paramObj["WaitForElement"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean &&
                                    paramObj["WaitForElement"]!.Value<bool>())
                                {
                                    // The final entry of ReadyElement's Path supplies the name,
                                    // with Name preferred and AutomationId as the fallback. If
                                    // neither exists, the suffix reads as not chosen.
                                    var elementToken = paramObj["ReadyElement"]?["Path"]?.Last;
                                    string? elementName = elementToken?["Name"]?.ToString();
                                    if (string.IsNullOrWhiteSpace(elementName))
                                        elementName = elementToken?["AutomationId"]?.ToString();
                                    baseName += string.IsNullOrWhiteSpace(elementName)
                                        ? " [等待页面元素：未选取]"
                                        : " [等待：" + elementName + "]";
                                }
                            }
                            else if (as_type == "CopyFile" && paramObj.ContainsKey("FilePath"))
                            {
                                string value = paramObj["FilePath"]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(value))
                                {
                                    string fileName = System.IO.Path.GetFileName(value);
                                    baseName += $"（{fileName}）";
                                }
                            }
                            else if (as_type == "ActiveWindow" && paramObj.ContainsKey("WindowTitle"))
                                baseName += $"（{paramObj["WindowTitle"]}）";
                            else if (as_type == "WaitForKeyword" && paramObj.ContainsKey("TargetText"))
                            {
                                // Occurrences defaults to 1 and Timeout to 30 when absent, so
                                // {"TargetText":"OK"} shows "（找字: 'OK'，需 1 次，超时: 30秒）".
                                string occurrences = paramObj.ContainsKey("Occurrences") ? paramObj["Occurrences"]!.ToString() : "1";
                                string timeout = paramObj.ContainsKey("Timeout") ? paramObj["Timeout"]!.ToString() : "30";
                                baseName += $"（找字: '{paramObj["TargetText"]}'，需 {occurrences} 次，超时: {timeout}秒）";
                            }
                            else if (as_type == "WaitForConfirmation" && paramObj.ContainsKey("Message"))
                            {
                                baseName += $"（{paramObj["Message"]}）";
                            }
                            else if (as_type == "OcrMouseMove" && paramObj.ContainsKey("TargetText"))
                            {
                                // A missing offset shows as 0. For example, TargetText "OK" with
                                // only OffsetX 10 gives "X+10, Y+0".
                                string offsetX = paramObj.ContainsKey("OffsetX") ? paramObj["OffsetX"]!.ToString() : "0";
                                string offsetY = paramObj.ContainsKey("OffsetY") ? paramObj["OffsetY"]!.ToString() : "0";
                                baseName += $"（找字: '{paramObj["TargetText"]}'，偏移: X+{offsetX}, Y+{offsetY}）";
                            }
                            else if (as_type == "OcrMouseMoveActiveWindow" && paramObj.ContainsKey("TargetText"))
                            {
                                string offsetX = paramObj.ContainsKey("OffsetX") ? paramObj["OffsetX"]!.ToString() : "0";
                                string offsetY = paramObj.ContainsKey("OffsetY") ? paramObj["OffsetY"]!.ToString() : "0";
                                baseName += $"（窗口内找字: '{paramObj["TargetText"]}'，偏移: X+{offsetX}, Y+{offsetY}）";
                            }
                            else if (as_type == "OcrMouseMoveRegion")
                            {
                                // No key is required here. The start corner defaults to 0,0, the
                                // end corner to 200,200, and a missing TargetText shows as ''.
                                // Because the type name contains Mouse, a mouse-button suffix from
                                // above may already be part of the label.
                                if (jsonToken is Newtonsoft.Json.Linq.JObject param)
                                {
                                    string sX = param.ContainsKey("StartX") ? param["StartX"]!.ToString() : "0";
                                    string sY = param.ContainsKey("StartY") ? param["StartY"]!.ToString() : "0";
                                    string eX = param.ContainsKey("EndX") ? param["EndX"]!.ToString() : "200";
                                    string eY = param.ContainsKey("EndY") ? param["EndY"]!.ToString() : "200";
                                    baseName += $"（找字: '{param["TargetText"]}'，相对范围:[{sX},{sY}]到[{eX},{eY}]）";
                                }
                            }
                            else if (as_type == "WaitForColorChange")
                            {
                                // 颜色为空时（如引导条目）避免显示 "null"
                                string colorVal = paramObj["Color"]?.ToString();
                                // When a color is present, the label also shows X, Y and
                                // WaitTimeoutSeconds, each as empty text if absent.
                                baseName += string.IsNullOrWhiteSpace(colorVal)
                                    ? "（未选取坐标和颜色）"
                                    : $"（{paramObj["X"]}, {paramObj["Y"]} → {colorVal}，最多{paramObj["WaitTimeoutSeconds"]}秒）";
                            }
                            else if (as_type == "SelectInputMethod")
                            {
                                // A blank or missing name shows "（未选择）" instead of an empty name.
                                string inputMethodName = paramObj["InputMethodName"]?.ToString();
                                baseName += string.IsNullOrWhiteSpace(inputMethodName)
                                    ? "（未选择）" : $"（{inputMethodName}）";
                            }
                            else if (as_type == "MouseMoveWindowElement" || as_type == "WaitForWindowElementDisappear")
                            {
                                // The final entry of Path names the element, with Name first and
                                // AutomationId second. A missing or empty Path leaves elementToken
                                // null, and the label then ends in "（未选取）".
                                var elementToken = paramObj["Path"]?.Last;
                                string? elementName = elementToken?["Name"]?.ToString();
                                if (string.IsNullOrWhiteSpace(elementName))
                                    elementName = elementToken?["AutomationId"]?.ToString();
                                // The window part follows WindowMatchMode: ProcessAndElement shows
                                // ProcessName, TitleContains shows WindowTitleKeyword, and any
                                // other or missing mode shows WindowTitle.
                                string matchMode = paramObj["WindowMatchMode"]?.ToString() ?? "ExactTitle";
                                string windowText = matchMode switch
                                {
                                    "ProcessAndElement" => paramObj["ProcessName"]?.ToString(),
                                    "TitleContains" => paramObj["WindowTitleKeyword"]?.ToString(),
                                    _ => paramObj["WindowTitle"]?.ToString()
                                };
                                baseName += elementToken == null
                                    ? "（未选取）"
                                    : $"（{windowText} · {elementName}）";
                            }
                            else if (as_type == "MouseMoveActiveWindow" && paramObj.ContainsKey("Anchor"))
                            {
                                // 以基准点显示，如 "（屏幕左下角，偏移 X:25 Y:-50）"
                                baseName += $"（基准: {paramObj["Anchor"]}，偏移 X:{paramObj["OffsetX"]} Y:{paramObj["OffsetY"]}）";
                            }
                            else if (as_type == "PasteText" && paramObj.ContainsKey("TextToPaste"))
                            {
                                string value = paramObj["TextToPaste"]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(value))
                                {
                                    // Paste text is cut to 15 characters plus "...", so a
                                    // 20-character text shows its first 15 characters followed by
                                    // "...".
                                    if (value.Length > 15) value = value.Substring(0, 15) + "...";
                                    baseName += $"（'{value}'）";
                                }
                            }
                            else if (as_type == "IfImeModeStart")
                            {
                                // The If...Start branches from here on replace the whole label
                                // with a sentence ending in "{", which BlockEnd's "}" label
                                // closes. This one falls back to 英文 when ImeMode is absent.
                                if (jsonToken is Newtonsoft.Json.Linq.JObject param)
                                {
                                    string imeName = param.ContainsKey("ImeMode") ? param["ImeMode"]!.ToString() : "英文";
                                    baseName = $"如果 (当前前台输入法是: '{imeName}') {{";
                                }
                            }
                            else if (as_type == "IfActiveWindowStart")
                            {
                                // Without TargetSoftware, the label stays the plain switch text
                                // with no brace.
                                if (jsonToken is Newtonsoft.Json.Linq.JObject param && param.ContainsKey("TargetSoftware"))
                                    baseName = $"如果（当前操作的软件是:{param["TargetSoftware"]}） {{";
                            }
                            else if (as_type == "IfOperatingSystemStart")
                            {
                                if (jsonToken is Newtonsoft.Json.Linq.JObject param)
                                {
                                    // A blank OperatingSystem gives a fixed not-chosen sentence
                                    // that still opens the block.
                                    string osName = param["OperatingSystem"]?.ToString() ?? "";
                                    baseName = string.IsNullOrWhiteSpace(osName)
                                        ? "如果 (系统版本：未选择) {"
                                        : $"如果 (系统版本是: '{osName}') {{";
                                }
                            }
                            else if (as_type == "IfVoiceContainsStart")
                            {
                                if (jsonToken is Newtonsoft.Json.Linq.JObject param)
                                {
                                    // A missing Keyword still produces the sentence, with empty
                                    // quotes.
                                    string keyword = param.ContainsKey("Keyword") ? param["Keyword"]!.ToString() : "";
                                    baseName = $"如果 (最新语音指令 包含: '{keyword}') {{";
                                }
                            }
                            else if (as_type == "IfScreenContainsStart")
                            {
                                // The keyword is trimmed, and a blank one gives the same text the
                                // switch already set.
                                string keyword = paramObj["Keyword"]?.ToString()?.Trim() ?? "";
                                baseName = string.IsNullOrWhiteSpace(keyword)
                                    ? "如果 (屏幕包含关键字：未填写) {"
                                    : $"如果 (屏幕包含: '{keyword}') {{";
                            }
                        }
                    }
                }
                catch { }

                return baseName;
            }
        }

        /// <summary>
        /// Comment rows get two fixed hex color strings, and every other type gets Transparent and
        /// Black. These getters raise no change event of their own, so a bound row does not repaint
        /// them when as_type changes.
        /// </summary>
        public string ItemBackground => as_type == "Comment" ? "#E6F7FF" : "Transparent";
        public string ItemForeground => as_type == "Comment" ? "#0050B3" : "Black";
    }
}
