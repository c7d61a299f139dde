using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// One job title. The show field is a status code with five values, some of which mark a title
    /// as reused by another user.
    /// </summary>
    public class JobsModel
    {
        /// <summary>
        /// 用户 ID
        /// </summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int j_user_id { get; set; }

        /// <summary>
        /// 职位名称
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string j_name { get; set; }

        /// <summary>
        /// 职位排序
        /// </summary>
        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)]
        public int j_index { get; set; }

        /// <summary>
        /// 职位是否展示 1全部可见 2仅本人可见 3删除-1被其他人复用 4职位不可用 5同上复用
        /// </summary>
        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]
        public string j_show { get; set; }

        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int j_id { get; set; }
    }
}
