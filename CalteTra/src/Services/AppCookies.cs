namespace CalteTra.Services;

/// <summary>
/// 网站使用的 Cookie 名称。
/// </summary>
public static class AppCookies
{
    /// <summary>
    /// 文件访问会话 Cookie，由 Api/FileAccess/Session 写入。
    /// </summary>
    public const string FileAccessToken = FileAccessSessionStore.CookieName;
}
