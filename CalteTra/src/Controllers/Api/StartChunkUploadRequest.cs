/*
 * Request body that starts a chunked upload: id, target path, file name, size, last-modified value
 * and chunk size, with the numeric fields defaulting to zero.
 */
namespace CalteTra.Controllers.Api
{
    public sealed class StartChunkUploadRequest
    {
        public string UploadId { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; } = 0L;
        public long LastModified { get; set; } = 0L;
        public int ChunkSize { get; set; } = 0;
    }
}
