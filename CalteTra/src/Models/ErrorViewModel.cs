/*
 * Carries the request id shown on the error page, when present.
 */
namespace CalteTra.Models;

public class ErrorViewModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
}
