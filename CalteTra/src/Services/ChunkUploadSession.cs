namespace CalteTra.Services;

/// <summary>
/// 分片上传会话元数据，由 ChunkUploadSessionStore 以 JSON 保存在 App_Data/UploadSessions。
/// </summary>
public sealed class ChunkUploadSession
{
    public string UploadId { get; set; } = "";
    public int UserId { get; set; }
    public string VirtualPath { get; set; } = "/";
    public string FileName { get; set; } = "";
    public long FileSize { get; set; }
    public int ChunkSize { get; set; }
    public long LastModified { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public bool IsCompleted { get; set; }
    public int FileRecordId { get; set; }
    public string FinalFileName { get; set; } = "";
    public string FinalFileType { get; set; } = "";
}
