/*
 * Serves uploaded videos as HLS streams. It transcodes them on demand with ffmpeg into a per-video
 * folder under hls_cache in the web root, then redirects the client to the generated index.m3u8. A
 * static dictionary, shared by every request, maps the file name without its extension to the
 * running ffmpeg process, its log writer and the lock for that writer. Because of this, concurrent
 * requests for the same video find one transcode instead of each starting another. The request
 * thread then polls for seg0.ts and redirects once it exists, or answers 500 after about ten
 * seconds.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;

namespace CalteTra.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")] // 对应前端 /api/Video/... 的请求
    public class VideoController : ControllerBase
    {
        private readonly IWebHostEnvironment _env;
        private readonly string _ffmpegPath;

        // 线程安全字典：存储当前正在运行的转码任务。
        // 格式: 文件名 -> (进程对象, 日志写入流, 同步锁)
        private static readonly ConcurrentDictionary<string, (Process Process, StreamWriter Writer, object Lock)> runningTranscodes
            = new ConcurrentDictionary<string, (Process, StreamWriter, object)>();

        // 启动转码时的共享锁
        private static readonly object transcodeLock = new object();

        public VideoController(IWebHostEnvironment env)
        {
            _env = env;
            // ffmpeg.exe 路径
            _ffmpegPath = Path.Combine(_env.WebRootPath ?? _env.ContentRootPath, "Exe", "ffmpeg.exe");
            // 没有随站点部署 ffmpeg.exe 时（如 Linux）使用系统 PATH 中的 ffmpeg
            if (!System.IO.File.Exists(_ffmpegPath)) _ffmpegPath = "ffmpeg";
        }

        /// <param name="fileName">原始视频文件名(含后缀), e.g., my_movie.mp4</param>
        [HttpGet("hls/{fileName}")]
        public IActionResult GetHlsManifest(string fileName)
        {
            // 文件名中的引号会破坏 ffmpeg 命令行参数
            if (fileName != null && fileName.IndexOf('"') >= 0)
            {
                return BadRequest("Invalid file name.");
            }

            // The cache key drops only the extension, so "clip.mp4" and "clip.mkv" share the
            // folder hls_cache/clip and one dictionary entry.
            string safeFileName = Path.GetFileNameWithoutExtension(fileName);

            // 原始视频文件路径
            string uploadDir = Path.Combine(_env.WebRootPath ?? _env.ContentRootPath, "uploads");
            // The trailing separator makes the prefix test below accept only paths inside uploads.
            // With the root "/site/wwwroot/uploads/", the name "../uploads2/a.mp4" resolves to
            // "/site/wwwroot/uploads2/a.mp4" and is rejected.
            string uploadRoot = Path.GetFullPath(uploadDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string originalVideoPath = Path.GetFullPath(Path.Combine(uploadRoot, fileName));

            // 视频文件必须位于 uploads 目录之内
            if (!originalVideoPath.StartsWith(uploadRoot, StringComparison.Ordinal))
            {
                return BadRequest("Invalid file name.");
            }

            if (!System.IO.File.Exists(originalVideoPath))
            {
                return NotFound("Original video file not found.");
            }

            // ---------------------------
            // 创建转码缓存目录 (wwwroot/hls_cache/文件名/)
            // ---------------------------
            string cacheRoot = Path.Combine(_env.WebRootPath, "hls_cache");
            if (!Directory.Exists(cacheRoot))
                Directory.CreateDirectory(cacheRoot);

            string hlsOutputDir = Path.Combine(_env.WebRootPath, "hls_cache", safeFileName);
            if (!Directory.Exists(hlsOutputDir))
                Directory.CreateDirectory(hlsOutputDir);

            string m3u8OutputPath = Path.Combine(hlsOutputDir, "index.m3u8");
            string firstSegmentPath = Path.Combine(hlsOutputDir, "seg0.ts");

            // --- 定义日志文件路径 ---
            string logFilePath = Path.Combine(hlsOutputDir, "ffmpeg_log.txt"); // 关键：日志文件路径

            // ---------------------------
            // 检查转码状态并启动转码进程
            // ---------------------------

            // 检查 m3u8 是否存在或是否已完成 (是否包含 #EXT-X-ENDLIST)
            bool m3u8Exists = System.IO.File.Exists(m3u8OutputPath);
            // Completion is read from the playlist text, because ffmpeg appends #EXT-X-ENDLIST
            // when the transcode finishes. A playlist without it is either still being written or
            // left by an interrupted run.
            bool isListComplete = m3u8Exists && System.IO.File.ReadAllText(m3u8OutputPath).Contains("#EXT-X-ENDLIST");

            // 检查是否有进程正在为此文件转码
            bool isTranscoding = runningTranscodes.TryGetValue(safeFileName, out var currentProcess) && !currentProcess.Process.HasExited;

            // 只有在文件不存在或列表未完成时，才启动新的转码
            if (!m3u8Exists || (!isListComplete && !isTranscoding))
            {
                // Checking again inside the lock stops two requests that both saw no running
                // process from each starting ffmpeg. The HasExited test also treats an entry whose
                // process has already ended as not running.
                lock (transcodeLock) // 简单线程保护
                {
                    // 再次检查是否正在转码
                    isTranscoding = runningTranscodes.TryGetValue(safeFileName, out currentProcess) && !currentProcess.Process.HasExited;

                    // A restart deletes the old segments, playlist and log, so the seg0.ts polled
                    // for below belongs to this run and not to an earlier one.
                    if (!isTranscoding)
                    {
                        // 清理旧缓存和日志
                        foreach (var file in Directory.GetFiles(hlsOutputDir, "seg*.ts")) System.IO.File.Delete(file);
                        if (System.IO.File.Exists(m3u8OutputPath)) System.IO.File.Delete(m3u8OutputPath);
                        if (System.IO.File.Exists(logFilePath)) System.IO.File.Delete(logFilePath); // 清理旧日志

                        // FFmpeg 命令行 (转码为 H.264/AAC HLS 流)
                        string ffmpegArguments =
                            $"-i \"{originalVideoPath}\" -c:v libx264 -preset ultrafast -tune zerolatency " +
                            $"-c:a aac -f hls -hls_time 5 -hls_list_size 0 " +
                            $"-hls_flags delete_segments -hls_segment_filename \"{hlsOutputDir}/seg%d.ts\" \"{m3u8OutputPath}\"";

                        // With -hls_time 5 and -hls_list_size 0, ffmpeg cuts segments of about
                        // five seconds named seg0.ts, seg1.ts and so on, and lists all of them in
                        // index.m3u8.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = _ffmpegPath,
                            Arguments = ffmpegArguments,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true, // 【必须开启】FFmpeg 日志输出到 StandardError
                            RedirectStandardOutput = true
                        };

                        // Process.Start can return null. Then nothing is recorded, and because the
                        // old segments were just deleted, the wait below ends in a 500.
                        var process = Process.Start(startInfo);

                        if (process != null)
                        {
                            // 【关键：启用异步日志捕获】

                            // 1. 准备日志文件和写入器
                            object writerLock = new object();
                            // The stdout and stderr handlers run on pool threads and can fire at
                            // the same moment. Their writes and the final Dispose all go through
                            // writerLock, so lines never interleave mid-write.
                            var writer = new StreamWriter(logFilePath, true); // 'true' 表示追加模式

                            // 2. 实时捕获和打印日志
                            process.OutputDataReceived += (sender, e) => {
                                if (e.Data != null)
                                {
                                    // 写入文件
                                    lock (writerLock) { writer.WriteLine(e.Data); }
                                }
                            };
                            process.ErrorDataReceived += (sender, e) => {
                                if (e.Data != null)
                                {
                                    // 写入文件
                                    lock (writerLock) { writer.WriteLine(e.Data); }
                                }
                            };

                            // 启用事件调用
                            process.EnableRaisingEvents = true;

                            // 3. 进程结束且输出读完后关闭文件流 (释放文件句柄)
                            process.Exited += (sender, e) => {
                                process.WaitForExit(); // Exited 可能先于最后几行输出：等异步读取结束，再关闭
                                lock (writerLock) { writer.Dispose(); } // 进程结束，关闭日志文件流

                                // 清理内存记录
                                runningTranscodes.TryRemove(safeFileName, out _);
                            };

                            // 启动异步读取
                            process.BeginOutputReadLine();
                            // The process is recorded only after output reading has started. Later
                            // requests find it through the dictionary until its Exited handler
                            // removes the entry.
                            process.BeginErrorReadLine();

                            // 记录新进程，保存日志流和锁
                            runningTranscodes[safeFileName] = (process, writer, writerLock);
                        }
                    }
                }
            }

            // --- 最大等待时间 10 秒 ---
            const int timeout = 10000;
            // timeout / 500 gives 20 polls of 500 ms, about 10 seconds. When seg0.ts already
            // exists from a finished or running transcode, the loop is skipped and the redirect
            // happens at once.
            int attempts = 0;


            // 循环检查文件是否存在
            while (!System.IO.File.Exists(firstSegmentPath) && attempts < (timeout / 500))
            {
                System.Threading.Thread.Sleep(500);
                attempts++;
            }

            if (!System.IO.File.Exists(firstSegmentPath))
            {
                // 如果超时仍未生成文件，返回服务器错误
                return StatusCode(500, "Failed to generate initial HLS segment. Check ffmpeg_log.txt.");
            }

            // 转码开始并等待完成初始化后，重定向到静态 m3u8 文件
            return Redirect("/hls_cache/" + safeFileName + "/index.m3u8");
        }
    }
}
