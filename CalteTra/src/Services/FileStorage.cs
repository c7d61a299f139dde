using System.Diagnostics;
using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Services;

/// <summary>
/// 视频备忘录的封面存储：用 ffmpeg 在备忘录的时间点截一帧 PNG，保存在 App_Data/VideoNotes，
/// 以文件名作为键（VideoNotes.vn_snapshot_file）。目录不在 wwwroot 下，只能经会话校验的接口读取。
/// </summary>
public sealed class FileStorage
{
    private readonly string _uploadsRoot;
    private readonly string _coverRoot;
    private readonly ILogger _logger;

    public FileStorage(IWebHostEnvironment environment, ILogger logger)
    {
        _uploadsRoot = Path.Combine(environment.WebRootPath, "uploads");
        _coverRoot = Path.Combine(environment.ContentRootPath, "App_Data", "VideoNotes");
        _logger = logger;
    }

    /// <summary>
    /// 截取 positionMs 处的一帧，返回封面键；视频不存在或截取失败返回 ""。
    /// </summary>
    public string StoreCover(FileModel file, long positionMs, CancellationToken cancellationToken)
    {
        var source = VideoFileMetadataPolicy.SourcePath(_uploadsRoot, file);
        if (source == null) return string.Empty;
        Directory.CreateDirectory(_coverRoot);
        var key = Guid.NewGuid().ToString("N") + ".png";
        var target = Path.Combine(_coverRoot, key);
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "ffmpeg",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            var seconds = (positionMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
            foreach (var arg in new[] { "-y", "-ss", seconds, "-i", source, "-frames:v", "1", "-f", "image2", "-c:v", "png", target })
                startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo)!;
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            process.StandardOutput.ReadToEndAsync(cancellationToken);
            try
            {
                process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }
            if (process.ExitCode == 0 && File.Exists(target) && new FileInfo(target).Length > 0) return key;
            _logger.LogWarning("视频备忘录封面截取失败 file={File} {Error}", source, stderr.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "视频备忘录封面截取失败 file={File}", source);
        }
        DeleteCover(key);
        return string.Empty;
    }

    /// <summary>
    /// 键无效或文件不存在时返回 null。
    /// </summary>
    public byte[]? ReadCover(string key)
    {
        var path = CoverPath(key);
        return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void DeleteCover(string key)
    {
        var path = CoverPath(key);
        try
        {
            if (path != null && File.Exists(path)) File.Delete(path);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "视频备忘录封面删除失败 key={Key}", key);
        }
    }

    /// <summary>
    /// 只接受本类生成的键（32 位十六进制 + .png），键不能组成封面目录之外的路径。
    /// </summary>
    private string? CoverPath(string key)
    {
        if (string.IsNullOrEmpty(key) || !key.EndsWith(".png", StringComparison.Ordinal)
            || !Guid.TryParseExact(key[..^4], "N", out _))
            return null;
        return Path.Combine(_coverRoot, key);
    }
}
