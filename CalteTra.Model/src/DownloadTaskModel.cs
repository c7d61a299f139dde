namespace CalteTra.Model
{
    /// <summary>
    /// One row of table DownloadTask: a download that the web side asks for and the desktop
    /// side's aria2 worker runs. Defaults follow the column defaults.
    /// </summary>
    public class DownloadTaskModel
    {
        public string TaskId { get; set; } = "";
        public int UserId { get; set; }
        public int PermissionId { get; set; } = 1;
        public string RequestId { get; set; } = "";
        public string Gid { get; set; } = "";
        public string SourceAddress { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Status { get; set; } = "waiting";
        public string DesiredState { get; set; } = "run";
        public long Revision { get; set; } = 1;
        public long AppliedRevision { get; set; }
        public long TotalBytes { get; set; }
        public long CompletedBytes { get; set; }
        public long SpeedBytes { get; set; }
        public string ErrorMessage { get; set; } = "";
        public bool Registered { get; set; }
        public string FilePathsJson { get; set; } = "[]";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
