/*
 * Enums that classify a visitor by client kind, authentication method and the source of its IP
 * address.
 */
namespace CalteTra.Model
{
    public enum VisitorClientType
    {
        /// <summary>
        /// Zero value, so a field that is never set reads as Unknown.
        /// </summary>
        Unknown = 0,
        Web = 1,
        Android = 2,
        Tv = 3,
        WindowsDesktop = 4,
        Mobile = 5
    }

    public enum VisitorAuthType
    {
        Anonymous = 0,
        Bearer = 1,
        FileCookie = 2,
        DesktopTicket = 3,
        TvSession = 4,
        Password = 5,
        InternalDelay = 6
    }

    public enum VisitorIpSource
    {
        Direct = 0,
        TrustedProxy = 1
    }
}
