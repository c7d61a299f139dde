/*
 * Defines a preview request that adds a numeric file id and a preview id string to BaseRequest,
 * and the preview response shape. The response keeps its flags as strings defaulting to "0", not
 * as bools.
 */
namespace CalteTra.Model;

public sealed class DocumentPreviewRequest : BaseRequest
{
    public int FileId { get; set; }

    public string PreviewId { get; set; } = "";
}

public sealed class DocumentPreviewResponseModel
{
    public string PreviewId { get; set; } = "";

    public string PreviewStatus { get; set; } = "";

    public string PreviewUrl { get; set; } = "";

    public string OriginalUrl { get; set; } = "";

    public string FileName { get; set; } = "";

    public string ErrorMessage { get; set; } = "";

    public string LibreOfficeInstalled { get; set; } = "0";

    public string IsNasHostBrowser { get; set; } = "0";

    public string LibreOfficeDownloadUrl { get; set; } = "";
}
