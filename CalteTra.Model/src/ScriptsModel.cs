/*
 * Maps a script record to JSON keys that drop the s_ prefix, for example s_voice_kw to "voice_kw".
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class ScriptsModel
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string s_name { get; set; }

        /// <summary>
        /// waiting_run and show are strings rather than bools, so callers decide which values
        /// count. Nulls are omitted on write and skipped on read.
        /// </summary>
        [JsonProperty("waiting_run", NullValueHandling = NullValueHandling.Ignore)]
        public string s_waiting_run { get; set; }

        [JsonProperty("script", NullValueHandling = NullValueHandling.Ignore)]
        public string s_script { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string s_addtime { get; set; }

        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public string s_result { get; set; }

        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]
        public string s_show { get; set; }

        [JsonProperty("voice_kw", NullValueHandling = NullValueHandling.Ignore)]
        public string s_voice_kw { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string s_id { get; set; }
    }
}
