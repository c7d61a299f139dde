/*
 * Builds a small window in code that downloads one hard-coded magnet link with MonoTorrent into a
 * Downloads folder beside the executable. The start button creates the engine, adds the magnet and
 * starts it. A one-second dispatcher timer then copies progress, transfer rates, state and
 * connection count into the controls until the torrent reaches seeding. Closing is deferred: the
 * first close request is cancelled while the engine stops and is disposed, and a second, posted
 * close then lets the window go.
 */
using MonoTorrent;
using MonoTorrent.Client;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObsaRix
{
    public partial class TorrentDownloaderWindow : Window
    {
        /// <summary>
        /// Controls are created in CreateUI rather than in markup; the bar's 0–100 range takes the
        /// manager's percentage directly.
        /// </summary>
        private ProgressBar ProgressBy;
        private TextBlock StatusTxt;
        private TextBlock SpeedTxt;
        private Button StartBtn;
        private ClientEngine _engine;
        /// <summary>
        /// Null until AddAsync returns, which is why UpdateUI checks it before reading anything.
        /// </summary>
        private TorrentManager _manager;
        /// <summary>
        /// Created in the constructor but started only after the torrent has started; it is stopped
        /// on seeding or on close.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Set on the first deferred close, so further close requests during StopAllAsync are only
        /// cancelled and do not stop the engine again.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Parsed into a MagnetLink on each start click.
        /// </summary>
        private string _magnet = "magnet:?xt=urn:btih:6d66335632a7f0e9fbe87523aa55dd3eeb6d900c&dn=%E8%81%8A%E6%96%8B%EF%BC%9A%E5%85%B0%E8%8B%A5%E5%AF%BA.6v%E7%94%B5%E5%BD%B1%20%E5%9C%B0%E5%9D%80%E5%8F%91%E5%B8%83%E9%A1%B5%20www.6v123.net%20%E6%94%B6%E8%97%8F%E4%B8%8D%E8%BF%B7%E8%B7%AF";

        public TorrentDownloaderWindow()
        {
            this.Title = "MonoTorrent 3.0 下载器";
            this.Width = 500;
            this.Height = 250;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            CreateUI();

            // 初始化定时器
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // A DispatcherTimer raises Tick on the UI thread, so UpdateUI can write to the
            // controls directly.
            _timer.Tick += UpdateUI;
        }

        private void CreateUI()
        {
            var stackPanel = new StackPanel { Margin = new Thickness(20) };

            StatusTxt = new TextBlock { Text = "准备就绪", Margin = new Thickness(0, 5, 0, 5), FontWeight = FontWeights.Bold };

            ProgressBy = new ProgressBar
            {
                Height = 25,
                Minimum = 0,
                Maximum = 100,
                Margin = new Thickness(0, 10, 0, 10)
            };

            SpeedTxt = new TextBlock { Text = "速度: 0 kB/s", Margin = new Thickness(0, 5, 0, 5) };

            StartBtn = new Button
            {
                Content = "开始下载",
                Height = 40,
                Background = System.Windows.Media.Brushes.LightBlue
            };
            StartBtn.Click += StartBtn_Click;

            // The order of these calls sets the vertical order: status, progress bar, speed line,
            // then the button.
            stackPanel.Children.Add(StatusTxt);
            stackPanel.Children.Add(ProgressBy);
            stackPanel.Children.Add(SpeedTxt);
            stackPanel.Children.Add(StartBtn);

            this.Content = stackPanel;
        }

        private async void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so a second click can't build another engine while the awaits run;
            // it is re-enabled only on failure.
            StartBtn.IsEnabled = false;

            // 下载到程序所在目录
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            try
            {
                // 创建 Client 引擎 (MonoTorrent 3.0 必须)
                var settings = new EngineSettingsBuilder { AllowPortForwarding = true }.ToSettings();
                // AllowPortForwarding lets the engine try to forward its listening port on the
                // router.
                _engine = new ClientEngine(settings);

                // 解析磁力链接
                MagnetLink magnetLink = MagnetLink.Parse(_magnet);

                // 将磁力链接添加到引擎中
                _manager = await _engine.AddAsync(magnetLink, path);

                // 开始下载
                await _manager.StartAsync();

                _timer.Start();
                // The first tick, one second later, replaces this text with the live state.
                StatusTxt.Text = "正在连接 Peer 并下载元数据...";
            }
            catch (Exception ex)
            {
                // Any failure from parsing, adding or starting lands here, and the button is made
                // usable again for a retry.
                MessageBox.Show("启动失败: " + ex.Message);
                StartBtn.IsEnabled = true;
            }
        }

        private void UpdateUI(object sender, EventArgs e)
        {
            if (_manager != null)
            {
                ProgressBy.Value = _manager.Progress;

                // 计算速度
                double downRate = _manager.Monitor.DownloadRate / 1024.0;
                double upRate = _manager.Monitor.UploadRate / 1024.0;
                SpeedTxt.Text = $"下载: {downRate:F2} kB/s | 上传: {upRate:F2} kB/s";

                int peerCount = _manager.OpenConnections;
                StatusTxt.Text = $"状态: {_manager.State} | 连接节点: {peerCount}";

                // Seeding overrides the status just written, and stopping the timer keeps that
                // final text from being replaced.
                if (_manager.State == TorrentState.Seeding)
                {
                    StatusTxt.Text = "下载完成，正在做种 (Seeding)";
                    _timer.Stop();
                }
            }
        }

        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Stopping the timer first keeps ticks from reading the manager while the engine shuts
            // down.
            _timer?.Stop();
            if (_engine != null)
            {
                // The close is held back until the torrents have stopped, then requested again so
                // base.OnClosing runs only after the engine is gone.
                e.Cancel = true;
                if (_stopping) return;
                _stopping = true;
                try
                {
                    await _engine.StopAllAsync();
                }
                catch (Exception)
                {
                    // A failed stop must not keep the window open.
                }
                // Nulling the engine makes the re-issued close skip this branch and reach
                // base.OnClosing.
                _engine.Dispose();
                _engine = null;
                // Posted, not called: a stop that completes at once is still inside this Closing,
                // where Close() throws. Skipped if the window was closed meanwhile.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (PresentationSource.FromVisual(this) != null) Close();
                }));
                return;
            }
            base.OnClosing(e);
        }
    }
}
