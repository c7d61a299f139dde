/*
 * Tracks one package-download task and decides which of its fields cross into JSON. Properties
 * marked JsonIgnore, such as the owner ids, admin flag, source path and selected id lists, are
 * neither written nor read by Newtonsoft. The rest appear under snake_case names.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class PackageDownloadTaskModel
    {
        [JsonIgnore]
        public int pdt_id { get; set; }

        [JsonIgnore]
        public int pdt_user_id { get; set; }

        [JsonIgnore]
        public int pdt_user_permission_id { get; set; }

        [JsonIgnore]
        public int pdt_is_admin { get; set; }

        [JsonProperty("task_id")]
        public string pdt_task_id { get; set; } = "";

        [JsonIgnore]
        public string pdt_source_path { get; set; } = "/";

        /// <summary>
        /// Both id lists start as the text "[]", an empty JSON array, rather than null, so an unset
        /// task carries empty lists.
        /// </summary>
        [JsonIgnore]
        public string pdt_file_ids { get; set; } = "[]";

        [JsonIgnore]
        public string pdt_folder_ids { get; set; } = "[]";

        [JsonProperty("archive_name")]
        public string pdt_archive_name { get; set; } = "";

        [JsonProperty("archive_path")]
        public string pdt_archive_path { get; set; } = "";

        /// <summary>
        /// Counts and byte totals are plain numbers, and nothing here checks that processed values
        /// stay at or below totals. For example, with 3 of 10 files done, processed_files is 3 and
        /// total_files is 10.
        /// </summary>
        [JsonProperty("total_files")]
        public int pdt_total_files { get; set; }

        [JsonProperty("processed_files")]
        public int pdt_processed_files { get; set; }

        [JsonProperty("total_bytes")]
        public long pdt_total_bytes { get; set; }

        [JsonProperty("processed_bytes")]
        public long pdt_processed_bytes { get; set; }

        [JsonProperty("status")]
        public int pdt_status { get; set; }

        [JsonProperty("error_message")]
        public string pdt_error_message { get; set; } = "";

        [JsonProperty("create_time")]
        public string pdt_create_time { get; set; } = "";

        [JsonProperty("update_time")]
        public string pdt_update_time { get; set; } = "";

        [JsonProperty("status_text")]
        public string StatusText { get; set; } = "";

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; } = "";

        [JsonProperty("progress")]
        public int Progress { get; set; }
    }
}
