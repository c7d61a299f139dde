/*
 * Common response envelope holding the action, status, message, system date and admin flag. Status
 * and Message default to empty strings and have no null handling, so they are always written. Act,
 * SysDate and IsAdmin are dropped from the JSON when null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class JsonBaseResponse
    {
        /// <summary>
        /// 请求动作
        /// </summary>
        [JsonProperty("Act", NullValueHandling = NullValueHandling.Ignore)]
        public string Act { get; set; }


        /// <summary>
        /// 结果状态
        /// </summary>
        [JsonProperty("Status")]
        public string Status { get; set; } = "";


        /// <summary>
        /// 返回描述
        /// </summary>
        [JsonProperty("Message")]
        public string Message { get; set; } = "";


        /// <summary>
        /// 系统时间
        /// </summary>
        [JsonProperty("SysDate", NullValueHandling = NullValueHandling.Ignore)]
        public string SysDate { get; set; }

        /// <summary>
        /// 管理员区分
        /// </summary>
        [JsonProperty("IsAdmin", NullValueHandling = NullValueHandling.Ignore)]
        public string IsAdmin { get; set; }
    }
}
