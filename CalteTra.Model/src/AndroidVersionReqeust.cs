/*
 * Request that sends a numeric Version alongside the shared BaseRequest fields.
 */
namespace CalteTra.Model
{
    public class AndroidVersionReqeust : BaseRequest
    {
        public double Version { get; set; }
    }
}
