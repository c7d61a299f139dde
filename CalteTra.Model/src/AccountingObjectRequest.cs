/*
 * Request that adds an optional Name to the shared BaseRequest fields.
 */
namespace CalteTra.Model
{
    public class AccountingObjectRequest : BaseRequest
    {
        public string? Name { get; set; }
    }
}
