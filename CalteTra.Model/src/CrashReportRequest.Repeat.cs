/*
 * Request that sends crash log text along with the inherited BaseRequest fields.
 */
namespace CalteTra.Model
{
    public class CrashReportRequest:BaseRequest
    {
        public string LogContent { get; set; }
    }
}
