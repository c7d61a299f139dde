/*
 * Query fields for journals. IncludeFullContent is a plain bool and is false by default.
 */
namespace CalteTra.Model
{
    public class JournalRequest : BaseRequest
    {
        public int? CategoryId    { get; set; }

        public string? title      { get; set; }

        public string? content    { get; set; }

        public string? StartDate  { get; set; }

        public string? EndDate    { get; set; }

        public string? SortType   { get; set; }

        public bool IncludeFullContent { get; set; }
    }
}
