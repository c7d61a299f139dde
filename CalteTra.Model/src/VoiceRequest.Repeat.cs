/*
 * Carries a voice text request; voice_content is left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class VoiceRequest : BaseRequest
    {
        [JsonProperty("voice_content", NullValueHandling = NullValueHandling.Ignore)]

        public string voice_content { get; set; }
    }
}
