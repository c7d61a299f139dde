/*
 * Holds one visitor session for JSON in a sealed class. No member sets NullValueHandling, so nulls
 * are written out, and strings start empty rather than null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model;

public sealed class VisitorSessionModel
{
    [JsonProperty("id")]
    public long vs_id { get; set; }

    [JsonProperty("visit_id")]
    public string vs_visit_id { get; set; } = "";

    /// <summary>
    /// Nullable, so a session with no user serializes as "user_id": null.
    /// </summary>
    [JsonProperty("user_id")]
    public int? vs_user_id { get; set; }

    [JsonProperty("user_name")]
    public string vs_user_name { get; set; } = "";

    [JsonProperty("ip")]
    public string vs_ip { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps this hash out of both written and read JSON, so it can only be set in code.
    /// </summary>
    [JsonIgnore]
    public string vs_ip_hash { get; set; } = "";

    [JsonProperty("ip_source")]
    public int vs_ip_source { get; set; }

    [JsonProperty("user_agent")]
    public string vs_user_agent { get; set; } = "";

    [JsonProperty("access_type")]
    public int vs_access_type { get; set; }

    [JsonProperty("client_type")]
    public int vs_client_type { get; set; }

    [JsonProperty("auth_type")]
    public int vs_auth_type { get; set; }

    [JsonProperty("last_route_group")]
    public string vs_last_route_group { get; set; } = "";

    [JsonProperty("first_seen_utc")]
    public string vs_first_seen_utc { get; set; } = "";

    [JsonProperty("last_seen_utc")]
    public string vs_last_seen_utc { get; set; } = "";

    /// <summary>
    /// Both request_count and status start at 1 rather than 0.
    /// </summary>
    [JsonProperty("request_count")]
    public long vs_request_count { get; set; } = 1;

    [JsonProperty("bytes_in")]
    public long vs_bytes_in { get; set; }

    [JsonProperty("bytes_out")]
    public long vs_bytes_out { get; set; }

    [JsonProperty("end_reason")]
    public int vs_end_reason { get; set; }

    [JsonProperty("risk_level")]
    public int vs_risk_level { get; set; }

    [JsonProperty("status")]
    public int vs_status { get; set; } = 1;
}
