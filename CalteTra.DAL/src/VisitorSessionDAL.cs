/*
 * Stores and queries VisitorSession rows through DataHelper20251029: one row per visit id, with
 * request count, byte totals and risk level kept as running values. Insert creates the row,
 * UpdateActivity adds each request to it, BindUser attaches a user, and End or EndInactive closes
 * it with status 2. The paging, summary and count methods read the table, and DeleteOlderThan
 * prunes it. Every method passes values as parameters, and Map turns each row back into a
 * VisitorSessionModel.
 */
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL;

/// <summary>
/// Data access for the visitor session table.
/// </summary>
public sealed class VisitorSessionDAL
{
    private readonly DataHelper20251029 dataHelper;

    public VisitorSessionDAL(DataHelper20251029 dataHelper) => this.dataHelper = dataHelper;

    public int Insert(VisitorSessionModel model)
    {
        // A missing user id is sent as DBNull.Value so the column is stored as NULL rather than
        // failing to convert.
        Dictionary<string, object> p = new()
        {
            ["vs_visit_id"] = model.vs_visit_id,
            ["vs_user_id"] = model.vs_user_id.HasValue ? model.vs_user_id.Value : DBNull.Value,
            ["vs_user_name"] = model.vs_user_name,
            ["vs_ip"] = model.vs_ip,
            ["vs_ip_hash"] = model.vs_ip_hash,
            ["vs_ip_source"] = model.vs_ip_source,
            ["vs_access_type"] = model.vs_access_type,
            ["vs_client_type"] = model.vs_client_type,
            ["vs_auth_type"] = model.vs_auth_type,
            ["vs_user_agent"] = model.vs_user_agent,
            ["vs_last_route_group"] = model.vs_last_route_group,
            ["vs_first_seen_utc"] = model.vs_first_seen_utc,
            ["vs_last_seen_utc"] = model.vs_last_seen_utc,
            ["vs_request_count"] = model.vs_request_count,
            ["vs_bytes_in"] = model.vs_bytes_in,
            ["vs_bytes_out"] = model.vs_bytes_out,
            ["vs_status"] = model.vs_status,
            ["vs_end_reason"] = model.vs_end_reason,
            ["vs_risk_level"] = model.vs_risk_level,
        };
        return dataHelper.InsertRecord("VisitorSession", p);
    }

    public VisitorSessionModel? GetByVisitId(string visitId)
    {
        Dictionary<string, object> p = new() { ["vs_visit_id"] = visitId };
        DataTable dt = dataHelper.QueryTop1Record("VisitorSession", "vs_visit_id=@vs_visit_id", p);
        // Null when no session has this visit id; otherwise the first matching row.
        return dt.Rows.Count == 0 ? null : Map(dt.Rows[0]);
    }

    /// <summary>
    /// Returns one page ordered by vs_last_seen_utc. Each filter that is supplied adds one equality
    /// condition.
    /// </summary>
    public List<VisitorSessionModel> GetPage(int pageNumber, int pageSize, int? userId = null,
        string? ip = null, int? accessType = null, int? riskLevel = null)
    {
        List<string> criteria = [];
        Dictionary<string, object> p = [];
        if (userId.HasValue) { criteria.Add("vs_user_id=@vs_user_id"); p["vs_user_id"] = userId.Value; }
        if (!string.IsNullOrWhiteSpace(ip)) { criteria.Add("vs_ip=@vs_ip"); p["vs_ip"] = ip.Trim(); }
        if (accessType.HasValue) { criteria.Add("vs_access_type=@vs_access_type"); p["vs_access_type"] = accessType.Value; }
        if (riskLevel.HasValue) { criteria.Add("vs_risk_level=@vs_risk_level"); p["vs_risk_level"] = riskLevel.Value; }

        // Conditions are joined with " AND ", so with no filters the filter is an empty string and
        // the parameters are null.
        DataTable dt = dataHelper.QueryRecordsWithPagination("VisitorSession", "vs_last_seen_utc", false,
            pageNumber, pageSize, string.Join(" AND ", criteria), 1, p.Count == 0 ? null : p);
        return dt.Rows.Cast<DataRow>().Select(Map).ToList();
    }

