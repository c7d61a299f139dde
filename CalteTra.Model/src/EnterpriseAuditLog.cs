/*
 * Defines the numeric vocabularies of an audit record: which event happened, what kind of resource
 * it touched, how it ended and how risky it was rated. Every member has an explicit value, so
 * stored numbers stay valid when members are reordered or added.
 */
namespace CalteTra.Model
{
    /// <summary>
    /// Codes are banded by thousands: 1xxx sign-in and page activity, 2xxx files with 21xx for
    /// folders, 3xxx users, 4xxx storage, 5001 remote access, 6xxx shutdown and restart, 7xxx
    /// security alerts.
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
        DataChanged = 1102,
        FileUploaded = 2001,
        FileDownloaded = 2002,
        FilePreviewed = 2003,
        FileDeleted = 2004,
        FilesBatchDeleted = 2005,
        RecycleBinRestored = 2006,
        PermanentlyDeleted = 2007,
        FileUpdated = 2008,
        FolderCreated = 2101,
        FolderDeleted = 2102,
        UserCreated = 3001,
        UserDeleted = 3002,
        UserPermissionChanged = 3003,
        PasswordReset = 3004,
        RegistrationForbidden = 3005,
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
        HttpPollingAbused = 7005,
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
        Api = 7
    }

    public enum AuditResult
    {
        Unknown = 0,
        Success = 1,
        Failure = 2,
        Denied = 3
    }

    public enum AuditRiskLevel
    {
        Normal = 0,
        Notice = 1,
        Suspicious = 2,
        High = 3,
        Critical = 4
    }
}
