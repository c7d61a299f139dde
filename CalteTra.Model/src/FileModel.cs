/*
 * Describes a stored file as exchanged in JSON, mapping snake_case keys onto f_-prefixed
 * properties for ownership, naming, display, size, trash state, media metadata and video details.
 * Null values are skipped on serialization, but this only affects reference types. The int and
 * long fields are always written, and they hold 0 when unset. FileNameWithoutExt and DestPath use
 * their own names as JSON keys, and user_name has no attribute, so its property name is its key.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class FileModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string f_id { get; set; }
        /// <summary>
        /// Unlike the string id, this is an int, so a missing user id serializes as 0.
        /// </summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int f_user_id { get; set; }
        [JsonProperty("files_name", NullValueHandling = NullValueHandling.Ignore)]
        public string f_files_name { get; set; }
        [JsonProperty("pic_txt", NullValueHandling = NullValueHandling.Ignore)]
        public string f_pic_txt { get; set; }
        [JsonProperty("files_rel_name", NullValueHandling = NullValueHandling.Ignore)]
        public string f_files_rel_name { get; set; }
        [JsonProperty("files_img", NullValueHandling = NullValueHandling.Ignore)]
        public string f_files_img { get; set; }
        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]
        public string f_show { get; set; }
        [JsonProperty("permission_ids", NullValueHandling = NullValueHandling.Ignore)]
        public string f_permission_ids { get; set; }
        /// <summary>
        /// Stored as a long, so sizes beyond the int range fit. f_files_size_str is a separate text
        /// field that nothing here derives from this value.
        /// </summary>
        [JsonProperty("files_size", NullValueHandling = NullValueHandling.Ignore)]
        public long f_files_size { get; set; }
        [JsonProperty("upload_time", NullValueHandling = NullValueHandling.Ignore)]
        public string f_upload_time { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string f_type { get; set; }
        [JsonProperty("route", NullValueHandling = NullValueHandling.Ignore)]
        public string f_route { get; set; }
        [JsonProperty("file_extensions", NullValueHandling = NullValueHandling.Ignore)]
        public string f_file_extensions { get; set; }
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public string f_tags { get; set; }
        /// <summary>
        /// f_mp4_file and f_conver_to_mp4 are both strings, and neither is checked against f_type
        /// here.
        /// </summary>
        [JsonProperty("mp4_file", NullValueHandling = NullValueHandling.Ignore)]
        public string f_mp4_file { get; set; }
        [JsonProperty("conver_to_mp4", NullValueHandling = NullValueHandling.Ignore)]
        public string f_conver_to_mp4 { get; set; }
        [JsonProperty("files_size_str", NullValueHandling = NullValueHandling.Ignore)]
        public string f_files_size_str { get; set; }
        /// <summary>
        /// A string rather than a bool, so its values are whatever the sender writes.
        /// </summary>
        [JsonProperty("deleted", NullValueHandling = NullValueHandling.Ignore)]
        public string f_deleted { get; set; }
        [JsonProperty("md5_name", NullValueHandling = NullValueHandling.Ignore)]
        public string f_md5_name { get; set; }
        [JsonProperty("old_name", NullValueHandling = NullValueHandling.Ignore)]
        public string f_old_name { get; set; }
        [JsonProperty("delete_time", NullValueHandling = NullValueHandling.Ignore)]
        public string f_delete_time { get; set; }

        [JsonProperty("overview", NullValueHandling = NullValueHandling.Ignore)]
        public string f_overview { get; set; }

        [JsonProperty("release_date", NullValueHandling = NullValueHandling.Ignore)]
        public string f_release_date { get; set; }

        /// <summary>
        /// Kept as a string here, while the Rating on FilesManageReqeust is a double.
        /// </summary>
        [JsonProperty("rating", NullValueHandling = NullValueHandling.Ignore)]
        public string f_rating { get; set; }
        [JsonProperty("backdrop_path", NullValueHandling = NullValueHandling.Ignore)]
        public string f_backdrop_path { get; set; }

        [JsonProperty("poster_path", NullValueHandling = NullValueHandling.Ignore)]
        public string f_poster_path { get; set; }

        [JsonProperty("genres", NullValueHandling = NullValueHandling.Ignore)]
        public string f_genres { get; set; }

        [JsonProperty("cast", NullValueHandling = NullValueHandling.Ignore)]
        public string f_cast { get; set; }

        [JsonProperty("director", NullValueHandling = NullValueHandling.Ignore)]
        public string f_director { get; set; }

        [JsonProperty("runtime", NullValueHandling = NullValueHandling.Ignore)]
        public string f_runtime { get; set; }

        /// <summary>
        /// The JSON key matches the property name exactly, unlike the snake_case keys above.
        /// </summary>
        [JsonProperty("FileNameWithoutExt", NullValueHandling = NullValueHandling.Ignore)]
        public string FileNameWithoutExt { get; set; }
        [JsonProperty("DestPath", NullValueHandling = NullValueHandling.Ignore)]
        public string DestPath { get; set; }

        /// <summary>
        /// With no JsonProperty, Newtonsoft uses user_name as the key and by default writes it even
        /// when null.
        /// </summary>
        public string user_name { get; set; }

        /// <summary>
        /// Value types are never null, so an unset season is written as 0 rather than omitted.
        /// </summary>
        [JsonProperty("season_number", NullValueHandling = NullValueHandling.Ignore)]
        public int f_season_number { get; set; }

        [JsonProperty("episode_number", NullValueHandling = NullValueHandling.Ignore)]
        public int f_episode_number { get; set; }

        /// <summary>
        /// "auto", "" or "manual"; "manual" keeps automatic detection from overwriting it.
        /// </summary>
        [JsonProperty("episode_source", NullValueHandling = NullValueHandling.Ignore)]
        public string f_episode_source { get; set; }

        /// <summary>
        /// Width and height are ints, so an unknown size appears as 0 by 0.
        /// </summary>
        [JsonProperty("video_width", NullValueHandling = NullValueHandling.Ignore)]
        public int f_video_width { get; set; }

        [JsonProperty("video_height", NullValueHandling = NullValueHandling.Ignore)]
        public int f_video_height { get; set; }

        /// <summary>
        /// An int, unlike the string-typed f_show and f_deleted.
        /// </summary>
        [JsonProperty("video_status", NullValueHandling = NullValueHandling.Ignore)]
        public int f_video_status { get; set; }

        [JsonProperty("video_revision", NullValueHandling = NullValueHandling.Ignore)]
        public string f_video_revision { get; set; }
    }
}
