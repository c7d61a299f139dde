/*
 * Channel type record that Newtonsoft.Json maps from the fields id, trade_id, trade_sec_id and
 * type, with an optional zip file model attached.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace CalteTra.Model
{
    public class BroadcastChannelTypeModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string? bct_id { get; set; }
        [JsonProperty("trade_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? bct_trade_id { get; set; }
        [JsonProperty("trade_sec_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? bct_trade_sec_id { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string? bct_type { get; set; }
        /// <summary>
        /// This property has no JsonProperty, so it is serialized under its own name, zipfile.
        /// Without Ignore, it is written even when null under default settings.
        /// </summary>
        public ZipFilesModel? zipfile { get; set; }
    }
}
