/*
 * Converts one waiting video at a time to MP4 with H.264, yuv420p and AAC, using ffprobe and
 * ffmpeg under the website's wwwroot\Exe. GetWaitConvertVideoAsync takes one file from FileBLL,
 * builds the input and timestamped output paths, and hands them to StartTranscodingInternalAsync.
 * That method probes the file with GetMediaInfoAsync, then marks it done, copies the video while
 * re-encoding the audio, or fully re-encodes. ParseProgress turns ffmpeg's stderr time= values
 * into percentages against _totalDuration, which the probe sets. CancelConverting reaches the
 * running job through the shared _cts and _ffmpegProcess fields.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    public class VideoTranscodingService
    {
        private readonly DataHelper20251029 _dataHelper;
        /// <summary>
        /// Written by each run from the probe result and read by ParseProgress; a zero value turns
        /// progress reporting off.
        /// </summary>
        private TimeSpan _totalDuration;
        /// <summary>
        /// Entry guard. The test and set happen together under _lock, so only one concurrent caller
        /// proceeds; the paths below reset it once the file is handled.
        /// </summary>
        private bool _isConverting = false;
        private readonly object _lock = new object();
        /// <summary>
        /// Output folder under uploads, created in the constructor if it is absent.
        /// </summary>
        private readonly string _convertVideoPath;
        private readonly string _websiteUploadsPath;
        // FFmpeg 和 FFprobe 的路径
        private readonly string _ffmpegPath;
        private readonly string _ffprobePath;

        // 用于取消任务
        private Process? _ffmpegProcess;
        /// <summary>
        /// A new source is created for each run and disposed in finally. The field still holds the
        /// disposed instance afterwards, which is why CancelConverting catches
        /// ObjectDisposedException.
        /// </summary>
        private CancellationTokenSource? _cts;
        public VideoTranscodingService(string webSitePath)
        {
            _dataHelper = new DataHelper20251029(System.IO.Path.Combine(webSitePath, "ObsaRix.db"));
            _websiteUploadsPath = Path.Combine(webSitePath, "wwwroot", "uploads");
            _convertVideoPath = Path.Combine(_websiteUploadsPath, "ConvertVideo");
            _ffmpegPath = Path.Combine(webSitePath, "wwwroot", "Exe", "ffmpeg.exe");
            _ffprobePath = Path.Combine(webSitePath, "wwwroot", "Exe", "ffprobe.exe");
            if (!Directory.Exists(_convertVideoPath))
            {
                Directory.CreateDirectory(_convertVideoPath);
            }
        }

        /// <summary>
        ///  获取待转码视频进行转码
        /// </summary>
        /// <returns></returns>
        public async Task GetWaitConvertVideoAsync(Action<double, string> covertStatusNotice)
        {
            lock (_lock) // 确保同一时间只有一个任务在跑
            {
                // A second caller returns at once without waiting, so a call can complete having
                // converted nothing.
                if (_isConverting) return;
                _isConverting = true;
            }
            FileBLL fileBLL = new FileBLL(_dataHelper);
            // 1. 选取一个待转码视频
            FileModel fileModel;
            try
            {
                // Only one file is taken per call; the caller has to call again for the next one.
                fileModel = fileBLL.GetWaitConvertToMP4Video();
            }
            catch
            {
                // Reset before rethrowing, because the try/finally that normally clears the flag
                // has not been entered yet.
                _isConverting = false;
                throw;
            }
            if (fileModel == null)
            {
                _isConverting = false;
                return;
            }
            // 2. 转码
            try
            {
                LogUtils.LogInfo("===>准备转码视频：" + fileModel.f_files_rel_name, LogType.ConvertVideo);
                var symbol = System.IO.Path.DirectorySeparatorChar;
                // The route and file name are joined with no separator, so the route is expected
                // to end with one. For example, /video/ + a.avi becomes \video\a.avi, and the
                // leading separator is then trimmed for Path.Combine.
                string f_physical_link = fileModel.f_route.Replace("/", symbol.ToString()) + fileModel.f_files_rel_name;
                string inputPath = Path.Combine(_websiteUploadsPath, f_physical_link.TrimStart(symbol));
                // 获取输入文件名（不带后缀）
                string rawFileName = Path.GetFileNameWithoutExtension(inputPath);

                // 生成新的带时间戳的文件名：原名_yyyyMMddHHmmss.mp4
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                // The second-precision timestamp keeps repeated conversions of the same name from
                // overwriting each other, e.g. clip.avi becomes clip_yyyyMMddHHmmss.mp4.
                string outputFileName = $"{rawFileName}_{timestamp}.mp4";

                // 拼接最终输出路径
                string outputPath = Path.Combine(_convertVideoPath, outputFileName);

                // A fresh source means a cancel from an earlier run does not carry over. Its token
                // also bounds the final wait for ffmpeg.
                _cts = new CancellationTokenSource();
                covertStatusNotice?.Invoke(0, "正在初始化...");

                // This await covers the whole conversion. StartTranscodingInternalAsync handles
                // its own errors, so the catch below only sees what escapes it.
                await StartTranscodingInternalAsync(fileModel, inputPath, outputPath, outputFileName, _cts.Token, covertStatusNotice);
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"转码初始化失败: {ex.Message}", LogType.LogErr);
                covertStatusNotice?.Invoke(0, $"错误: {ex.Message}");
            }
            finally
            {
                _isConverting = false;
                // Disposed after the run, while the field keeps pointing at the disposed source.
                _cts?.Dispose();
            }
        }

        /// <summary>
        /// 用 FFprobe 探测视频编码信息（增加空值校验）
        /// </summary>
        private async Task<MediaInfo> GetMediaInfoAsync(string inputPath)
        {
            // ArgumentList passes the path as a single argument, so spaces in it need no quoting.
            var psi = new ProcessStartInfo
            {
                FileName = _ffprobePath,
                ArgumentList = { "-v", "quiet", "-print_format", "json", "-show_format", "-show_streams", inputPath },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = psi };
            process.Start();
            // Standard output is read to the end before waiting for exit, so a large JSON output
            // cannot fill the pipe and stall ffprobe.
            string json = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            // Any field that is not found stays as MediaInfo leaves it. The caller treats a zero
            // Duration as an unreadable file.
            MediaInfo info = new MediaInfo();

            // 如果 json 为空或解析失败，不崩溃
            if (string.IsNullOrWhiteSpace(json)) return info;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("streams", out var streams))
                {
                    foreach (var stream in streams.EnumerateArray())
                    {
                        // Streams without a codec_type are skipped.
                        if (!stream.TryGetProperty("codec_type", out var type)) continue; // 增加安全判断

                        // With several video streams the last one wins, because each one
                        // overwrites the fields.
                        if (type.GetString() == "video")
                        {
                            info.VideoCodec = stream.TryGetProperty("codec_name", out var c) ? c.GetString() : null;
                            info.PixelFormat = stream.TryGetProperty("pix_fmt", out var pf) ? pf.GetString() : null;
                        }
                        else if (type.GetString() == "audio")
                        {
                            info.AudioCodec = stream.TryGetProperty("codec_name", out var ac) ? ac.GetString() : null;
                        }
                    }
                }

                // ffprobe reports duration as a string of seconds despite the variable name, e.g.
                // "12.480000" becomes 12.48 s. Text that does not parse gives zero.
                if (root.TryGetProperty("format", out var format) &&
                    format.TryGetProperty("duration", out var durMs))
                {
                    // 防止 durMs 为 null 导致解析失败
                    double seconds = double.TryParse(durMs.GetString(), out var d) ? d : 0;
                    info.Duration = TimeSpan.FromSeconds(seconds);
                }
            }
            catch (Exception jsonEx)
            {
                // Parse errors are logged, and whatever was filled in so far is returned.
                LogUtils.LogInfo($"ffprobe 解析 JSON 失败: {jsonEx.Message}", LogType.LogErr);
            }

            return info;
        }


        /// <summary>
        /// 执行转码（动态决策版）
        /// </summary>
        private async Task StartTranscodingInternalAsync(FileModel fileModel, string inputPath, string outputPath, string outputFileName, CancellationToken token, Action<double, string> noticeProgress)
        {
            // 1. 获取视频详细信息（包括编码格式）
            FileBLL fileBLL = new FileBLL(_dataHelper);
            try
            {
                MediaInfo fileInfo = await GetMediaInfoAsync(inputPath);
                _totalDuration = fileInfo.Duration;

                // A failed probe, empty output or missing duration all end here. The file is
                // marked completed with an empty output name, and ffmpeg is not run.
                if (_totalDuration == TimeSpan.Zero)
                {
                    noticeProgress?.Invoke(0, "无法获取视频时长或文件已损坏");
                    LogUtils.LogInfo(inputPath, LogType.LogErr);
                    LogUtils.LogInfo("无法获取视频时长或文件已损坏", LogType.ConvertVideo);
                    fileBLL.SetConvertMP4Completed(Convert.ToInt32(fileModel.f_id), "");
                    return;
                }



                // The container check looks at the file extension only.
                bool isMp4 = System.IO.Path.GetExtension(inputPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase);
                bool isCodecOk = string.Equals(fileInfo.VideoCodec, "h264", StringComparison.OrdinalIgnoreCase);
                bool isPixelOk = string.Equals(fileInfo.PixelFormat, "yuv420p", StringComparison.OrdinalIgnoreCase);
                // A file with no audio stream counts as audio-compatible.
                bool isAudioOk = string.Equals(fileInfo.AudioCodec, "aac", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(fileInfo.AudioCodec);

                LogUtils.LogInfo("视频信息：" + JsonConvert.SerializeObject(fileInfo), LogType.ConvertVideo);

                // When all four checks hold, the original is used as is and the file is marked
                // completed with no output name.
                if (isMp4 && isCodecOk && isPixelOk && isAudioOk)
                {
                    noticeProgress?.Invoke(100, "处理完成");
                    fileBLL.SetConvertMP4Completed(Convert.ToInt32(fileModel.f_id), "");
                    LogUtils.LogInfo("完美匹配，无需转换", LogType.ConvertVideo);
                    return;
                }

                string[] arguments;

                // The video already fits, so only the container or the audio needs work, e.g. an
                // h264/yuv420p .mkv or an mp4 with mp3 audio.
                if (isCodecOk && isPixelOk)
                {
                    // 情况 A：视频流已经完美匹配，只需要重封装或处理音频
                    noticeProgress?.Invoke(10, "视频流已符合标准，正在重封装/音频转码...");
                    // -y overwrites an existing output. Audio is re-encoded to AAC at 256 kb/s
                    // even when it is already AAC in another container.
                    arguments = new[] { "-i", inputPath, "-c:v", "copy", "-c:a", "aac", "-b:a", "256k", outputPath, "-y" };
                    LogUtils.LogInfo("视频流完美匹配，音频重封装", LogType.ConvertVideo);
                }
                else
                {
                    // 情况 B：视频流格式不匹配，必须深度转码
                    noticeProgress?.Invoke(10, "格式不符，正在执行深度转码...");
                    LogUtils.LogInfo("格式不符，正在执行深度转码...", LogType.ConvertVideo);
                    // Full re-encode to H.264 main profile level 4.0 at CRF 23 with the medium
                    // preset, plus the same audio settings as above.
                    arguments = new[] { "-i", inputPath, "-c:v", "libx264", "-pix_fmt", "yuv420p", "-profile:v", "main", "-level", "4.0", "-preset", "medium", "-crf", "23", "-c:a", "aac", "-b:a", "256k", outputPath, "-y" };
                }

                // 3. 启动 FFmpeg 进程
                var startInfo = new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                // The field holds the process so CancelConverting can reach it; the process is
                // disposed when this block ends.
                using (_ffmpegProcess = new Process { StartInfo = startInfo })
                {
                    _ffmpegProcess.Start();

                    // ffmpeg writes its progress to stderr, which is the only stream redirected
                    // here.
                    using (var reader = _ffmpegProcess.StandardError)
                    {
                        while (!reader.EndOfStream)
                        {
                            // Cancellation is checked between lines, so it takes effect when
                            // ffmpeg next writes a line.
                            if (token.IsCancellationRequested)
                            {
                                _ffmpegProcess.Kill();
                                break;
                            }
                            string line = await reader.ReadLineAsync();
                            ParseProgress(line, noticeProgress);
                        }
                    }

                    // When the token is cancelled, this throws OperationCanceledException, which
                    // is handled below.
                    await _ffmpegProcess.WaitForExitAsync(token);

                    // Only exit code 0 stores the output name. Any other code throws and reaches
                    // the general catch.
                    if (_ffmpegProcess.ExitCode == 0)
                    {
                        noticeProgress?.Invoke(100, "转码处理完成");
                        LogUtils.LogInfo("转码处理完成", LogType.ConvertVideo);
                        // 更新数据库状态
                        fileBLL.SetConvertMP4Completed(Convert.ToInt32(fileModel.f_id), outputFileName);
                    }
                    else
                    {
                        throw new Exception($"FFmpeg 退出代码: {_ffmpegProcess.ExitCode}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                noticeProgress?.Invoke(0, "处理已取消");
                // The partial output is deleted on cancel, and the database record is left as it
                // was.
                if (File.Exists(outputPath)) File.Delete(outputPath);
            }
            catch (Exception ex)
            {
                // Any other failure, including a non-zero exit, marks the file completed with an
                // empty output name.
                LogUtils.LogInfo($"处理执行异常: {ex.Message}", LogType.LogErr);
                noticeProgress?.Invoke(0, $"处理失败: {ex.Message}");
                // 转码失败：
                fileBLL.SetConvertMP4Completed(Convert.ToInt32(fileModel.f_id), "");
            }
        }

        private void ParseProgress(string line, Action<double, string> notice)
        {
            // Lines before the first time= value, and runs whose duration is unknown, produce no
            // update.
            if (string.IsNullOrEmpty(line) || _totalDuration <= TimeSpan.Zero)
                return;

            // 提取 time=00:01:20.45
            var timeMatch = Regex.Match(line, @"time=(\d+:\d+:\d+\.\d+)");
            // For example, time=00:01:20.45 in a 160 s video gives 80.45/160*100 ≈ 50.3%. The
            // value is capped at 99.9, so only the completion path reports 100.
            if (timeMatch.Success && TimeSpan.TryParse(timeMatch.Groups[1].Value, out TimeSpan currentTime))
            {
                // 计算物理百分比
                double percent = Math.Min(99.9, (currentTime.TotalSeconds / _totalDuration.TotalSeconds) * 100);
                // 通知外部（匹配你 ViewModel 中的 UpdateBatchStatus(double, string) 签名）
                if (notice != null)
                {
                    notice(percent, $"转码中: {percent:F1}%");
                }
            }
        }
        /// <summary>
        /// Prints only the first video stream's codec name, with no key or wrapper. The trimmed,
        /// lowercased result is e.g. h264, or empty when there is no video stream.
        /// </summary>
        private async Task<string> GetVideoCodecAsync(string inputPath)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = _ffprobePath,
                ArgumentList = { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=codec_name", "-of", "default=noprint_wrappers=1:nokey=1", inputPath },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(startInfo);
            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return output.Trim().ToLower();
        }

        /// <summary>
        /// Run with -i and no output, ffmpeg prints a Duration line to stderr, e.g. Duration:
        /// 00:02:30.50 parses to 150.5 s. The result is zero when that line is absent.
        /// </summary>
        private async Task<TimeSpan> GetVideoDurationAsync(string inputPath, CancellationToken token)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                ArgumentList = { "-i", inputPath },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(startInfo);
            string output = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync(token);

            var match = Regex.Match(output, @"Duration: (\d+:\d+:\d+\.\d+)");
            if (match.Success && TimeSpan.TryParse(match.Groups[1].Value, out TimeSpan duration))
            {
                return duration;
            }
            return TimeSpan.Zero;
        }


        // 取消方法（外部调用）
        public void CancelConverting()
        {
            // Cancelling the token stops the read loop at the next line and ends the
            // WaitForExitAsync call. The direct kill below also ends ffmpeg while no line is
            // pending.
            if (_cts != null)
            {
                try
                {
                    // 双重检查 + 异常捕获，防止竞态
                    if (!_cts.IsCancellationRequested)
                    {
                        _cts.Cancel();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // 刚刚被 Dispose 了，忽略
                }
                catch (Exception)
                {
                    // 其他异常（如 Token 已触发），也忽略
                }
            }

            if (_ffmpegProcess != null)
            {
                try
                {
                    // 只有当进程确实还在运行时才杀进程
                    if (!_ffmpegProcess.HasExited)
                    {
                        _ffmpegProcess.Kill();
                    }
                }
                catch
                {
                    // 进程可能已经崩溃或退出，忽略即可
                }
            }
        }
    }
}
