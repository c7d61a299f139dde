namespace CalteTra.Services;

/// <summary>
/// 访客审计设置（配置节 VisitorAudit）。
/// </summary>
public sealed class VisitorAuditOptions
{
    public const string SectionName = "VisitorAudit";

    /// <summary>
    /// 访客会话空闲多少分钟后视为新的访问。
    /// </summary>
    public int SessionIdleMinutes { get; set; } = 30;
}
