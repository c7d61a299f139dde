/*
 * Holds records with notice date, time, repeat, voice and script fields, together with the fixed
 * list of type labels they can choose from. RequiredMattersType keeps seven labels in order and
 * gives callers a fresh list copy. RequiredMattersModel maps string fields with the rm_ prefix to
 * short JSON keys and skips nulls in both directions.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalteTra.Model
{
    public static class RequiredMattersType
    {
        /// <summary>
        /// Types is a public, non-readonly static array, so any code can replace it or change its
        /// elements. GetTypeList copies whatever the array holds at call time.
        /// </summary>
        public static string[] Types = { "单次", "重复", "每日", "每周", "每月", "每季", "每年" };

        public static List<string> GetTypeList()
        {
            // Copying into a new List lets callers add or remove items without touching Types.
            // With the seven defaults, the list runs from "单次" at index 0 to "每年" at index 6.
            List<string> mList = new List<string>();
            for(int zi = 0; zi < Types.Length; zi++)
            {
                mList.Add(Types[zi]);
            }
            return mList;
        }
    }

    public class RequiredMattersModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_id { get; set; }

        [JsonProperty("tt", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_tt { get; set; }

        [JsonProperty("ct", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_ct { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_type { get; set; }

        [JsonProperty("notice_date", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_notice_date { get; set; }

        [JsonProperty("notice_day", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_notice_day { get; set; }

        [JsonProperty("notice_time", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_notice_time { get; set; }

        [JsonProperty("notice_week", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_notice_week { get; set; }
        [JsonProperty("notice_next_date", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_notice_next_date { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_addtime { get; set; }

        [JsonProperty("repeat_time", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_repeat_time { get; set; }

        [JsonProperty("man", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_man { get; set; }

        [JsonProperty("emotion", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_emotion { get; set; }

        [JsonProperty("voice", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_voice { get; set; }

        [JsonProperty("script_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_script_id { get; set; }

        [JsonProperty("script_last_run_key", NullValueHandling = NullValueHandling.Ignore)]
        public string rm_script_last_run_key { get; set; }

        /// <summary>
        /// play_count has no null handling, so it is always written, and reading a JSON null into
        /// this int fails.
        /// </summary>
        [JsonProperty("play_count")]
        public int rm_play_count { get; set; }

        /// <summary>
        /// voice_url has no JsonProperty, so its JSON key is its own name, voice_url.
        /// </summary>
        public string voice_url { get; set; }
    }
}
