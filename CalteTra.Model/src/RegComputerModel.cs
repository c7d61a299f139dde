/*
 * Records one registered computer and the hardware and software details it reported, mapping
 * properties with the rc_ prefix to JSON keys without it. All values are strings, including memory
 * and the time fields, so no unit or date format is enforced here. Null properties are omitted
 * when written, and JSON nulls are skipped when read.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class RegComputerModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_id { get; set; }

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_user_id { get; set; }

        [JsonProperty("mac_addr", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_mac_addr { get; set; }

        [JsonProperty("windows_version", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_windows_version { get; set; }

        [JsonProperty("wpf_version", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_wpf_version { get; set; }

        [JsonProperty("cpu", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_cpu { get; set; }

        [JsonProperty("memory", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_memory { get; set; }

        /// <summary>
        /// Nothing here checks the order of the four time fields: checktime, addtime, start_time
        /// and end_time.
        /// </summary>
        [JsonProperty("checktime", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_checktime { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_addtime { get; set; }

        [JsonProperty("start_time", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_start_time { get; set; }

        [JsonProperty("end_time", NullValueHandling = NullValueHandling.Ignore)]
        public string rc_end_time { get; set; }
    }
}
