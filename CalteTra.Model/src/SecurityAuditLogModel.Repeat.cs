/*
 * Represents one security audit entry as JSON, with every property bound to an explicit key. Nulls
 * are not skipped here, and the string fields start as empty text. The two hash fields never
 * appear in JSON.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public sealed class SecurityAuditLogModel
    {
        [JsonProperty("id")]
        public long sal_id { get; set; }

        [JsonProperty("event_id")]
        public string sal_event_id { get; set; } = "";

        [JsonProperty("visit_id")]
        public string sal_visit_id { get; set; } = "";

        [JsonProperty("request_id")]
        public string sal_request_id { get; set; } = "";

        [JsonProperty("access_type")]
        public int sal_access_type { get; set; }

        [JsonProperty("client_type")]
        public int sal_client_type { get; set; }

        [JsonProperty("auth_type")]
        public int sal_auth_type { get; set; }

        /// <summary>
        /// This is the only nullable number. When unset it serializes as "user_id": null rather
        /// than being left out.
        /// </summary>
        [JsonProperty("user_id")]
        public int? sal_user_id { get; set; }

        [JsonProperty("user_name")]
        public string sal_user_name { get; set; } = "";

        [JsonProperty("ip")]
        public string sal_ip { get; set; } = "";

        [JsonProperty("event_type")]
        public int sal_event_type { get; set; }

        [JsonProperty("resource_type")]
        public int sal_resource_type { get; set; }

        [JsonProperty("action")]
        public string sal_action { get; set; } = "";

        [JsonProperty("resource_id")]
        public string sal_resource_id { get; set; } = "";

        [JsonProperty("resource_name")]
        public string sal_resource_name { get; set; } = "";

        [JsonProperty("result")]
        public int sal_result { get; set; }

        [JsonProperty("http_status")]
        public int sal_http_status { get; set; }

        [JsonProperty("reason_code")]
        public string sal_reason_code { get; set; } = "";

        [JsonProperty("risk_level")]
        public int sal_risk_level { get; set; }

        /// <summary>
        /// Starts as the text of an empty JSON object. It is written under "detail" as a string, so
        /// any JSON inside it is escaped, not nested.
        /// </summary>
        [JsonProperty("detail")]
        public string sal_detail_json { get; set; } = "{}";

        [JsonProperty("event_time_utc")]
        public string sal_event_time_utc { get; set; } = "";

        /// <summary>
        /// JsonIgnore keeps both hash fields out of serialized output and leaves them unset by
        /// deserialization, so code must fill them directly.
        /// </summary>
        [JsonIgnore]
        public string sal_prev_hash { get; set; } = "";

        [JsonIgnore]
        public string sal_row_hash { get; set; } = "";
    }
}
