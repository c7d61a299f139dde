/*
 * Downloads one torrent from a fixed magnet link with MonoTorrent and shows its progress in a
 * small window. The constructor builds the controls and a one-second timer but does not start the
 * timer. The start button creates the engine, adds and starts the torrent, and only then starts
 * the timer. Each tick copies the manager's progress, transfer rates, state and connection count
 * into the labels, and stops the timer once the torrent is seeding. Closing the window stops the
 * timer and, if an engine was created, stops all torrents and disposes the engine.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MonoTorrent;
using MonoTorrent.Client;
using ObsaRix.Utils;

namespace App
{
    public sealed partial class MagnetDownloadWindow : Window
    {
        private ProgressBar progressBar;
        private TextBlock statusText;
        private TextBlock speedText;
        private Button startButton;
        private ClientEngine engine;
        private TorrentManager manager;
        private DispatcherTimer timer;
        /// <summary>
        /// The link is parsed only in the start handler, so a malformed value is reported through
        /// the start error box rather than when the window is constructed.
        /// </summary>
        private string magnetLink = ResourceStrings.aac(-1623091211);

        public MagnetDownloadWindow()
        {
            Title = ResourceStrings.aac(-1623092981);
            Width = 500.0;
            Height = 250.0;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BuildLayout();
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.0)
            };
            timer.Tick += new EventHandler(OnTimerTick);
        }

        private void BuildLayout()
        {
            StackPanel stackPanel = new StackPanel
            {
                Margin = new Thickness(20.0)
            };
            statusText = new TextBlock
            {
                Text = ResourceStrings.aac(-1623190457),
                Margin = new Thickness(0.0, 5.0, 0.0, 5.0),
                FontWeight = FontWeights.Bold
            };
            progressBar = new ProgressBar
            {
                Height = 25.0,
                Minimum = 0.0,
                Maximum = 100.0,
                Margin = new Thickness(0.0, 10.0, 0.0, 10.0)
            };
            speedText = new TextBlock
            {
                Text = ResourceStrings.aac(-1623092954),
                Margin = new Thickness(0.0, 5.0, 0.0, 5.0)
            };
            startButton = new Button
            {
                Content = ResourceStrings.aac(-1623092925),
                Height = 40.0,
                Background = Brushes.LightBlue
            };
            startButton.Click += OnStartClick;
            stackPanel.Children.Add(statusText);
            stackPanel.Children.Add(progressBar);
            stackPanel.Children.Add(speedText);
            stackPanel.Children.Add(startButton);
            base.Content = stackPanel;
        }

        private async void OnStartClick(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second click from creating a second engine while the
            // awaits below are running; it is re-enabled only when starting fails.
            startButton.IsEnabled = false;
            try
            {
                // The download folder sits next to the executable and is created on first use; a
                // folder that cannot be created is reported like any other failed start.
                string text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623091291));
                if (!Directory.Exists(text))
                {
                    Directory.CreateDirectory(text);
                }
                // Asks the engine to forward its listening port on the local router so that other
                // peers can connect in.
                EngineSettings settings = new EngineSettingsBuilder
                {
                    AllowPortForwarding = true
                }.ToSettings();
                engine = new ClientEngine(settings);
                manager = await engine.AddAsync(MagnetLink.Parse(magnetLink), text);
                await manager.StartAsync();
                // The timer starts only after StartAsync succeeds, so ticks always read a manager
                // that has been added and started.
                timer.Start();
                statusText.Text = ResourceStrings.aac(-1623091275);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(ResourceStrings.aac(-1623091232) + ex.Message, ResourceStrings.aac(-1623130117), MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                startButton.IsEnabled = true;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // Guards against a tick arriving before any torrent has been added.
            if (manager == null)
            {
                return;
            }
            // The progress bar's range of 0 to 100 matches the manager's Progress, which is a
            // percentage.
            progressBar.Value = manager.Progress;
            // Rates are in bytes per second, so dividing by 1024 gives KB/s; for example, 51200
            // B/s is shown as 50.0.
            double num = manager.Monitor.DownloadRate / 1024.0;
            double num2 = manager.Monitor.UploadRate / 1024.0;
            speedText.Text = $"下载: {num:F1} KB/s, 上传: {num2:F1} KB/s";
            int openConnections = manager.OpenConnections;
            statusText.Text = $"线程: {manager.State}, 用户: {openConnections}";
            // Seeding means the whole torrent is present, so polling ends and this final status
            // text stays in place of the one set above.
            if (manager.State == TorrentState.Seeding)
            {
                statusText.Text = ResourceStrings.aac(-1623092814);
                timer.Stop();
            }
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            timer?.Stop();
            // The engine is null if the window closes before start is clicked, or if a start
            // attempt fails before the engine is created.
            if (engine != null)
            {
                await engine.StopAllAsync();
                engine.Dispose();
            }
            base.OnClosing(e);
        }
    }
}
