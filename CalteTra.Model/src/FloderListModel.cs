/*
 * Defines the folder record that is exchanged as JSON and the request used to query folders.
 * FloderListModel maps each fl_ property to a short JSON name with NullValueHandling.Ignore, so
 * fl_ strings that were never set are absent from the output. FloderListRequest adds filter,
 * ordering and permission fields to whatever BaseRequest provides.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace CalteTra.Model
{
    public class FloderListModel
    {
        #region 模型
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_id { get; set; } 

        [JsonProperty(PropertyName = "path", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_path { get; set; } 

        [JsonProperty(PropertyName = "preId", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_preId { get; set; } 

        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_name { get; set; } 

        [JsonProperty(PropertyName = "deleted", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_deleted { get; set; } 

        [JsonProperty(PropertyName = "show", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_show { get; set; } 

        [JsonProperty(PropertyName = "permission_ids", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_permission_ids { get; set; } 

        /// <summary>
        /// An int is never null, so Ignore has no effect here: userId is always serialized, and it
        /// is 0 when unset.
        /// </summary>
        [JsonProperty(PropertyName = "userId", NullValueHandling = NullValueHandling.Ignore)]
        public int fl_userId { get; set; }

        [JsonProperty(PropertyName = "create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_create_time { get; set; }

        [JsonProperty(PropertyName = "overview", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_overview { get; set; }

        [JsonProperty(PropertyName = "release_date", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_release_date { get; set; }

        [JsonProperty(PropertyName = "rating", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_rating { get; set; }

        [JsonProperty(PropertyName = "backdrop_path", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_backdrop_path { get; set; }

        [JsonProperty(PropertyName = "poster_path", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_poster_path { get; set; }

        [JsonProperty(PropertyName = "genres", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_genres { get; set; }

        [JsonProperty(PropertyName = "cast", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_cast { get; set; }

        [JsonProperty(PropertyName = "director", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_director { get; set; }

        [JsonProperty(PropertyName = "runtime", NullValueHandling = NullValueHandling.Ignore)]
        public string? fl_runtime { get; set; }

        /// <summary>
        /// This property has no JsonProperty, so Newtonsoft writes it under its own name,
        /// user_name. Because it also lacks Ignore, it is written as null when unset.
        /// </summary>
        public string? user_name { get; set; }
        #endregion
    }

    /// <summary>
    /// All request fields are nullable, so a value that was not sent can be told apart from an
    /// empty string or a zero.
    /// </summary>
    public class FloderListRequest : BaseRequest
    {
        public string? Path { get; set; }

        public string? Name { get; set; }

        public string? Show { get; set; }

        public string? OrderByType { get; set; }

        public string? OrderByTypeIndex { get; set; }

        public int? RecyclebinData { get; set; }

        /// <summary>
        /// PermissionIds is a nullable array, so null and an empty array are separate states for
        /// the consuming code to handle.
        /// </summary>
        public int[]? PermissionIds { get; set; }

    }
}
