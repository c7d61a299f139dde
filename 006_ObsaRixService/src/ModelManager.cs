using System.Globalization;
using System.Text.RegularExpressions;

namespace ObsaRix.Service
{
    /// <summary>ffprobe 诊断出的视频信息：首个视频帧与音频帧的编码，以及时长。</summary>
    public class ModelOptions
    {
        /// <summary>视频编码名，如 h264；未诊断到视频帧时为 null。</summary>
        public string? c_name { get; set; }

        public string? pix_fmt { get; set; }

        /// <summary>音频编码名，如 aac；没有音频时为 null。</summary>
        public string? a_name { get; set; }

        public int width { get; set; }

        public int height { get; set; }

        public bool has_b_frames { get; set; }

        public bool no_b_frames => !has_b_frames;

        /// <summary>未能读出时长时为 TimeSpan.Zero。</summary>
        public TimeSpan duration { get; set; }
    }

    /// <summary>
    /// 用 ffmpeg 把视频转为 H.264/yuv420p、无 B 帧、AAC 音频的 MP4，并按 time= 报告进度。
    /// </summary>
    public class ModelManager
    {
        private static readonly Regex ProgressTime = new Regex(@"time=(\d+:\d+:\d+\.\d+)", RegexOptions.Compiled);
        private readonly string ffmpegExePath;
        private readonly Action<string> logLine;

        public ModelManager(string ffmpegExePath, Action<string> logLine)
        {
            this.ffmpegExePath = ffmpegExePath;
            this.logLine = logLine;
        }

        /// <summary>
        /// A video stream that is already H.264/yuv420p without B-frames is copied and only the audio
        /// is re-encoded; anything else is re-encoded with libx264. Returns the encoder used, for the
        /// log and the status text. A non-zero ffmpeg exit throws InvalidOperationException.
        /// </summary>
        public async Task<string> TranscodeAsync(
            string inputPath,
            string outputPath,
            bool compatibleH264,
            TimeSpan duration,
            CancellationToken cancellationToken,
            Action<double, string>? progress,
            ModelOptions info)
        {
            bool copyVideo = compatibleH264 && info.no_b_frames;
            string encoder = copyVideo ? "视频流复制（无需重新编码）" : "libx264（CPU编码）";
            string[] videoArguments = copyVideo
                ? ["-c:v", "copy"]
                : ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-profile:v", "main", "-level", "4.0", "-bf", "0", "-preset", "medium", "-crf", "23"];
            string[] arguments = ["-y", "-i", inputPath, .. videoArguments, "-c:a", "aac", "-b:a", "256k", outputPath];

            this.logLine("ffmpeg 转码开始：" + encoder);
            CommandResult result = await ProcessRunner.RunCapturedAsync(this.ffmpegExePath, arguments, cancellationToken, line =>
            {
                this.logLine(line);
                Match timeMatch = ProgressTime.Match(line);
                // For example time=00:01:20.45 against a 200 s duration gives 40.2%.
                if (progress != null && duration > TimeSpan.Zero && timeMatch.Success &&
                    TimeSpan.TryParse(timeMatch.Groups[1].Value, CultureInfo.InvariantCulture, out TimeSpan current))
                {
                    double percent = Math.Min(99.9, current.TotalSeconds / duration.TotalSeconds * 100);
                    progress(percent, $"转码中: {percent:F1}%");
                }
            }).ConfigureAwait(false);

            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException($"FFmpeg 退出代码: {result.ExitCode}");
            }
            return encoder;
        }
    }
}
