using CalteTra.Model;

namespace CalteTra.Services;

/// <summary>
/// 单次请求的访客信息（按请求注册），由 VisitorTrackingMiddleware 填写，审计服务和会话跟踪读取。
/// </summary>
public sealed class VisitorRequestContext
{
    public string VisitId { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public VisitorIpSource IpSource { get; set; }
    public string UserAgent { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public int? UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public VisitorAccessType AccessType { get; set; }
    public VisitorClientType ClientType { get; set; }
    public VisitorAuthType AuthType { get; set; }
}
