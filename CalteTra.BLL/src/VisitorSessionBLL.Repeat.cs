using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;

/// <summary>
/// 访问会话业务逻辑层。
/// </summary>
public sealed class VisitorSessionBLL
{
    private readonly VisitorSessionDAL visitorSessionDAL;

    /// <summary>
    /// 初始化访问会话业务逻辑层。
    /// </summary>
    /// <param name="dataHelper">数据访问入口。</param>

    public VisitorSessionBLL(DataHelper20251029 dataHelper)
    {
        visitorSessionDAL = new VisitorSessionDAL(dataHelper);
    }

    /// <summary>
    /// 新增访问会话记录。
    /// </summary>
    /// <param name="model">访问会话模型。</param>
    /// <returns>受影响的行数。</returns>
    public int Insert(VisitorSessionModel model)
    {
        // A null model throws ArgumentNullException. Missing fields throw ArgumentException
        // instead of returning 0.
        ArgumentNullException.ThrowIfNull(model);

        // Whitespace-only values count as empty, so a visit id of "  " is rejected.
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

    /// <summary>
    /// 按访问编号查询会话。
    /// </summary>
    /// <param name="visitId">访问编号。</param>
    /// <returns>访问会话；不存在返回 null。</returns>
    public VisitorSessionModel? GetByVisitId(string visitId)
    {
        return visitorSessionDAL.GetByVisitId(visitId);
    }

    /// <summary>
    /// 按页查询访问会话。
    /// </summary>
    /// <param name="pageNumber">页码，从 1 开始。</param>
    /// <param name="pageSize">每页条数。</param>
    /// <param name="userId">用户 ID，可为空。</param>
    /// <param name="ip">客户端 IP，可为空。</param>
    /// <param name="accessType">访问类型编码，可为空。</param>
    /// <param name="riskLevel">风险等级编码，可为空。</param>
    /// <returns>访问会话列表。</returns>
    public List<VisitorSessionModel> GetPage(int pageNumber, int pageSize, int? userId = null, string? ip = null, int? accessType = null, int? riskLevel = null)
    {
        // Paging input is normalised here, not rejected. A page of 0 becomes 1, a size of 0
        // becomes 1, and a size of 500 becomes 100.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, 100);
        return visitorSessionDAL.GetPage(pageNumber, pageSize, userId, ip, accessType, riskLevel);
    }

    /// <summary>
    /// 更新访问会话心跳、路由分组和风险信息。
    /// </summary>
    /// <param name="visitId">访问编号。</param>
    /// <param name="lastSeenUtc">最后活跃 UTC 时间。</param>
    /// <param name="routeGroup">访问路由分组。</param>
    /// <param name="bytesIn">累计入站字节数。</param>
    /// <param name="bytesOut">累计出站字节数。</param>
    /// <param name="riskLevel">风险等级编码。</param>
    /// <returns>受影响的行数。</returns>
    public int UpdateActivity(string visitId, string lastSeenUtc, string? routeGroup, long bytesIn, long bytesOut, int riskLevel)
    {
        // The values pass through unchecked. A null or empty visitId is left for the DAL to
        // handle.
        return visitorSessionDAL.UpdateActivity(visitId, lastSeenUtc, routeGroup, bytesIn, bytesOut, riskLevel);
    }

    /// <summary>
    /// 将访客会话绑定到已验证用户。
    /// </summary>
    /// <param name="visitId">访问编号。</param>
    /// <param name="userId">用户 ID。</param>
    /// <param name="userName">用户名。</param>
    /// <param name="authType">认证类型编码。</param>
    /// <returns>受影响的行数。</returns>
    public int BindUser(string visitId, int userId, string? userName, int authType)
    {
        return visitorSessionDAL.BindUser(visitId, userId, userName, authType);
    }

    /// <summary>
    /// 结束访问会话。
    /// </summary>
    /// <param name="visitId">访问编号。</param>
    /// <param name="lastSeenUtc">最后活跃 UTC 时间。</param>
    /// <param name="endReason">结束原因编码。</param>
    /// <returns>受影响的行数。</returns>
    public int End(string visitId, string lastSeenUtc, int endReason)
    {
        return visitorSessionDAL.End(visitId, lastSeenUtc, endReason);
    }

    /// <summary>
    /// 删除指定时间之前的访问会话。
    /// </summary>
    /// <param name="cutoffUtc">截止 UTC 时间。</param>
    /// <returns>受影响的行数。</returns>
    public int DeleteOlderThan(string cutoffUtc)
    {
        // Times are passed as strings. Comparing them against stored values depends on both using
        // the same UTC text format.
        return visitorSessionDAL.DeleteOlderThan(cutoffUtc);
    }

    /// <summary>
    /// 结束超时未活跃的会话。
    /// </summary>
    /// <param name="cutoffUtc">截止 UTC 时间。</param>
    /// <returns>受影响的行数。</returns>
    public int EndInactive(string cutoffUtc)
    {
        // This ends inactive sessions but does not delete them; DeleteOlderThan removes rows.
        return visitorSessionDAL.EndInactive(cutoffUtc);
    }

    /// <summary>
    /// 获取访问会话总数。
    /// </summary>
    /// <returns>总数。</returns>
    public long Count()
    {
        return visitorSessionDAL.Count();
    }

    /// <summary>
    /// 获取访问状态汇总。
    /// </summary>
    /// <param name="sinceUtc">起始 UTC 时间。</param>
    /// <returns>按指标名称聚合的数值。</returns>
    public Dictionary<string, long> GetSummary(string sinceUtc)
    {
        return visitorSessionDAL.GetSummary(sinceUtc);
    }
}
