/*
 * Request with a phone number and a code-type string.
 */
namespace CalteTra.Model
{
    public class GetPhoneCodeRequest : BaseRequest
    {
        public string? Phone { get; set; } 

        public string? CodeType { get; set; } 
    }
}
