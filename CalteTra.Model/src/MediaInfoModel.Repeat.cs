/*
 * One movie or TV record for JSON exchange. Newtonsoft.Json renames each mi_ property to its
 * snake_case key, such as "tmdb_id" or "poster_url", and leaves out any that is null. Every field
 * is a string, including rating, release date and runtime, so sorting or comparing them by number
 * or date needs parsing first. The media type is meant to be "movie" or "tv", but the class itself
 * does not check this.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// No property is checked or converted here. A rating of 8.3 is held as the string "8.3", and
    /// the genres and cast each hold several values in one comma-separated string. Code that reads
    /// these values must parse or split them and also cope with null.
    /// </summary>
    public class MediaInfoModel
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_id { get; set; }


        /// <summary>
        /// TMDB的唯一ID
        /// </summary>
        [JsonProperty("tmdb_id", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_tmdb_id { get; set; }


        /// <summary>
        /// 媒体类型，固定为 "movie" 或 "tv"
        /// </summary>
        [JsonProperty("media_type", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_media_type { get; set; }


        /// <summary>
        /// 电影中文名
        /// </summary>
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_title { get; set; }


        /// <summary>
        /// 电影简介（中文）
        /// </summary>
        [JsonProperty("overview", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_overview { get; set; }


        /// <summary>
        /// 评分（如 8.3）
        /// </summary>
        [JsonProperty("rating", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_rating { get; set; }


        /// <summary>
        /// 海报图片
        /// </summary>
        [JsonProperty("poster_url", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_poster_url { get; set; }


        /// <summary>
        /// 背景图
        /// </summary>
        [JsonProperty("backdrop_url", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_backdrop_url { get; set; }


        /// <summary>
        /// 类型标签（逗号分隔）
        /// </summary>
        [JsonProperty("genres", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_genres { get; set; }


        /// <summary>
        /// 主演（逗号分隔，最多展示5人）
        /// </summary>
        [JsonProperty("cast", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_cast { get; set; }


        /// <summary>
        /// 导演（单个）
        /// </summary>
        [JsonProperty("director", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_director { get; set; }


        /// <summary>
        /// 添加时间
        /// </summary>
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_addtime { get; set; }


        /// <summary>
        /// 系统发行日期
        /// </summary>
        [JsonProperty("release_date", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_release_date { get; set; }

        /// <summary>
        /// 片长
        /// </summary>
        [JsonProperty("runtime", NullValueHandling = NullValueHandling.Ignore)]
        public string mi_runtime { get; set; }

    }
}
