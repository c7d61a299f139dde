/*
 * Defines the codes that describe a visitor and an audit record: how and from where the visitor
 * connected, how it authenticated, what client it used, whether its address came directly or
 * through a proxy, session state, outcome, risk level, event kind and the kind of resource
 * affected. Each member has an explicit number, so its integer value does not depend on
 * declaration order.
 */
namespace CalteTra.Model;

public enum VisitorAccessType
{
    Unknown = 0,
    Lan = 1,
    Remote = 2,
    DesktopLocal = 3,
    Tv = 4,
}

public enum VisitorAuthType
{
    Anonymous = 0,
    Bearer = 1,
    FileCookie = 2,
    DesktopTicket = 3,
    TvSession = 4,
}

public enum VisitorClientType
{
    Unknown = 0,
    Web = 1,
    Android = 2,
    Tv = 3,
    WindowsDesktop = 4,
}

public enum VisitorIpSource
{
    Direct = 0,
    TrustedProxy = 1,
}

/// <summary>
/// No member is zero, so a default or unset field of this type holds 0, which matches neither
/// Active nor Ended.
/// </summary>
public enum VisitorSessionStatus
{
    Active = 1,
    Ended = 2,
}

public enum AuditResult
{
    Unknown = 0,
    Success = 1,
    Failure = 2,
    Denied = 3,
}

public enum AuditRiskLevel
{
    Normal = 0,
    Notice = 1,
    Suspicious = 2,
    High = 3,
}

/// <summary>
/// Codes are grouped by thousands: 1000s for sign-in, token and page events, 2000s for files and
/// folders, 3000s for users, 4000s for storage, 5000s for remote access, 6000s for shutdown and
/// restart, 7000s for denials and failures.
/// </summary>
public enum AuditEventType
{
    LoginSucceeded = 1001,
    LoginFailed = 1002,
    Logout = 1003,
    InvalidToken = 1004,
    DesktopTicketCreated = 1005,
    DesktopTicketExchanged = 1006,
    PageViewed = 1101,
    FileUploaded = 2001,
    FileDownloaded = 2002,
    FilePreviewed = 2003,
    FileDeleted = 2004,
    FilesBatchDeleted = 2005,
    RecycleBinRestored = 2006,
    PermanentlyDeleted = 2007,
    FolderCreated = 2101,
    FolderDeleted = 2102,
    UserCreated = 3001,
    UserDeleted = 3002,
    UserPermissionChanged = 3003,
    PasswordReset = 3004,
    StorageCreated = 4001,
    StorageChanged = 4002,
    StorageDeleted = 4003,
    RemoteAccessChanged = 5001,
    Shutdown = 6001,
    Restart = 6002,
    AccessDenied = 7001,
    InvalidAuthentication = 7002,
    TvAccessOutsideLan = 7003,
    RepeatedLoginFailures = 7004,
}

public enum AuditResourceType
{
    None = 0,
    File = 1,
    Folder = 2,
    User = 3,
    Permission = 4,
    Storage = 5,
    System = 6,
}
