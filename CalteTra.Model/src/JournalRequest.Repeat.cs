/*
 * Request with an optional category id, a title and content.
 */
namespace CalteTra.Model
{
    public class JournalRequest : BaseRequest
    {
        public int? CategoryId { get; set; }
        public string title { get; set; }
        public string content { get; set; }
    }
}
