/*
 * Lets the user choose a voice and an emotion, enter text, and request speech from a remote
 * text-to-speech HTTP endpoint, then either play the result as a preview or save it as an MP3. On
 * load, the voice data becomes two structures: the voice options for the first combo box, and a
 * per-voice emotion list that the selection handler swaps into the second combo box. Both buttons
 * call ValidateInput, then SetLoadingState, then FetchAudioBytesAsync, which posts a JSON request
 * and decodes the Base64 audio in the reply. The preview path writes the bytes to a temp file
 * played by _mediaPlayer. That file is deleted before the next preview and when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CalteTra.DAL;
using CalteTra.Model;

namespace ObsaRix
{

    public partial class NoticeWindow : Window
    {
        // 固定写死的基础参数
        private const string ApiUrl = "https://openspeech.bytedance.com/api/v1/tts";
        private const string AppId = "YOUR_APP_ID";
        private const string Token = "YOUR_ACCESS_TOKEN";
        private const string Cluster = "volcano_tts";

        // Resharper 提示静态只读 HttpClient 可以防止频繁建立/销毁套接字端口，导致端口耗尽（TIME_WAIT 状态堆积）
        private static readonly HttpClient _httpClient = CreateConfiguredHttpClient();

        /// <summary>
        /// Created once per window and reused by every preview. It is stopped and closed before the
        /// previous temp file is deleted.
        /// </summary>
        private readonly System.Windows.Media.MediaPlayer _mediaPlayer; // 封装的播放器组件
        /// <summary>
        /// Empty until the first preview, and it only ever holds the latest preview file, so each
        /// new preview removes the one before it.
        /// </summary>
        private string _tempAudioPath = string.Empty; // 临时试听音频存放路径
        /// <summary>
        /// Keyed by voice_type, and each list starts with a neutral entry. It stays null until
        /// LoadLocalVoiceData runs, which the selection handler checks for.
        /// </summary>
        private Dictionary<string, List<ComboBoxOption>> _voiceEmotionMapping;

        public NoticeWindow()
        {
            InitializeComponent();
            _mediaPlayer = new System.Windows.Media.MediaPlayer();

            // Playback ending only changes the status text; the temp file is kept until the next
            // preview or until the window closes.
            _mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            // On close, the player is released and the last preview file is removed.
            this.Closed += NoticeWindow_Closed;
        }
        
        // 构建配置鉴权头信息的 HttpClient
        private static HttpClient CreateConfiguredHttpClient()
        {
            var client = new HttpClient();
            // Added once, when the shared static client is created, so every request from every
            // window carries this header; the token is also sent again inside the JSON body.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer;{Token}");
            return client;
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from building the lists is shown in the status line rather than
                // rethrown, which can leave the combo boxes empty.
                LoadLocalVoiceData();
                UpdateStatus("✅ 列表数据加载成功。", System.Windows.Media.Brushes.DarkGreen);
            }
            catch (Exception ex)
            {
                UpdateStatus($"❌ 数据加载失败：{ex.Message}", System.Windows.Media.Brushes.Red);
            }
        }

        /// <summary>
        /// 加载本地发音人及情绪数据
        /// </summary>
        private void LoadLocalVoiceData()
        {
            List<ComboBoxOption> _voiceComboBoxList = new List<ComboBoxOption>();
            // The dictionary is replaced rather than cleared, so a repeated load rebuilds every
            // mapping from scratch.
            _voiceEmotionMapping = new Dictionary<string, List<ComboBoxOption>>();

            foreach (VoiceNameModel item in DoubaoVoiceData.GetVoiceList())
            {
                // Tag carries the voice_type, which is the key used for the emotion mapping.
                _voiceComboBoxList.Add(new ComboBoxOption { Content = $"{item.name} ({item.voice_type})", Tag = item.voice_type });

                // Neutral is always the first entry, so index 0 is a valid default for every
                // voice.
                var emotions = new List<ComboBoxOption> { new ComboBoxOption { Content = "默认 (neutral)", Tag = "neutral" } };

                // Chinese and English emotion names are paired by index, and extra entries in the
                // longer list are dropped; for example, 5 Chinese and 4 English names give 4
                // pairs.
                int voiceCount = Math.Min(item.emotion_ch.Count, item.emotion_en.Count);
                for (int i = 0; i < voiceCount; i++)
                {
                    string chName = item.emotion_ch[i].Trim();
                    string enTag = item.emotion_en[i].Trim();

                    // Blank tags are skipped, and so is any casing of "neutral", so neutral
                    // appears exactly once, at the top.
                    if (!string.IsNullOrEmpty(enTag) && enTag.ToLower() != "neutral")
                    {
                        emotions.Add(new ComboBoxOption { Content = $"{chName} ({enTag})", Tag = enTag });
                    }
                }
                // A repeated voice_type overwrites the earlier emotion list.
                _voiceEmotionMapping[item.voice_type] = emotions;
            }

            // The mapping is already complete here, so selecting the first voice below lets the
            // selection handler find its emotions.
            VoiceComboBox.ItemsSource = _voiceComboBoxList;
            // 默认选中第一项发音人
            if (_voiceComboBoxList.Count > 0)
                VoiceComboBox.SelectedIndex = 0;
        }

        // 发音人下拉框选择改变，级联加载并刷新情绪下拉框
        private void VoiceComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores events that arrive before the mapping exists or while the selection is
            // cleared.
            if (VoiceComboBox.SelectedValue == null || _voiceEmotionMapping == null) return;
            string selectedVoice = VoiceComboBox.SelectedValue.ToString();

            // An unknown voice leaves the previous emotion list in place.
            if (_voiceEmotionMapping.TryGetValue(selectedVoice, out var emotions))
            {
                EmotionComboBox.ItemsSource = emotions;
                EmotionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// 试听按钮：请求音频二进制流直接定向缓存播放
        /// </summary>
        private async void PreviewBtn_Click(object sender, RoutedEventArgs e)
        {
            // Blank text shows a warning and returns before any loading state is set.
            if (!ValidateInput(out string text, out string voiceType, out string emotion)) return;

            // Both buttons are disabled until the finally block, so a second request cannot start
            // while this one is pending.
            SetLoadingState(true, "正在获取试听音频流...");

            try
            {
                // 调用核心接口拿到二进制字节流
                byte[] audioBytes = await FetchAudioBytesAsync(text, voiceType, emotion);
                
                // The player must let go of the old file before CleanupTempFile deletes it.
                _mediaPlayer.Stop();
                _mediaPlayer.Close();
                CleanupTempFile();

                // 生成临时路径并暂存音频文件
                _tempAudioPath = Path.Combine(Path.GetTempPath(), $"tts_preview_{Guid.NewGuid():N}.mp3");
                // Each preview gets a GUID-based name, so it never collides with a file still held
                // open by an earlier playback.
                await File.WriteAllBytesAsync(_tempAudioPath, audioBytes);

                _mediaPlayer.Open(new Uri(_tempAudioPath));
                _mediaPlayer.Play();

                UpdateStatus("🔊 正在试听中...", System.Windows.Media.Brushes.DarkGreen);
            }
            catch (Exception ex)
            {
                // Failures from the network, the JSON parsing, the Base64 decoding or the file
                // write all end up here.
                UpdateStatus($"试听失败：{ex.Message}", System.Windows.Media.Brushes.Red);
            }
            finally
            {
                // Re-enables the controls on both success and failure, and leaves the last status
                // message in place.
                SetLoadingState(false);
            }
        }

        
        /// <summary>
        /// 生成并下载按钮：请求音频二进制流直接调用文件保存对话框落盘
        /// </summary>
        private async void GenerateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput(out string text, out string voiceType, out string emotion)) return;

            // The suggested file name comes from the local time to the second, for example
            // TTS_Output_ followed by a 14-digit stamp.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "MP3 Audio File (*.mp3)|*.mp3",
                FileName = $"TTS_Output_{DateTime.Now:yyyyMMddHHmmss}.mp3"
            };

            // A cancelled dialog returns false or null, and nothing else happens.
            if (saveFileDialog.ShowDialog() == true)
            {
                SetLoadingState(true, "正在请求云端接口进行合成...");

                try
                {
                    // 调用核心接口拿到二进制字节流
                    byte[] audioBytes = await FetchAudioBytesAsync(text, voiceType, emotion);

                    // 生成保存
                    await File.WriteAllBytesAsync(saveFileDialog.FileName, audioBytes);
                    // Only the file name is shown, not the full path.
                    UpdateStatus($"✅ 合成成功！已保存至：{Path.GetFileName(saveFileDialog.FileName)}", System.Windows.Media.Brushes.Green);
                }
                catch (Exception ex)
                {
                    UpdateStatus($"❌ 合成失败：{ex.Message}", System.Windows.Media.Brushes.Red);
                }
                finally
                {
                    SetLoadingState(false);
                }
            }
        }
        
        /// <summary>
        /// 核心 POST 请求处理，统一处理 JSON 构造与 Base64 音频提取，解耦试听与下载逻辑
        /// </summary>
        private async Task<byte[]> FetchAudioBytesAsync(string text, string voiceType, string emotion)
        {
            // 组装对象 object
            var requestData = new
            {
                app =     new { appid = AppId, token = Token, cluster = Cluster },
                user =    new { uid = $"uid_{Guid.NewGuid().ToString("N").Substring(0, 8)}" },
                audio =   new { voice_type = voiceType, encoding = "mp3", emotion, speed_ratio = 1.0, volume_ratio = 1.0, pitch_ratio = 1.0 },
                request = new { reqid = Guid.NewGuid().ToString(), text, text_type = "plain", operation = "query" }
            };

            // JSON 序列化转换
            string jsonString = JsonSerializer.Serialize(requestData);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            // Uses the shared static client, so its default headers apply to this request.
            var response = await _httpClient.PostAsync(ApiUrl, content);
        
            // A non-2xx status throws before the body is parsed, and the caller's catch turns it
            // into a status message.
            response.EnsureSuccessStatusCode();
            string responseBody = await response.Content.ReadAsStringAsync();

            // 读取响应体并进行状态码判断
            using (JsonDocument doc = JsonDocument.Parse(responseBody))
            {
                // 成功状态码为 3000
                if (doc.RootElement.TryGetProperty("code", out var codeElement) && codeElement.GetInt32() == 3000)
                {
                    // On success, "data" holds the whole audio as a Base64 string.
                    string base64Audio = doc.RootElement.GetProperty("data").GetString();
                    // Throws FormatException if the string is not valid Base64.
                    return Convert.FromBase64String(base64Audio);
                }

                // Falls back to a generic text when the reply has no "message" property.
                string errorMessage = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "未知错误";
                throw new Exception($"接口响应异常 [{codeElement.GetInt32()}]：{errorMessage}");
            }
        }

        // 媒体播放完毕的状态安抚
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            UpdateStatus("试听播放完毕。", System.Windows.Media.Brushes.Gray);
        }

        /// <summary>
        /// 统一的输入控件状态拦截与值提取
        /// </summary>
        private bool ValidateInput(out string text, out string voiceType, out string emotion)
        {
            // Trimming makes whitespace-only input count as empty.
            text = InputTextBox.Text.Trim();
            // An empty voice is passed on as-is and is not rejected here.
            voiceType = VoiceComboBox.SelectedValue?.ToString() ?? "";
            // Without a selected emotion, the request uses neutral.
            emotion = EmotionComboBox.SelectedValue?.ToString() ?? "neutral";

            if (string.IsNullOrEmpty(text))
            {
                MessageBox.Show("合成文本不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        // 统一的按钮状态上锁与文字反馈
        private void SetLoadingState(bool isLoading, string statusText = "")
        {
            PreviewBtn.IsEnabled = !isLoading;
            GenerateBtn.IsEnabled = !isLoading;
            InputTextBox.IsReadOnly = isLoading;
            // Status text is only set when entering the loading state; on leaving it, the caller's
            // last message stays visible.
            if (isLoading) UpdateStatus(statusText, System.Windows.Media.Brushes.DarkBlue);
        }

        // 统一状态文案与文字色彩刷新
        private void UpdateStatus(string message, System.Windows.Media.Brush color)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = color;
        }

        // 删除系统用途暂存的音频媒介文件
        private void CleanupTempFile()
        {
            // File.Exists is false for the initial empty path, so nothing is deleted before the
            // first preview.
            if (File.Exists(_tempAudioPath))
            {
                // Delete errors are swallowed, so a locked file is simply left behind.
                try { File.Delete(_tempAudioPath); } catch { }
            }
        }

        // 关闭页面前的安全卸载
        private void NoticeWindow_Closed(object sender, EventArgs e)
        {
            // Same order as in the preview handler: stop and close the player first, then delete
            // the file.
            _mediaPlayer.Stop();
            _mediaPlayer.Close();
            CleanupTempFile();
        }
    }
}
