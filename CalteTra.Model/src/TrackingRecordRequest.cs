/*
 * Request that adds a single type string to BaseRequest's fields.
 */
namespace CalteTra.Model
{
    public class TrackingRecordRequest : BaseRequest
    {
        public string type { get; set; }
    }
}
