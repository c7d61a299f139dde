/*
 * Builds a media player window in code, with a manually controlled MediaElement, a status label, a
 * timer-driven progress bar, play, pause, stop and next buttons, and a playlist whose rows each
 * carry a delete button. AudioList holds the URLs and currentIndex points into it; the ListBox
 * rows mirror that list one for one, and each delete button's Tag holds its row index. PlayCurrent
 * sets the source and starts playback, while PlayNext advances the index with wrap-around. The
 * MediaEnded and MediaFailed handlers call PlayNext, so playback keeps cycling through the list.
 * isPaused decides whether Play resumes the loaded track or loads it again.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObsaRix
{
    public class RingtonePlayer : System.Windows.Window
    {
        /// <summary>
        /// AudioList and playlistListBox.Items must keep the same length and order: AddAudio
        /// appends to both, and DeleteButton_Click removes the same index from both.
        /// </summary>
        private List<string> AudioList = new List<string>();
        /// <summary>
        /// Index into AudioList of the entry being played; it starts at 0.
        /// </summary>
        private int currentIndex;
        private MediaElement mediaElement;
        private ListBox playlistListBox;
        private Label statusLabel;
        private ProgressBar progressBar;
        private DispatcherTimer progressTimer;
        private Button playButton;
        private Button pauseButton;
        /// <summary>
        /// Set only by a successful pause and cleared by play, stop, next, open, failure and
        /// deletion of the playing entry; PlayButton_Click reads it to choose between resuming and
        /// reloading.
        /// </summary>
        private bool isPaused = false; // 暂停状态标志

        /// <summary>
        /// Order matters: SetupEventHandlers attaches to mediaElement, which InitializeComponents
        /// creates, and the button handlers use the timer, which is created before the constructor
        /// returns.
        /// </summary>
        public RingtonePlayer()
        {
            // 初始化窗口
            InitializeWindow();
            
            // 初始化组件
            InitializeComponents();
            
            // 设置事件处理程序
            SetupEventHandlers();
            
            // 初始化计时器
            InitializeTimer();
        }
        
        private void InitializeWindow()
        {
            this.Title = "铃声播放器";
            this.Width = 600;
            this.Height = 500;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        
        private void InitializeComponents()
        {
            // 创建主布局
            StackPanel mainPanel = new StackPanel();
            mainPanel.Orientation = Orientation.Vertical;
            mainPanel.Margin = new Thickness(10);
            
            // 添加标题
            Label titleLabel = new Label();
            titleLabel.Content = "铃声播放器";
            titleLabel.FontSize = 18;
            titleLabel.FontWeight = FontWeights.Bold;
            titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
            mainPanel.Children.Add(titleLabel);
            
            // 创建媒体元素
            mediaElement = new MediaElement();
            mediaElement.Height = 100;
            // In Manual mode nothing plays until Play is called in code; the Play, Pause and Stop
            // calls elsewhere depend on this.
            mediaElement.LoadedBehavior = MediaState.Manual;
            mainPanel.Children.Add(mediaElement);
            
            // 创建状态标签
            statusLabel = new Label();
            statusLabel.Content = "准备就绪";
            statusLabel.HorizontalAlignment = HorizontalAlignment.Center;
            mainPanel.Children.Add(statusLabel);
            
            // 创建进度条
            progressBar = new ProgressBar();
            progressBar.Height = 20;
            progressBar.Margin = new Thickness(0, 5, 0, 5);
            mainPanel.Children.Add(progressBar);
            
            // 创建控制按钮区域
            StackPanel buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Center;
            buttonPanel.Margin = new Thickness(0, 10, 0, 10);
            
            playButton = new Button();
            playButton.Content = "播放";
            playButton.Margin = new Thickness(5);
            playButton.Width = 80;
            playButton.Click += PlayButton_Click;
            buttonPanel.Children.Add(playButton);
            
            pauseButton = new Button();
            pauseButton.Content = "暂停";
            pauseButton.Margin = new Thickness(5);
            pauseButton.Width = 80;
            pauseButton.Click += PauseButton_Click;
            buttonPanel.Children.Add(pauseButton);
            
            Button stopButton = new Button();
            stopButton.Content = "停止";
            stopButton.Margin = new Thickness(5);
            stopButton.Width = 80;
            stopButton.Click += StopButton_Click;
            buttonPanel.Children.Add(stopButton);
            
            Button nextButton = new Button();
            nextButton.Content = "下一首";
            nextButton.Margin = new Thickness(5);
            nextButton.Width = 80;
            nextButton.Click += NextButton_Click;
            buttonPanel.Children.Add(nextButton);
            
            mainPanel.Children.Add(buttonPanel);
            
            // 创建播放列表
            Label playlistLabel = new Label();
            playlistLabel.Content = "播放列表:";
            playlistLabel.FontWeight = FontWeights.Bold;
            mainPanel.Children.Add(playlistLabel);
            
            playlistListBox = new ListBox();
            playlistListBox.Height = 200;
            playlistListBox.Margin = new Thickness(0, 5, 0, 10);
            mainPanel.Children.Add(playlistListBox);
            
            // 添加测试按钮
            Button testButton = new Button();
            testButton.Content = "添加测试音频";
            testButton.Margin = new Thickness(5);
            testButton.HorizontalAlignment = HorizontalAlignment.Center;
            testButton.Click += AddTestDataButton_Click;
            mainPanel.Children.Add(testButton);
            
            // 设置窗口内容
            this.Content = mainPanel;
        }
        
        private void SetupEventHandlers()
        {
            mediaElement.MediaEnded += MediaElement_MediaEnded;
            mediaElement.MediaOpened += MediaElement_MediaOpened;
            mediaElement.MediaFailed += MediaElement_MediaFailed;
        }
        
        private void InitializeTimer()
        {
            progressTimer = new DispatcherTimer();
            // Every 100 ms the tick refreshes the bar; the timer starts on open, play and resume,
            // and stops on pause, stop, failure and deletion of the playing entry.
            progressTimer.Interval = TimeSpan.FromMilliseconds(100);
            progressTimer.Tick += ProgressTimer_Tick;
        }
        
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            if (mediaElement.Source != null && mediaElement.NaturalDuration.HasTimeSpan)
            {
                try
                {
                    // The bar runs from 0 to 100: position divided by total length, times 100, so
                    // 30 s into a 120 s track gives 25. Any exception while reading is swallowed,
                    // and the bar keeps its last value.
                    double position = mediaElement.Position.TotalSeconds / mediaElement.NaturalDuration.TimeSpan.TotalSeconds;
                    progressBar.Value = position * 100;
                }
                catch (Exception)
                {
                    // 忽略获取持续时间时的异常
                }
            }
            else
            {
                progressBar.Value = 0;
            }
        }
        
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Resuming keeps the loaded source and its position; PlayCurrent would instead assign
            // Source again and load the track anew.
            if (isPaused)
            {
                // 如果已暂停，则恢复播放
                mediaElement.Play();
                statusLabel.Content = "继续播放: " + GetFileName(AudioList[currentIndex]);
                progressTimer.Start();
                isPaused = false;
            }
            else
            {
                // 开始播放
                PlayCurrent();
            }
        }
        
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Pause is ignored when nothing is loaded or the media cannot pause, and isPaused then
            // stays false.
            if (mediaElement.Source != null && mediaElement.CanPause)
            {
                mediaElement.Pause();
                statusLabel.Content = "已暂停";
                progressTimer.Stop();
                isPaused = true;
            }
        }
        
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop keeps Source, so a later Play goes through PlayCurrent and loads the entry at
            // currentIndex again.
            mediaElement.Stop();
            statusLabel.Content = "已停止";
            progressBar.Value = 0;
            progressTimer.Stop();
            isPaused = false; // 重置暂停状态
        }
        
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            PlayNext();
            isPaused = false; // 重置暂停状态
        }
        
        private void AddTestDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Adds two fixed remote URLs; each call also builds that entry's playlist row.
            AddAudio("http://203.0.113.10:5168/Uploads/%E9%9F%B3%E4%B9%90/%E6%9D%A8%E4%B8%9E%E7%90%B3/%E6%9D%A8%E4%B8%9E%E7%90%B3%20-%20%E4%B8%8D%E6%95%A2%E8%AF%B4%E7%9A%84%E6%80%80%E5%BF%B5.flac");
            AddAudio("http://203.0.113.10:5168/Uploads/%E9%9F%B3%E4%B9%90/%E6%9D%A8%E4%B8%9E%E7%90%B3/%E6%9D%A8%E4%B8%9E%E7%90%B3%20-%20%E5%8F%AF%E7%88%B1.flac");
            statusLabel.Content = "已添加测试音频";
        }
        
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // 媒体播放结束时，自动播放下一个
            PlayNext();
            isPaused = false; // 重置暂停状态
        }
        
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            // The status is set here rather than in PlayCurrent because MediaOpened fires only
            // once the source has loaded; the name comes from the entry at currentIndex.
            statusLabel.Content = "正在播放: " + GetFileName(AudioList[currentIndex]);
            progressBar.Value = 0;
            progressTimer.Start();
            isPaused = false; // 重置暂停状态
        }
        
        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // After a failure, playback moves to the next entry; with a single entry, the modulo
            // in PlayNext brings it back to the same URL.
            statusLabel.Content = "播放失败: " + e.ErrorException.Message;
            progressTimer.Stop();
            isPaused = false; // 重置暂停状态
            // 发生错误时尝试播放下一个
            PlayNext();
        }
        
        private void PlayCurrent()
        {
            // On an empty list nothing is loaded, and currentIndex is left as it is.
            if (AudioList.Count == 0)
            {
                statusLabel.Content = "播放列表为空";
                return;
            }
            
            try
            {
                string url = AudioList[currentIndex];
                // new Uri throws on a string that is not an absolute URI, and the catch reports it
                // and moves on with PlayNext; errors while loading the media itself arrive through
                // MediaFailed instead.
                mediaElement.Source = new Uri(url);
                mediaElement.Play();
                isPaused = false;
                // 确保进度条计时器启动
                if (!progressTimer.IsEnabled)
                {
                    progressTimer.Start();
                }
            }
            catch (Exception ex)
            {
                statusLabel.Content = "播放错误: " + ex.Message;
                PlayNext();
            }
        }
        
        private void PlayNext()
        {
            if (AudioList.Count == 0)
                return;
                
            // Wrap-around: with 3 entries and currentIndex 2, (2 + 1) % 3 = 0, so playback
            // restarts from the first entry.
            currentIndex = (currentIndex + 1) % AudioList.Count;
            PlayCurrent();
        }
        
        private void AddAudio(string audioUrl)
        {
            AudioList.Add(audioUrl);
            
            // 创建简化的列表项
            StackPanel itemPanel = new StackPanel();
            itemPanel.Orientation = Orientation.Horizontal;
            
            // 简单的文件名显示
            Label nameLabel = new Label();
            nameLabel.Content = GetFileName(audioUrl);
            nameLabel.Width = 400;
            itemPanel.Children.Add(nameLabel);
            
            // 删除按钮
            Button deleteBtn = new Button();
            deleteBtn.Content = "删除";
            deleteBtn.Margin = new Thickness(5);
            // The Tag is the new entry's position, Count - 1 after the Add; DeleteButton_Click
            // renumbers the tags after each removal so they keep matching the row positions.
            deleteBtn.Tag = AudioList.Count - 1;
            deleteBtn.Click += DeleteButton_Click;
            itemPanel.Children.Add(deleteBtn);

            playlistListBox.Items.Add(itemPanel);
        }
        
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            int index = (int)button.Tag;
            
            // A Tag outside the list is ignored. Deleting the playing entry stops playback and
            // clears Source, so a later Play loads whichever entry currentIndex then points to.
            if (index >= 0 && index < AudioList.Count)
            {
                // 如果删除的是当前播放的，先停止播放
                if (index == currentIndex)
                {
                    mediaElement.Stop();
                    mediaElement.Source = null;
                    progressTimer.Stop();
                    isPaused = false; // 重置暂停状态
                }
                
                AudioList.RemoveAt(index);
                playlistListBox.Items.RemoveAt(index);

                // Rows after the removed one move up by one, so their tags are rewritten: deleting
                // row 1 of 4 gives the former rows 2 and 3 the tags 1 and 2. The cast to
                // StackPanel and the use of Children[1] depend on the row layout built in
                // AddAudio.
                for (int i = index; i < playlistListBox.Items.Count; i++)
                {
                    var item = (StackPanel)playlistListBox.Items[i];
                    var btn = (Button)item.Children[1];
                    btn.Tag = i;
                }

                // 调整当前索引
                if (currentIndex >= index && currentIndex > 0)
                {
                    currentIndex--;
                }
                
                statusLabel.Content = "已删除音频";
            }
        }
        
        private string GetFileName(string url)
        {
            try
            {
                // LocalPath is the unescaped path, so the label shows the file name with
                // percent-escapes resolved; a string that is not an absolute URI makes the
                // constructor throw and is shown as it stands.
                Uri uri = new Uri(url);
                return Path.GetFileName(uri.LocalPath);
            }
            catch
            {
                return url;
            }
        }
    }
}
