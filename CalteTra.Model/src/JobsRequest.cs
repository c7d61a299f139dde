/*
 * Request that carries old_name, name and an optional SortModel list.
 */
namespace CalteTra.Model
{
    public class JobsRequest : BaseRequest
    {
        public string? old_name { get; set; }

        public string? name { get; set; }
        public List<SortModel>? SortArr { get; set;}
    }
}
