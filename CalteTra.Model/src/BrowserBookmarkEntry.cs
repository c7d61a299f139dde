/*
 * Pairs a Name with a Url string, both defaulting to empty instead of null.
 */
namespace CalteTra.Model;

public sealed class BrowserBookmarkEntry
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
