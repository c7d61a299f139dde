/*
 * Maps a zip file row from JSON onto zf_-prefixed string properties, with null values left out of
 * output and skipped on input.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class ZipFilesModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string? zf_id { get; set; }
        
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? zf_name { get; set; }
        
        [JsonProperty("floder_name", NullValueHandling = NullValueHandling.Ignore)] public string? zf_floder_name { get; set; }
        
        [JsonProperty("broadcast_type_id", NullValueHandling = NullValueHandling.Ignore)] public string? zf_broadcast_type_id { get; set; }
        
        /// <summary>
        /// size and addtime are strings, so sorting by them compares text, not numbers or times.
        /// </summary>
        [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)] public string? zf_size { get; set; }
        
        /// <summary>
        /// is_delete is text too, so a check must compare against the exact string sent.
        /// </summary>
        [JsonProperty("is_delete", NullValueHandling = NullValueHandling.Ignore)] public string? zf_is_delete { get; set; }
        
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)] public string? zf_addtime { get; set; }
    }
}
