/*
 * Sends the same machine details as RegComputerModel's JSON keys, under matching snake_case names,
 * on top of the base request.
 */
namespace CalteTra.Model
{
    public class RegComputerRequest : BaseRequest
    {
        public string mac_addr { get; set; }
        public string windows_version { get; set; }
        public string wpf_version { get; set; }
        public string cpu { get; set; }
        public string memory { get; set; }
    }
}
