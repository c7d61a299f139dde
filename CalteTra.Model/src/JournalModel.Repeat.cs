/*
 * Holds one journal entry for JSON exchange, with Newtonsoft.Json mapping each j_ property to a
 * short key such as "tt" for the title and "ct" for the content. Null string properties are left
 * out of the output, but j_user_id is an int and is always written, as 0 when unset. The view
 * count, type id and add time are kept as strings, so any arithmetic or date handling must parse
 * them first.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class JournalModel
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string j_id { get; set; }


        /// <summary>
        /// 图片地址
        /// </summary>
        [JsonProperty("imgs", NullValueHandling = NullValueHandling.Ignore)]
        public string j_imgs { get; set; }


        /// <summary>
        /// 标题
        /// </summary>
        [JsonProperty("tt", NullValueHandling = NullValueHandling.Ignore)]
        public string j_tt { get; set; }


        /// <summary>
        /// 查看次数
        /// </summary>
        [JsonProperty("view_times", NullValueHandling = NullValueHandling.Ignore)]
        public string j_view_times { get; set; }


        /// <summary>
        /// 内容
        /// </summary>
        [JsonProperty("ct", NullValueHandling = NullValueHandling.Ignore)]
        public string j_ct { get; set; }


        /// <summary>
        /// 日记类型
        /// </summary>
        [JsonProperty("jt_id", NullValueHandling = NullValueHandling.Ignore)]
        public string j_jt_id { get; set; }


        /// <summary>
        /// 用户ID
        /// </summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int j_user_id { get; set; }


        /// <summary>
        /// 添加时间
        /// </summary>
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string j_addtime { get; set; }

    }
}
