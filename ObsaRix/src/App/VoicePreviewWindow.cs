/*
 * Lets the user type text, pick a voice and an emotion, and send them to a remote speech-synthesis
 * HTTP endpoint, then either play the returned audio or save it to a chosen file. Loading fills
 * the voice list and a per-voice map of emotion options, and each voice selection swaps the
 * emotion list from that map. Play and save both validate input through TryGetInput, lock the
 * controls with SetBusy, await SynthesizeAsync and report through SetStatus. Playback writes the
 * audio to a temporary file that the window owns, and deletes it before the next playback and on
 * close.
 */
#pragma warning disable 1591

namespace App
{
    /// <summary>
    /// VoicePreviewWindow 的交互逻辑
    /// </summary>
    public sealed partial class VoicePreviewWindow : global::System.Windows.Window
    {
        /// <summary>
        /// 媒体播放器
        /// </summary>
        private readonly global::System.Windows.Media.MediaPlayer mediaPlayer;
        
        /// <summary>
        /// Maps each voice_type to its emotion choices. It stays null until LoadVoices runs, which
        /// is why the selection handler checks it.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<VoiceOption>> emotionOptions;

        /// <summary>
        /// 合成后的临时文件路径
        /// </summary>
        private string tempAudioPath = string.Empty;
        
        /// <summary>
        /// Subscribes to MediaEnded and Closed once, so each window instance resets its status when
        /// playback ends and cleans up its own temporary file when it closes.
        /// </summary>
        public VoicePreviewWindow()
        {
            this.InitializeComponent();
            
            // 初始化媒体播放器并绑定结束事件
            this.mediaPlayer = new global::System.Windows.Media.MediaPlayer();
            this.mediaPlayer.MediaEnded += this.MediaPlayer_MediaEnded;
            
            // 窗口关闭时停止播放并清理残留的音频文件
            this.Closed += this.Window_Closed;
        }

        /// <summary>
        /// Static, so one client and its default header are created once and shared by every
        /// request from every window of this type.
        /// </summary>
        private static readonly System.Net.Http.HttpClient httpClient = CreateHttpClient();
        
        private static System.Net.Http.HttpClient CreateHttpClient()
        {
            System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
            // TryAddWithoutValidation adds the header without the format checks that Add would
            // apply.
            client.DefaultRequestHeaders.TryAddWithoutValidation(ResourceStrings.aac(-1623189069), ResourceStrings.aac(-1623189049));
            return client;
        }
        
        /// <summary>
        /// If loading the voices throws, the window stays open and shows the exception message in
        /// red.
        /// </summary>
        private void Window_Loaded(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                this.LoadVoices();
                this.SetStatus(ResourceStrings.aac(-1623189007), global::System.Windows.Media.Brushes.DarkGreen);
            }
            catch (global::System.Exception ex)
            {
                this.SetStatus(ResourceStrings.aac(-1623189476) + ex.Message, global::System.Windows.Media.Brushes.Red);
            }
        }
        
