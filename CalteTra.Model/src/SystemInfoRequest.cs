/*
 * Adds to BaseRequest's fields a service token, an expected device id and an expected MAC address.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class SystemInfoRequest : BaseRequest
    {
        /// <summary>
        /// 必须不为空
        /// </summary>
        [JsonProperty("ServiceToken", NullValueHandling = NullValueHandling.Ignore)]
        public string ServiceToken { get; set; }

        /// <summary>
        /// Omitted from the JSON while it is null.
        /// </summary>
        [JsonProperty("ExpectedDeviceId", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpectedDeviceId { get; set; }

        /// <summary>
        /// Carries no attribute, so it keeps its own name and follows the serializer's null
        /// handling.
        /// </summary>
        public string ExpectedMacAddress { get; set; }
    }
}
