/*
 * Request that carries a name and a media type on top of BaseRequest.
 */
namespace CalteTra.Model
{
    public class FilmPicRequest : BaseRequest
    {
        public string? Name { get; set; }

        public string? MediaType { get; set; }
    }
}
