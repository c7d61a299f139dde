/*
 * Tracks one re-encode of a media file to H.264 video and AAC audio with a bundled ffmpeg.exe.
 * StartConversionAsync first runs ffmpeg on the input alone to read its duration from stderr, and
 * stops there if no duration is found. It then launches the conversion and turns each time= line
 * on stderr into a percentage of that duration. It hands the process to the caller through
 * processAdded and processRemoved so it can be tracked or killed. Errors and cancellation are
 * written to Status rather than thrown, and GetDisplayInfo formats the current state as one line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaRix
{
    /// <summary>
    /// 表示一个视频转换任务及其状态
    /// </summary>
    public class VideoConversionTask
    {
        public string InputPath { get; private set; }
        public string OutputPath { get; private set; }
        /// <summary>
        /// A percentage from 0 to 100; ParseProgress caps it at 100, and a zero exit code sets it
        /// to exactly 100.
        /// </summary>
        public double Progress { get; private set; } = 0;
        public string Status { get; private set; } = "等待中";
        /// <summary>
        /// Holds whole seconds only, because the parsing regexes drop the fractional part.
        /// </summary>
        public TimeSpan Duration { get; private set; }
        public TimeSpan ProcessedTime { get; private set; } = TimeSpan.Zero;
        public bool IsCompleted { get; private set; } = false;

        public VideoConversionTask(string inputPath, string outputPath)
        {
            InputPath = inputPath;
            OutputPath = outputPath;
        }

        /// <summary>
        /// 开始转换视频（FFmpeg转码为H.264/AAC）
        /// </summary>
        public async Task StartConversionAsync(Action<double> progressCallback,
                                              CancellationToken cancellationToken,
                                              Action<Process> processAdded,
                                              Action<Process> processRemoved)
        {
            Status = "准备中";
            string fileName = Path.GetFileName(InputPath);


            // 获取视频时长
            bool durationObtained = await GetVideoDurationAsync(InputPath);
            // Without a duration no percentage can be computed, so no conversion process is
            // started.
            if (!durationObtained)
            {
                Status = "获取时长失败";
                return;
            }

            Status = "转换中";

            // 构建FFmpeg命令
            string webSitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
            string startPath = Path.Combine(webSitePath, @"wwwroot\Exe\ffmpeg.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = startPath,
                ArgumentList = { "-i", InputPath, "-c:v", "libx264", "-preset", "medium", "-crf", "23", "-c:a", "aac", "-b:a", "128k", OutputPath, "-y" },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            try
            {
                using (Process process = new Process { StartInfo = startInfo })
                {
                    // Attached before Start so no stderr line is missed; the handler can run on a
                    // background thread, so progressCallback may run there too.
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            ParseProgress(e.Data, progressCallback);
                        }
                    };

                    process.Start();
                    // The finally below pairs each processAdded with a processRemoved, whether the
                    // run succeeds, fails or is cancelled.
                    processAdded?.Invoke(process);
                    try
                    {
                    process.BeginErrorReadLine();

                    var processExited = new TaskCompletionSource<bool>();
                    process.Exited += (s, e) => processExited.TrySetResult(true);
                    process.EnableRaisingEvents = true;

                    // Whichever finishes first ends the wait: WaitForExit, the Exited event, or
                    // the delay that ends only when the token is cancelled; WhenAny does not throw
                    // for the cancelled tasks.
                    await Task.WhenAny(
                        Task.Run(() =>
                        {
                            process.WaitForExit();
                        }, cancellationToken),
                        processExited.Task,
                        Task.Delay(Timeout.Infinite, cancellationToken)
                    );

                    // A cancelled token takes precedence over however the wait ended: ffmpeg is
                    // killed if it is still running, and IsCompleted stays false.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                            }
                            Status = "已取消";
                        }
                        catch (Exception ex)
                        {
                            Status = $"取消时出错: {ex.Message}";
                        }
                        return;
                    }

                    if (process.ExitCode == 0)
                    {
                        Status = "完成";
                        IsCompleted = true;
                        // The last time= line can fall short of Duration, for example 00:09:59 of
                        // 00:10:00 is 99.83%, so success forces 100.
                        Progress = 100;
                        progressCallback?.Invoke(100);
                    }
                    else
                    {
                        Status = $"失败 (退出代码: {process.ExitCode})";
                    }
                    }
                    finally
                    {
                        processRemoved?.Invoke(process);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Status = "已取消";
            }
            catch (Exception ex)
            {
                Status = $"错误: {ex.Message}";
            }
        }

        private async Task<bool> GetVideoDurationAsync(string inputPath)
        {
            // 获取视频时长
            string webSitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
            string startPath = Path.Combine(webSitePath, @"wwwroot\Exe\ffmpeg.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = startPath,
                ArgumentList = { "-i", inputPath },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    // All of stderr is read before WaitForExit so a full pipe cannot block ffmpeg.
                    string output = await process.StandardError.ReadToEndAsync();
                    process.WaitForExit();

                    // For example, "Duration: 01:23:45.67" gives 1:23:45. A value such as N/A, or
                    // hours beyond two digits, does not match and the method returns false, as
                    // does any exception such as a missing ffmpeg.exe.
                    var match = System.Text.RegularExpressions.Regex.Match(
                        output, @"Duration: (\d{2}):(\d{2}):(\d{2})\.\d+");
                    if (match.Success)
                    {
                        int hours = int.Parse(match.Groups[1].Value);
                        int minutes = int.Parse(match.Groups[2].Value);
                        int seconds = int.Parse(match.Groups[3].Value);
                        Duration = new TimeSpan(hours, minutes, seconds);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private void ParseProgress(string data, Action<double> progressCallback)
        {
            var timeMatch = System.Text.RegularExpressions.Regex.Match(data, @"time=(\d{2}):(\d{2}):(\d{2})\.\d+");
            // For example, time=00:05:00.00 against a 00:10:00 duration gives 300 / 600 × 100 =
            // 50; the Duration check avoids dividing by zero for inputs under one second.
            if (timeMatch.Success && Duration.TotalSeconds > 0)
            {
                int hours = int.Parse(timeMatch.Groups[1].Value);
                int minutes = int.Parse(timeMatch.Groups[2].Value);
                int seconds = int.Parse(timeMatch.Groups[3].Value);
                ProcessedTime = new TimeSpan(hours, minutes, seconds);

                Progress = Math.Min(100, (ProcessedTime.TotalSeconds / Duration.TotalSeconds) * 100);
                progressCallback?.Invoke(Progress);
            }
        }

        /// <summary>
        /// 获取任务的显示信息
        /// </summary>
        public string GetDisplayInfo()
        {
            // For example, "clip.mp4: 转换中 50.0% (00:05:00/00:10:00)"; hh shows only the hours
            // component, so times of a day or more wrap around.
            return $"{Path.GetFileName(InputPath)}: {Status} {Progress:F1}% ({ProcessedTime:hh\\:mm\\:ss}/{Duration:hh\\:mm\\:ss})";
        }
    }
}
