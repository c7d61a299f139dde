/*
 * Adds an account Name to the base request.
 */
namespace CalteTra.Model
{
    public class SettlementAccountRequest : BaseRequest
    {
        public string Name { get; set; }
    }
}
