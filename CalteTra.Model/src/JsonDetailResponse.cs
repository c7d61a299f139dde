/*
 * Extends the base envelope with an obj of type T and a list of T; each is left out of the JSON
 * when it is null.
 */
using Newtonsoft.Json;
namespace CalteTra.Model
{
    public class JsonDetailResponse<T> : JsonBaseResponse
    {
        /// <summary>
        /// 对象属性
        /// </summary>
        [JsonProperty(PropertyName = "obj", NullValueHandling = NullValueHandling.Ignore)]
        public T? obj { get; set; }

        /// <summary>
        /// 列表属性
        /// </summary>
        [JsonProperty(PropertyName = "list", NullValueHandling = NullValueHandling.Ignore)]
        public List<T>? list { get; set; }
    }
}
