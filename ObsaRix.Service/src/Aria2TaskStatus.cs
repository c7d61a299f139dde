using System.Collections.Generic;

namespace ObsaRix.Service
{
    /// <summary>
    /// 下载任务的统一状态：Aria2 任务列表中的一项，或桌面任务记录的快照。
    /// Status holds aria2's own word: active, waiting, paused, error, complete or removed.
    /// </summary>
    public class Aria2TaskStatus
    {
        public string Gid { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public long TotalLength { get; set; }

        public long CompletedLength { get; set; }

        /// <summary>字节/秒。</summary>
        public long DownloadSpeed { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>磁力链元数据任务展开后，实际下载文件的任务 GID。</summary>
        public string FollowedByGid { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string SourceAddress { get; set; } = string.Empty;

        /// <summary>所属下载任务记录的 TaskId；不属于任何记录时为空。</summary>
        public string BelongsToTaskId { get; set; } = string.Empty;

        public int OwnerUserId { get; set; }

        public List<string> FilePaths { get; set; } = new List<string>();
    }
}
