/*
 * Session states start at 1, so a default zero value matches neither member.
 */
namespace CalteTra.Model
{
    public enum VisitorSessionStatus
    {
        Active = 1,
        Ended = 2
    }
}
