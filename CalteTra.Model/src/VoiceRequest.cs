/*
 * Voice request carrying the audio text and three write fields. The session and message strings
 * default to "".
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class VoiceRequest : BaseRequest
    {
        /// <summary>
        /// An int flag that defaults to 0.
        /// </summary>
        public int voice_write_enabled { get; set; } // 安全写入授权状态
        public string voice_write_session { get; set; } = "";
        public string voice_write_message_id { get; set; } = "";

        /// <summary>
        /// 音频文本
        /// </summary>
        [JsonProperty("voice_content", NullValueHandling = NullValueHandling.Ignore)]
        public string voice_content { get; set; }
    }
}
