/*
 * Extends the base envelope with a single result obj and a result list of the same type. Either
 * one is left out of the JSON when it is null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class JsonDetailResponse<T> : JsonBaseResponse
    {
        /// <summary>
        /// 结果对象
        /// </summary>
        [JsonProperty("obj", NullValueHandling = NullValueHandling.Ignore)]
        public T obj { get; set; }

        /// <summary>
        /// 结果集合
        /// </summary>
        [JsonProperty("list", NullValueHandling = NullValueHandling.Ignore)]
        public List<T> list { get; set; }
    }
}
