/*
 * Visitor access categories; Unknown is zero, so an unset value defaults to it.
 */
namespace CalteTra.Model
{
    public enum VisitorAccessType
    {
        Unknown = 0,
        Lan = 1,
        Remote = 2,
        DesktopLocal = 3,
        Tv = 4
    }
}
