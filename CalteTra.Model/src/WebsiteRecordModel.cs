/*
 * Pairs a block of JSON text with its id and update time, plus a request that carries such text.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class WebsiteRecordModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]

        public string wr_id { get; set; }

        /// <summary>
        /// A plain string, so any JSON it holds is written as escaped text, not as a nested object.
        /// </summary>
        [JsonProperty("json", NullValueHandling = NullValueHandling.Ignore)]

        public string wr_json { get; set; }

        [JsonProperty("updatetime", NullValueHandling = NullValueHandling.Ignore)]

        public string wr_updatetime { get; set; }

    }

    public class WebsiteRecordReqeust:BaseRequest
    {
        public string JsonStr { get; set; }
    }
}
