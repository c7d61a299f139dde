using System.Diagnostics;
using CalteTra.Model;

namespace CalteTra.Utils
{
    /// <summary>
    /// 用 ffmpeg 截取视频的一帧作为缩略图。
    /// </summary>
    public static class VideoUtil
    {
        /// <summary>
        /// 截取一帧到 framePath，成功返回 framePath；不是视频或截取失败返回 ""。
        /// </summary>
        public static string GetVideoThumbnail(string ffmpegPath, string extension, string sourcePath, string framePath, out string errMessage)
        {
            var result = GetVideoThumbnailAsync(ffmpegPath, extension, sourcePath, framePath).GetAwaiter().GetResult();
            errMessage = result.error;
            return result.path;
        }

        public static async Task<(string path, string error)> GetVideoThumbnailAsync(string ffmpegPath, string extension, string sourcePath, string framePath)
        {
            if (FileType.GetTypeName(extension) != "视频") return ("", "");
            if (!File.Exists(sourcePath)) return ("", "视频文件不存在：" + sourcePath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(framePath))!);
                var startInfo = new ProcessStartInfo
                {
                    // 给定路径不存在时（如 Windows 下的 ffmpeg.exe 路径）使用系统 PATH 中的 ffmpeg。
                    FileName = File.Exists(ffmpegPath) ? ffmpegPath : "ffmpeg",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                foreach (var arg in new[] { "-y", "-ss", "1", "-i", sourcePath, "-frames:v", "1", "-update", "1", framePath })
                    startInfo.ArgumentList.Add(arg);
                using var process = Process.Start(startInfo)!;
                var stderr = process.StandardError.ReadToEndAsync();
                await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                // 视频短于 1 秒时 -ss 1 截不到帧，从头再截一次。
                if (!File.Exists(framePath) && process.ExitCode == 0)
                {
                    startInfo.ArgumentList[2] = "0";
                    using var retry = Process.Start(startInfo)!;
                    stderr = retry.StandardError.ReadToEndAsync();
                    await retry.StandardOutput.ReadToEndAsync();
                    await retry.WaitForExitAsync();
                }
                if (File.Exists(framePath)) return (framePath, "");
                return ("", "截取视频帧失败：" + await stderr);
            }
            catch (Exception ex)
            {
                return ("", "截取视频帧失败：" + ex.Message);
            }
        }
    }
}
