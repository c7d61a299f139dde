/*
 * Defines a package download task record, the int status codes it uses and two per-item shapes.
 * PackageDownloadTaskStatus names the values 0 to 3 that pdt_status holds. In the task model, the
 * row id, owner, permission, admin flag, source path and id lists are JsonIgnore. JSON therefore
 * carries only the task id, counters, status, archive name and path, error text, timestamps and
 * the unprefixed Progress, StatusText and DownloadUrl.
 */
using Newtonsoft.Json;

namespace CalteTra.Model;

public static class PackageDownloadTaskStatus
{
    public const int Pending = 0;
    public const int Processing = 1;
    public const int Completed = 2;
    public const int Failed = 3;
}

public class PackageDownloadTaskModel
{
    [JsonIgnore]
    public int pdt_id { get; set; }

    [JsonProperty("task_id")]
    public string pdt_task_id { get; set; } = "";

    [JsonIgnore]
    public int pdt_user_id { get; set; }

    [JsonIgnore]
    public int pdt_user_permission_id { get; set; }

    [JsonIgnore]
    public int pdt_is_admin { get; set; }

    [JsonIgnore]
    public string pdt_source_path { get; set; } = "/";

    /// <summary>
    /// Ids are kept as text defaulting to "[]", an empty JSON array; this class never parses it.
    /// </summary>
    [JsonIgnore]
    public string pdt_file_ids { get; set; } = "[]";

    [JsonIgnore]
    public string pdt_folder_ids { get; set; } = "[]";

    [JsonProperty("total_files")]
    public int pdt_total_files { get; set; }

    [JsonProperty("processed_files")]
    public int pdt_processed_files { get; set; }

    /// <summary>
    /// Byte counters are long, so archives past int's limit of about 2.1 billion bytes still fit.
    /// </summary>
    [JsonProperty("total_bytes")]
    public long pdt_total_bytes { get; set; }

    [JsonProperty("processed_bytes")]
    public long pdt_processed_bytes { get; set; }

    [JsonProperty("status")]
    public int pdt_status { get; set; }

    [JsonProperty("archive_name")]
    public string pdt_archive_name { get; set; } = "";

    [JsonProperty("archive_path")]
    public string pdt_archive_path { get; set; } = "";

    [JsonProperty("error_message")]
    public string pdt_error_message { get; set; } = "";

    [JsonProperty("create_time")]
    public string pdt_create_time { get; set; } = "";

    [JsonProperty("update_time")]
    public string pdt_update_time { get; set; } = "";

    /// <summary>
    /// Progress is a separate int; nothing in this class computes it from the processed and total
    /// counters.
    /// </summary>
    [JsonProperty("progress")]
    public int Progress { get; set; }

    [JsonProperty("status_text")]
    public string StatusText { get; set; } = "";

    [JsonProperty("download_url")]
    public string DownloadUrl { get; set; } = "";
}

/// <summary>
/// Pairs a source path with its path inside the archive, plus a directory flag and a byte size.
/// </summary>
public class PackageDownloadEntryModel
{
    public string SourcePath { get; set; } = "";

    public string ArchivePath { get; set; } = "";

    public bool IsDirectory { get; set; }

    public long FileSize { get; set; }
}

/// <summary>
/// Names a source file by int id, a route string and a relative name, with its size in bytes as a
/// long.
/// </summary>
public class PackageDownloadSourceFileModel
{
    public int FileId { get; set; }

    public string Route { get; set; } = "";

    public string RelativeName { get; set; } = "";

    public long FileSize { get; set; }
}
