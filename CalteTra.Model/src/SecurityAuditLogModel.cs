/*
 * Holds one security audit event, mapping properties with the sal_ prefix to JSON keys without it,
 * except sal_detail_json, which appears as "detail". No field ignores nulls, and the strings
 * default to empty text, so an unset event still writes every key. The numeric codes stay raw ints
 * with no range check.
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

        /// <summary>
        /// sal_user_id can be null, unlike every other number here.
        /// </summary>
        [JsonProperty("user_id")]
        public int? sal_user_id { get; set; }

        [JsonProperty("user_name")]
        public string sal_user_name { get; set; } = "";

        [JsonProperty("ip")]
        public string sal_ip { get; set; } = "";

        [JsonProperty("access_type")]
        public int sal_access_type { get; set; }

        [JsonProperty("client_type")]
        public int sal_client_type { get; set; }

        [JsonProperty("auth_type")]
        public int sal_auth_type { get; set; }

        [JsonProperty("event_type")]
        public int sal_event_type { get; set; }

        [JsonProperty("action")]
        public string sal_action { get; set; } = "";

        [JsonProperty("resource_type")]
        public int sal_resource_type { get; set; }

        [JsonProperty("resource_id")]
        public string sal_resource_id { get; set; } = "";

        [JsonProperty("resource_name")]
        public string sal_resource_name { get; set; } = "";

        [JsonProperty("result")]
        public int sal_result { get; set; }

        [JsonProperty("http_status")]
        public int sal_http_status { get; set; }

        [JsonProperty("risk_level")]
        public int sal_risk_level { get; set; }

        [JsonProperty("reason_code")]
        public string sal_reason_code { get; set; } = "";

        [JsonProperty("request_id")]
        public string sal_request_id { get; set; } = "";

        /// <summary>
        /// The detail field holds JSON text as a string and starts as "{}". It is written as a
        /// quoted string, not as a nested object.
        /// </summary>
        [JsonProperty("detail")]
        public string sal_detail_json { get; set; } = "{}";

        [JsonProperty("event_time_utc")]
        public string sal_event_time_utc { get; set; } = "";

        /// <summary>
        /// Both hash fields are excluded from JSON in both directions, so only code sets and reads
        /// them.
        /// </summary>
        [JsonIgnore]
        public string sal_prev_hash { get; set; } = "";

        [JsonIgnore]
        public string sal_row_hash { get; set; } = "";
    }
}
