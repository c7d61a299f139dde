/*
 * Adds a phone number, a code and a phone model to the base request.
 */
namespace CalteTra.Model
{
    public class PhoneCodeLoginReqeust : BaseRequest
    {
        public string Code { get; set; }
        public string Phone { get; set; }
        public string PhoneModel { get; set; }
    }
}
