/*
 * Request that carries a media name and a media type.
 */
namespace CalteTra.Model
{
    public class FilmPicRequest : BaseRequest
    {
        public string Name { get; set; }
        public string MediaType { get; set; }
    }
}
