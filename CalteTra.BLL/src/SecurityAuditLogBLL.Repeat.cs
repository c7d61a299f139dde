/*
 * Guards security audit log operations and forwards them to SecurityAuditLogDAL. Inserts go
 * through InsertChained after the event and visit ids are checked. VerifyChain lets callers
 * confirm the chained records. The query methods clamp paging before reaching the DAL.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    /// <summary>
    /// 安全审计日志业务逻辑层。
    /// </summary>
    public sealed class SecurityAuditLogBLL
    {
        /// <summary>
        /// 安全检查日志数据访问层。
        /// </summary>
        private readonly SecurityAuditLogDAL securityAuditLogDAL;

        /// <summary>
        /// 使用数据访问助手初始化安全审计日志业务逻辑层。
        /// </summary>
        /// <param name="dataHelper">数据访问助手。</param>
        public SecurityAuditLogBLL(DataHelper20251029 dataHelper)
        {
            // The helper itself is not stored; only the DAL built from it is kept.
            securityAuditLogDAL = new SecurityAuditLogDAL(dataHelper);
        }

        /// <summary>
        /// 写入一条安全审计日志。
        /// </summary>
        /// <param name="model">安全审计日志模型。</param>
        /// <returns>数据访问层的写入结果。</returns>
        public int Insert(SecurityAuditLogModel model)
        {
            // A null model throws ArgumentNullException before any field is read.
            ArgumentNullException.ThrowIfNull(model);
            // Null, empty or whitespace-only ids throw ArgumentException naming the model
            // parameter, so nothing is written.
            if (string.IsNullOrWhiteSpace(model.sal_event_id))
            {
                throw new ArgumentException("审计事件编号不能为空。", nameof(model));
            }

            if (string.IsNullOrWhiteSpace(model.sal_visit_id))
            {
                throw new ArgumentException("访问编号不能为空。", nameof(model));
            }

            // InsertChained is used rather than a plain insert, so each record joins the hash
            // chain that VerifyChain checks.
            return securityAuditLogDAL.InsertChained(model);
        }

        /// <summary>
        /// 分页查询安全检查日志。
        /// </summary>
        /// <param name="pageNumber">页码，从 1 开始。</param>
        /// <param name="pageSize">每页数量。</param>
        /// <param name="visitId">访问唯一标识。</param>
        /// <param name="userId">用户编号。</param>
        /// <param name="eventType">事件类型。</param>
        /// <param name="riskLevel">风险等级。</param>
        /// <returns>日志模型集合。</returns>
        public List<SecurityAuditLogModel> GetPage(
            int pageNumber,
            int pageSize,
            string? visitId = null,
            int? userId = null,
            int? eventType = null,
            int? riskLevel = null)
        {
            // Page numbers below 1 become 1 and sizes are clamped to 1..100. Example: page 0 with
            // size 500 becomes page 1 with size 100.
            pageNumber = Math.Max(1, pageNumber);
            pageSize = Math.Clamp(pageSize, 1, 100);
            // Null filters are passed on as null.
            return securityAuditLogDAL.GetPage(pageNumber, pageSize, visitId, userId, eventType, riskLevel);
        }

        /// <summary>
        /// 删除早于指定时间的安全检查日志。
        /// </summary>
        /// <param name="cutoffUtc">UTC 截止时间。</param>
        /// <returns>删除行数。</returns>
        public int DeleteOlderThan(string cutoffUtc)
        {
            // The cutoff is passed as a string without parsing, so its format is left to the DAL.
            return securityAuditLogDAL.DeleteOlderThan(cutoffUtc);
        }

        /// <summary>
        /// 查询按 IP 分组的页面访问汇总信息。
        /// </summary>
        /// <param name="pageNumber">页码，从 1 开始。</param>
        /// <param name="pageSize">每页数量。</param>
        /// <param name="ip">筛选的 IP 地址。</param>
        /// <returns>页面访问汇总模型集合。</returns>
        public List<PageVisitSummaryModel> GetPageVisitSummary(int pageNumber, int pageSize, string? ip = null)
        {
            // Same clamping as GetPage; for example, size 0 becomes 1.
            pageNumber = Math.Max(1, pageNumber);
            pageSize = Math.Clamp(pageSize, 1, 100);
            return securityAuditLogDAL.GetPageVisitSummary(pageNumber, pageSize, ip);
        }

        /// <summary>
        /// 统计安全检查日志总数。
        /// </summary>
        /// <returns>日志总数。</returns>
        public long Count()
        {
            return securityAuditLogDAL.Count();
        }

        /// <summary>
        /// 校验安全审计日志哈希链。
        /// </summary>
        /// <returns>校验结果、总行数和首个异常编号。</returns>
        public (bool Valid, long TotalCount, long? FirstInvalidAuditId) VerifyChain()
        {
            return securityAuditLogDAL.VerifyChain();
        }
    }
}
