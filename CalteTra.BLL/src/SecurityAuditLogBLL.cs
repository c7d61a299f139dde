/*
 * Business-layer front for the security audit log: it checks entries before inserting them, limits
 * paging input and passes everything else to one SecurityAuditLogDAL built from the shared data
 * helper. New entries go through the DAL's chained insert, and VerifyChain returns the DAL's
 * integrity result unchanged.
 */
using CalteTra.Model;
using CalteTra.DAL;

namespace CalteTra.BLL;

public sealed class SecurityAuditLogBLL
{
    /// <summary>
    /// Upper bound for pageSize in both paged queries, so no request can ask for more than 100
    /// rows.
    /// </summary>
    private const int MaxPageSize = 100;

    private readonly SecurityAuditLogDAL securityAuditLogDAL;

    public SecurityAuditLogBLL(DataHelper20251029 dataHelper)
    {
        securityAuditLogDAL = new SecurityAuditLogDAL(dataHelper);
    }

    public int Insert(SecurityAuditLogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Both identifiers are required before the chained insert; null, empty or whitespace-only
        // values throw ArgumentException naming model.
        if (string.IsNullOrWhiteSpace(model.sal_event_id)) throw new ArgumentException("审计事件编号不能为空。", nameof(model));
        if (string.IsNullOrWhiteSpace(model.sal_visit_id)) throw new ArgumentException("访问编号不能为空。", nameof(model));
        return securityAuditLogDAL.InsertChained(model);
    }

    public List<SecurityAuditLogModel> GetPage(int pageNumber, int pageSize, string? visitId = null, int? userId = null, int? eventType = null, int? riskLevel = null)
    {
        pageNumber = Math.Max(1, pageNumber);
        // Out-of-range input is corrected rather than rejected; e.g. pageNumber 0 becomes 1,
        // pageSize 500 becomes 100 and pageSize 0 becomes 1.
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        return securityAuditLogDAL.GetPage(pageNumber, pageSize, visitId, userId, eventType, riskLevel);
    }

    public int DeleteOlderThan(string cutoffUtc) => securityAuditLogDAL.DeleteOlderThan(cutoffUtc);

    public List<PageVisitSummaryModel> GetPageVisitSummary(int pageNumber, int pageSize, string? ip = null)
    {
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        return securityAuditLogDAL.GetPageVisitSummary(pageNumber, pageSize, ip);
    }

    public long Count() => securityAuditLogDAL.Count();

    public (bool intact, long @checked, long? firstBadId) VerifyChain() => securityAuditLogDAL.VerifyChain();
}
