/*
 * Hosts a window that starts a local aria2 service, sends magnet links to its JSON-RPC endpoint on
 * localhost:6800 and shows the progress of each download. BtnDownload_Click posts aria2.addUri and
 * adds a DownloadItem with the returned GID to Tasks, which the list displays. A one-second
 * DispatcherTimer drives UpdateProgressAsync. It queries aria2.tellStatus for every item and
 * writes file name, progress, size, speed and remaining time back into it, switching to a new GID
 * when aria2 reports followedBy. The timer is stopped during each pass and restarted afterwards
 * unless OnClosed has set _closed. OnClosed also stops the service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ObsaRix.Service;
using CalteTra.Model;

namespace ObsaRix
{
    public partial class Aria2DownloaderWindow : Window
    {
        /// <summary>
        /// Started in the constructor and stopped in OnClosed.
        /// </summary>
        private Aria2Service _service = new Aria2Service();
        /// <summary>
        /// One client is reused for every JSON-RPC call the window makes.
        /// </summary>
        private HttpClient _http = new HttpClient();
        private DispatcherTimer _timer;
        /// <summary>
        /// Set by OnClosed so the polling loop does not restart the timer after the window is gone.
        /// </summary>
        private bool _closed;

        public ObservableCollection<DownloadItem> Tasks { get; set; } = new ObservableCollection<DownloadItem>();

        public Aria2DownloaderWindow()
        {
            InitializeComponent();
            // A start failure only shows a message; the window still opens and the timer still
            // polls, with failed requests swallowed by UpdateProgressAsync.
            try
            {
                _service.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Aria2 启动失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            DownloadList.ItemsSource = Tasks;

            // 创建定时器，每秒获取一次 Aria2 进度
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The async lambda is fire-and-forget; overlapping passes are prevented because
            // UpdateProgressAsync stops the timer first.
            _timer.Tick += async (s, e) => await UpdateProgressAsync();
            _timer.Start();
        }

        private async void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            string magnetUri = MagnetInput.Text.Trim();
            // Only the "magnet:" prefix of the trimmed text is checked before the link is sent.
            if (!magnetUri.StartsWith("magnet:"))
            {
                MessageBox.Show("请输入正确的磁力链接！", "提示");
                return;
            }

            // JSON-RPC 2.0 call; @params serializes as "params", holding one positional argument
            // that is itself an array of URIs.
            var request = new { jsonrpc = "2.0", id = Guid.NewGuid().ToString(), method = "aria2.addUri", @params = new object[] { new string[] { magnetUri } } };

            try
            {
                var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("http://localhost:6800/jsonrpc", content);

                var responseString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseString);
                // 接收aria2返回的GID号
                if (doc.RootElement.TryGetProperty("result", out var gidProp))
                {
                    string realGid = gidProp.GetString();
                    // Placeholder values shown until the next poll fills in real status.
                    Tasks.Add(new DownloadItem
                    {
                        Gid = realGid,
                        FileName = "正在解析文件名...",
                        Progress = 0,
                        Speed = "正在获取...",
                        SizeDisplay = "0B/0B",
                        TimeRemaining = "00:00:00"
                    });
                    MagnetInput.Text = "";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("请求 Aria2 失败: \n" + ex.Message, "网络错误");
            }
        }

        private async Task UpdateProgressAsync()
        {
            // Stopped first because a pass awaits one HTTP round trip per task and may take longer
            // than a second; the finally block restarts it.
            _timer.Stop();
            try
            {
                // 遍历所有活动的任务，查询详细状态（ToList函数会创建列表副本，防止循环遍历中修改列表项导致的崩溃问题）
                var currentTasks = Tasks.ToList();
                foreach (var item in currentTasks)
                {
                    // 构造查询单个任务的 JSON-RPC 请求
                    var request = new { jsonrpc = "2.0", id = "q", method = "aria2.tellStatus", @params = new object[] { item.Gid } };
                    var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");

                    var response = await _http.PostAsync("http://localhost:6800/jsonrpc", content);
                    var responseString = await response.Content.ReadAsStringAsync();

                    using var doc = JsonDocument.Parse(responseString);
                    if (!doc.RootElement.TryGetProperty("result", out var result))
                    {
                        // 连续请求会对aria2造成压力，偶尔获取为空的时候可能aria2本来没有出结果
                        continue;
                    }

                    // 解决磁力链接被引擎接管后变为虚无 GID 的问题
                    if (result.TryGetProperty("followedBy", out var followedByProp) && followedByProp.GetArrayLength() > 0)
                    {
                        // The GID is replaced in place, so later passes follow the actual download
                        // and the metadata GID is no longer queried.
                        item.Gid = followedByProp[0].GetString();
                        item.FileName = "已获取元数据，准备下载视频...";
                        // 已经获取到了最新的 GID，continue 跳过当前任务，下一秒自动请求新 GID 的状态
                        continue;
                    }

                    // 1. 优先从 files 数组中获取视频真实文件名
                    string realFileName = "";
                    // The first file's path is used; GetFileName keeps only the last segment of
                    // it.
                    if (result.TryGetProperty("files", out var filesArray) && filesArray.GetArrayLength() > 0)
                    {
                        var fileInfo = filesArray[0];
                        string path = fileInfo.GetProperty("path").GetString();
                        // 如果文件路径不为空，提取文件名
                        if (!string.IsNullOrEmpty(path))
                        {
                            realFileName = System.IO.Path.GetFileName(path);
                        }
                    }

                    // --- 2. 备用方案：如果 files 数组没拿到，尝试从 info -> name 拿 ---
                    if (string.IsNullOrEmpty(realFileName) && result.TryGetProperty("bittorrent", out var bt))
                    {
                        if (bt.TryGetProperty("info", out var info) && info.TryGetProperty("name", out var nameProp))
                        {
                            realFileName = nameProp.GetString();
                        }
                    }

                    // --- 3. 更新面板上的文件名 ---
                    if (!string.IsNullOrEmpty(realFileName) && !realFileName.StartsWith("[METADATA]"))
                    {
                        item.FileName = realFileName;
                    }

                    // 解析状态并更新 UI
                    long totalLength = long.Parse(result.GetProperty("totalLength").GetString());
                    long completedLength = long.Parse(result.GetProperty("completedLength").GetString());
                    long downloadSpeed = long.Parse(result.GetProperty("downloadSpeed").GetString());
                    string status = result.GetProperty("status").GetString();

                    // 错误处理：判断是否正在获取元数据
                    if (status == "active" && totalLength == 0)
                    {
                        item.Progress = 0;
                        item.Speed = "寻找资源中...";
                        item.SizeDisplay = "未知大小";
                        item.TimeRemaining = "计算中...";
                        continue; // 继续下一个任务
                    }

                    // 错误处理： 如果已完成
                    if (status == "complete")
                    {
                        item.Progress = 100;
                        item.Speed = "下载完成！";
                        item.SizeDisplay = FormatBytes(totalLength) + "/" + FormatBytes(totalLength);
                        item.TimeRemaining = "00:00:00";
                        continue;
                    }

                    // 错误处理： 如果报错
                    if (status == "error")
                    {
                        item.Speed = "下载出错 (死链)";
                        item.TimeRemaining = "--:--:--";
                        continue;
                    }

                    // E.g. 512 of 2048 bytes completed gives 25.
                    item.Progress = totalLength > 0 ? (double)completedLength / totalLength * 100 : 0;
                    item.SizeDisplay = FormatBytes(completedLength) + "/" + FormatBytes(totalLength);
                    item.Speed = FormatSpeed(downloadSpeed);

                    if (downloadSpeed > 0 && totalLength > completedLength)
                    {
                        // Integer division in whole seconds: 10,485,760 bytes left at 1,048,576
                        // B/s gives 10 s, shown as "00:00:10"; hours come from TotalHours, so 25
                        // hours shows "25", not a wrapped day.
                        var ts = TimeSpan.FromSeconds((totalLength - completedLength) / downloadSpeed);
                        item.TimeRemaining = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                    }
                    else
                    {
                        // Also reached when speed is zero, so a stalled download shows 00:00:00
                        // rather than an estimate.
                        item.TimeRemaining = "00:00:00";
                    }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                // Skipped once OnClosed has run, so a pass still in flight at close does not
                // revive the timer.
                if (!_closed) _timer.Start();
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches TB, e.g. 1536 becomes 1.5
        /// and prints "1.5KB"; at most two decimals are shown.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes == 0) return "0B";
            string[] suf = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dbl = bytes;
            while (bytes >= 1024 && i < suf.Length - 1)
            {
                bytes /= 1024;
                dbl /= 1024.0;
                i++;
            }
            return $"{dbl:0.##}{suf[i]}";
        }

        /// <summary>
        /// E.g. 2,621,440 gives "2.5 MB/s", 1536 gives "1.5 KB/s" and 500 stays "500 B/s".
        /// </summary>
        private string FormatSpeed(long bytesPerSecond)
        {
            if (bytesPerSecond >= 1024 * 1024) return (bytesPerSecond / (1024.0 * 1024.0)).ToString("0.0") + " MB/s";
            else if (bytesPerSecond >= 1024) return (bytesPerSecond / 1024.0).ToString("0.0") + " KB/s";
            return bytesPerSecond.ToString() + " B/s";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before stopping anything, so the finally block of a running poll sees it and
            // leaves the timer stopped.
            _closed = true;
            _timer?.Stop();
            _service.Stop();
            base.OnClosed(e);
        }
    }
}
