/*
 * Holds one automation step as read from and written to JSON, and turns it into a readable Chinese
 * label for a list view. The four stored fields are plain strings. DisplayName is rebuilt on every
 * read from as_type and the JSON text in as_user_params, so those two setters also announce a
 * DisplayName change. The label is built in three stages: a fixed type-to-text map, a mouse-button
 * suffix, then a per-type parse of the parameters. Any parsing failure is swallowed, and the label
 * built up to that point is kept. Comment steps also get their own colour pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalteTra.Model
{
    /// <summary>
    /// Bound views observe the two notifying setters; the other stored fields raise no notification
    /// when set.
    /// </summary>
    public class ActionStepsModel : INotifyPropertyChanged
    {
        // ==========================================
        // 1. 实现 INotifyPropertyChanged 接口
        // ==========================================
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event is null and nothing is raised. CallerMemberName fills
            // in the calling property's name when no name is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // ==========================================
        // 2. 数据库底层字段 (小写)
        // ==========================================
        [JsonProperty("s_id", NullValueHandling = NullValueHandling.Ignore)]
        public string as_s_id { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore leaves a null property out when serializing and skips explicit
        /// nulls when deserializing, so an existing value is kept in that case.
        /// </summary>
        [JsonProperty("order", NullValueHandling = NullValueHandling.Ignore)]
        public string as_order { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string as_id { get; set; }

        private string _as_type;
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string as_type
        {
            get => _as_type;
            set
            {
                // Strings compare by value, so assigning an identical type raises no events.
                if (_as_type != value)
                {
                    _as_type = value;
                    OnPropertyChanged(nameof(as_type));
                    // DisplayName depends on the type, so bound labels must be told to re-read it.
                    OnPropertyChanged(nameof(DisplayName)); 
                }
            }
        }

        private string _as_user_params;
        [JsonProperty("user_params", NullValueHandling = NullValueHandling.Ignore)]
        public string as_user_params
        {
            get => _as_user_params;
            set
            {
                if (_as_user_params != value)
                {
                    _as_user_params = value;
                    OnPropertyChanged(nameof(as_user_params));
                    // The label's detail text comes from these parameters, so any parameter edit
                    // re-notifies DisplayName as well.
                    OnPropertyChanged(nameof(DisplayName)); 
                }
            }
        }



        // ==========================================
        // 3. UI 展示专用属性
        // ==========================================
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // Types not in the map fall through to the raw type string, and a null type gives
                // a null label. No later branch replaces a null label, because each one compares
                // against a fixed type string.
                string typeName = as_type switch
                {
                    "MouseMove" => "移动到(屏幕坐标)",
                    "MouseMoveRelative" => "移动到(相对当前坐标)", // 🧠 自定义偏移文本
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
                    "OpenApp" => "打开应用",       
                    "OpenWebpage" => "打开网页",    
                    "OpenFolder" => "打开文件夹",
                    "ActiveWindow" => "激活窗口",  
                    "OcrMouseMove" => "识字移动鼠标",
                    "OcrMouseMoveActiveWindow" => "识字移动鼠标(窗口内)",
                    "OcrMouseMoveRegion" => "识字移动鼠标(区域内)",
                    "MouseMoveActiveWindow" => "移动到(当前窗口坐标)", 
                    "CopyFile" => "复制文件到剪贴板",
                    "PasteFile" => "粘贴文件 (Ctrl+V)",
                    "PasteText" => "粘贴指定文字",
                    "Condition" => "条件判断",    
                    "LoopStart" => "执行循环",     
                    "LoopBreak" => "跳出循环",
                    "FileCopy" => "文件复制",
                    "IfImeModeStart" => "如果当前输入法是",
                    "IfActiveWindowStart" => "如果当前软件是",
                    "IfVoiceContainsStart" => "如果语音指令包含", // 🧠 添加中文翻译
                    "BlockEnd" => "}",
                    _ => as_type
                };

                // "Mouse" is a substring test, so OCR and window-relative move types qualify too.
                // The check looks for the quoted JSON string, and if both "Left" and "Right"
                // appear, both suffixes are added. For example, MouseClick with {"Button":"Left"}
                // becomes "点击左键".
                if (!string.IsNullOrEmpty(as_type) && as_type.Contains("Mouse") && !string.IsNullOrEmpty(as_user_params))
                {
                    if (as_user_params.Contains("\"Left\"")) typeName += "左键";
                    if (as_user_params.Contains("\"Right\"")) typeName += "右键";
                }

                // Malformed JSON or an unexpected token shape throws here. The catch keeps
                // whatever label was built before the failure. For example, Delay with the text
                // "{" still shows "延时".
                try
                {
                    // An empty or null parameter string skips parsing and leaves only the mapped
                    // name.
                    if (!string.IsNullOrEmpty(as_user_params))
                    {
                        // 直接解析 user_params
                        JToken jParams = JToken.Parse(as_user_params);

                        // ==============================================
                        // 🧠 1. 如果是键盘单键：按下键盘按键
                        // ==============================================
                        if (as_type == "KeyPress")
                        {
                            string keyNames = "";
                            // Accepts both shapes. An array of objects such as
                            // [{"KeyName":"Enter"},{"KeyName":"Tab"}] yields "Enter, Tab". An
                            // object yields its single KeyName. Array entries without a name are
                            // dropped.
                            if (jParams is JArray jArr)
                            {
                                // 兼容之前那种被套了外壳的历史数据 [{"KeyName":"Enter"}]
                                var keys = jArr.Select(t => t["KeyName"]?.ToString()).Where(k => !string.IsNullOrEmpty(k));
                                keyNames = string.Join(", ", keys);
                            }
                            else if (jParams is JObject jObj && jObj.ContainsKey("KeyName"))
                            {
                                // 🧠 现在的最新版干爽对象：{"KeyName":"Enter"}
                                keyNames = jObj["KeyName"]?.ToString();
                            }

                            if (!string.IsNullOrEmpty(keyNames))
                            {
                                // The label is capped at 20 characters plus "...". A 25-character
                                // list becomes 23 characters.
                                if (keyNames.Length > 20) keyNames = keyNames.Substring(0, 20) + "...";
                                typeName += $"（{keyNames}）";
                            }
                        }
                        // ==============================================
                        // 🧠 2. 如果是组合键：按下组合键
                        // ==============================================
                        else if (as_type == "KeyCombo")
                        {
                            JObject jObj = jParams as JObject;
                            if (jObj != null)
                            {
                                List<string> comboKeys = new List<string>();
                                // Keys are always joined in the order 1, 2, 3, whatever their
                                // order in the JSON. For example,
                                // {"Key1Name":"Ctrl","Key2Name":"C"} becomes "按下组合键（Ctrl + C）".
                                if (jObj.ContainsKey("Key1Name")) comboKeys.Add(jObj["Key1Name"].ToString());
                                if (jObj.ContainsKey("Key2Name")) comboKeys.Add(jObj["Key2Name"].ToString());
                                if (jObj.ContainsKey("Key3Name")) comboKeys.Add(jObj["Key3Name"].ToString());

                                // A combo object without any key name keeps the bare type text.
                                if (comboKeys.Count > 0)
                                {
                                    typeName += $"（{string.Join(" + ", comboKeys)}）";
                                }
                            }
                        }
                        else if (as_type == "IfCondition")
                        {
                            // 🧠 解析条件判断的显示格式
                            JObject jObj = jParams as JObject;
                            // Here the whole label is replaced rather than extended. Any missing
                            // field becomes an empty slot inside the parentheses.
                            if (jObj != null)
                            {
                                // 形如： if (AIResult contains OK)
                                typeName = $"if ({jObj["VarName"]} {jObj["Operator"]} {jObj["CompareValue"]})";
                            }
                        }
                        else if (jParams is JObject jObj)
                        {
                            // ==========================================
                            // 🧠 延时：延时（5000毫秒）
                            // ==========================================
                            if (as_type == "Delay" && jObj.ContainsKey("DelayMs"))
                            {
                                // The raw JSON value is printed as-is. For example,
                                // {"DelayMs":5000} gives "延时（5000毫秒）".
                                typeName += $"（{jObj["DelayMs"]}毫秒）";
                            }
                            // ==========================================
                            // 🧠 注释：// 我是一份测试注释
                            // ==========================================
                            else if (as_type == "Comment")
                            {
                                JObject jComment = jParams as JObject;
                                if (jComment != null)
                                {
                                    // A comment without Text shows just "// ".
                                    string cText = jComment.ContainsKey("Text") ? jComment["Text"].ToString() : "";
                                    // 🧠 纯粹进行文本拼接：写死前缀 "// "，注释前必须加两个斜杠
                                    typeName = "// " + cText;
                                    // Returns at once with the replaced text. The mapped name "注释"
                                    // is not shown for comment rows.
                                    return typeName; // 直接返回
                                }
                            }
                            else if (as_type == "MouseMove" && jObj.ContainsKey("X") && jObj.ContainsKey("Y"))
                                typeName += $"（{jObj["X"]}，{jObj["Y"]}）";

                            else if (as_type == "MouseMoveRelative" && jObj.ContainsKey("OffsetX") && jObj.ContainsKey("OffsetY"))
                                typeName += $"（X偏移: {jObj["OffsetX"]}，Y偏移: {jObj["OffsetY"]}）";

                            else if (as_type == "OpenApp" && jObj.ContainsKey("Path"))
                            {
                                string p = jObj["Path"]?.ToString();
                                // Only the file name is shown. For example, "/opt/tool/run.exe"
                                // shows as "run.exe".
                                if (!string.IsNullOrEmpty(p)) typeName += $"（{System.IO.Path.GetFileName(p)}）";
                            }
                            else if (as_type == "OpenFolder" && jObj.ContainsKey("FolderPath"))
                            {
                                string p = jObj["FolderPath"]?.ToString();
                                // Folder paths and URLs below are shown in full, unlike app and
                                // file paths.
                                if (!string.IsNullOrEmpty(p)) typeName += $"（{p}）";
                            }
                            else if (as_type == "OpenWebpage" && jObj.ContainsKey("Url"))
                            {
                                string p = jObj["Url"]?.ToString();
                                if (!string.IsNullOrEmpty(p)) typeName += $"（{p}）";
                            }
                            else if (as_type == "CopyFile" && jObj.ContainsKey("FilePath"))
                            {
                                string p = jObj["FilePath"]?.ToString();
                                if (!string.IsNullOrEmpty(p)) typeName += $"（{System.IO.Path.GetFileName(p)}）";
                            }
                            else if (as_type == "ActiveWindow" && jObj.ContainsKey("WindowTitle"))
                                typeName += $"（{jObj["WindowTitle"]}）";
                            else if (as_type == "WaitForKeyword" && jObj.ContainsKey("TargetText"))
                            {
                                // These fallbacks affect the label text only. They show "1" and
                                // "30" when the step omits the counts, and nothing is written back
                                // to the parameters.
                                string times = jObj.ContainsKey("Occurrences") ? jObj["Occurrences"].ToString() : "1";
                                string timeout = jObj.ContainsKey("Timeout") ? jObj["Timeout"].ToString() : "30";
                                typeName += $"（找字: '{jObj["TargetText"]}'，需 {times} 次，超时: {timeout}秒）";
                            }
                            else if (as_type == "WaitForConfirmation" && jObj.ContainsKey("Message"))
                                typeName += $"（{jObj["Message"]}）";
                            // 🧠 全屏识字
                            else if (as_type == "OcrMouseMove" && jObj.ContainsKey("TargetText"))
                            {
                                // Missing offsets print as 0, so a step with only TargetText "OK"
                                // reads "找字: 'OK'，偏移: X+0, Y+0".
                                string offX = jObj.ContainsKey("OffsetX") ? jObj["OffsetX"].ToString() : "0";
                                string offY = jObj.ContainsKey("OffsetY") ? jObj["OffsetY"].ToString() : "0";
                                typeName += $"（找字: '{jObj["TargetText"]}'，偏移: X+{offX}, Y+{offY}）";
                            }
                            else if (as_type == "OcrMouseMoveActiveWindow" && jObj.ContainsKey("TargetText"))
                            {
                                string offX = jObj.ContainsKey("OffsetX") ? jObj["OffsetX"].ToString() : "0";
                                string offY = jObj.ContainsKey("OffsetY") ? jObj["OffsetY"].ToString() : "0";
                                typeName += $"（窗口内找字: '{jObj["TargetText"]}'，偏移: X+{offX}, Y+{offY}）";
                            }
                            // 🧠 区域内找字（解析相对坐标框）
                            else if (as_type == "OcrMouseMoveRegion")
                            {
                                // The region defaults shown are 0,0 to 200,200. A missing
                                // TargetText renders as empty quotes.
                                JObject jRegion = jParams as JObject;
                                if (jRegion != null)
                                {
                                    string x1 = jRegion.ContainsKey("StartX") ? jRegion["StartX"].ToString() : "0";
                                    string y1 = jRegion.ContainsKey("StartY") ? jRegion["StartY"].ToString() : "0";
                                    string x2 = jRegion.ContainsKey("EndX") ? jRegion["EndX"].ToString() : "200";
                                    string y2 = jRegion.ContainsKey("EndY") ? jRegion["EndY"].ToString() : "200";
                                    typeName += $"（找字: '{jRegion["TargetText"]}'，相对范围:[{x1},{y1}]到[{x2},{y2}]）";
                                }
                            }
                            // 🧠 显示录制出的基准坐标
                            else if (as_type == "MouseMoveActiveWindow" && jObj.ContainsKey("Anchor"))
                            {
                                // Entered only when Anchor exists. OffsetX or OffsetY may still be
                                // absent, and an absent one prints as an empty string.
                                typeName += $"（基准: {jObj["Anchor"]}，偏移 X:{jObj["OffsetX"]} Y:{jObj["OffsetY"]}）";
                            }
                            // 🧠 显示粘贴文字
                            else if (as_type == "PasteText" && jObj.ContainsKey("TextToPaste"))
                            {
                                string content = jObj["TextToPaste"]?.ToString();
                                if (!string.IsNullOrEmpty(content))
                                {
                                    // Pasted text is cut to 15 characters plus "...". For example,
                                    // a 40-character text shows 18 characters inside the quotes.
                                    if (content.Length > 15) content = content.Substring(0, 15) + "...";
                                    typeName += $"（'{content}'）";
                                }
                            }
                            // 🧠 输入法判断显示
                            else if (as_type == "IfImeModeStart")
                            {
                                JObject jIme = (JObject)jParams;
                                // Without an ImeMode key, the label assumes "英文".
                                string mode = jIme.ContainsKey("ImeMode") ? jIme["ImeMode"].ToString() : "英文";
                                // Condition-start rows replace the mapped name with an if-style
                                // line ending in "{". This mirrors the "}" shown for BlockEnd
                                // rows, so nested steps read like a code block.
                                typeName = "如果 (当前前台输入法是: '" + mode + "') {";
                            }
                            // 🧠 软件判断显示
                            else if (as_type == "IfActiveWindowStart" && jObj.ContainsKey("TargetSoftware"))
                                typeName = $"如果 (当前激活窗口包含: '{jObj["TargetSoftware"]}') {{";

                            // 🧠 语音判断显示
                            else if (as_type == "IfVoiceContainsStart")
                            {
                                JObject jCond = (JObject)jParams;
                                // A missing Keyword gives empty quotes in the condition line.
                                string kw = jCond.ContainsKey("Keyword") ? jCond["Keyword"].ToString() : "";
                                typeName = "如果 (最新语音指令 包含: '" + kw + "') {";
                            }
                        }
                    }
                }
                catch { }

                // Reached by every path except the comment early return, including after a
                // swallowed exception.
                return typeName;
            }
        }

        // ==========================================
        // 🧠 核心：动态代码高亮底色
        // ==========================================
        public string ItemBackground => as_type == "Comment" ? "#E6F7FF" : "Transparent";
        /// <summary>
        /// Both colour properties are computed from as_type at read time. Comment rows get a light
        /// blue background with dark blue text, and every other row gets a transparent background
        /// with black text.
        /// </summary>
        public string ItemForeground => as_type == "Comment" ? "#0050B3" : "Black"; // 🟢 注释变深蓝色，代码保持纯黑
    }
}
