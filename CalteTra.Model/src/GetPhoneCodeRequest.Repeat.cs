/*
 * Request that names a phone number and the kind of code wanted.
 */
namespace CalteTra.Model
{
    public class GetPhoneCodeRequest : BaseRequest
    {
        public string Phone { get; set; }

        /// <summary>
        /// 0 测试 1 登录
        /// </summary>
        public string CodeType { get; set; }
    }
}
