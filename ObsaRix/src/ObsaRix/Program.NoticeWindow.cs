/*
 * Drives a text-to-speech window. On load it builds voice and emotion choices from built-in voice
 * data, and picking a voice swaps in that voice's emotion list. Preview and Generate both validate
 * the input, lock the controls and call FetchAudioBytesAsync, which posts a JSON request to the
 * speech service and decodes the Base64 audio in its reply. Preview writes the audio to a uniquely
 * named temp file and plays it through the shared MediaPlayer, while Generate writes it to a file
 * the user picks. The temp path is state shared with cleanup: each new preview, and the window
 * closing, stops the player and deletes the last file.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ObsaRix.Utils;
using CalteTra.DAL;

namespace ObsaRix;

/// <summary>
/// 交互逻辑
/// </summary>
public partial class NoticeWindow : Window {
    /// <summary>
    /// One player serves the whole window; it has to be stopped and closed before the temp file it
    /// has open can be deleted.
    /// </summary>
    private readonly System.Windows.Media.MediaPlayer _mediaPlayer;
    private Dictionary<string, List<ComboBoxOption>> _voiceEmotionMapping; // 音色 -> 情感选项列表

    // 豆包 API 常量
    private const string ApiUrl = "https://openspeech.bytedance.com/api/v1/tts";
    private const string AppId = "YOUR_APP_ID"; // 替换为你的 AppID
    private const string Token = "YOUR_ACCESS_TOKEN"; // 替换为你的 Token
    private const string Cluster = "volcano_tts";

    // Http client for TTS requests
    private static readonly HttpClient _httpClient = CreateConfiguredHttpClient();

    // 将临时试听文件路径抽取出来，便于在窗口关闭时物理删除
    private string _tempAudioPath = string.Empty;

    #region 生命周期与初始化
    public NoticeWindow() {
        InitializeComponent();
        _mediaPlayer = new System.Windows.Media.MediaPlayer();
        _mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
        
        // 监听窗口关闭事件，释放资源
        this.Closed += NoticeWindow_Closed;
    }

    // 创建共享语音 HTTP 客户端，并附带授权请求头
    private static HttpClient CreateConfiguredHttpClient() {
        HttpClient httpClient = new HttpClient();
        // TryAddWithoutValidation skips header parsing, so the value is sent exactly as formatted
        // here.
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
            "Authorization",
            $"Bearer;{Token}"
        );
        return httpClient;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
        // Any failure while building the lists is shown in the status text instead of escaping the
        // load handler.
        try {
            LoadLocalVoiceData();
            UpdateStatus("✅ 列表数据加载成功。", System.Windows.Media.Brushes.DarkGreen);
        } catch (Exception ex) {
            UpdateStatus($"❌ 数据加载失败：{ex.Message}", System.Windows.Media.Brushes.Red);
        }
    }

    private void LoadLocalVoiceData() {
        // 1. 绑定音色名称列表
        List<ComboBoxOption> voiceNameOptions = new List<ComboBoxOption>();
        // A fresh map on each call, so a reload replaces the old one rather than merging into it.
        // A repeated voice_type keeps only its last emotion list, but it still adds a second voice
        // entry.
        _voiceEmotionMapping = new Dictionary<string, List<ComboBoxOption>>();

        // 数据来源：内置音色数据
        List<CalteTra.Model.VoiceNameModel> voiceList = DoubaoVoiceData.GetVoiceList();

        foreach (var voiceItem in voiceList) {
            // 显示格式："名称 (音色标识)"
            voiceNameOptions.Add(new ComboBoxOption { 
                Content = $"{voiceItem.name} ({voiceItem.voice_type})", 
                Tag = voiceItem.voice_type 
            });

            // 2. 构建情感组合关系表
            List<ComboBoxOption> emotionOptions = new List<ComboBoxOption>();
            
            // 基础默认项
            emotionOptions.Add(new ComboBoxOption { Content = "默认 (neutral)", Tag = "neutral" });

            // 处理多组多情感扩展数据
            int minLength = Math.Min(voiceItem.emotion_ch.Count, voiceItem.emotion_en.Count);
            // Chinese and English names are paired by index, and the loop stops at the shorter
            // list, so extra names on either side are dropped. Example: ["开心", "中性"] with
            // ["happy", "neutral", "sad"] gives two pairs. "neutral" is skipped because the
            // default entry already covers it, which leaves 默认 (neutral) and 开心 (happy).
            for (int i = 0; i < minLength; i++) {
                string emotionCh = voiceItem.emotion_ch[i].Trim();
                // Trimming lets a padded " neutral" still match the neutral check, and keeps stray
                // spaces out of the Tag; the check also lowercases, so "Neutral" is skipped too.
                string emotionEn = voiceItem.emotion_en[i].Trim();

                // 格式化精简组合名称："情感 (英文情感标识)"
                if (!string.IsNullOrEmpty(emotionEn) && emotionEn.ToLower() != "neutral") {
                    emotionOptions.Add(new ComboBoxOption { 
                        Content = $"{emotionCh} ({emotionEn})", 
                        Tag = emotionEn 
                    });
                }
            }

            // 字典键：绑定纯正的 API 模型 Key 字符串
            _voiceEmotionMapping[voiceItem.voice_type] = emotionOptions;
        }

        // 3. 数据渲染层：单下拉框逻辑
        VoiceComboBox.ItemsSource = voiceNameOptions;
        // Selecting the first voice raises SelectionChanged, which fills the emotion box. That
        // works because the map is fully built before ItemsSource is set. With no voices nothing
        // is selected and the emotion box stays empty.
        if (voiceNameOptions.Count > 0) {
            VoiceComboBox.SelectedIndex = 0;
        }
    }
    #endregion

    #region 联动交互处理
    private void VoiceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // 当精确音色名称发生切换时，动态刷新对应的情感关联数据
        if (VoiceComboBox.SelectedValue == null || _voiceEmotionMapping == null) return;
        
        string selectedVoice = VoiceComboBox.SelectedValue.ToString()!;

        // The selected value's text must equal a voice_type key; on a miss the emotion box keeps
        // whatever list it had.
        if (_voiceEmotionMapping.TryGetValue(selectedVoice, out var emotions)) {
            EmotionComboBox.ItemsSource = emotions;
            EmotionComboBox.SelectedIndex = 0; // 默认选中首个安全情感
        }
    }
    #endregion

    #region 业务执行与接口调用层
    private async void PreviewBtn_Click(object sender, RoutedEventArgs e) {
        // Failed validation returns before the controls are locked, so there is nothing to
        // restore.
        if (!ValidateInput(out string text, out string voiceType, out string emotion)) return;

        SetLoadingState(true, "正在获取试听音频流...");
        try {
            // The audio is fetched before the player is touched, so a failed request leaves the
            // current preview alone.
            byte[] audioBytes = await FetchAudioBytesAsync(text, voiceType, emotion);

            // Stop and Close release the player's hold on the previous temp file so
            // CleanupTempFile can delete it.
            _mediaPlayer.Stop();
            _mediaPlayer.Close();

            // 强制清理上一次残留的临时文件，然后生成全新带唯一标识符的全局物理缓存
            CleanupTempFile();
            // A new GUID name for each preview means a fresh file is written even when deleting
            // the old one failed, since delete errors are swallowed.
            _tempAudioPath = Path.Combine(Path.GetTempPath(), $"tts_preview_{Guid.NewGuid():N}.mp3");
            await File.WriteAllBytesAsync(_tempAudioPath, audioBytes);

            // MediaPlayer.Open takes a Uri, so the audio has to exist as a file before it can
            // play.
            _mediaPlayer.Open(new Uri(_tempAudioPath));
            _mediaPlayer.Play();
            UpdateStatus("🔊 正在试听中...", System.Windows.Media.Brushes.DarkGreen);
        } catch (Exception ex) {
            UpdateStatus($"试听失败：{ex.Message}", System.Windows.Media.Brushes.Red);
        } finally {
            // Runs on success and on failure, re-enabling the buttons. The message set in try or
            // catch stays, because SetLoadingState(false) writes no status.
            SetLoadingState(false);
        }
    }

    private async void GenerateBtn_Click(object sender, RoutedEventArgs e) {
        if (!ValidateInput(out string text, out string voiceType, out string emotion)) return;

        // 触发文件存放对话框
        var saveFileDialog = new SaveFileDialog {
            Filter = "MP3 Audio File (*.mp3)|*.mp3", 
            FileName = $"TTS_Output_{DateTime.Now:yyyyMMddHHmmss}.mp3"
        };

        // The suggested name stamps local time to the second. A cancelled dialog does not return
        // true, so no request is made.
        if (saveFileDialog.ShowDialog() == true) {
            SetLoadingState(true, "正在请求云端接口进行合成...");
            try {
                byte[] audioBytes = await FetchAudioBytesAsync(text, voiceType, emotion);
                await File.WriteAllBytesAsync(saveFileDialog.FileName, audioBytes);
                
                // Only the file name, not the full path, is shown in the status.
                UpdateStatus($"✅ 合成成功！已保存至：{Path.GetFileName(saveFileDialog.FileName)}", System.Windows.Media.Brushes.Green);
            } catch (Exception ex) {
                UpdateStatus($"❌ 合成失败：{ex.Message}", System.Windows.Media.Brushes.Red);
            } finally {
                SetLoadingState(false);
            }
        }
    }

    /// <summary>
    /// 构建协议兼用 JSON 结构并向火山引擎核心层拉取并解析 Base64
    /// </summary>
    private async Task<byte[]> FetchAudioBytesAsync(string text, string voiceType, string emotion) {
        // An anonymous object makes JsonSerializer emit the property names exactly as written. uid
        // gets 8 fresh hex characters and reqid a fresh GUID on every call, so no two requests
        // share identifiers.
        var payload = new {
            app = new {
                appid = AppId,
                token = Token,
                cluster = Cluster
            },
            user = new {
                uid = "uid_" + Guid.NewGuid().ToString("N").Substring(0, 8)
            },
            audio = new {
                voice_type = voiceType,
                encoding = "mp3",        // 保持 MP3 规范
                emotion = emotion,       // 对齐并传递选中的情感枚举
                emotion_scale = 1.0,     // 情感强弱比例系数（默认正常）
                speed_ratio = 1.0,       // 正常语速比 (1.0)
                volume_ratio = 1.0       // 正常音量振幅 (1.0)
            },
            request = new {
                reqid = Guid.NewGuid().ToString(),
                text = text,
                text_type = "plain",
                operation = "query"
            }
        };

        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        HttpResponseMessage response = await _httpClient.PostAsync(ApiUrl, content);
        // A non-success status throws HttpRequestException before the body is read; the click
        // handlers catch it and show its message.
        response.EnsureSuccessStatusCode();

        string resultJson = await response.Content.ReadAsStringAsync();
        using JsonDocument doc = JsonDocument.Parse(resultJson);
        
        // 校验字段并处理异常
        var root = doc.RootElement;
        // Only code 3000 counts as success; then data holds the Base64 audio, which is decoded
        // into the returned bytes.
        if (root.TryGetProperty("code", out var codeProp) && codeProp.GetInt32() == 3000) {
            string? audioBase64 = root.GetProperty("data").GetString();
            return Convert.FromBase64String(audioBase64!);
        } else {
            // For any other code, the reply's message field becomes the exception text (or the
            // fallback text when that field is missing), and the caller shows it along with the
            // code.
            string errMessage = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString()! : "未知错误";
            throw new Exception($"接口响应异常 [{codeProp.GetInt32()}]：{errMessage}");
        }
    }
    #endregion

    #region UI 辅助与资源释放
    /// <summary>
    /// Only updates the status; the temp file stays until the next preview or the window closing
    /// removes it.
    /// </summary>
    private void MediaPlayer_MediaEnded(object? sender, EventArgs e) {
        UpdateStatus("试听播放完毕。", System.Windows.Media.Brushes.Gray);
    }

    /// <summary>
    /// Text is trimmed, so whitespace-only input is rejected. With no selection, voiceType falls
    /// back to an empty string and emotion to neutral; only the text is checked.
    /// </summary>
    private bool ValidateInput(out string text, out string voiceType, out string emotion) {
        text = InputTextBox.Text.Trim();
        
        // 从唯一的下拉组合框动态获取 Tag 对应的底层 API 参数值
        voiceType = VoiceComboBox.SelectedValue?.ToString() ?? "";
        emotion = EmotionComboBox.SelectedValue?.ToString() ?? "neutral";

        if (string.IsNullOrEmpty(text)) {
            DarkMessageBox.Show("合成文本不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Disabling both buttons and making the text read-only keeps a second request from starting
    /// while one is running. Status is written only when loading starts; leaving the loading state
    /// keeps the result message already set.
    /// </summary>
    private void SetLoadingState(bool isLoading, string statusText = "") {
        PreviewBtn.IsEnabled = !isLoading;
        GenerateBtn.IsEnabled = !isLoading;
        InputTextBox.IsReadOnly = isLoading;
        if (isLoading) UpdateStatus(statusText, System.Windows.Media.Brushes.DarkBlue);
    }

    private void UpdateStatus(string message, System.Windows.Media.Brush color) {
        StatusTextBlock.Text = message;
        StatusTextBlock.Foreground = color;
    }

    /// <summary>
    /// Delete errors are swallowed, so a file still held open is left behind, and the next preview
    /// writes under a new name.
    /// </summary>
    private void CleanupTempFile() {
        if (File.Exists(_tempAudioPath)) {
            try { File.Delete(_tempAudioPath); } catch { /* 忽略被占用异常 */ }
        }
    }

    /// <summary>
    /// Hooked in the constructor, so it runs once per window and removes the last preview file.
    /// </summary>
    private void NoticeWindow_Closed(object? sender, EventArgs e) {
        // 窗口关闭时，强制释放播放器进程锁，并物理删除临时的音频文件
        _mediaPlayer.Stop();
        _mediaPlayer.Close();
        CleanupTempFile();
    }
    #endregion
}
