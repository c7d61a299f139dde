/*
 * Wraps the visitor-session data layer, adding argument checks on insert and bounds on paging. All
 * other calls pass straight through. A session is keyed by its visit id string: it is created with
 * Insert, then updated by UpdateActivity and BindUser, and closed by End or in bulk by
 * EndInactive. Times reach the data layer as strings, and cutoffs select sessions to end or
 * delete.
 */
using System;
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;

public sealed class VisitorSessionBLL
{
    private readonly VisitorSessionDAL visitorSessionDAL;

    public VisitorSessionBLL(DataHelper20251029 dataHelper)
    {
        visitorSessionDAL = new VisitorSessionDAL(dataHelper);
    }

    public int Insert(VisitorSessionModel model)
    {
        // Null throws ArgumentNullException. A blank visit id or IP throws ArgumentException
        // naming the model parameter, so nothing is written.
        ArgumentNullException.ThrowIfNull(model);
        if (string.IsNullOrWhiteSpace(model.vs_visit_id))
        {
            throw new ArgumentException("访问编号不能为空。", nameof(model));
        }
        if (string.IsNullOrWhiteSpace(model.vs_ip))
        {
            throw new ArgumentException("访问 IP 不能为空。", nameof(model));
        }
        return visitorSessionDAL.Insert(model);
    }

    public VisitorSessionModel? GetByVisitId(string visitId) => visitorSessionDAL.GetByVisitId(visitId);

    public List<VisitorSessionModel> GetPage(int pageNumber, int pageSize, int? userId = null, string? ip = null, int? accessType = null, int? riskLevel = null)
    {
        // Normalizes paging before the query: page 0 or -5 becomes 1. A page size of 500 becomes
        // 100, and 0 becomes 1.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, 100);
        return visitorSessionDAL.GetPage(pageNumber, pageSize, userId, ip, accessType, riskLevel);
    }

    /// <summary>
    /// No validation here, so any visit id and counters reach the data layer unchanged, and its
    /// return value is handed back as is.
    /// </summary>
    public int UpdateActivity(string visitId, string lastSeenUtc, string? routeGroup, long bytesIn, long bytesOut, int riskLevel)
    {
        return visitorSessionDAL.UpdateActivity(visitId, lastSeenUtc, routeGroup, bytesIn, bytesOut, riskLevel);
    }

    public int BindUser(string visitId, int userId, string userName, int authType)
    {
        return visitorSessionDAL.BindUser(visitId, userId, userName, authType);
    }

    public int End(string visitId, string lastSeenUtc, int endReason)
    {
        return visitorSessionDAL.End(visitId, lastSeenUtc, endReason);
    }

    public int DeleteOlderThan(string cutoffUtc)
    {
        return visitorSessionDAL.DeleteOlderThan(cutoffUtc);
    }

    /// <summary>
    /// Passes the cutoff string unparsed; comparison semantics are those of the data layer.
    /// </summary>
    public int EndInactive(string cutoffUtc)
    {
        return visitorSessionDAL.EndInactive(cutoffUtc);
    }

    public long Count() => visitorSessionDAL.Count();

    /// <summary>
    /// Returns the data layer's named counts for sessions since the given time string.
    /// </summary>
    public Dictionary<string, long> GetSummary(string sinceUtc)
    {
        return visitorSessionDAL.GetSummary(sinceUtc);
    }
}
