namespace CalteTra.Services;

/// <summary>
/// 分片上传会话的元数据，由 ChunkUploadSessionStore 以 JSON 保存在 App_Data/UploadSessions。
/// 已上传的字节数不在这里，始终按 .part 文件的长度计算。
/// </summary>
public sealed class ChunkUploadSession
{
    public string UploadId { get; set; } = "";
    public int UserId { get; set; }
    /// <summary>
    /// 上传目录，如 "/" 或 "/a/b/"。
    /// </summary>
    public string VirtualPath { get; set; } = "/";
    public string FileName { get; set; } = "";
    public long FileSize { get; set; }
    public int ChunkSize { get; set; }
    public long LastModified { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public bool IsCompleted { get; set; }
    /// <summary>
    /// 以下三项在 Complete 登记文件后填写。
    /// </summary>
    public int FileRecordId { get; set; }
    public string FinalFileName { get; set; } = "";
    public string FinalFileType { get; set; } = "";
}
