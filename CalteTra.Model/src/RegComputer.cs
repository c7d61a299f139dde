/*
 * Describes a registered computer as it is exchanged in JSON. RegComputerModel maps its
 * rc_-prefixed properties to unprefixed JSON names through Newtonsoft attributes.
 * RegComputerRequest carries the hardware fields a client sends, under property names that already
 * equal those JSON keys. Every model property is a string, including the times, so any parsing or
 * formatting of dates happens outside these types.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 注册电脑
    /// </summary>
    public class RegComputerModel
    {
        /// <summary>
        /// With NullValueHandling.Ignore, a null property is left out when serializing. A JSON null
        /// is skipped when deserializing, so the property keeps whatever it already held. Every
        /// property of this class follows that rule.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 主键ID
        /// </summary>
        public string rc_id { get; set; }

        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 用户ID
        /// </summary>
        public string rc_user_id { get; set; }

        [JsonProperty("mac_addr", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// Mac地址
        /// </summary>
        public string rc_mac_addr { get; set; }

        [JsonProperty("windows_version", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// windows版本
        /// </summary>
        public string rc_windows_version { get; set; }

        [JsonProperty("wpf_version", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// wpf版本
        /// </summary>
        public string rc_wpf_version { get; set; }

        [JsonProperty("cpu", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// cpu
        /// </summary>
        public string rc_cpu { get; set; }

        [JsonProperty("memory", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// memory
        /// </summary>
        public string rc_memory { get; set; }

        /// <summary>
        /// Time values are plain strings and no format is enforced here, so comparing two of them
        /// is only a text comparison unless they are parsed first.
        /// </summary>
        [JsonProperty("checktime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 活跃时间
        /// </summary>
        public string rc_checktime { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 添加时间
        /// </summary>
        public string rc_addtime { get; set; }

        [JsonProperty("start_time", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 软件启动时间
        /// </summary>
        public string rc_start_time { get; set; }

        [JsonProperty("end_time", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 软件关闭时间
        /// </summary>
        public string rc_end_time { get; set; }
    }

    /// <summary>
    /// There are no JsonProperty attributes here, so the request's fields serialize under their own
    /// names, such as mac_addr. Those names are the same keys that RegComputerModel reads.
    /// </summary>
    public class RegComputerRequest : BaseRequest
    {
        /// <summary>
        /// Mac地址
        /// </summary>
        public string mac_addr { get; set; }

        /// <summary>
        /// windows版本
        /// </summary>
        public string windows_version { get; set; }

        /// <summary>
        /// wpf版本
        /// </summary>
        public string wpf_version { get; set; }

        /// <summary>
        /// cpu
        /// </summary>
        public string cpu { get; set; }

        /// <summary>
        /// memory
        /// </summary>
        public string memory { get; set; }
    }
}
