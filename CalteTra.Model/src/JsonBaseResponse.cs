/*
 * Common reply envelope that other response types extend. Status and Message start as empty
 * strings and have no null handling, so they always appear in the JSON. Act, SysDate and IsAdmin
 * are dropped when null, and IsAdmin is a string rather than a bool.
 */
using Newtonsoft.Json;
using System.Dynamic;

namespace CalteTra.Model
{
    public class JsonBaseResponse
    {
        /// <summary>
        /// 状态响应码
        /// </summary>
        [JsonProperty(PropertyName = "Status")]
        public string Status { get; set; } = "";

        /// <summary>
        /// 信息返回
        /// </summary>
        [JsonProperty(PropertyName = "Message")]
        public string Message { get; set; } = "";

        /// <summary>
        /// 检测
        /// </summary>
        [JsonProperty(PropertyName = "Act", NullValueHandling = NullValueHandling.Ignore)]
        public string? Act { get; set; }

        /// <summary>
        /// 系统日期
        /// </summary>
        [JsonProperty(PropertyName = "SysDate", NullValueHandling = NullValueHandling.Ignore)]
        public string? SysDate { get; set; }

        /// <summary>
        /// 是否为管理员
        /// </summary>
        [JsonProperty(PropertyName = "IsAdmin", NullValueHandling = NullValueHandling.Ignore)]
        public string? IsAdmin { get; set; }
    }
}
