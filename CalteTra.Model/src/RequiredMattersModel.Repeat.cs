/*
 * Holds reminder data. RequiredMattersType lists the allowed repeat kinds, and
 * RequiredMattersModel maps rm_-prefixed properties to short JSON keys such as "tt" and "ct".
 * RequiredMattersReqeust carries the same fields under those key names, plus an array of ids for
 * acting on several reminders. All model fields are strings, so the kind, dates, weekday and times
 * stay unparsed here.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalteTra.Model
{
    public static class RequiredMattersType
    {
        /// <summary>
        /// Returns a fresh list copied element by element from Types, so callers may add or remove
        /// items without touching the shared array. With the seven current entries it returns a
        /// seven-item list.
        /// </summary>
        public static List<string> GetTypeList()
        {
            List<string> TypeList = new List<string>();
            for (int i = 0; i < Types.Length; i++)
            {
                TypeList.Add(Types[i]); 
            }
            return TypeList;
        }

        /// <summary>
        /// Seven kinds in this order: single, repeat, daily, weekly, monthly, quarterly, yearly.
        /// The field is public, static and not readonly, so any code can replace the array or its
        /// elements, and GetTypeList reflects that on its next call.
        /// </summary>
        public static string[] Types = new string[] { "单次", "重复", "每日", "每周", "每月", "每季","每年" };
    }
    /// <summary>
    /// 事项提醒
    /// </summary>
    public class RequiredMattersModel
    {
        /// <summary>
        /// Each JSON name drops the rm_ prefix. With NullValueHandling.Ignore, null values are
        /// omitted on output and ignored on input.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 主键ID
        /// </summary>
        public string rm_id { get; set; }

        [JsonProperty("tt", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 标题
        /// </summary>
        public string rm_tt { get; set; }

        [JsonProperty("ct", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 内容
        /// </summary>
        public string rm_ct { get; set; }

        /// <summary>
        /// Holds the kind as text. The model itself does not check it against
        /// RequiredMattersType.Types, so any string is accepted.
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 类型
        /// </summary>
        public string rm_type { get; set; }

        [JsonProperty("notice_date", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 指定提醒日期
        /// </summary>
        public string rm_notice_date { get; set; }

        [JsonProperty("notice_day", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 指定提醒日
        /// </summary>
        public string rm_notice_day { get; set; }

        [JsonProperty("notice_time", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 提醒时间
        /// </summary>
        public string rm_notice_time { get; set; }

        [JsonProperty("notice_week", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 提醒星期
        /// </summary>
        public string rm_notice_week { get; set; }

        [JsonProperty("notice_next_date", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 下次提醒时间
        /// </summary>
        public string rm_notice_next_date { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 添加时间
        /// </summary>
        public string rm_addtime { get; set; }

        [JsonProperty("repeat_time", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 重复提醒时间
        /// </summary>
        public string rm_repeat_time { get; set; }

        [JsonProperty("man", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 语音播报人
        /// </summary>
        public string rm_man { get; set; }

        [JsonProperty("emotion", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 语音情感
        /// </summary>
        public string rm_emotion { get; set; }

        /// <summary>
        /// voice_url, below, has no JsonProperty, so it serializes as "voice_url". Unlike the
        /// fields above, it is written out as null when unset.
        /// </summary>
        [JsonProperty("voice", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 语音
        /// </summary>
        public string rm_voice { get; set; }

        /// <summary>
        /// 语音URL
        /// </summary>
        public string voice_url { get; set; }
    }

    /// <summary>
    /// Property names equal the model's JSON keys. IdArr holds ints while rm_id is a string, so ids
    /// need converting between the two.
    /// </summary>
    public class RequiredMattersReqeust : BaseRequest
    {
        /// <summary>
        /// 标题
        /// </summary>
        public string tt { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        public string ct { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// 指定提醒日期
        /// </summary>
        public string notice_date { get; set; }

        /// <summary>
        /// 指定提醒日
        /// </summary>
        public string notice_day { get; set; }

        /// <summary>
        /// 指定提醒星期
        /// </summary>
        public string notice_week { get; set; }

        /// <summary>
        /// 提醒时间
        /// </summary>
        public string notice_time { get; set; }

        /// <summary>
        /// 重复提醒时间
        /// </summary>
        public string repeat_time { get; set; }

        /// <summary>
        /// 语音情感
        /// </summary>
        public string emotion { get; set; }

        /// <summary>
        /// 语音
        /// </summary>
        public string voice { get; set; }

        /// <summary>
        /// 语音播报人
        /// </summary>
        public string man { get; set; }

        /// <summary>
        /// 主键ID数组
        /// </summary>
        public int[] IdArr { get; set; }
    }


}
