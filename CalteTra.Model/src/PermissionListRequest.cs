/*
 * Extends the shared base request with a single name field.
 */
namespace CalteTra.Model
{
    public class PermissionListRequest : BaseRequest
    {
        public string name { get; set; }
    }
}
