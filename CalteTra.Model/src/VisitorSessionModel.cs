/*
 * A snapshot of one visitor session for JSON output. Every key is written even when empty, since
 * no NullValueHandling is set. The strings start as "", so they serialize as "" rather than null.
 * vs_ip_hash is the one member kept out of JSON.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 访客会话快照
    /// </summary>
    public sealed class VisitorSessionModel
    {
        [JsonProperty("id")]
        public long vs_id { get; set; }

        [JsonProperty("visit_id")]
        public string vs_visit_id { get; set; } = "";

        /// <summary>
        /// Nullable, so a session without a user id can hold null here.
        /// </summary>
        [JsonProperty("user_id")]
        public int? vs_user_id { get; set; }

        [JsonProperty("user_name")]
        public string vs_user_name { get; set; } = "";

        /// <summary>
        /// 客户端 IP 字符串
        /// </summary>
        [JsonProperty("ip")]
        public string vs_ip { get; set; } = "";

        /// <summary>
        /// Left out of JSON by JsonIgnore, unlike vs_ip above.
        /// </summary>
        [JsonIgnore]
        public string vs_ip_hash { get; set; } = "";

        [JsonProperty("ip_source")]
        public int vs_ip_source { get; set; }

        [JsonProperty("access_type")]
        public int vs_access_type { get; set; }

        [JsonProperty("client_type")]
        public int vs_client_type { get; set; }

        [JsonProperty("user_agent")]
        public string vs_user_agent { get; set; } = "";

        [JsonProperty("auth_type")]
        public int vs_auth_type { get; set; }

        /// <summary>
        /// Byte counters are longs and start at 0.
        /// </summary>
        [JsonProperty("bytes_in")]
        public long vs_bytes_in { get; set; }

        [JsonProperty("bytes_out")]
        public long vs_bytes_out { get; set; }

        [JsonProperty("last_route_group")]
        public string vs_last_route_group { get; set; } = "";

        [JsonProperty("end_reason")]
        public int vs_end_reason { get; set; }

        [JsonProperty("risk_level")]
        public int vs_risk_level { get; set; }

        [JsonProperty("first_seen_utc")]
        public string vs_first_seen_utc { get; set; } = "";

        [JsonProperty("last_seen_utc")]
        public string vs_last_seen_utc { get; set; } = "";

        /// <summary>
        /// A new snapshot starts at 1 rather than 0.
        /// </summary>
        [JsonProperty("request_count")]
        public long vs_request_count { get; set; } = 1;

        /// <summary>
        /// Also starts at 1. The meaning of the other int codes is not set in this class.
        /// </summary>
        [JsonProperty("status")]
        public int vs_status { get; set; } = 1;
    }
}
