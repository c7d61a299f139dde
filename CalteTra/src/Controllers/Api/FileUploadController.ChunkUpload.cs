/*
 * Resumable chunked uploads into the uploads folder under the web root. CreateOrResumeSession
 * validates the name and folder, then reuses a stored ChunkUploadSession with the same user,
 * folder, name, size and modification time, or creates one, and reports the bytes already
 * received. UploadChunk appends each request body to the session's part file, and only at the
 * offset the server reports. CompleteUpload moves the finished part file into the target folder
 * under a free name, records it through FileBLL and marks the session completed, while
 * CancelUpload removes the session. Each action validates the bearer token first, and each step
 * that reads or changes a stored session holds that upload id's SemaphoreSlim, so those steps run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Services;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// Body of CreateOrResumeSession. UploadId is optional: it resumes only when every other field
    /// matches the stored session. A ChunkSize of zero or less selects the server default.
    /// </summary>
    public sealed class StartChunkUploadRequest
    {
        public string UploadId { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public long LastModified { get; set; }
        public int ChunkSize { get; set; }
    }

    [Route("Api/FileUpload")]
    [ApiController]
    public sealed class FileUploadController : BearerControllerBase
    {
        /// <summary>
        /// Used both as the FileStream buffer size and as the read buffer in UploadChunk, so one
        /// pass of the copy loop moves at most 1 MiB.
        /// </summary>
        private const int StreamBufferSize = 1024 * 1024;
        /// <summary>
        /// 16 MiB, applied when the client's ChunkSize is zero or negative.
        /// </summary>
        private const int DefaultChunkSize = 16 * 1024 * 1024;

        private readonly IWebHostEnvironment _environment;
        private readonly ChunkUploadSessionStore _sessionStore;
        private readonly UserInfoBLL _userInfoBLL;
        private readonly FileBLL _fileBLL;
        private readonly SystemInfoBLL _systemInfoBLL;
        private readonly FloderListBLL _floderListBLL;

        public FileUploadController(
            IWebHostEnvironment environment,
            ChunkUploadSessionStore sessionStore,
            UserInfoBLL userInfoBLL,
            FileBLL fileBLL,
            FloderListBLL floderListBLL,
            SystemInfoBLL systemInfoBLL)
        {
            _environment = environment;
            _sessionStore = sessionStore;
            _userInfoBLL = userInfoBLL;
            _fileBLL = fileBLL;
            _floderListBLL = floderListBLL;
            _systemInfoBLL = systemInfoBLL;
        }

        [HttpPost("Session")]
        public async Task<IActionResult> CreateOrResumeSession(
            [FromBody] StartChunkUploadRequest request,
            CancellationToken cancellationToken)
        {
            // ValidateUser returns null with error already set to the 401 or 403 reply.
            UserInfoModel user = ValidateUser(out IActionResult error);
            if (user == null)
            {
                return error;
            }

            if (!TryValidateFileName(request.FileName, out string fileName, out string fileNameError))
            {
                return ApiBadRequest(fileNameError);
            }

            if (request.FileSize < 0)
            {
                return ApiBadRequest("文件大小不正确");
            }

            // Only the normalized virtual path is kept; CompleteUpload resolves it again to find
            // the physical folder.
            if (!TryResolveUploadPath(request.Path, out string virtualPath, out _, out string pathError))
            {
                return ApiBadRequest(pathError);
            }

            int userId = Convert.ToInt32(user.ui_id);
            ChunkUploadSession session = null;

            // A well-formed id alone does not resume: the stored session must match the user and
            // all file details, otherwise a new session is created below. The lock is held only
            // while the stored session is read.
            if (ChunkUploadSessionStore.IsValidUploadId(request.UploadId))
            {
                SemaphoreSlim existingLock = _sessionStore.GetLock(request.UploadId);
                await existingLock.WaitAsync(cancellationToken);
                try
                {
                    ChunkUploadSession matches = await _sessionStore.LoadAsync(
                        request.UploadId,
                        cancellationToken);
                    if (matches != null
                        && matches.UserId == userId
                        && matches.VirtualPath == virtualPath
                        && matches.FileName == fileName
                        && matches.FileSize == request.FileSize
                        && matches.LastModified == request.LastModified)
                    {
                        session = matches;
                    }
                }
                finally
                {
                    existingLock.Release();
                }
            }

            // ??= creates a session only when no matching one was found. For example, a ChunkSize
            // of 0 or -1 gives 16777216-byte chunks, while 4194304 is kept as sent.
            session ??= await _sessionStore.CreateAsync(
                userId,
                virtualPath,
                fileName,
                request.FileSize,
                request.LastModified,
                request.ChunkSize <= 0
                    ? DefaultChunkSize
                    : request.ChunkSize,
                cancellationToken);

            // For an unfinished session the reported count is capped at FileSize. A part file
            // longer than the declared size therefore never reports more than the whole file.
            long uploadedBytes = session.IsCompleted
                ? session.FileSize
                : Math.Min(_sessionStore.GetUploadedBytes(session.UploadId), session.FileSize);
            // Any progress above zero yields the resumed message; zero yields the created message.
            string message = uploadedBytes > 0
                ? "已恢复上传进度"
                : "上传会话创建成功";
            return CreateUploadProgressResponse(session, uploadedBytes, message);
        }

        /// <summary>
        /// The request size limit is lifted for this action. The chunk size is enforced by the
        /// Content-Length check and the copy loop below.
        /// </summary>
        [HttpPost("Chunk/{uploadId}")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> UploadChunk(
            string uploadId,
            [FromQuery] long offset,
            CancellationToken cancellationToken)
        {
            UserInfoModel user = ValidateUser(out IActionResult error);
            if (user == null)
            {
                return error;
            }

            // Malformed ids and negative offsets are rejected before any lock or file is touched.
            if (!ChunkUploadSessionStore.IsValidUploadId(uploadId) || offset < 0)
            {
                return ApiBadRequest("上传会话或分片位置无效");
            }

            SemaphoreSlim sessionLock = _sessionStore.GetLock(uploadId);
            await sessionLock.WaitAsync(cancellationToken);
            try
            {
                ChunkUploadSession session = await _sessionStore.LoadAsync(uploadId, cancellationToken);
                if (session == null)
                {
                    return ApiNotFound("上传会话不存在或已经过期");
                }

                // Only the user who created the session may write to it.
                if (session.UserId != Convert.ToInt32(user.ui_id))
                {
                    return ApiForbidden("不能访问其他用户的上传会话");
                }

                // A completed session accepts no more data and reports the full size.
                if (session.IsCompleted)
                {
                    return CreateUploadProgressResponse(session, session.FileSize, "文件数据已经上传完毕");
                }

                string partPath = _sessionStore.GetPartPath(uploadId);
                long uploadedBytes = _sessionStore.GetUploadedBytes(uploadId);
                // The chunk must start exactly at the server's current count. A mismatch returns
                // 409 with the server's UploadedBytes so the client can resend from there.
                // Example: with 32 MiB stored, a chunk at offset 16 MiB gets 409 with
                // UploadedBytes 33554432.
                if (offset != uploadedBytes)
                {
                    return CreateJsonDetailResponse(
                        ApiStatusCode.Status_Err_Status,
                        "分片位置与服务器进度不一致",
                        new ChunkUploadResponseModel
                        {
                            UploadId = session.UploadId,
                            UploadedBytes = uploadedBytes.ToString(),
                            FileSize = session.FileSize.ToString(),
                            ChunkSize = session.ChunkSize.ToString(),
                            IsCompleted = "0"
                        },
                        409);
                }

                long remainingBytes = session.FileSize - uploadedBytes;
                if (remainingBytes <= 0)
                {
                    return CreateUploadProgressResponse(session, uploadedBytes, "文件数据已经上传完毕");
                }

                // A chunk may exceed neither the session's chunk size nor the bytes still missing.
                // Example: FileSize 40 MiB, 32 MiB received and ChunkSize 16 MiB give
                // maxChunkBytes 8 MiB. A declared Content-Length above that gets 413 before
                // reading, and a body without a length is limited by the loop.
                long maxChunkBytes = Math.Min(session.ChunkSize, remainingBytes);
                if (Request.ContentLength.HasValue
                    && Request.ContentLength.Value > maxChunkBytes)
                {
                    return CreateJsonBaseResponse(
                        ApiStatusCode.Status_Err,
                        "分片大小超过服务器允许值",
                        413);
                }

                long written = 0;
                await using (FileStream output = new FileStream(
                    partPath,
                    FileMode.OpenOrCreate,
                    FileAccess.Write,
                    FileShare.Read,
                    StreamBufferSize,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    // The part file on disk must have exactly the length the store reports.
                    // Otherwise nothing is written and the actual length is returned with 409.
                    if (output.Length != uploadedBytes)
                    {
                        return CreateJsonDetailResponse(
                            ApiStatusCode.Status_Err_Status,
                            "服务器临时文件长度发生变化",
                            new ChunkUploadResponseModel
                            {
                                UploadId = session.UploadId,
                                UploadedBytes = output.Length.ToString(),
                                FileSize = session.FileSize.ToString(),
                                ChunkSize = session.ChunkSize.ToString(),
                                IsCompleted = "0"
                            },
                            409);
                    }

                    // Writing starts at the current end, so each chunk is appended after the
                    // previous ones.
                    output.Position = uploadedBytes;
                    byte[] buffer = new byte[StreamBufferSize];

                    while (true)
                    {
                        // Reads at most one byte beyond the limit, so an oversized body is
                        // detected rather than silently cut. Example: with maxChunkBytes 8 MiB and
                        // 8 MiB already written, readSize is 1, and any byte that arrives pushes
                        // written over the limit.
                        int readSize = (int)Math.Min(buffer.Length, maxChunkBytes - written + 1);
                        int actual = await Request.Body.ReadAsync(
                            buffer.AsMemory(0, readSize),
                            cancellationToken);
                        // Zero bytes read means the request body has ended.
                        if (actual == 0)
                        {
                            break;
                        }

                        written += actual;
                        if (written > maxChunkBytes)
                        {
                            // Truncating to uploadedBytes discards everything this request wrote,
                            // leaving the part file as it was before the call.
                            output.SetLength(uploadedBytes);
                            return CreateJsonBaseResponse(
                                ApiStatusCode.Status_Err,
                                "分片数据超过服务器允许值",
                                413);
                        }

                        await output.WriteAsync(buffer.AsMemory(0, actual), cancellationToken);
                    }

                    // An empty body is refused and the part file keeps its length.
                    if (written == 0)
                    {
                        return ApiBadRequest("分片内容不能为空");
                    }

                    await output.FlushAsync(cancellationToken);
                }

                // The new count is only reported; the session is not saved here, and the next call
                // reads progress from the store again.
                long newUploadedBytes = uploadedBytes + written;
                return CreateUploadProgressResponse(session, newUploadedBytes, "分片上传成功");
            }
            finally
            {
                sessionLock.Release();
            }
        }

        [HttpPost("Complete/{uploadId}")]
        public async Task<IActionResult> CompleteUpload(
            string uploadId,
            CancellationToken cancellationToken)
        {
            UserInfoModel user = ValidateUser(out IActionResult error);
            if (user == null)
            {
                return error;
            }

            if (!ChunkUploadSessionStore.IsValidUploadId(uploadId))
            {
                return ApiBadRequest("上传会话编号无效");
            }

            SemaphoreSlim sessionLock = _sessionStore.GetLock(uploadId);
            await sessionLock.WaitAsync(cancellationToken);
            try
            {
                ChunkUploadSession session = await _sessionStore.LoadAsync(uploadId, cancellationToken);
                if (session == null)
                {
                    return ApiNotFound("上传会话不存在或已经过期");
                }

                if (session.UserId != Convert.ToInt32(user.ui_id))
                {
                    return ApiForbidden("不能访问其他用户的上传会话");
                }

                // Repeating Complete on a finished upload refreshes the storage information and
                // returns the stored result, so a client that lost the first reply can retry.
                if (session.IsCompleted)
                {
                    string uploadsPathAfterRepeatedComplete = Path.Combine(_environment.WebRootPath, "uploads");
                    _systemInfoBLL.RefreshStorageInfo(uploadsPathAfterRepeatedComplete);
                    return CreateCompletedResponse(session);
                }

                string partPath = _sessionStore.GetPartPath(uploadId);
                long uploadedBytes = _sessionStore.GetUploadedBytes(uploadId);
                // Completion needs every byte. Otherwise the reply is 409 with the current count.
                if (uploadedBytes != session.FileSize)
                {
                    return CreateJsonDetailResponse(
                        ApiStatusCode.Status_Err_Status,
                        "文件尚未上传完整",
                        new ChunkUploadResponseModel
                        {
                            UploadId = session.UploadId,
                            UploadedBytes = uploadedBytes.ToString(),
                            FileSize = session.FileSize.ToString(),
                            ChunkSize = session.ChunkSize.ToString(),
                            IsCompleted = "0"
                        },
                        409);
                }

                // The stored virtual path is resolved again to get the physical destination
                // folder.
                if (!TryResolveUploadPath(session.VirtualPath, out string routePath, out string destinationFolder, out string pathError))
                {
                    return ApiBadRequest(pathError);
                }

                // Creates any missing folders along the path and does nothing for those that
                // exist.
                Directory.CreateDirectory(destinationFolder);
                // The chosen name is free both on disk and among the file records of that virtual
                // path.
                string targetFileName = GetAvailableFileName(
                    routePath,
                    destinationFolder,
                    session.FileName);
                string destinationPath = Path.Combine(destinationFolder, targetFileName);

                try
                {
                    // The part file is moved before the database insert. If a step before the
                    // record is written throws, the catch moves it back so the upload can be
                    // retried; once the record is written the file stays where it points.
                    System.IO.File.Move(partPath, destinationPath);

                    // The folder's permissions are copied into the file record, and a folder
                    // record is created if none exists.
                    string permissionIds = EnsureFolderAndGetPermissions(routePath, session.UserId);
                    string fileExtension = Path.GetExtension(targetFileName);
                    FileModel record = new FileModel
                    {
                        f_user_id = session.UserId,
                        f_files_name = targetFileName,
                        f_files_rel_name = targetFileName,
                        f_file_extensions = fileExtension,
                        f_files_size = session.FileSize,
                        f_type = FileType.GetTypeName(fileExtension),
                        f_route = routePath,
                        FileNameWithoutExt = Path.GetFileNameWithoutExtension(targetFileName),
                        f_files_img = "",
                        f_permission_ids = permissionIds
                    };

                    int recordId = _fileBLL.InsertAndGetId(record);
                    // A non-positive id counts as a failed insert. It goes to the catch below,
                    // which can still move the file back because IsCompleted is false.
                    if (recordId <= 0)
                    {
                        throw new InvalidOperationException("文件记录写入数据库失败");
                    }

                    // From here IsCompleted is true, so a later exception in this block no longer
                    // moves the file back to the part path.
                    session.IsCompleted = true;
                    session.FileRecordId = recordId;
                    session.FinalFileName = targetFileName;
                    session.FinalFileType = record.f_type;
                    // An exception while saving the session is ignored and the success reply is
                    // still built from the in-memory session.
                    try
                    {
                        await _sessionStore.SaveAsync(session, cancellationToken);
                    }
                    catch
                    {
                    }

                    string uploadsPath = Path.Combine(_environment.WebRootPath, "uploads");
                    _systemInfoBLL.RefreshStorageInfo(uploadsPath);

                    return CreateCompletedResponse(session);
                }
                catch (Exception ex)
                {
                    // The file is moved back only if the upload is not marked completed, the moved
                    // file exists and the part path is free. This restores the state before the
                    // move so Complete can be called again. The reply is 500 with the exception
                    // message.
                    if (!session.IsCompleted && System.IO.File.Exists(destinationPath) && !System.IO.File.Exists(partPath))
                    {
                        System.IO.File.Move(destinationPath, partPath);
                    }

                    return CreateJsonBaseResponse(
                        ApiStatusCode.Status_Err,
                        $"服务器登记文件失败：{ex.Message}",
                        500);
                }
            }
            finally
            {
                sessionLock.Release();
            }
        }

        [HttpDelete("Session/{uploadId}")]
        public async Task<IActionResult> CancelUpload(
            string uploadId,
            CancellationToken cancellationToken)
        {
            UserInfoModel user = ValidateUser(out IActionResult error);
            if (user == null)
            {
                return error;
            }

            if (!ChunkUploadSessionStore.IsValidUploadId(uploadId))
            {
                return ApiBadRequest("上传会话编号无效");
            }

            SemaphoreSlim sessionLock = _sessionStore.GetLock(uploadId);
            await sessionLock.WaitAsync(cancellationToken);
            try
            {
                ChunkUploadSession session = await _sessionStore.LoadAsync(uploadId, cancellationToken);
                // A missing session counts as already cancelled and returns success, so repeating
                // the call is harmless.
                if (session == null)
                {
                    return CreateJsonBaseResponse(
                        ApiStatusCode.Status_Success,
                        "上传会话已经不存在",
                        200);
                }

                if (session.UserId != Convert.ToInt32(user.ui_id))
                {
                    return ApiForbidden("不能取消其他用户的上传会话");
                }

                // Runs while the session lock is still held, so no chunk write for this id can
                // overlap the removal.
                await _sessionStore.RemoveAsync(uploadId, true);
                return CreateJsonBaseResponse(
                    ApiStatusCode.Status_Success,
                    "上传已经取消",
                    200);
            }
            finally
            {
                sessionLock.Release();
            }
        }

        /// <summary>
        /// Returns the validated user, or null with error set. No token gives 401. A token that
        /// does not validate gives 401 with the returned status and message, or defaults when they
        /// are blank. A user returned with an error message gives 403, defaulting the status to
        /// Status_NoPermission.
        /// </summary>
        private UserInfoModel ValidateUser(out IActionResult error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(BearerToken))
            {
                error = CreateJsonBaseResponse(
                    ApiStatusCode.Status_Token_Err,
                    "缺少Bearer Token",
                    401);
                return null;
            }

            UserInfoModel user = _userInfoBLL.ValidateToken(
                -1,
                BearerToken,
                out _,
                out string status,
                out string errorMessage);
            if (user == null)
            {
                error = CreateJsonBaseResponse(
                    string.IsNullOrWhiteSpace(status) ? ApiStatusCode.Status_Token_Err : status,
                    string.IsNullOrWhiteSpace(errorMessage) ? "登录状态无效" : errorMessage,
                    401);
                return null;
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                error = CreateJsonBaseResponse(
                    string.IsNullOrWhiteSpace(status) ? ApiStatusCode.Status_NoPermission : status,
                    errorMessage,
                    403);
                return null;
            }

            return user;
        }

        /// <summary>
        /// Builds the final reply from values stored in the session at completion. Route is the
        /// normalized virtual path, such as "/docs/".
        /// </summary>
        private IActionResult CreateCompletedResponse(ChunkUploadSession session)
        {
            return CreateJsonDetailResponse(
                ApiStatusCode.Status_Success,
                "上传完成",
                new ChunkUploadCompleteResponseModel
                {
                    Id = session.FileRecordId.ToString(),
                    FilesName = session.FinalFileName,
                    Route = session.VirtualPath,
                    Type = session.FinalFileType,
                    Size = session.FileSize.ToString()
                },
                200);
        }

        /// <summary>
        /// uploadedBytes comes from the caller, not the session, so each caller decides which count
        /// the client sees.
        /// </summary>
        private IActionResult CreateUploadProgressResponse(
            ChunkUploadSession session,
            long uploadedBytes,
            string message)
        {
            return CreateJsonDetailResponse(
                ApiStatusCode.Status_Success,
                message,
                new ChunkUploadResponseModel
                {
                    UploadId = session.UploadId,
                    UploadedBytes = uploadedBytes.ToString(),
                    FileSize = session.FileSize.ToString(),
                    ChunkSize = session.ChunkSize.ToString(),
                    IsCompleted = session.IsCompleted ? "1" : "0"
                },
                200);
        }

        /// <summary>
        /// Serializes the reply with Newtonsoft so the body status string and the HTTP status code
        /// are set independently.
        /// </summary>
        private ContentResult CreateJsonBaseResponse(
            string status,
            string message,
            int httpStatusCode = 200)
        {
            JsonBaseResponse response = new JsonBaseResponse
            {
                Status = status,
                Message = message
            };

            return new ContentResult
            {
                StatusCode = httpStatusCode,
                ContentType = "application/json; charset=utf-8",
                Content = JsonConvert.SerializeObject(response)
            };
        }

        /// <summary>
        /// Same as CreateJsonBaseResponse, with a payload carried in obj.
        /// </summary>
        private ContentResult CreateJsonDetailResponse<T>(
            string status,
            string message,
            T obj = default,
            int httpStatusCode = 200)
        {
            JsonDetailResponse<T> response = new JsonDetailResponse<T>
            {
                Status = status,
                Message = message,
                obj = obj
            };

            return new ContentResult
            {
                StatusCode = httpStatusCode,
                ContentType = "application/json; charset=utf-8",
                Content = JsonConvert.SerializeObject(response)
            };
        }

        /// <summary>
        /// Turns a client folder into a normalized virtual path and a physical path inside the
        /// uploads folder. Example: " a%2Fb\c " is trimmed, decoded to "a/b\c", and its backslash
        /// becomes a slash. The segments a, b and c then give virtualPath "/a/b/c/" and
        /// physicalPath uploads/a/b/c. An empty or blank path gives "/" and the uploads folder
        /// itself.
        /// </summary>
        private bool TryResolveUploadPath(
            string requestedPath,
            out string virtualPath,
            out string physicalPath,
            out string error)
        {
            virtualPath = "/";
            physicalPath = "";
            error = "";

            string rawPath = string.IsNullOrWhiteSpace(requestedPath)
                ? "/"
                : requestedPath.Trim();
            try
            {
                // Decoding comes before splitting, so encoded separators and dots pass through the
                // same segment checks.
                rawPath = Uri.UnescapeDataString(rawPath);
            }
            catch
            {
                error = "上传目录编码不正确";
                return false;
            }

            rawPath = rawPath.Replace('\\', '/');
            string[] segments = rawPath.Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries);

            // A "." or ".." segment, or one containing a character invalid in file names, rejects
            // the whole path.
            bool invalidSegment = segments.Any(segment =>
                segment == "."
                || segment == ".."
                || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0);
            if (invalidSegment)
            {
                error = "上传目录不正确";
                return false;
            }

            virtualPath = segments.Length == 0
                ? "/"
                : "/" + string.Join("/", segments) + "/";

            // The final guard requires the full path to equal the uploads folder or to start with
            // it plus a separator, so a sibling such as "uploads2" does not pass. The comparison
            // ignores case.
            string uploadsBase = Path.GetFullPath(Path.Combine(
                _environment.WebRootPath,
                "uploads"));
            string[] pathParts = new[] { uploadsBase }.Concat(segments).ToArray();
            physicalPath = Path.GetFullPath(Path.Combine(pathParts));

            string allowedPrefix = uploadsBase.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool insideUploads = physicalPath.Equals(
                    uploadsBase,
                    StringComparison.OrdinalIgnoreCase)
                || physicalPath.StartsWith(
                    allowedPrefix,
                    StringComparison.OrdinalIgnoreCase);
            if (!insideUploads)
            {
                error = "上传目录超出允许范围";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The trimmed name must be a bare file name. Empty, ".", ".." and invalid characters are
        /// refused, and so is any directory part: for "dir/a.txt" Path.GetFileName gives "a.txt",
        /// which differs.
        /// </summary>
        private static bool TryValidateFileName(
            string requestedFileName,
            out string fileName,
            out string error)
        {
            fileName = (requestedFileName ?? "").Trim();
            error = "";

            if (string.IsNullOrWhiteSpace(fileName)
                || fileName == "."
                || fileName == ".."
                || Path.GetFileName(fileName) != fileName
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "文件名不正确";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the original name when it is free on disk and has no file record in virtualPath.
        /// Otherwise it appends a yyyyMMddHHmmss timestamp, plus _2, _3 and so on if that is taken
        /// too. Example: a taken "report.pdf" becomes "report_&lt;timestamp&gt;.pdf", then
        /// "report_&lt;timestamp&gt;_2.pdf". The timestamp is read again on each pass.
        /// </summary>
        private string GetAvailableFileName(
            string virtualPath,
            string destinationFolder,
            string originalFileName)
        {
            string targetFileName = originalFileName;
            string baseName = Path.GetFileNameWithoutExtension(originalFileName);
            string extension = Path.GetExtension(originalFileName);
            int sequence = 0;

            while (System.IO.File.Exists(Path.Combine(destinationFolder, targetFileName))
                   || _fileBLL.GetModel(virtualPath, targetFileName) != null)
            {
                sequence++;
                targetFileName = $"{baseName}_{DateTime.Now:yyyyMMddHHmmss}"
                    + (sequence > 1 ? $"_{sequence}" : "")
                    + extension;
            }

            return targetFileName;
        }

        /// <summary>
        /// Returns the permission id string for a new file record in virtualPath. The root, and a
        /// folder with no record yet, both get "[1]", and a missing folder is recorded for the user
        /// with parent "0". An existing folder with non-empty fl_permission_ids passes those on.
        /// The text is parsed as a JSON integer list such as "[1,3]", and a null result falls back
        /// to [1].
        /// </summary>
        private string EnsureFolderAndGetPermissions(string virtualPath, int userId)
        {
            string inheritedPermissions = "[1]";
            if (virtualPath != "/")
            {
                FloderListModel folder = _floderListBLL.GetModelForPath(virtualPath);
                if (folder == null)
                {
                    // The folder name is the last segment: "/a/b/" gives "b".
                    string folderName = virtualPath.TrimEnd('/').Split('/').Last();
                    _floderListBLL.Insert(new FloderListModel
                    {
                        fl_path = virtualPath,
                        fl_userId = userId,
                        fl_name = folderName,
                        fl_preId = "0"
                    });
                }
                else if (!string.IsNullOrWhiteSpace(folder.fl_permission_ids))
                {
                    inheritedPermissions = folder.fl_permission_ids;
                }
            }

            List<int> permissionIds = JsonConvert.DeserializeObject<List<int>>(inheritedPermissions)
                ?? new List<int> { 1 };
            return PermissionUtil.GetIntStr(permissionIds);
        }

        /// <summary>
        /// These three helpers send 400, 404 and 403 with the matching status codes in the body.
        /// </summary>
        private IActionResult ApiBadRequest(string message)
        {
            return CreateJsonBaseResponse(
                ApiStatusCode.Status_Err,
                message,
                400);
        }

        private IActionResult ApiNotFound(string message)
        {
            return CreateJsonBaseResponse(
                ApiStatusCode.Status_NoData,
                message,
                404);
        }

        private IActionResult ApiForbidden(string message)
        {
            return CreateJsonBaseResponse(
                ApiStatusCode.Status_NoPermission,
                message,
                403);
        }
    }
}