    /// <summary>
    /// Adds one request to an existing session. The counter goes up by one, and the byte deltas are
    /// added to the stored totals.
    /// </summary>
    public int UpdateActivity(string visitId, string lastSeenUtc, string? routeGroup, long bytesIn, long bytesOut, int riskLevel)
    {
        Dictionary<string, object> p = new()
        {
            ["vs_visit_id"] = visitId,
            ["vs_last_seen_utc"] = lastSeenUtc,
            ["vs_last_route_group"] = routeGroup ?? string.Empty,
            ["vs_bytes_in"] = Math.Max(0L, bytesIn),
            ["vs_bytes_out"] = Math.Max(0L, bytesOut),
            ["vs_risk_level"] = riskLevel,
        };
        // A null or empty route group arrives as '' and the CASE keeps the stored value. The
        // two-argument MAX means risk only rises: stored 2 with new 1 stays 2.
        const string sql = """

UPDATE VisitorSession
SET vs_last_seen_utc=@vs_last_seen_utc,
    vs_last_route_group=CASE
        WHEN @vs_last_route_group='' THEN vs_last_route_group
        ELSE @vs_last_route_group
    END,
    vs_request_count=vs_request_count+1,
    vs_bytes_in=vs_bytes_in+@vs_bytes_in,
    vs_bytes_out=vs_bytes_out+@vs_bytes_out,
    vs_risk_level=MAX(vs_risk_level,@vs_risk_level)
WHERE vs_visit_id=@vs_visit_id;
""";
        return dataHelper.UpdateRecords(p, sql);
    }

    public int BindUser(string visitId, int userId, string userName, int authType)
    {
        Dictionary<string, object> values = new()
        {
            ["vs_user_id"] = userId,
            ["vs_user_name"] = userName,
            ["vs_auth_type"] = authType,
        };
        Dictionary<string, object> criteria = new() { ["vs_visit_id"] = visitId };
        return dataHelper.UpdateRecords("VisitorSession", values, criteria, "vs_visit_id=@vs_visit_id");
    }

    /// <summary>
    /// Marks the session ended by setting status 2 and records the reason and the final seen time.
    /// </summary>
    public int End(string visitId, string lastSeenUtc, int endReason)
    {
        Dictionary<string, object> values = new()
        {
            ["vs_last_seen_utc"] = lastSeenUtc,
            ["vs_status"] = 2,
            ["vs_end_reason"] = endReason,
        };
        Dictionary<string, object> criteria = new() { ["vs_visit_id"] = visitId };
        return dataHelper.UpdateRecords("VisitorSession", values, criteria, "vs_visit_id=@vs_visit_id");
    }

    public int DeleteOlderThan(string cutoffUtc)
    {
        Dictionary<string, object> p = new() { ["cutoff_utc"] = cutoffUtc };
        // The cutoff is compared directly with vs_last_seen_utc, so it must be written in the same
        // format the column holds.
        return dataHelper.DeleteRecords("VisitorSession", "vs_last_seen_utc<@cutoff_utc", p);
    }

    /// <summary>
    /// Closes only sessions still at status 1 whose last activity is before the cutoff, setting
    /// status 2 and reason 1. Sessions already ended are not touched.
    /// </summary>
    public int EndInactive(string cutoffUtc)
    {
        Dictionary<string, object> p = new()
        {
            ["cutoff_utc"] = cutoffUtc,
            ["ended"] = 2,
            ["active"] = 1,
            ["reason"] = 1,
        };
        const string sql = """
UPDATE VisitorSession SET vs_status=@ended,vs_end_reason=@reason
WHERE vs_status=@active AND vs_last_seen_utc<@cutoff_utc;
""";
        return dataHelper.UpdateRecords(p, sql);
    }

