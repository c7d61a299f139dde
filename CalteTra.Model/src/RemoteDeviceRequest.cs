/*
 * Builds the JSON body for a remote-device report under opt-in serialization, where only members
 * marked JsonProperty are written. Act and Token come from the base request through private
 * getter-only mirrors. Most optional fields are nullable so that unset ones drop out of the
 * output, while Act and ProtocolVersion are always written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace CalteTra.Model
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class RemoteDeviceRequest : BaseRequest
    {
        /// <summary>
        /// Newtonsoft still writes these private getter-only mirrors because they carry
        /// JsonProperty. Having no setter, they are not filled when JSON is read.
        /// </summary>
        [JsonProperty("Act")]
        private string RequestAct => Act;

        [JsonProperty("Token", NullValueHandling = NullValueHandling.Ignore)]
        private string RequestToken => Token;

        [JsonProperty("InstallationId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? InstallationId { get; set; }

        [JsonProperty("RegComputerId", NullValueHandling = NullValueHandling.Ignore)]
        public int? RegComputerId { get; set; }

        [JsonProperty("DeviceName", NullValueHandling = NullValueHandling.Ignore)]
        public string DeviceName { get; set; }

        [JsonProperty("DeviceId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? DeviceId { get; set; }

        /// <summary>
        /// ProtocolVersion has no setter, so every instance reports 1.
        /// </summary>
        [JsonProperty("ProtocolVersion")]
        public int ProtocolVersion { get; } = 1;

        [JsonProperty("ReportSequence", NullValueHandling = NullValueHandling.Ignore)]
        public long? ReportSequence { get; set; }

        [JsonProperty("PresenceGeneration", NullValueHandling = NullValueHandling.Ignore)]
        public long? PresenceGeneration { get; set; }

        [JsonProperty("ExpectedAuthorizationVersion", NullValueHandling = NullValueHandling.Ignore)]
        public long? ExpectedAuthorizationVersion { get; set; }

        [JsonProperty("RemoteEnabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? RemoteEnabled { get; set; }

        [JsonProperty("Endpoints", NullValueHandling = NullValueHandling.Ignore)]
        public JArray Endpoints { get; set; }

        [JsonProperty("MacAddressList", NullValueHandling = NullValueHandling.Ignore)]
        public string[] MacAddressList { get; set; }
    }
}