        private void LoadVoices()
        {
            global::System.Collections.Generic.List<VoiceOption> voices = new global::System.Collections.Generic.List<VoiceOption>();
            // A fresh dictionary on each call, so options from an earlier load cannot remain.
            this.emotionOptions = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<VoiceOption>>();
            
            var voiceDataList = global::CalteTra.DAL.DoubaoVoiceData.GetVoiceList();
            foreach (global::CalteTra.Model.VoiceNameModel voice in voiceDataList)
            {
                // The display text wraps the voice_type around the voice name, while Tag keeps the
                // bare voice_type for the lookups that follow.
                voices.Add(new VoiceOption
                {
                    Content = voice.name + ResourceStrings.aac(-1623189445) + voice.voice_type + ResourceStrings.aac(-1623189454),
                    Tag = voice.voice_type
                });
                global::System.Collections.Generic.List<VoiceOption> emotions = new global::System.Collections.Generic.List<VoiceOption>();
                // Every emotion list starts with this default entry. Its Tag is the same string
                // that TryGetInput falls back to and that the filter below excludes.
                emotions.Add(new VoiceOption
                {
                    Content = ResourceStrings.aac(-1623189430),
                    Tag = ResourceStrings.aac(-1623189397)
                });
                
                // Pairs the two lists by index and stops at the shorter one. For example, 5
                // Chinese names and 4 English keys give 4 options, and the fifth name is dropped.
                int count = global::System.Math.Min(voice.emotion_ch.Count, voice.emotion_en.Count);
                for (int i = 0; i < count; ++i)
                {
                    string emotionName = voice.emotion_ch[i].Trim();
                    string emotionKey = voice.emotion_en[i].Trim();
                    // Skips blank keys and keys that match the default tag in lower case, so the
                    // default option never appears twice.
                    if (!global::System.String.IsNullOrEmpty(emotionKey) && emotionKey.ToLower() != ResourceStrings.aac(-1623189397))
                    {
                        emotions.Add(new VoiceOption
                        {
                            Content = emotionName + ResourceStrings.aac(-1623189445) + emotionKey + ResourceStrings.aac(-1623189454),
                            Tag = emotionKey
                        });
                    }
                }
                
                // The indexer overwrites rather than throws, so a repeated voice_type keeps only
                // the emotions of its last occurrence.
                this.emotionOptions[voice.voice_type] = emotions;
            }
            
            this.VoiceCombo.ItemsSource = voices;
            if (voices.Count > 0)
            {
                // Setting the index raises SelectionChanged after emotionOptions has been
                // assigned, which fills EmotionCombo. With no voices, both lists stay empty.
                this.VoiceCombo.SelectedIndex = 0;
            }
        }
        
        private void VoiceCombo_SelectionChanged(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Guards against selection events that arrive before LoadVoices has built the map, or
            // while nothing is selected.
            if (this.VoiceCombo.SelectedValue == null || this.emotionOptions == null)
            {
                return;
            }
            
            string voiceType = this.VoiceCombo.SelectedValue.ToString();
            global::System.Collections.Generic.List<VoiceOption> emotions;
            // The lookup only succeeds when the selected value's string matches a voice_type key
            // stored during loading. Otherwise the emotion list is left unchanged.
            if (this.emotionOptions.TryGetValue(voiceType, out emotions))
            {
                this.EmotionCombo.ItemsSource = emotions;
                // Index 0 is always the default emotion, because each list begins with it.
                this.EmotionCombo.SelectedIndex = 0;
            }
        }
        
        private async void PlayButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
        {
            string text;
            string voiceType;
            string emotion;
            
            // Validation runs before SetBusy, so invalid input never locks the controls.
            if (!this.TryGetInput(out text, out voiceType, out emotion))
            {
                return;
            }
            
            this.SetBusy(true, ResourceStrings.aac(-1623189165));
            try
            {
                byte[] audio = await this.SynthesizeAsync(text, voiceType, emotion);

                // 播放新音频前，停止并回收可能正在播放的旧音频文件
                this.mediaPlayer.Stop();
                // Close releases the old file so the delete that follows can succeed. If the file
                // is still in use, the delete fails silently.
                this.mediaPlayer.Close();
                this.DeleteTempFile();

                // 生成临时文件
                this.tempAudioPath = global::System.IO.Path.Combine(global::System.IO.Path.GetTempPath(), ResourceStrings.aac(-1623189124) + global::System.Guid.NewGuid().ToString(ResourceStrings.aac(-1623132976)) + ResourceStrings.aac(-1623187713));
                await global::System.IO.File.WriteAllBytesAsync(this.tempAudioPath, audio);
                
                // 播放音频
                this.mediaPlayer.Open(new global::System.Uri(this.tempAudioPath));
                this.mediaPlayer.Play();
                // This status stays until MediaEnded replaces it, or until a later action does.
                this.SetStatus(ResourceStrings.aac(-1623189119), global::System.Windows.Media.Brushes.DarkGreen);
            }
            catch (global::System.Exception ex)
            {
                this.SetStatus(ResourceStrings.aac(-1623189076) + ex.Message, global::System.Windows.Media.Brushes.Red);
            }
            finally
            {
                // Passing false only re-enables the controls. The message is ignored, so the
                // success or error status set above remains.
                this.SetBusy(false, string.Empty);
            }
        }
        
