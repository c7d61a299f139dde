using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 脚本
    /// </summary>
    public class ScriptsModel
    {
        /// <summary>
        /// Null fields are omitted from the JSON. The JSON names drop the s_ prefix.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 名称
        /// </summary>
        public string s_name { get; set; }

        /// <summary>
        /// Flags such as waiting_run and show are strings, not bools, so their values are compared
        /// as text.
        /// </summary>
        [JsonProperty("waiting_run", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 等待执行
        /// </summary>
        public string s_waiting_run { get; set; }

        [JsonProperty("script", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 脚本
        /// </summary>
        public string s_script { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 添加时间
        /// </summary>
        public string s_addtime { get; set; }

        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 结果
        /// </summary>
        public string s_result { get; set; }

        [JsonProperty("show", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 展示
        /// </summary>
        public string s_show { get; set; }

        [JsonProperty("voice_kw", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 语音关键词
        /// </summary>
        public string s_voice_kw { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// ID
        /// </summary>
        public string s_id { get; set; }
    }

    /// <summary>
    /// Covers only id, name, script and addtime. The other ScriptsModel fields are not carried by
    /// this request.
    /// </summary>
    public class ScriptsRequest : BaseRequest
    {
        /// <summary>
        /// ID
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 脚本
        /// </summary>
        public string script { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string addtime { get; set; }
    }
}
