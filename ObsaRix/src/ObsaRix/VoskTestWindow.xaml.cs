/*
 * Captures microphone audio as 16 kHz mono, feeds it to a Vosk speech model, draws a rolling
 * amplitude waveform, and lets the user bind recognized phrases as keywords to the script id the
 * window was opened with. The constructor loads this script's existing bindings, builds the model
 * and recognizer, and starts recording on Loaded only if the recognizer was created. Each audio
 * buffer arrives on NAudio's capture thread, where peak amplitude and recognition run under
 * _voskLock before the results are posted to the UI thread. Closing stops capture, then disposes
 * the recognizer and model under the same lock.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Vosk;
using CalteTra.DAL;
using CalteTra.Model;

namespace ObsaRix
{
    

    public partial class VoskTestWindow : Window
    {
        /// <summary>
        /// Created anew by each StartRecording and set back to null by StopRecording.
        /// </summary>
        private WaveInEvent? _waveIn;
        private Model? _model;
        private VoskRecognizer? _recognizer;
        /// <summary>
        /// Set after capture starts and cleared on stop; the capture callback checks it first so
        /// late buffers are ignored.
        /// </summary>
        private bool _isRecording = false;

        /// <summary>
        /// One point is added per audio buffer, so with NAudio's default 100 ms buffers the line
        /// spans about 20 seconds.
        /// </summary>
        private const int MAX_POINTS = 200;
        /// <summary>
        /// Only touched on the UI thread: filled from the dispatched callback and cleared in
        /// StopRecording.
        /// </summary>
        private Queue<double> _waveformQueue = new Queue<double>();

        /// <summary>
        /// Every recognized sentence is appended here as one line, next to the executable.
        /// </summary>
        private string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RecognizeLog.txt");

        /// <summary>
        /// Bind and unbind flip visibility on existing items rather than adding or removing rows.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<VoiceLogItem> LogItems { get; set; }
            = new System.Collections.ObjectModel.ObservableCollection<VoiceLogItem>();

        // 并发锁，防止 WaveIn_DataAvailable 和 Closing 同时操作 _recognizer 导致 C++ 崩溃
        private readonly object _voskLock = new object();

        /// <summary>
        /// The database sits at Website\ObsaRix.db under the application base directory.
        /// </summary>
        private CalteTra.DAL.DataHelper20251029 _dataHelper;
        private CalteTra.DAL.VoiceScriptsDAL _voiceScriptsDAL;
        /// <summary>
        /// Decides which rows get an unbind button and is stored with every new binding.
        /// </summary>
        private int _currentScriptId;
        private string _currentScriptName;

        /// <summary>
        /// 带参构造函数，接收外部传参
        /// </summary>
        /// <param name="targetScriptId">目标任务ID</param>
        /// <param name="targetScriptName">目标任务名称</param>
        public VoskTestWindow(int targetScriptId, string targetScriptName)
        {
            InitializeComponent();
            // Bound before LoadExistingBindings runs so the existing bindings appear at once.
            LstLogs.ItemsSource = LogItems;

            // 接收并保存传入的参数
            this._currentScriptId = targetScriptId;
            this._currentScriptName = targetScriptName;

            // 更新窗口标题，给用户明确的上下文提示
            this.Title = $"语音指令配置中心 - 正在为任务【{_currentScriptName}】配置唤醒词";

            string sqliteDbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website", "ObsaRix.db");

            this._dataHelper = new CalteTra.DAL.DataHelper20251029(sqliteDbPath);
            this._voiceScriptsDAL = new CalteTra.DAL.VoiceScriptsDAL(this._dataHelper);

            // 加载绑定记录
            LoadExistingBindings();

            // If loading fails, _recognizer stays null and only a message box appears; the Loaded
            // handler then skips recording, and any buffers captured later return at the null
            // check.
            InitVoskEngine();

            this.Loaded += (s, e) => {
                if (_recognizer != null)
                {
                    StartRecording();
                }
            };
        }

        /// <summary>
        /// 加载已存在的绑定列表
        /// </summary>
        private void LoadExistingBindings()
        {
            // Only this script's bindings are listed, each with unbind shown and bind hidden.
            var list = _voiceScriptsDAL.GetList(this._currentScriptId);
            foreach (var item in list)
            {
                LogItems.Add(new VoiceLogItem
                {
                    DisplayText = $"[已绑定本任务] {item.vs_kw}",
                    Keyword = item.vs_kw,
                    BindVisibility = Visibility.Collapsed,
                    UnbindVisibility = Visibility.Visible
                });
            }
        }

        private void InitVoskEngine()
        {
            try
            {
                TxtStatus.Text = "状态: 正在加载引擎...";
                // A negative level silences Vosk's own log output.
                Vosk.Vosk.SetLogLevel(-1);
                string modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model", "vosk-cn");

                _model = new Model(modelPath);
                // The 16000 rate must match the WaveFormat used in StartRecording, or recognition
                // receives audio at the wrong speed.
                _recognizer = new VoskRecognizer(_model, 16000.0f);
                TxtStatus.Text = "状态: 引擎就绪，请说话...";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始化失败: {ex.Message}");
            }
        }

        private void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRecording) StartRecording();
            else StopRecording();
        }

        private void StartRecording()
        {
            // WaveFormat(16000, 1) gives 16-bit mono samples, matching the recognizer rate and the
            // 2-byte stride of the amplitude loop.
            _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(16000, 1) };
            _waveIn.DataAvailable += WaveIn_DataAvailable;
            // From here DataAvailable fires on NAudio's own thread, not the UI thread.
            _waveIn.StartRecording();
            _isRecording = true;
            BtnToggle.Content = "停止录音";
        }

        private void StopRecording()
        {
            if (_waveIn != null)
            {
                _waveIn.StopRecording();
                _waveIn.DataAvailable -= WaveIn_DataAvailable;
                _waveIn.Dispose();
                _waveIn = null;
            }
            _isRecording = false;
            BtnToggle.Content = "开始录音";
            // Clearing and redrawing leaves an empty line while recording is off.
            _waveformQueue.Clear();
            DrawWaveform();
        }

        private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            if (!_isRecording) return;
            double maxAmplitude = 0;
            // Walks 16-bit little-endian samples and reads only BytesRecorded, since the rest of
            // the buffer is stale.
            for (int i = 0; i < e.BytesRecorded; i += 2)
            {
                short sample = BitConverter.ToInt16(e.Buffer, i);
                // Widening to int first matters because Math.Abs(short.MinValue) throws; -32768
                // becomes 32768 here.
                int absSample = Math.Abs((int)sample);
                if (absSample > maxAmplitude) maxAmplitude = absSample;
            }

            bool isSentenceComplete = false;
            string partialText = string.Empty;
            string finalText = string.Empty;

            // 在本地后台读取阶段完全闭锁操作 _recognizer，防止读取期间被另一边析构为空指针
            lock (_voskLock)
            {
                // Once Closing has disposed the recognizer, buffers return here before anything is
                // posted to the UI.
                if (_recognizer == null) return;

                // True means Vosk judged an utterance ended, and Result returns its final text;
                // otherwise PartialResult returns the hypothesis so far.
                isSentenceComplete = _recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded);
                if (isSentenceComplete)
                {
                    finalText = ParseVoskJson(_recognizer.Result(), "text");
                }
                else
                {
                    partialText = ParseVoskJson(_recognizer.PartialResult(), "partial");
                }
            }

            // BeginInvoke queues the update without blocking the capture thread, and the closure
            // reads only locals computed above.
            Dispatcher.BeginInvoke(new Action(() => {
                UpdateWaveformQueue(maxAmplitude);
                DrawWaveform();

                if (isSentenceComplete)
                {
                    // An utterance that ends with no words adds no log row and leaves the live
                    // text as it was.
                    if (!string.IsNullOrWhiteSpace(finalText))
                    {
                        TxtRealTime.Text = "";
                        AddLogRecord(finalText);
                    }
                }
                else
                {
                    TxtRealTime.Text = partialText;
                }
            }));
        }

        /// <summary>
        /// Vosk returns JSON such as {"text": "你 好"}; removing spaces turns its space-separated
        /// Chinese words into "你好", and any parse error or missing key yields an empty string.
        /// </summary>
        private string? ParseVoskJson(string json, string key)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                return doc.RootElement.GetProperty(key).GetString()?.Replace(" ", "");
            }
            catch { return string.Empty; }
        }

        private void AddLogRecord(string text)
        {
            string currentTime = DateTime.Now.ToString("HH:mm:ss");
            // One lookup sets three states: unbound shows bind, bound to this script shows unbind,
            // and bound to another script shows neither button and names the owning id.
            var boundModel = _voiceScriptsDAL.GetModelByKeyword(text);
            bool isBoundToCurrent = boundModel != null && boundModel.vs_script_id == _currentScriptId;
            bool isBoundToOther = boundModel != null && boundModel.vs_script_id != _currentScriptId;

            string displayText = $"[{currentTime}] {text}";
            if (isBoundToOther)
            {
                displayText += $" (已占用：被绑定在任务ID {boundModel!.vs_script_id})";
            }

            var logItem = new VoiceLogItem
            {
                DisplayText = displayText,
                Keyword = text,
                BindVisibility = boundModel == null ? Visibility.Visible : Visibility.Collapsed,
                UnbindVisibility = isBoundToCurrent ? Visibility.Visible : Visibility.Collapsed
            };

            LogItems.Add(logItem);
            LstLogs.ScrollIntoView(logItem);

            // Write failures are ignored so a locked or read-only log file does not interrupt
            // recognition.
            try { System.IO.File.AppendAllText(_logFilePath, displayText + Environment.NewLine); } catch { }
        }

        private void BtnBindScript_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is VoiceLogItem item)
            {
                // 写入数据库本地持久化表，首发即绑定当前已知的任务ID
                var model = new VoiceScriptsModel
                {
                    vs_kw = item.Keyword,
                    vs_script_id = this._currentScriptId
                };

                // The buttons swap only when Insert reports at least one row; on zero nothing
                // changes and no message is shown.
                if (_voiceScriptsDAL.Insert(model) > 0)
                {
                    item.BindVisibility = Visibility.Collapsed;
                    item.UnbindVisibility = Visibility.Visible; // 刷新本地可见性状态
                    MessageBox.Show($"成功绑定至任务【{_currentScriptName}】！");
                }
            }
        }

        // 卸载被绑定本任务的词语
        private void BtnUnbindScript_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is VoiceLogItem item)
            {
                // 直接下达物理数据库删除指令
                if (_voiceScriptsDAL.DelByKeyword(item.Keyword) > 0)
                {
                    item.BindVisibility = Visibility.Visible;
                    item.UnbindVisibility = Visibility.Collapsed; // 刷新回未绑定状态
                }
            }
        }

        // ==========================================
        // 绘图部分
        // ==========================================
        private void UpdateWaveformQueue(double amplitude)
        {
            // Maps the peak onto 0 to 150 pixels: a peak of 16384 gives a height of 75.
            double normalizedHeight = (amplitude / 32768.0) * 150.0;
            _waveformQueue.Enqueue(normalizedHeight);
            // Keeps at most MAX_POINTS values by dropping the oldest one.
            if (_waveformQueue.Count > MAX_POINTS) _waveformQueue.Dequeue();
        }

        private void DrawWaveform()
        {
            PointCollection points = new PointCollection();
            // With a width of 400, each point takes 2 pixels; before layout ActualWidth is 0, so
            // every point lands at x = 0.
            double stepX = WaveformLine.ActualWidth / MAX_POINTS;
            double currentX = 0;
            double centerY = WaveformLine.ActualHeight / 2;

            foreach (var height in _waveformQueue)
            {
                // Two points at the same x draw a vertical stroke centered on the midline, and the
                // polyline joins consecutive strokes into a zigzag.
                points.Add(new System.Windows.Point(currentX, centerY - height / 2));
                points.Add(new System.Windows.Point(currentX, centerY + height / 2));
                currentX += stepX;
            }
            WaveformLine.Points = points;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {

            // Stopping capture first prevents new buffers; the lock then waits for any
            // AcceptWaveform call in progress to finish before disposal.
            StopRecording();

            // 关闭窗口时释放 Vosk 原生内存句柄
            lock (_voskLock)
            {
                // The recognizer is released before the model it was built from.
                _recognizer?.Dispose();
                _recognizer = null;

                _model?.Dispose();
                _model = null;
            }
        }
    }
}
