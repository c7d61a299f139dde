/*
 * Holds one key and value pair for program guarding. Both are strings, serialized as "key" and
 * "value" with nulls skipped.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 程序守护
    /// </summary>
    public class SysGuardModel
    {
        [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 健
        /// </summary>
        public string sg_key { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 值
        /// </summary>
        public string sg_value { get; set; }
    }
}
