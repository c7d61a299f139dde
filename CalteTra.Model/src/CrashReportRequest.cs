/*
 * Sends a crash report id and log text with the shared request fields.
 */
namespace CalteTra.Model
{
    public class CrashReportRequest : BaseRequest
    {
        public string ReportId { get; set; } = "";

        public string LogContent { get; set; } = "";
    }
}
