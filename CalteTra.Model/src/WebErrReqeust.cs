/*
 * Error report request that adds page, device and contact details to BaseRequest. ProType and
 * ScrollTop are ints; the rest are strings.
 */
namespace CalteTra.Model
{
    public class WebErrReqeust : BaseRequest
    {
        public string Title { get; set; }

        public string ErrCt { get; set; }

        public int ProType { get; set; }

        public string DeviceModel { get; set; }

        public string ErrType { get; set; }

        public string LocationResult { get; set; }

        public int ScrollTop { get; set; }

        public string UserPhone { get; set; }

        public string SDKVersion { get; set; }

    }
}
