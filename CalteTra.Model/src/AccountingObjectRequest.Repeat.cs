/*
 * Extends BaseRequest with one Name string, which has no default and so starts as null.
 */
namespace CalteTra.Model
{
    public class AccountingObjectRequest : BaseRequest
    {
        public string Name { get; set; }
    }
}
