/*
 * Describes one folder record for JSON exchange. Newtonsoft.Json maps each fl_ property to a
 * shorter key such as "id" or "preId" and leaves out any that is null. The deleted and show flags
 * are strings, and the path holds ids joined by slashes, as its comment says. fl_userId is an int,
 * so the null setting never drops it, and 0 is written when it is unset.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class FloderListModel
    {
        /// <summary>
        /// id
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_id { get; set; }


        /// <summary>
        /// 路径 id1/id2/id3
        /// </summary>
        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_path { get; set; }


        /// <summary>
        /// 上级 ID
        /// </summary>
        [JsonProperty("preId", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_preId { get; set; }


        /// <summary>
        /// 名称
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_name { get; set; }


        /// <summary>
        /// 删除字段 0 默认 1 已删除
        /// </summary>
        [JsonProperty("deleted", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_deleted { get; set; }


        /// <summary>
        /// 0 不显示 1显示
        /// </summary>
        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_show { get; set; }


        /// <summary>
        /// 权限列表 {Ids[""1"",""2""]}
        /// </summary>
        [JsonProperty("permission_ids", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_permission_ids { get; set; }


        /// <summary>
        /// 用户ID
        /// </summary>
        [JsonProperty("userId", NullValueHandling = NullValueHandling.Ignore)]
        public int fl_userId { get; set; }


        /// <summary>
        /// 创建时间
        /// </summary>
        [JsonProperty("create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string fl_create_time { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so it is written under its own name, user_name, and as
        /// null when unset unless the serializer settings say otherwise.
        /// </summary>
        public string user_name { get; set; } = null;
    }
}
