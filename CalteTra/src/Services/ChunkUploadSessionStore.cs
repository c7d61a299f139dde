/*
 * Keeps resumable upload sessions on disk under the content root, each as a camelCase JSON
 * metadata file and a .part data file named by a 32-hex-digit GUID. CreateAsync makes the empty
 * part file first and then the metadata; SaveAsync rewrites the metadata through a temporary file;
 * GetUploadedBytes reports progress as the part file's length. GetLock gives every caller of this
 * store instance the same semaphore for one upload id, and expired sessions are purged each time a
 * new session is created.
 */
using System.Collections.Concurrent;

namespace CalteTra.Services;

/// <summary>
/// 保存分片上传会话，并负责会话元数据和临时文件的生命周期。
/// </summary>
public sealed class ChunkUploadSessionStore
{
    /// <summary>
    /// Sizes in bytes: 16 MiB default, with 1 MiB and 64 MiB as the bounds CreateAsync clamps to.
    /// </summary>
    public const int DefaultChunkSize = 16 * 1024 * 1024;
    public const int MinChunkSize = 1024 * 1024;
    public const int MaxChunkSize = 64 * 1024 * 1024;

    /// <summary>
    /// Measured from the later write time of a session's metadata and part file.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(7);

    private readonly string _sessionRoot;
    /// <summary>
    /// One semaphore per upload id with a count of 1, so only one holder at a time; entries are
    /// created on first request and then reused.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionLocks = new();
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    public ChunkUploadSessionStore(Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
    {
        _sessionRoot = Path.Combine(environment.ContentRootPath, "App_Data", "UploadSessions");
        Directory.CreateDirectory(_sessionRoot);
    }

    /// <summary>
    /// Under a race GetOrAdd may build more than one semaphore, but all callers receive the single
    /// stored instance.
    /// </summary>
    public SemaphoreSlim GetLock(string uploadId) => _sessionLocks.GetOrAdd(uploadId, _ => new(1, 1));

    public async Task<ChunkUploadSession?> LoadAsync(
        string uploadId,
        CancellationToken cancellationToken)
    {
        // An invalid id, a missing file and any read or parse failure, including cancellation, all
        // return null and cannot be told apart.
        if (!IsValidUploadId(uploadId))
        {
            return null;
        }

        var metadataPath = GetMetadataPath(uploadId);
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(
                metadataPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                65536,
                FileOptions.Asynchronous);

            return await System.Text.Json.JsonSerializer.DeserializeAsync<ChunkUploadSession>(
                stream,
                _jsonOptions,
                cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public async Task<ChunkUploadSession> CreateAsync(
        int userId,
        string virtualPath,
        string fileName,
        long fileSize,
        long lastModified,
        int chunkSize,
        CancellationToken cancellationToken)
    {
        CleanupExpiredSessions();

        var uploadId = Guid.NewGuid().ToString("N");
        // The chunk size is clamped: 0 becomes 1,048,576 and 100 MiB becomes 67,108,864.
        var session = new ChunkUploadSession
        {
            UploadId = uploadId,
            UserId = userId,
            VirtualPath = virtualPath,
            FileName = fileName,
            FileSize = fileSize,
            LastModified = lastModified,
            ChunkSize = Math.Clamp(chunkSize, MinChunkSize, MaxChunkSize),
            CreatedAtUtc = DateTimeOffset.UtcNow
        };

        var partPath = GetPartPath(uploadId);
        // CreateNew throws if a part file with this id already exists.
        await using (new FileStream(
            partPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            65536,
            FileOptions.Asynchronous))
        {
            // 创建空分片文件，确保会话生命周期内始终存在可安全打开的临时文件。
        }

        // Metadata is written only after the part file exists.
        await SaveAsync(session, cancellationToken);

        return session;
    }

    public async Task SaveAsync(ChunkUploadSession session, CancellationToken cancellationToken)
    {
        var metadataPath = GetMetadataPath(session.UploadId);
        var temporaryMetadataPath = metadataPath + ".tmp";

        // FileShare.None means a second save of the same id at the same moment fails to open this
        // temporary file.
        await using (var stream = new FileStream(
            temporaryMetadataPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            65536,
            FileOptions.Asynchronous))
        {
            await System.Text.Json.JsonSerializer.SerializeAsync(
                stream,
                session,
                _jsonOptions,
                cancellationToken);
        }

        // Moving with overwrite swaps in the complete file in one step; if serialization fails,
        // the previous metadata stays in place.
        File.Move(temporaryMetadataPath, metadataPath, true);
    }

    public long GetUploadedBytes(string uploadId)
    {
        var partPath = GetPartPath(uploadId);
        // Bytes received are the part file's length, or 0 if it is missing.
        return File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
    }

    public string GetPartPath(string uploadId)
    {
        // Valid ids contain only hex digits, so the combined path stays inside the session folder.
        if (!IsValidUploadId(uploadId))
        {
            throw new ArgumentException("上传会话编号无效", nameof(uploadId));
        }

        return Path.Combine(_sessionRoot, uploadId + ".part");
    }

    public async Task RemoveAsync(string uploadId, bool removePartFile)
    {
        if (!IsValidUploadId(uploadId))
        {
            return;
        }

        var metadataPath = GetMetadataPath(uploadId);
        TryDeleteFile(metadataPath);

        var temporaryMetadataPath = metadataPath + ".tmp";
        TryDeleteFile(temporaryMetadataPath);

        // The part file is kept unless the caller asks for its removal.
        if (removePartFile)
        {
            var partPath = GetPartPath(uploadId);
            TryDeleteFile(partPath);
        }

        // All work above is synchronous; this only satisfies the Task signature.
        await Task.CompletedTask;
    }

    public static bool IsValidUploadId(string? uploadId)
    {
        // Exact "N" format: 32 hex digits with no hyphens or braces.
        return !string.IsNullOrWhiteSpace(uploadId) && Guid.TryParseExact(uploadId, "N", out _);
    }

    private string GetMetadataPath(string uploadId)
    {
        if (!IsValidUploadId(uploadId))
        {
            throw new ArgumentException("上传会话编号无效", nameof(uploadId));
        }

        return Path.Combine(_sessionRoot, uploadId + ".json");
    }

    private void CleanupExpiredSessions()
    {
        var expiredTimeUtc = DateTime.UtcNow.Subtract(SessionLifetime);
        foreach (var metadataPath in Directory.EnumerateFiles(_sessionRoot, "*.json"))
        {
            try
            {
                var metadataInfo = new FileInfo(metadataPath);
                var uploadId = Path.GetFileNameWithoutExtension(metadataPath);
                // A .json file whose name is not a valid id makes this throw; the catch below
                // leaves it in place.
                var partPath = GetPartPath(uploadId);
                // Last activity is the later of the two write times; metadata written 10 days ago
                // with a part written 2 days ago is kept.
                var lastWriteTimeUtc = metadataInfo.LastWriteTimeUtc;
                if (File.Exists(partPath))
                {
                    var partLastWriteTimeUtc = File.GetLastWriteTimeUtc(partPath);
                    if (partLastWriteTimeUtc > lastWriteTimeUtc)
                    {
                        lastWriteTimeUtc = partLastWriteTimeUtc;
                    }
                }

                if (lastWriteTimeUtc >= expiredTimeUtc)
                {
                    continue;
                }

                TryDeleteFile(metadataPath);
                TryDeleteFile(partPath);
            }
            catch
            {
                // 清理过期会话属于尽力而为操作，不能影响当前上传流程。
            }
        }
    }

    /// <summary>
    /// Errors are swallowed, so callers continue even if a file stays on disk.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 删除失败时保留文件，等待下次清理即可。
        }
    }
}
