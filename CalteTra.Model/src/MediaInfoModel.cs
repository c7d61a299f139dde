/*
 * Describes one media title's metadata for JSON, mapping each snake_case JSON key onto a property
 * with the mi_ prefix. Every field is a plain string, including rating, runtime and release date,
 * so nothing here parses or validates values and callers convert them themselves.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class MediaInfoModel
    {
        /// <summary>
        /// With NullValueHandling.Ignore, serializing leaves out any property that is still null,
        /// and deserializing skips a JSON null so the property keeps its current value. Every field
        /// below repeats this setting.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_id { get; set; }

        [JsonProperty("tmdb_id", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_tmdb_id { get; set; }

        [JsonProperty("media_type", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_media_type { get; set; }

        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_title { get; set; }

        [JsonProperty("overview", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_overview { get; set; }

        [JsonProperty("rating", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_rating { get; set; }

        [JsonProperty("poster_url", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_poster_url { get; set; }

        [JsonProperty("backdrop_url", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_backdrop_url { get; set; }

        [JsonProperty("genres", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_genres { get; set; }

        [JsonProperty("cast", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_cast { get; set; }

        [JsonProperty("director", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_director { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_addtime { get; set; }

        [JsonProperty("release_date", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_release_date { get; set; }

        [JsonProperty("runtime", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_runtime { get; set; }
    }
}
