/*
 * Adds a single keyword, Kw, to the base request.
 */
namespace CalteTra.Model
{
    public class SearchRequest : BaseRequest
    {
        public string Kw { get; set; }
    }
}
