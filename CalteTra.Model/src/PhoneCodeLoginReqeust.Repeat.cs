/*
 * Login request with the phone number, the code received and the phone model.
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