    public long Count()
    {
        DataTable dt = dataHelper.QueryRecords("SELECT COUNT(1) AS Total FROM VisitorSession", null);
        // Returns 0 if the query gives no row.
        return dt.Rows.Count == 0 ? 0L : Convert.ToInt64(dt.Rows[0]["Total"]);
    }

    /// <summary>Aggregate counters for the visits seen since the given time.</summary>
    public Dictionary<string, long> GetSummary(string sinceUtc)
    {
        Dictionary<string, object> p = new() { ["since_utc"] = sinceUtc };
        // The aggregate has no GROUP BY, so it returns exactly one row even when nothing matches,
        // which is why Rows[0] is read directly. Remote visits are those with access type 2, risky
        // ones have a risk level of 2 or more, and Users counts distinct non-null user ids.
        const string sql = """

SELECT COUNT(1) AS Visits,
       SUM(CASE WHEN vs_access_type=2 THEN 1 ELSE 0 END) AS RemoteVisits,
       SUM(CASE WHEN vs_risk_level>=2 THEN 1 ELSE 0 END) AS RiskVisits,
       COUNT(DISTINCT CASE WHEN vs_user_id IS NOT NULL THEN vs_user_id END) AS Users
FROM VisitorSession WHERE vs_last_seen_utc>=@since_utc;
""";
        DataTable dt = dataHelper.QueryRecords(sql, p);
        DataRow row = dt.Rows[0];
        // With no matching rows the SUM columns come back NULL while COUNT gives 0, so V maps NULL
        // to 0 and all four totals start at zero.
        long V(string name) => row.IsNull(name) ? 0L : Convert.ToInt64(row[name]);
        return new()
        {
            ["Visits"] = V("Visits"),
            ["RemoteVisits"] = V("RemoteVisits"),
            ["RiskVisits"] = V("RiskVisits"),
            ["Users"] = V("Users"),
        };
    }

    /// <summary>
    /// A NULL vs_user_id maps to null. Any other numeric column holding NULL makes Convert throw. A
    /// NULL text column becomes an empty string through ToString, so the ?? fallback is only a
    /// guard against a null return.
    /// </summary>
    private static VisitorSessionModel Map(DataRow row) => new()
    {
        vs_id = Convert.ToInt64(row["vs_id"]),
        vs_visit_id = row["vs_visit_id"].ToString() ?? string.Empty,
        vs_user_id = row.IsNull("vs_user_id") ? null : Convert.ToInt32(row["vs_user_id"]),
        vs_user_name = row["vs_user_name"].ToString() ?? string.Empty,
        vs_ip = row["vs_ip"].ToString() ?? string.Empty,
        vs_ip_hash = row["vs_ip_hash"].ToString() ?? string.Empty,
        vs_ip_source = Convert.ToInt32(row["vs_ip_source"]),
        vs_access_type = Convert.ToInt32(row["vs_access_type"]),
        vs_client_type = Convert.ToInt32(row["vs_client_type"]),
        vs_auth_type = Convert.ToInt32(row["vs_auth_type"]),
        vs_user_agent = row["vs_user_agent"].ToString() ?? string.Empty,
        vs_last_route_group = row["vs_last_route_group"].ToString() ?? string.Empty,
        vs_first_seen_utc = row["vs_first_seen_utc"].ToString() ?? string.Empty,
        vs_last_seen_utc = row["vs_last_seen_utc"].ToString() ?? string.Empty,
        vs_request_count = Convert.ToInt64(row["vs_request_count"]),
        vs_bytes_in = Convert.ToInt64(row["vs_bytes_in"]),
        vs_bytes_out = Convert.ToInt64(row["vs_bytes_out"]),
        vs_status = Convert.ToInt32(row["vs_status"]),
        vs_end_reason = Convert.ToInt32(row["vs_end_reason"]),
        vs_risk_level = Convert.ToInt32(row["vs_risk_level"]),
    };
}
