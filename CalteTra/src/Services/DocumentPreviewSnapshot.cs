/*
 * Carries the state of one preview. All properties are init-only, so they are fixed after the
 * object is created. String properties default to empty rather than null.
 */
namespace CalteTra.Services
{
    public sealed class DocumentPreviewSnapshot
    {
        public DocumentPreviewSnapshot()
        {
        }

        public string PreviewId { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to 0 when the creator does not set it.
        /// </summary>
        public int FileId { get; init; }

        public string FileName { get; init; } = string.Empty;

        public string PreviewStatus { get; init; } = string.Empty;

        public string PreviewUrl { get; init; } = string.Empty;

        public string OriginalUrl { get; init; } = string.Empty;

        public string ErrorMessage { get; init; } = string.Empty;

        public string SourceRequestPath { get; init; } = string.Empty;

        public string PdfPath { get; init; } = string.Empty;
    }
}