        private async void SaveButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
        {
            string text;
            string voiceType;
            string emotion;
            
            if (!this.TryGetInput(out text, out voiceType, out emotion))
            {
                return;
            }
            
            global::Microsoft.Win32.SaveFileDialog dialog = new global::Microsoft.Win32.SaveFileDialog();
            dialog.Filter = ResourceStrings.aac(-1623187788);
            dialog.FileName = ResourceStrings.aac(-1623187735) + global::System.DateTime.Now.ToString(ResourceStrings.aac(-1623165327)) + ResourceStrings.aac(-1623187713);
            global::Microsoft.Win32.SaveFileDialog saveDialog = dialog;
            // ShowDialog returns a nullable bool, and both null and false count as cancel. The
            // method then returns before any request is made.
            if (!saveDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            
            this.SetBusy(true, ResourceStrings.aac(-1623187724));
            try
            {
                // Each save sends a new synthesis request rather than reusing audio that was
                // already played.
                byte[] audio = await this.SynthesizeAsync(text, voiceType, emotion);
                await global::System.IO.File.WriteAllBytesAsync(saveDialog.FileName, audio);
                this.SetStatus(ResourceStrings.aac(-1623189201) + global::System.IO.Path.GetFileName(saveDialog.FileName), global::System.Windows.Media.Brushes.Green);
            }
            catch (global::System.Exception ex)
            {
                this.SetStatus(ResourceStrings.aac(-1623189176) + ex.Message, global::System.Windows.Media.Brushes.Red);
            }
            finally
            {
                this.SetBusy(false, string.Empty);
            }
        }
        
        /// <summary>
        /// 调用豆包 TTS API 获取音频数据
        /// </summary>
        private async global::System.Threading.Tasks.Task<byte[]> SynthesizeAsync(string text, string voiceType, string emotion)
        {
            // The anonymous object's property names become the JSON keys as written. Speed, pitch
            // and loudness are always sent as 1.0.
            global::System.Net.Http.StringContent content = new global::System.Net.Http.StringContent(
                global::System.Text.Json.JsonSerializer.Serialize(new {
                    app = new {
                        appid = ResourceStrings.aac(-1623187510),
                        token = ResourceStrings.aac(-1623187495),
                        cluster = ResourceStrings.aac(-1623187470)
                    },
                    user = new {
                        uid = ResourceStrings.aac(-1623187968) + global::System.Guid.NewGuid().ToString(ResourceStrings.aac(-1623132976)).Substring(0, 8)
                    },
                    audio = new {
                        voice_type = voiceType,
                        encoding = ResourceStrings.aac(-1623187939),
                        emotion = emotion,
                        speed_ratio = 1.0,
                        pitch_ratio = 1.0,
                        loudness_ratio = 1.0
                    },
                    request = new {
                        reqid = global::System.Guid.NewGuid().ToString(),
                        text = text,
                        operation = ResourceStrings.aac(-1623187925),
                        extra_param = ResourceStrings.aac(-1623187929)
                    }
                }),
                global::System.Text.Encoding.UTF8,
                ResourceStrings.aac(-1623186956));
                
            global::System.Net.Http.HttpResponseMessage response = await VoicePreviewWindow.httpClient.PostAsync(ResourceStrings.aac(-1623187917), content);
            // A non-success HTTP status throws here before the body is read. The calling handler
            // catches it and shows the message in red.
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();
            using (global::System.Text.Json.JsonDocument document = global::System.Text.Json.JsonDocument.Parse(json, default))
            {
                global::System.Text.Json.JsonElement root = document.RootElement;
                // Success requires a code property equal to 3000. GetInt32 throws if the property
                // is present but not an integer.
                if (root.TryGetProperty(ResourceStrings.aac(-1623187871), out global::System.Text.Json.JsonElement code) && code.GetInt32() == 3000)
                {
                    root = document.RootElement;
                    // GetProperty throws if the audio property is missing from an otherwise
                    // successful reply.
                    root = root.GetProperty(ResourceStrings.aac(-1623187842));
                    
                    // The audio arrives as a base64 string. Invalid base64 makes FromBase64String
                    // throw a FormatException.
                    byte[] audio = global::System.Convert.FromBase64String(root.GetString());
                    return audio;
                }
                else
                {
                    root = document.RootElement;
                    // Uses a fallback text when the reply has no message property.
                    string message = root.TryGetProperty(ResourceStrings.aac(-1623187829), out global::System.Text.Json.JsonElement messageElement) ? messageElement.GetString() : ResourceStrings.aac(-1623187835);
                    // The thrown message combines the service code and its message. The caller
                    // prefixes it and shows it in the status bar.
                    throw new global::System.Exception(ResourceStrings.aac(-1623187818) + code.GetInt32() + ResourceStrings.aac(-1623187777) + message);
                }
            }
        }
        
        /// <summary>
        /// Resets the status once the current clip has finished playing.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, global::System.EventArgs e)
        {
            this.SetStatus(ResourceStrings.aac(-1623189403), global::System.Windows.Media.Brushes.Gray);
        }
        
        private bool TryGetInput(out string text, out string voiceType, out string emotion)
        {
            // Trimming means text made only of whitespace counts as empty and is rejected.
            text = this.TextInput.Text.Trim();
            // An empty voiceType is still accepted; only empty text stops the request.
            voiceType = this.VoiceCombo.SelectedValue?.ToString() ?? string.Empty;
            // With no emotion selected, this falls back to the same default tag that heads every
            // emotion list.
            emotion = this.EmotionCombo.SelectedValue?.ToString() ?? ResourceStrings.aac(-1623189397);
            
            if (global::System.String.IsNullOrEmpty(text))
            {
                global::ObsaRix.Utils.DarkMessageBox.Show(ResourceStrings.aac(-1623189368), ResourceStrings.aac(-1623130117), global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Exclamation, global::System.Windows.MessageBoxResult.None);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Disabling both buttons prevents a second request from starting while one is awaited. The
        /// status changes only when entering the busy state.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            this.PlayButton.IsEnabled = !busy;
            this.SaveButton.IsEnabled = !busy;
            this.TextInput.IsReadOnly = busy;
            if (busy)
            {
                this.SetStatus(message, global::System.Windows.Media.Brushes.DarkBlue);
            }
        }
        
        private void SetStatus(string message, global::System.Windows.Media.Brush brush)
        {
            this.StatusText.Text = message;
            this.StatusText.Foreground = brush;
        }
        
        private void DeleteTempFile()
        {
            // Before any playback the path is string.Empty, for which File.Exists returns false,
            // so nothing is deleted.
            if (global::System.IO.File.Exists(this.tempAudioPath))
            {
                try
                {
                    global::System.IO.File.Delete(this.tempAudioPath);
                }
                catch { } // 忽略文件被占用的异常，交给系统清理
            }
        }
        
        /// <summary>
        /// 窗口关闭时停止播放并清理临时文件
        /// </summary>
        private void Window_Closed(object sender, global::System.EventArgs e)
        {
            // Uses the same order as playback: stop, then close to release the file, then delete
            // it.
            this.mediaPlayer.Stop();
            this.mediaPlayer.Close();
            this.DeleteTempFile();
        }
    }
}
