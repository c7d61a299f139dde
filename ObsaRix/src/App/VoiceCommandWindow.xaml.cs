/*
 * Captures 16 kHz mono 16-bit microphone audio with NAudio and streams it into a Vosk recognizer.
 * Partial text is shown live, and a rolling peak-level waveform is drawn beside it. Each non-blank
 * final result is looked up as a keyword through VoiceScriptsDAL and appended to the list, with
 * bind or unbind buttons shown by who owns the word. Audio callbacks recognize under _syncRoot and
 * update the UI through Dispatcher.BeginInvoke. A session counter, _isRecording and _isClosing
 * make stale callbacks drop out.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;         // 可视化需要
using System.Windows.Media.Effects; // 可视化需要
using Vosk;
using ObsaRix.Utils;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using ColorBlend = System.Drawing.Drawing2D.ColorBlend;

namespace App
{
    public sealed partial class VoiceKeywordWindow : Window
    {
        // --- 可视化 ---
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Normalized peak levels in 0..1, oldest first, capped at 200 by PushLevel. It is only
        /// touched from UI-thread code: PushLevel, RedrawWave, and the Clear calls in
        /// StartRecording and StopRecording.
        /// </summary>
        private Queue<double> _levels = new Queue<double>();
        // ---

        // --- 日志 ---
        private string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623094165));
        // ---
        public ObservableCollection<KeywordItem> GetKeywordItems()
        {
            return this._keywordItems;
        }

        public void SetKeywordItems(ObservableCollection<KeywordItem> value)
        {
            this._keywordItems = value;
        }

        /// <summary>
        /// Backing collection for KeywordList, holding both the keywords already bound to this
        /// script and the items appended from recognition. SetKeywordItems replaces only this
        /// field; ItemsSource keeps the instance it received in the constructor.
        /// </summary>
        private ObservableCollection<KeywordItem> _keywordItems = new ObservableCollection<KeywordItem>();

        /// <summary>
        /// Adds one item per row the DAL returns for _scriptId, with Unbind shown and Bind hidden
        /// because these rows are already bound. It appends without clearing, so each call adds the
        /// rows again.
        /// </summary>
        private void LoadBoundKeywords()
        {
            // 从 SQLite 加载该剧本已绑定的关键词列表到 ListBox（含“绑定/解绑”）
            foreach (var item in this._voiceScriptsDal.GetList(this._scriptId))
            {
                this.GetKeywordItems().Add(new KeywordItem
                {
                    DisplayText = ResourceStrings.aac(-1623094088) + item.vs_kw,
                    Keyword = item.vs_kw,
                    BindVisibility = Visibility.Collapsed,
                    UnbindVisibility = Visibility.Visible
                });
            }
        }

        public VoiceKeywordWindow(int scriptId, string scriptTitle)
        {
            InitializeComponent();
            // 绑定列表
            KeywordList.ItemsSource = this.GetKeywordItems();

            this._scriptId = scriptId;
            this._scriptTitle = scriptTitle;
            this.Title = ResourceStrings.aac(-1623094148) + _scriptTitle + ResourceStrings.aac(-1623094101);

            // 剧本数据库固定路径（与 DarkMenu 保持一致）
            var pathDataBaseFankePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623130445), ResourceStrings.aac(-1623132927));
            // The DAL is built on this helper, and both must exist before LoadBoundKeywords
            // queries them.
            this._dataHelper = new DataHelper20251029(pathDataBaseFankePath);
            this._voiceScriptsDal = new VoiceScriptsDAL(this._dataHelper);

            // 初始化关键词展示列表
            LoadBoundKeywords();


            // 初始化识别器与日志
            InitRecognizer();

            // 页面加载完成后再启动音频采集，避免构造阶段耗时导致的白屏/卡顿
            this.Loaded += Window_Loaded;
        }

        // ================= Vosk 初始化（保持原有逻辑） =================
        private void InitRecognizer()
        {
            // If anything here throws, _recognizer stays null, so Window_Loaded and StartRecording
            // skip recording. The error is logged and shown rather than rethrown, so the window
            // still opens.
            try
            {
                StatusText.Text = ResourceStrings.aac(-1623094073);
                Vosk.Vosk.SetLogLevel(-1);
                string modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623169672), ResourceStrings.aac(-1623169676));
                this._model = new Vosk.Model(modelPath);
                // This 16000 Hz rate must match the WaveFormat set in StartRecording, since Vosk
                // interprets every buffer at this rate.
                this._recognizer = new VoskRecognizer(this._model, 16000.0f);
                StatusText.Text = ResourceStrings.aac(-1623094042);
            }
            catch (Exception ex)
            {
                StatusText.Text = ResourceStrings.aac(-1623093479);
                LogUtils.LogError(ResourceStrings.aac(-1623093454), ex);
                DarkMessageBox.Show(ResourceStrings.aac(-1623093413) + ex.Message, ResourceStrings.aac(-1623130117));
            }
        }

        // ================= 启停录音逻辑 =================
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRecording)
            {
                StartRecording();
            }
            else
            {
                StopRecording();
            }
        }

        // 启动录音
        private void StartRecording()
        {
            // Rejects a double start, a start while the window is closing, and a start after the
            // model failed to load.
            if (_isRecording || this._isClosing || this._recognizer is null)
            {
                return;
            }
            try
            {
                // Bumping the session makes any callback still pending from an earlier capture
                // compare unequal and drop out.
                this._session++;
                _levels.Clear();
                RedrawWave();
                this._waveIn = new WaveInEvent();
                // The two-argument WaveFormat gives 16-bit PCM, the sample layout that both
                // GetPeakLevel and Vosk read.
                this._waveIn.WaveFormat = new WaveFormat(16000, 1);
                this._waveIn.DataAvailable += WaveIn_DataAvailable;
                this._waveIn.RecordingStopped += WaveIn_RecordingStopped;
                // The flag is set before the device starts, so the first DataAvailable callback is
                // not rejected by the _isRecording check.
                this._isRecording = true;
                this._waveIn.StartRecording();
                this.ToggleButton.Content = ResourceStrings.aac(-1623093394);
                StatusText.Text = ResourceStrings.aac(-1623093377);
            }
            catch (Exception ex)
            {
                // StopRecording resets the flag, detaches and disposes the partly started device,
                // and restores the button. The status text it sets is then overwritten with the
                // error message.
                StopRecording();
                LogUtils.LogError(ResourceStrings.aac(-1623093358), ex);
                StatusText.Text = ResourceStrings.aac(-1623093319) + ex.Message;
            }
        }

        // 恢复显示“开始录音之前”的状态
        // 说明：
        // 1) 停止采集（复用原有的停止录音逻辑）
        // 2) 清空识别到的文本与可视化的数据
        private void StopRecording()
        {
            // 标记采集停止
            this._isRecording = false;
            // 避免后续回调继续生效
            this._session++;
            // Taking a local copy and clearing the field first means any DataAvailable already
            // running sees sender != _waveIn and returns.
            var waveIn = this._waveIn;
            this._waveIn = null;
            if (waveIn != null)
            {
                // Handlers are detached before stopping, so stop notifications and late buffers
                // from this device no longer reach the window.
                waveIn.DataAvailable -= WaveIn_DataAvailable;
                waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                try
                {
                    waveIn.StopRecording();
                }
                catch (Exception ex)
                {
                    LogUtils.LogError(ResourceStrings.aac(-1623093308), ex);
                }
                finally
                {
                    // Dispose runs even when StopRecording threw, and each failure is logged
                    // separately.
                    try
                    {
                        waveIn.Dispose();
                    }
                    catch (Exception disposeException)
                    {
                        LogUtils.LogError(ResourceStrings.aac(-1623093277), disposeException);
                    }
                }
            }

            // 按钮与提示恢复为“开始收音/点击开始语音识别”
            this.ToggleButton.Content = ResourceStrings.aac(-1623093746);
            StatusText.Text = ResourceStrings.aac(-1623093729);
            // Clearing the text and the levels returns the view to its pre-recording look, and
            // RedrawWave on an empty queue draws the flat centre line.
            RecognizedText.Text = string.Empty;
            //可视化归零/清理;
            _levels.Clear();
            RedrawWave();
        }

        // 录音状态变化（可扩展日志等）
        private void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // Nothing is queued while the window is closing or the dispatcher is shutting down.
            // The queued action only repeats those checks and returns, so this handler changes no
            // state.
            if (this._isClosing || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this._isClosing == true)
                {
                    return;
                }
                if (Dispatcher.HasShutdownStarted)
                {
                    return;
                }
            }));
        }

        // ================= 采集回调：实时识别（优先 Partial；Final 校验） =================
        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // The session is read before any check, so a stop that happens while this buffer waits
            // for the lock is detected inside it.
            var session = this._session;
            if (!_isRecording || sender != _waveIn)
            {
                return;
            }

            // The peak is computed outside the lock because it reads only this callback's own
            // buffer.
            var amplitude = GetPeakLevel(e.Buffer, e.BytesRecorded);
            var isFinal = false;
            var partial = string.Empty;
            var final = string.Empty;
            lock (_syncRoot)
            {
                // Rechecked under the lock because Window_Closing disposes and nulls the
                // recognizer while holding the same lock.
                if (this._recognizer is null || !_isRecording || session != this._session)
                {
                    return;
                }

                // AcceptWaveform returns true when Vosk closes an utterance; then the full result
                // is read, otherwise only the running partial.
                isFinal = this._recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded);
                if (isFinal)
                {
                    final = this.ParseJsonField(this._recognizer.Result(), ResourceStrings.aac(-1623093722));
                }
                else
                {
                    partial = this.ParseJsonField(this._recognizer.PartialResult(), ResourceStrings.aac(-1623093709));
                }
            }

            // Controls and _levels are touched only on the dispatcher thread. On a final result,
            // partial stays empty, so the preview text is cleared as the final text is appended.
            Dispatcher.BeginInvoke(new Action(() => {
                if (this._isClosing == true)
                {
                    return;
                }
                PushLevel(amplitude);      // 电平折线
                RedrawWave();
                RecognizedText.Text = partial;  // 预测文本（灰）
                // Only non-blank final results become list items; partial-only callbacks stop
                // after refreshing the level trace and the preview.
                if (!isFinal || string.IsNullOrWhiteSpace(final))
                {
                    return;
                }
                AppendRecognized(final);          // 写最终文本
            }));
        }

        // ================= 工具：解析 Vosk JSON =================
        private string ParseJsonField(string json, string field)
        {
            // Returns empty for malformed JSON or a missing field, and null when the field holds a
            // JSON null. Otherwise every occurrence of one resource string is stripped from the
            // value.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var el = doc.RootElement;
                if (el.TryGetProperty(field, out var v))
                    return v.GetString()?.Replace(ResourceStrings.aac(-1623093864), string.Empty);
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        // ================= 追加：语音命中 → 强匹配剧本关键词 → 追加识别项 =================
        private void AppendRecognized(string recognizedText)
        {
            // 生成时间前缀
            var ts = DateTime.Now.ToString(ResourceStrings.aac(-1623133616));

            // 精确匹配关键词表（跨所有剧本）
            VoiceScriptsModel found = this._voiceScriptsDal.GetModelByKeyword(recognizedText);

            // The lookup gives three cases: no row means the word is unbound, or a row belongs to
            // this script, or it belongs to another. Example: with _scriptId 3, a row with
            // vs_script_id 7 gives otherScript. The left text then gets 7 appended, and both
            // buttons stay hidden.
            bool sameScript = (found != null && found.vs_script_id == this._scriptId);
            bool otherScript = (found != null && found.vs_script_id != this._scriptId);

            // 左列：时间 + 关键词
            var leftText = ResourceStrings.aac(-1623133608) + ts + ResourceStrings.aac(-1623134184) + recognizedText;
            if (otherScript)
            {
                leftText += ResourceStrings.aac(-1623093683) + found.vs_script_id + ResourceStrings.aac(-1623189454);
            }

            // 右列按钮显示策略
            Visibility itemBindVisibility;
            Visibility itemUnbindVisibility;
            if (found == null)
            {
                // 关键词不在数据库中：显示“绑定”，隐藏“解绑”
                itemBindVisibility = Visibility.Visible;
                itemUnbindVisibility = Visibility.Collapsed;
            }
            else
            {
                // 关键词存在（同一剧本或其它剧本）
                // 仅当属于【当前剧本】时显示“解绑”；绑定按钮隐藏
                itemBindVisibility = Visibility.Collapsed;
                itemUnbindVisibility = sameScript ? Visibility.Visible : Visibility.Collapsed;
            }

            // 追加到 ListBox（显示在左侧）
            var model = new KeywordItem
            {
                DisplayText = leftText,
                Keyword = recognizedText,

                BindVisibility = itemBindVisibility,
                UnbindVisibility = itemUnbindVisibility
            };

            // 添加到集合（ObservableCollection<KeywordItem>）
            this.GetKeywordItems().Add(model);
            // 自动滚动到底部
            KeywordList.ScrollIntoView(model);
            // 同步写入日志
            try
            {
                // Each appended item is also written as one line to the log file beside the
                // executable. Any write exception is swallowed, so logging cannot break the
                // recognition path.
                System.IO.File.AppendAllText(_logFilePath, model.DisplayText + Environment.NewLine);
            }
            catch { /* 忽略日志写入失败 */ }
        }

        // ================= 绑定 / 解绑 按钮事件 =================
        // 绑定：把该关键词绑定到 当前剧本
        // 使用复合键：同一个词只能绑定给一个剧本
        private void BindButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the row's KeywordItem; clicks from any other
            // sender are ignored.
            if (sender is Button { DataContext: KeywordItem item })
            {
                // 先写库
                var modelAdd = new VoiceScriptsModel()
                {
                    vs_kw = item.Keyword,
                    vs_script_id = _scriptId
                };
                // The row switches to Unbind only when the insert reports at least one affected
                // row. With zero rows, nothing changes and no message appears.
                int rowsaffected = this._voiceScriptsDal.Insert(modelAdd);
                if (rowsaffected > 0)
                {
                    item.BindVisibility = Visibility.Collapsed; // 隐藏“绑定”
                    item.UnbindVisibility = Visibility.Visible; // 显示“解绑”
                    DarkMessageBox.Show(ResourceStrings.aac(-1623093664) + _scriptTitle + ResourceStrings.aac(-1623093623),
                        ResourceStrings.aac(-1623130117));
                }

            }
        }

        // 解绑：从当前剧本移除该关键词
        private void UnbindButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: KeywordItem item })
            {
                // 写库后再切换 UI
                int rowsaffected = this._voiceScriptsDal.DelByKeyword(item.Keyword);
                // DelByKeyword receives only the keyword, not _scriptId. The buttons flip back to
                // Bind only when at least one row was deleted.
                if (rowsaffected > 0)
                {
                    item.BindVisibility = Visibility.Visible;   // 重新显示“绑定”
                    item.UnbindVisibility = Visibility.Collapsed; // 隐藏“解绑”
                }
            }
        }

        /// <summary>
        /// Returns the largest absolute 16-bit sample, reading byte pairs in machine byte order; a
        /// trailing odd byte is skipped and an empty buffer gives 0. Casting to int before Math.Abs
        /// turns -32768 into 32768, whereas Math.Abs on a short would throw.
        /// </summary>
        private static double GetPeakLevel(byte[] buffer, int bytesRecorded)
        {
            double current = 0;
            int bytes = Math.Min(bytesRecorded, buffer.Length);
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                int sample = Math.Abs((int)BitConverter.ToInt16(buffer, i));
                current = Math.Max(current, sample);
            }
            return current;
        }

        private void PushLevel(double peak)
        {
            // Example: a peak of 16384 gives 0.5 and 32768 gives 1.0; the clamp keeps every value
            // within 0..1.
            double level = Math.Clamp(peak / 32768.0, 0, 1);
            _levels.Enqueue(level);
            // Keeps the newest 200 levels, which matches the 199 horizontal steps laid out in
            // RedrawWave.
            if (_levels.Count > 200) _levels.Dequeue();
        }

        /// <summary>
        /// Rebuilds the whole polyline from _levels on every call, using the current ActualWidth
        /// and ActualHeight, so it must run on the UI thread.
        /// </summary>
        private void RedrawWave()
        {
            // 关键：等比例映射
            var pts = new PointCollection();

            // 左右各留一点内边距，避免贴边
            double strokeHalf = WavePolyline.StrokeThickness / 2.0;

            double W = WaveCanvas.ActualWidth;
            double H = WaveCanvas.ActualHeight;
            // Before layout, or on a collapsed canvas, the sizes can be zero. An empty point list
            // is then assigned instead of drawing with negative spans.
            if (W <= strokeHalf * 2 || H <= strokeHalf * 2)
            {
                WavePolyline.Points = pts;
                return;
            }

            double contentW = W - strokeHalf * 2; // 留边后的有效宽度
            // Example: a width of 402 with stroke 2 gives strokeHalf 1, contentW 400 and stepX
            // about 2.01. With fewer than 200 levels, the trace covers only the left part of the
            // canvas.
            double stepX = contentW / 199.0;      // 200点 → 199段水平间隔
            double x = strokeHalf;
            double cy = H / 2.0;                  // 垂直中线
            double ampMax = cy - strokeHalf;      // 最大半幅（不超出画布）

            // 没有数据：画一条水平中线作为占位
            if (_levels.Count == 0)
            {
                pts.Add(new System.Windows.Point(strokeHalf, cy));
                pts.Add(new System.Windows.Point(W - strokeHalf, cy));
            }
            else
            {
                // 入队时已经对样本做了 /32768 的归一化，这里直接视为 0..1 的幅度值
                foreach (var value in _levels)
                {
                    // Each level adds two points at the same x, one above and one below the
                    // centre, so the polyline zigzags into vertical bars. Example: H 100 with
                    // stroke 2 gives cy 50 and ampMax 49, and level 0.5 yields y 25.5 and 74.5.
                    double half = value * ampMax;         // 半幅（0..ampMax）
                    pts.Add(new System.Windows.Point(x, cy - half)); // 上边 y 减
                    pts.Add(new System.Windows.Point(x, cy + half)); // 下边 y 加
                    x += stepX;
                }
            }

            WavePolyline.Points = pts;
        }

        /// <summary>
        /// ActualWidth and ActualHeight have changed, so the point spacing and amplitude scale are
        /// recomputed.
        /// </summary>
        private void WaveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 尺寸变化时重绘一次，配合上方的等比例映射
            RedrawWave();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Recording starts only if InitRecognizer succeeded, and only once the window has
            // loaded.
            if (this._recognizer is not null)
            {
                StartRecording();
            }
        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set first, so UI callbacks already queued return without touching controls.
            this._isClosing = true;
            StopRecording();
            // Disposal happens under the lock, so a callback inside AcceptWaveform finishes before
            // the recognizer is freed. The recognizer goes before the model, and nulling both
            // makes later callbacks stop at the null check.
            lock (_syncRoot)
            {
                this._recognizer?.Dispose();
                this._recognizer = null;
                this._model?.Dispose();
                this._model = null;
            }
        }
        
        private Vosk.Model _model;
        private VoskRecognizer _recognizer;
        /// <summary>
        /// These flags are read on the audio capture thread and written on the UI thread, which is
        /// why they are volatile.
        /// </summary>
        private volatile bool _isClosing;
        private volatile int _session;
        private volatile bool _isRecording;
        private NAudio.Wave.WaveInEvent _waveIn;
        
        private int _scriptId;
        private DataHelper20251029 _dataHelper;
        private VoiceScriptsDAL _voiceScriptsDal;
        private string _scriptTitle;
    }
}
