/*
 * One tracking task as exchanged in JSON. Keyword, type, file count, status and times are all
 * strings under short keys, and null members are omitted. The last three properties have no
 * JsonProperty, so Newtonsoft writes them under their own names. LocalFilePath and TrUrl stay null
 * until set. TrDownloadProgress is an int and defaults to 0.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class TrackingRecordModel
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_id { get; set; }

        /// <summary>
        /// 关键词
        /// </summary>
        [JsonProperty("kw", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_kw { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_type { get; set; }

        /// <summary>
        /// 文件个数
        /// </summary>
        [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_count { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_status { get; set; }

        /// <summary>
        /// 检查时间
        /// </summary>
        [JsonProperty("checktime", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_checktime { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string tr_addtime { get; set; }

        /// <summary>
        /// 本地保存目录（程序使用）
        /// </summary>
        public string LocalFilePath { get; set; }

        /// <summary>
        /// 下载地址（程序使用）
        /// </summary>
        public string TrUrl { get; set; }

        /// <summary>
        /// 下载状态（程序使用）
        /// </summary>
        public int TrDownloadProgress { get; set; }
    }
}
