/*
 * Takes one video record waiting for MP4 conversion from the database through FileBLL and builds
 * its source and output paths. ffprobe then reads the codec, pixel format and duration. The file
 * is either marked complete as it is, or transcoded through ModelManager, and the record then gets
 * the new file name. A flag under syncRoot allows one conversion at a time, and CancelConverting
 * cancels that run's token source. Progress goes to the caller through a (percent, message)
 * callback. On failure the record is reset with an empty name and any output file is deleted.
 */
using System.IO;
using System.Text.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service {
        /// <summary>
        /// 视频转码服务类，用于将视频文件转换为MP4格式
        /// </summary>
        public class VideoTranscodingService {
            #region 字段定义
            /// <summary>
            /// 是否正在转换视频
            /// </summary>
            private bool isConverting = false;

            /// <summary>
            /// 转换输出视频所在路径
            /// </summary>
            private readonly string outputDirectory;

            /// <summary>
            /// 原视频所在根路径
            /// </summary>
            private readonly string videoRootPath;

            /// <summary>
            /// Used only by ProbeMediaAsync to read stream details and duration.
            /// </summary>
            private readonly string ffprobePath;

            /// <summary>
            /// Built with the ffmpeg.exe path and a callback that writes each line to the
            /// ConvertVideo log. Its TranscodeAsync result is logged as gpuInfo.
            /// </summary>
            private readonly ModelManager transcoder;

            /// <summary>
            /// Non-null only while a conversion runs. It is cleared and disposed in the finally of
            /// GetWaitConvertVideoAsync, so a cancel reaches only the current run.
            /// </summary>
            private CancellationTokenSource? cancellationSource;

            /// <summary>
            /// 数据库操作帮助类实例
            /// </summary>
            private readonly DataHelper20251029 dataHelper;

            /// <summary>
            /// Guards isConverting and cancellationSource together, so the start check,
            /// CancelConverting and teardown cannot interleave.
            /// </summary>
            private readonly object syncRoot = new ();
            #endregion

            #region 构造函数
            /// <summary>
            /// 初始化VideoTranscodingService类的新实例
            /// </summary>
            /// <param name="webSitePath">站点根目录路径</param>
            public VideoTranscodingService ( string webSitePath ) {
                // Every path hangs off webSitePath with backslash separators. For example, a site
                // root C:\site gives a video root of C:\site\wwwroot\static\Video\Covert.
                this.dataHelper = new(Path.Combine(webSitePath, "Config\\ObsaRixDB.db"));
                this.videoRootPath = Path.Combine(webSitePath, "wwwroot\\static", "Video\\Covert");
                this.outputDirectory = Path.Combine(this.videoRootPath, "WaitConvert");
                this.ffprobePath = Path.Combine(webSitePath, "wwwroot\\static", "ffmpeg\\bin", "ffprobe.exe");
                this.transcoder = new(Path.Combine(webSitePath, "wwwroot\\static", "ffmpeg\\bin", "ffmpeg.exe"), static line => LogUtils.LogInfo(line, LogType.ConvertVideo));

                // 确保存储目录存在
                Directory.CreateDirectory(this.outputDirectory);
            }
            #endregion

            #region 公共方法
            /// <summary>
            /// 获取待转换视频文件并进行转码处理
            /// </summary>
            /// <param name="covertStatusNotice">转换状态回调函数</param>
            public async Task GetWaitConvertVideoAsync ( Action<double, string>? covertStatusNotice ) {
                // A local copy of this call's source, so the finally disposes exactly the one
                // created here.
                CancellationTokenSource convertCancellation;
                lock (this.syncRoot) {
                    // A call made while another conversion runs returns at once. Nothing is
                    // queued.
                    if (this.isConverting) {
                        return;
                    }
                    this.isConverting = true;
                    this.cancellationSource = convertCancellation = new();
                }

                try {
                    // 获取待转换视频文件
                    FileBLL fileBLL = new(this.dataHelper);
                    // Each call handles a single record. Null means there is nothing to do, and
                    // the finally still clears the flag.
                    FileModel? videoModel = fileBLL.GetWaitConvertToMP4Video();
                    if (videoModel == null) {
                        return;
                    }

                    CancellationToken cancellationToken = convertCancellation.Token;
                    // Catches a CancelConverting that arrived between the start and this point.
                    cancellationToken.ThrowIfCancellationRequested();
                    LogUtils.LogInfo("获取到待转换视频: " + videoModel.f_files_rel_name, LogType.ConvertVideo);
                    // The stored route uses forward slashes. Route "/course/a/" with name "x.avi"
                    // becomes "\course\a\x.avi" on Windows. The TrimStart below removes the
                    // leading separator, because Path.Combine drops the root path when a later
                    // part is rooted.
                    string ffmpeg_route = videoModel.f_route.Replace("/", Path.DirectorySeparatorChar.ToString()) + videoModel.f_files_rel_name;
                    string wait_covert_video_path = Path.Combine(this.videoRootPath, ffmpeg_route.TrimStart(Path.DirectorySeparatorChar));
                    string base_name = Path.GetFileNameWithoutExtension(wait_covert_video_path);
                    // The name is cut to 140 UTF-16 units. If the cut splits a surrogate pair, the
                    // lone high surrogate is dropped so the name never ends with half a character.
                    if (base_name.Length > 140) { base_name = base_name[..140]; }
                    if (base_name.Length > 0 && char.IsHighSurrogate(base_name[^1])) {
                        base_name = base_name[..^1];
                    }
                    // A local timestamp and a 32-digit hex GUID are appended. For example, base
                    // "lesson" becomes "lesson_<timestamp>_<guid>.mp4", so repeated conversions of
                    // one source never share a name.
                    string convert_file_name = base_name + DateTime.Now.ToString("_yyyy年MM月dd日HH时mm分ss秒_") + Guid.NewGuid().ToString("N") + ".mp4";
                    string done_video_path = Path.Combine(this.outputDirectory, convert_file_name);

                    covertStatusNotice?.Invoke(0, "正在转换中，请稍等...");

                    // ConvertFileAsync handles its own cancellation and failures, so these catches
                    // mainly see errors from fetching the record and building the paths.
                    await this.ConvertFileAsync(videoModel, wait_covert_video_path, done_video_path, convert_file_name, convertCancellation.Token, covertStatusNotice).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    covertStatusNotice?.Invoke(0, "已取消视频转换");
                } catch (Exception ex) {
                    LogUtils.LogInfo("获取待转换视频出错: " + ex.Message, LogType.LogErr);
                    covertStatusNotice?.Invoke(0, "处理视频转换时出错");
                } finally {
                    // Runs on every exit, including the early return when there is no record. The
                    // field is cleared before disposal under the same lock, so CancelConverting
                    // never touches a disposed source.
                    lock (this.syncRoot) {
                        this.cancellationSource = null;
                        convertCancellation.Dispose();
                        this.isConverting = false;
                    }
                }
            }
            #endregion

            #region 私有方法
            /// <summary>
            /// 从原视频获取编码信息与时长
            /// </summary>
            private async Task<ModelOptions> ProbeMediaAsync ( string videoPath, CancellationToken cancellationToken ) {
                using CancellationTokenSource ffprobeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Linked to the caller's token, so either the caller or the 30-second limit can
                // stop ffprobe.
                ffprobeTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                CommandResult probe;
                try {
                    // Frames are read from the first two seconds only: the codec details come from
                    // the first ones, and the format still gives the whole duration.
                    probe = await ProcessRunner.RunCapturedAsync(this.ffprobePath, [
                        "-v", "error",
                        "-read_intervals", "%+2",
                        "-show_frames",
                        "-show_format",
                        "-of", "json",
                        videoPath], ffprobeTimeout.Token, null).ConfigureAwait(false);
                } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
                    // The when filter sends only the timeout here. A caller cancel still
                    // propagates as OperationCanceledException.
                    throw new TimeoutException("诊断视频超过30秒未返回结果，已停止诊断");
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A nonzero exit becomes an exception carrying stderr, and the general catch in
                // ConvertFileAsync treats it as a failed conversion.
                if (probe.ExitCode != 0) {
                    throw new InvalidOperationException($"诊断视频失败，退出码: {probe.ExitCode}，错误: {probe.StandardError}");
                }
                // The first video frame and the first audio frame fill these fields. The null
                // checks skip later frames.
                ModelOptions vInfo = new();
                using JsonDocument document = JsonDocument.Parse(probe.StandardOutput);
                JsonElement root = document.RootElement;
                if (root.TryGetProperty("frames", out JsonElement frames)) {
                    foreach (JsonElement frame in frames.EnumerateArray()) {
                        if (!frame.TryGetProperty("media_type", out JsonElement mediaType)) { continue; }
                        if (mediaType.GetString() == "video" && vInfo.c_name == null) {
                            // A missing codec_name is stored as an empty string, which is not null
                            // and so still blocks later video frames.
                            vInfo.c_name = frame.TryGetProperty("codec_name", out JsonElement codec_name) ? codec_name.GetString() : String.Empty;
                            vInfo.pix_fmt = frame.TryGetProperty("pix_fmt", out JsonElement pix_fmt) ? pix_fmt.GetString() : String.Empty;
                            // A missing width or height is stored as 0.
                            vInfo.width = frame.TryGetProperty("width", out JsonElement width) ? width.GetInt32() : 0;
                            vInfo.height = frame.TryGetProperty("height", out JsonElement height) ? height.GetInt32() : 0;
                            vInfo.has_b_frames = frame.TryGetProperty("side_data_list", out JsonElement side_data_list) && side_data_list.ValueKind == JsonValueKind.Object && side_data_list.TryGetProperty("has_b_frames", out _);
                            if (frame.TryGetProperty("side_data_list", out JsonElement sideData)) {
                                // ORed with the earlier value, so once true it stays true. An
                                // entry whose has_b_frames is the number 2 or the string "2" sets
                                // it. The value 0 or a non-numeric string adds nothing.
                                vInfo.has_b_frames = vInfo.has_b_frames | sideData.EnumerateArray().Any(static s => s.TryGetProperty("has_b_frames", out JsonElement value) && ((value.ValueKind == JsonValueKind.Number && value.GetInt32() > 0) || (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out int parsedValue) && parsedValue > 0)));
                            }
                        } else if (mediaType.GetString() == "audio" && vInfo.a_name == null) {
                            vInfo.a_name = frame.TryGetProperty("codec_name", out JsonElement codec_name) ? codec_name.GetString() : String.Empty;
                        }
                    }
                }
                // Duration comes from the format section, parsed in the invariant culture. A
                // missing, non-numeric, infinite, NaN or non-positive value leaves duration unset.
                if (root.TryGetProperty("format", out JsonElement format)
                    && format.TryGetProperty("duration", out JsonElement durationValue)
                    && double.TryParse(durationValue.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds)
                    && double.IsFinite(seconds) && seconds > 0) {
                    vInfo.duration = TimeSpan.FromSeconds(seconds);
                }
                return vInfo;
            }

            /// <summary>
            /// 将原视频转化为 h264 mp4
            /// </summary>
            private async Task ConvertFileAsync (
                FileModel videoModel,
                string videoPath,
                string donePath,
                string convert_file_name,
                CancellationToken cancellationToken,
                Action<double, string>? covertStatusNotice) {
                // Each call builds its own FileBLL over the shared DataHelper20251029.
                FileBLL fileBLL = new(this.dataHelper);
                // Becomes true only after the database points at the new file. It decides whether
                // the catch resets the record and whether the finally deletes the output.
                bool convertTargetReserved = false;

                try {
                    // 判断是否需要转换
                    ModelOptions videoInfo = await this.ProbeMediaAsync(videoPath, cancellationToken).ConfigureAwait(false);
                    // Without a positive duration the file counts as a failure. The general catch
                    // resets the record and the finally removes any output.
                    if (videoInfo.duration <= TimeSpan.Zero) { throw new InvalidOperationException("视频时长无效"); }
                    // Case-insensitive match on h264 with yuv420p. The result is also passed to
                    // TranscodeAsync.
                    bool compatible_h264 = string.Equals(videoInfo.c_name, "h264", StringComparison.OrdinalIgnoreCase) && string.Equals(videoInfo.pix_fmt, "yuv420p", StringComparison.OrdinalIgnoreCase);
                    bool h264_no_b_frame = videoInfo.no_b_frames;
                    cancellationToken.ThrowIfCancellationRequested();
                    // The file is skipped only when the extension, codec and B-frame checks all
                    // pass. For example, an h264 yuv420p file named x.mov is still transcoded
                    // because its extension is not .mp4.
                    if (Path.GetExtension(videoPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase) && compatible_h264 && h264_no_b_frame) {
                        // The record is marked complete with an empty converted name. The failure
                        // path below makes the same call.
                        fileBLL.SetConvertMP4Completed(Convert.ToInt32(videoModel.f_id), string.Empty);
                        covertStatusNotice?.Invoke(100d, "视频格式正确，无需转换");
                        LogUtils.LogInfo("视频格式正确，无需转换", LogType.ConvertVideo);
                        return;
                    }

                    // 原视频需要转换
                    string gpuInfo = await this.transcoder.TranscodeAsync(videoPath, donePath, compatible_h264, videoInfo.duration, cancellationToken, covertStatusNotice, videoInfo).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // A return of 0 or less counts as a failed update. The IOException sends
                    // control to the catch, which resets the record, and the finally deletes the
                    // new file.
                    if (fileBLL.SetConvertMP4Completed(Convert.ToInt32(videoModel.f_id), convert_file_name) <= 0) {
                        throw new IOException("原视频文件数据更新失败！");
                    }
                    // Set only after the update succeeds, so the finally keeps the output.
                    convertTargetReserved = true;
                    LogUtils.LogInfo("已更新数据库记录：" + gpuInfo + ", " + convert_file_name, LogType.ConvertVideo);
                    covertStatusNotice?.Invoke(100d, "更新数据库记录" + gpuInfo);
                } catch (OperationCanceledException) {
                    // This catch does not reset the record. Only the finally removes a partial
                    // output.
                    covertStatusNotice?.Invoke(0, "已取消视频转换");
                    LogUtils.LogInfo("视频转换已取消", LogType.ConvertVideo);
                } catch (Exception ex) {
                    LogUtils.LogInfo($"视频转换失败: {ex}", LogType.ConvertVideo);
                    covertStatusNotice?.Invoke(0, "转换失败");

                    // 出现异常，撤销数据记录更改
                    if (!convertTargetReserved) {
                        // Skipped once the record points at the new file, so a later failure
                        // cannot undo a completed update.
                        fileBLL.SetConvertMP4Completed(Convert.ToInt32(videoModel.f_id), string.Empty);
                    }
                } finally {
                    // Deletes the output unless it was reserved. A failed delete is only logged,
                    // so it cannot replace the outcome already reported.
                    if (!convertTargetReserved && File.Exists(donePath)) {
                        try {
                            File.Delete(donePath);
                        } catch (Exception ex) {
                            LogUtils.LogInfo($"转换未成功，清理已完成视频失败: {ex.Message}", LogType.ConvertVideo);
                        }
                    }
                }
            }

            /// <summary>
            /// Does nothing when no conversion runs. Otherwise the running call sees
            /// OperationCanceledException at its next token check.
            /// </summary>
            public void CancelConverting () {
                lock (this.syncRoot) {
                    this.cancellationSource?.Cancel();
                }
            }
            #endregion
        }
}
