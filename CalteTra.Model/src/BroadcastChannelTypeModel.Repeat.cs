/*
 * Maps a broadcast channel type between short JSON keys and bct_-prefixed properties, and attaches
 * a zip file description.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class BroadcastChannelTypeModel
    {
        /// <summary>
        /// Null values are left out when serializing, so unset fields do not appear in the JSON.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string bct_id { get; set; }
        [JsonProperty("trade_id", NullValueHandling = NullValueHandling.Ignore)]
        public string bct_trade_id { get; set; }
        [JsonProperty("trade_sec_id", NullValueHandling = NullValueHandling.Ignore)]
        public string bct_trade_sec_id { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string bct_type { get; set; }
        /// <summary>
        /// 压缩文件的属性
        /// </summary>
        public ZipFilesModel zipfile { get; set; }
    }
}
