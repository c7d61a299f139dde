/*
 * Request that carries a single JournalType string on top of BaseRequest.
 */
namespace CalteTra.Model
{
    public class JournalTypeRequest : BaseRequest
    {
        public string? JournalType { get; set; }
    }
}
