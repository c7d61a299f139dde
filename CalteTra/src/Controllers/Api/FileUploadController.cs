/*
 * Handles resumable chunked file uploads for the authenticated bearer user, storing finished files
 * under a folder of the web root. A client first posts to Session to create or resume an upload,
 * then posts each chunk at exactly the byte offset the server reports, and finally calls Complete.
 * Complete moves the assembled part file into the target folder, inserts a file record and marks
 * the session finished. Cancel removes the session instead. The chunk, complete and cancel actions
 * each take a per-upload lock from ChunkUploadSessionStore, load the session and check its owner
 * before doing anything, and every response is a JSON body built by BuildResponse with its own
 * HTTP status code.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.IO;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.BLL.Tools;
using CalteTra.Controllers.Sys;
using CalteTra.Services;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 断点续传接口
    /// </summary>
    /// 描述：
    /// <list type="bullet">
    /// <item>为前端上传弹窗提供 chunk 上传能力。</item>
    /// </list>
    [Route("Api/FileUpload")]
    [ApiController]

    public sealed class FileUploadController : BearerControllerBase
    {

        /// <summary>
        /// Returns the caller's user, or null with errorResult already set to the response the
        /// action must return. A missing token gives 401. A token that ValidateToken rejects also
        /// gives 401, using the returned status and message when present and resource defaults
        /// otherwise. A user returned together with a non-empty error message gives 403.
        /// </summary>
        private CalteTra.Model.UserInfoModel AuthenticateUser(out IActionResult errorResult)
        {
            errorResult = null;

            if (string.IsNullOrWhiteSpace(this.BearerToken))
            {
                errorResult = this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Token_Err, ResourceLookup.agl(968291349), 401);
                return null;
            }

            // The first argument is passed through as -1. datumUuid and errorMessage are filled
            // here and used by both failure branches below to choose the status code and the
            // message.
            var userInfo = this._userInfoBLL.ValidateToken(-1, this.BearerToken, out bool v_isOur, out string datumUuid, out string errorMessage);
            if (userInfo == null)
            {
                errorResult = this.BuildResponse(
                    string.IsNullOrWhiteSpace(datumUuid) ? CalteTra.Model.ApiStatusCode.Status_Token_Err : datumUuid,
                    string.IsNullOrWhiteSpace(errorMessage) ? ResourceLookup.agl(968293368) : errorMessage,
                    401);
                return null;
            }

            // The token resolved to a user, but the check still reported a message, so the caller
            // is known and refused; that is why this branch uses 403 rather than 401.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                errorResult = this.BuildResponse(
                    string.IsNullOrWhiteSpace(datumUuid) ? CalteTra.Model.ApiStatusCode.Status_NoPermission : datumUuid,
                    errorMessage,
                    403);
                return null;
            }

            return userInfo;
        }


        /// <summary>
        /// Builds the success payload from the fields written onto the session when it completed,
        /// with numbers sent as strings. Both the first Complete call and any later repeat use it,
        /// so the client gets the same record id, name, route, type and size each time.
        /// </summary>
        private IActionResult CompletedResponse(ChunkUploadSession session)
        {
            return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Success, ResourceLookup.agl(968293454), new CalteTra.Model.ChunkUploadCompleteResponseModel
            {
                Id = session.FileRecordId.ToString(),
                FilesName = session.FinalFileName,
                Route = session.VirtualPath,
                Type = session.FinalFileType,
                Size = session.FileSize.ToString()
            }, 200);
        }

        /// <summary>
        /// uploadedBytes is passed in by the caller rather than read from the session, because the
        /// callers take it from the store or from this request's write count. IsCompleted is sent
        /// as one of two resource strings, not as a boolean.
        /// </summary>
        private IActionResult ProgressResponse(ChunkUploadSession session, long uploadedBytes, string msg)
        {


            var modelString = new CalteTra.Model.ChunkUploadResponseModel
            {
                UploadId = session.UploadId,
                UploadedBytes = uploadedBytes.ToString(),
                FileSize = session.FileSize.ToString(),
                ChunkSize = session.ChunkSize.ToString(),
                IsCompleted = session.IsCompleted ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528)
            };



            return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Success, msg, modelString, 200);
        }


        /// <summary>
        /// Serializes a status and message with Newtonsoft into a ContentResult, so the HTTP
        /// status, the content type (a resource string) and the exact JSON text are all set in one
        /// place.
        /// </summary>
        private ContentResult BuildResponse(string status, string message, int statusCode)
        {
            var model = new CalteTra.Model.JsonBaseResponse
            {
                Status = status,
                Message = message
            };

            return new ContentResult
            {
                StatusCode = statusCode,
                ContentType = ResourceLookup.agl(968293323),
                Content = JsonConvert.SerializeObject(model),
            };
        }

        /// <summary>
        /// Same as the plain overload, but wraps the typed payload in the obj field of the
        /// response.
        /// </summary>
        private ContentResult BuildResponse<T>(string status, string message, T obj, int statusCode)
        {
            var config = new CalteTra.Model.JsonDetailResponse<T>
            {
                Status = status,
                Message = message,
                obj = obj,
            };


            return new ContentResult
            {
                StatusCode = statusCode,
                ContentType = ResourceLookup.agl(968293323),
                Content = JsonConvert.SerializeObject(config),
            };
        }

        /// <summary>
        /// Turns a client path into a virtual path and a physical directory under the upload root.
        /// It fails with a message when decoding fails, when a segment is forbidden, or when the
        /// resolved directory leaves the root. Defaults are assigned first, so the out values are
        /// defined on every return. A blank path resolves to the root itself.
        /// </summary>
        private bool TryResolveFolderPath(string path, out string virtualPath, out string physicalPath, out string errorMessage)
        {
            virtualPath = ResourceLookup.agl(968201065);
            physicalPath = string.Empty;
            errorMessage = string.Empty;
                
            var raw = string.IsNullOrWhiteSpace(path) ? ResourceLookup.agl(968201065) : path.Trim();

            try
            {
                // Percent-escapes are decoded before splitting, so an encoded slash or forbidden
                // segment is checked in decoded form. Any decoding exception is reported as a path
                // error.
                raw = Uri.UnescapeDataString(raw);
            }
            catch
            {
                errorMessage = ResourceLookup.agl(968293469);
                return false;
            }

            // Backslashes become slashes so both styles split the same way. RemoveEmptyEntries
            // drops leading, trailing and doubled slashes, so "a\\b//c" yields the segments a, b,
            // c.
            raw = raw.Replace('\\', '/');
            var segments = raw.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Rejects any segment equal to one of three resource values, or any segment containing
            // a colon. On Windows a segment such as "C:" counts as rooted, and Path.Combine would
            // then discard the web root.
            if (segments.Any(v => v == ResourceLookup.agl(968291948) || v == ResourceLookup.agl(968291955) || v == ResourceLookup.agl(968291956) || v.IndexOf(':') >= 0))
            {
                errorMessage = ResourceLookup.agl(968293430);
                return false;
            }

            // Segments a, b, c give separator + a + separator + b + separator + c + separator,
            // with the same resource string as leading, joining and trailing separator. No
            // segments give just the separator.
            virtualPath = segments.Length == 0 ? ResourceLookup.agl(968201065) : ResourceLookup.agl(968201065) + string.Join(ResourceLookup.agl(968201065), segments) + ResourceLookup.agl(968201065);

            // 将web根路径解析为绝对路径
            var webRoot = Path.GetFullPath(Path.Combine(_environment.WebRootPath, ResourceLookup.agl(968291890)));

            // 组合获取目标文件夹的绝对路径
            physicalPath = Path.GetFullPath(Path.Combine(new[] { webRoot }.Concat(segments).ToArray()));
           
            // The web root with exactly one trailing separator, so the prefix test needs a
            // directory boundary. With a root of /srv/www/up, the path /srv/www/upload2 does not
            // pass.
            var eee = $"{webRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
            // The path may be the root itself or anything below it. The comparison ignores case,
            // and GetFullPath has already collapsed any relative parts.
            if (!physicalPath.Equals(webRoot, StringComparison.OrdinalIgnoreCase)
                && !physicalPath.StartsWith(eee, StringComparison.OrdinalIgnoreCase))
            {

                errorMessage = ResourceLookup.agl(968293387);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Trims the name, then rejects it if it is blank, equals either of two resource names,
        /// contains directory parts (for "a/b.txt", GetFileName returns "b.txt", which differs), or
        /// has characters invalid in file names. On success fileName holds the trimmed value.
        /// </summary>
        private static bool TryValidateFileName(string name, out string fileName, out string errorMessage)
        {
            fileName = name?.Trim() ?? string.Empty;
            errorMessage = string.Empty;


            if (string.IsNullOrWhiteSpace(fileName)
                || fileName.Equals(ResourceLookup.agl(968293991), StringComparison.Ordinal)
                || fileName.Equals(ResourceLookup.agl(968293999), StringComparison.Ordinal)
                || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal)
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                errorMessage = ResourceLookup.agl(968287206);
                return false;
            }

            return true;
        }



        /// <summary>
        /// Keeps the requested name unless it is taken on disk or by a file record in the same
        /// virtual path. The first retry inserts a separator and a timestamp before the extension.
        /// Later retries also append the separator and the counter, so "report.pdf" becomes report
        /// + sep + stamp + ".pdf", then report + sep + stamp + sep + "2" + ".pdf". The timestamp is
        /// read again on each pass, and each pass checks both the disk and the database.
        /// </summary>
        private string GetUniqueFileName(string virtualPath, string physicalPath, string fileName)
        {
            var finalFileName = fileName;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            var num = 0;

            while (System.IO.File.Exists(Path.Combine(physicalPath, finalFileName)) || this._fileBLL.GetModel(virtualPath, finalFileName) != null)
            {
                num++;
                finalFileName = fileNameWithoutExt + ResourceLookup.agl(968292788) + DateTime.Now.ToString(ResourceLookup.agl(968287225)) + (num > 1 ? ResourceLookup.agl(968292788) + num.ToString() : string.Empty) + extension;
            }

            return finalFileName;

        }

        /// <summary>
        /// Delegates to the folder layer. CompleteUpload stores the returned value as the new file
        /// record's permission ids.
        /// </summary>
        private string EnsureUploadFolder(string virtualPath, int userId)
        {
            return this._floderListBLL.EnsureUploadFolderPath(virtualPath, userId);
        }

        /// <summary>
        /// Shared 400 response with the generic error status; the 404 and 403 helpers below follow
        /// the same pattern with their own statuses.
        /// </summary>
        private IActionResult BadRequestResponse(string message)
        {
            return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Err, message, 400);
        }


        private IActionResult NotFoundResponse(string message)
        {
            return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_NoData, message, 404);

        }


        private IActionResult ForbiddenResponse(string message)
        {
            return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_NoPermission, message, 403);

        }





        /// <summary>
        /// Dependencies are injected once per controller instance and are only read afterwards. The
        /// session store supplies locks, session persistence, part file paths and uploaded byte
        /// counts.
        /// </summary>
        private readonly IWebHostEnvironment _environment;
        private readonly ChunkUploadSessionStore _sessionStore;
        private readonly CalteTra.BLL.UserInfoBLL _userInfoBLL;
        private readonly FileBLL _fileBLL;
        private readonly SystemInfoBLL _systemInfoBLL;
        private readonly FloderListBLL _floderListBLL;

        /// <summary>
        /// 初始化断点续传控制器。
        /// </summary>
        /// <param name="environment">
        /// Web 宿主环境，用于定位上传临时目录和最终资源目录。
        /// </param>
        /// <param name="sessionStore">
        /// 分块上传会话存储，负责维护续传进度。
        /// </param>
        /// <param name="userInfoBLL">
        /// 用户业务逻辑层，用于ASP Token校验。
        /// </param>
        /// <param name="fileBLL">
        /// 文件业务逻辑层，用于文件记录入库。
        /// </param>
        /// <param name="floderListBLL">
        /// 资源目录业务逻辑层，用于建立/复用目录并获取路径。
        /// </param>
        /// <param name="systemInfoBLL">
        /// 系统信息业务逻辑层，用于刷新存储统计。
        /// </param>
        public FileUploadController(IWebHostEnvironment environment,
            ChunkUploadSessionStore sessionStore,
            UserInfoBLL userInfoBLL,
            FileBLL fileBLL,
            FloderListBLL floderListBLL,
            SystemInfoBLL systemInfoBLL)
        {
            // Only stores the injected services; no work is done at construction.
            this._environment = environment;
            this._sessionStore = sessionStore;
            this._userInfoBLL = userInfoBLL;
            this._fileBLL = fileBLL;
            this._floderListBLL = floderListBLL;
            this._systemInfoBLL = systemInfoBLL;
        }



        /// <summary>
        /// 创建或继续一个分块上传会话。
        /// </summary>
        /// <param name="request">
        /// 请求上下文信息。
        /// </param>
        [HttpPost("Session")]
        public async Task<IActionResult> CreateOrResumeSession([FromBody] StartChunkUploadRequest request, CancellationToken cancellationToken)
        {
            // Checks run in this order: authentication, file name, size (zero is accepted,
            // negative is not), then path. Each failure returns before any session work.
            var userInfo = this.AuthenticateUser(out var errorResponse);
            if (userInfo == null)
            {
                return errorResponse;
            }

            // 文件名安全验证
            if (!TryValidateFileName(request.FileName, out string fileName, out string fileNameError))
            {
                return this.BadRequestResponse(fileNameError);
            }

            // 请求文件大小验证
            if (request.FileSize < 0)
            {
                return this.BadRequestResponse(ResourceLookup.agl(968293739));
            }

            // 获取数据路径
            if (!TryResolveFolderPath(request.Path, out string virtualPath, out string physicalPath, out string pathError))
            {
                return this.BadRequestResponse(pathError);
            }

            var userId = Convert.ToInt32(userInfo.ui_id);
            // session stays null unless an existing session matches below. A new one is then
            // created with the requested chunk size, or 16777216 bytes when the request sends zero
            // or less.
            ChunkUploadSession session = null;
            // Resuming needs a well-formed id and a stored session whose user, virtual path, name,
            // size and LastModified all match exactly. Any mismatch starts a fresh session instead
            // of returning an error.
            if (ChunkUploadSessionStore.IsValidUploadId(request.UploadId))
            {
                // The lock is held only while the existing session is loaded and compared. It is
                // released before any new session is created.
                var sessionLock = this._sessionStore.GetLock(request.UploadId);
                await sessionLock.WaitAsync(cancellationToken);
                try
                {
                    var existingSession = await this._sessionStore.LoadAsync(request.UploadId, cancellationToken);
                    if (existingSession != null
                        && existingSession.UserId == userId
                        && existingSession.VirtualPath == virtualPath
                        && existingSession.FileName == fileName
                        && existingSession.FileSize == request.FileSize
                        && existingSession.LastModified == request.LastModified)
                    {
                        session = existingSession;
                    }
                }
                finally
                {
                    sessionLock.Release();
                }
            }


            // 创建或加载断点续传会话信息
            session ??= await this._sessionStore.CreateAsync(userId,
                virtualPath,
                fileName,
                request.FileSize,
                request.LastModified,
                request.ChunkSize <= 0 ? 16777216 : request.ChunkSize,
                cancellationToken);

            // A completed session reports its full size. Otherwise the stored byte count is capped
            // at FileSize, so a 120-byte part for a 100-byte file reports 100.
            var uploadedBytes = session.IsCompleted ? session.FileSize : Math.Min(this._sessionStore.GetUploadedBytes(session.UploadId), session.FileSize);

            // The message depends on whether any bytes are already on the server, so the client
            // can tell a resume from a fresh start.
            return this.ProgressResponse(session, uploadedBytes, uploadedBytes > 0 ? ResourceLookup.agl(968293719) : ResourceLookup.agl(968293696));
        }

        /// <summary>
        /// 上传一个分块数据。
        /// </summary>
        /// <remarks>
        /// 前端首次上传位置时传 `offset=0`，后续只允许在上一分块成功后续传。
        /// </remarks>
        /// <param name="uploadId">
        /// 上传会话标识。
        /// </param>
        /// <param name="offset">
        /// 当前分块从文件哪个偏移量开始写入。传数值
        /// </param>
        /// <param name="cancellationToken">
        /// 请求取消标识。
        /// </param>
        [HttpPost("Chunk/{uploadId}")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> UploadChunk(string uploadId, [FromQuery] long offset, CancellationToken cancellationToken)
        {
            var userInfo = AuthenticateUser(out var errorResponse);
            if (userInfo == null)
            {
                return errorResponse;
            }

            // A malformed id or a negative offset is rejected before the lock is taken.
            if (!CalteTra.Services.ChunkUploadSessionStore.IsValidUploadId(uploadId) || offset < 0)
            {
                return BadRequestResponse(ResourceLookup.agl(968293676));
            }

            var sessionLock = _sessionStore.GetLock(uploadId);



            // Every chunk, complete and cancel call for this id waits on the same lock, so two
            // chunks can never append to one part file at once.
            await sessionLock.WaitAsync(cancellationToken);
            try
            {
                var session = await _sessionStore.LoadAsync(uploadId, cancellationToken);

                if (session == null)
                {
                    return NotFoundResponse(ResourceLookup.agl(968293916));
                }


                // Only the user who created the session may write to it.
                if (session.UserId != Convert.ToInt32(userInfo.ui_id))
                {
                    return ForbiddenResponse(ResourceLookup.agl(968293883));
                }



                // A finished session accepts no more data; the call just reports the full size.
                if (session.IsCompleted)
                {
                    return ProgressResponse(session, session.FileSize, ResourceLookup.agl(968293641));
                }



                var partPath = _sessionStore.GetPartPath(uploadId);
                // The store's byte count is the authority for where the next chunk must start.
                var currentPartLength = _sessionStore.GetUploadedBytes(uploadId);


                // The offset must equal the bytes already stored. Otherwise the 409 response
                // carries the real count for the client to resume from: with 33554432 bytes
                // stored, a chunk sent at offset 16777216 is refused and UploadedBytes comes back
                // as 33554432.
                if (offset != currentPartLength)
                {
                    return BuildResponse(CalteTra.Model.ApiStatusCode.Status_Err_Status, ResourceLookup.agl(968293604), new CalteTra.Model.ChunkUploadResponseModel
                    {
                        UploadId = session.UploadId,
                        UploadedBytes = currentPartLength.ToString(),
                        FileSize = session.FileSize.ToString(),
                        ChunkSize = session.ChunkSize.ToString(),
                        IsCompleted = ResourceLookup.agl(968132528)
                    }, 409);
                }

                // A part that already holds the full size needs no more data, so the body is not
                // read.
                var remainingBytes = session.FileSize - currentPartLength;
                if (remainingBytes <= 0)
                {
                    return ProgressResponse(session, currentPartLength, ResourceLookup.agl(968293641));
                }

                // A chunk may not exceed the session chunk size or the bytes still missing. For
                // FileSize 40000000, chunk 16777216 and 33554432 stored, the limit is 6445568.
                var maxLimit = Math.Min((long)session.ChunkSize, remainingBytes);
                // A declared Content-Length over the limit is refused before reading. Bodies
                // without a length are bounded by the read loop instead.
                if (this.Request.ContentLength is long requestLength && requestLength > maxLimit)
                {
                    return BuildResponse(CalteTra.Model.ApiStatusCode.Status_Err, ResourceLookup.agl(968293573), 413);
                }

                // The part file is opened for writing only, with other readers allowed, a
                // 1048576-byte buffer and asynchronous sequential I/O. OpenOrCreate also covers
                // the first chunk.
                await using var stream = new System.IO.FileStream(partPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read, 1048576, System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous);
                // The file on disk must agree with the store's count. A mismatch is reported with
                // the actual file length, and nothing is written.
                if (stream.Length != currentPartLength)
                {
                    return BuildResponse<CalteTra.Model.ChunkUploadResponseModel>(CalteTra.Model.ApiStatusCode.Status_Err_Status, ResourceLookup.agl(968293540), new CalteTra.Model.ChunkUploadResponseModel
                    {
                        UploadId = session.UploadId,
                        UploadedBytes = stream.Length.ToString(),
                        FileSize = session.FileSize.ToString(),
                        ChunkSize = session.ChunkSize.ToString(),
                        IsCompleted = ResourceLookup.agl(968132528)
                    }, 409);
                }


                // Writing starts right after the data already kept, so each chunk appends.
                stream.Position = currentPartLength;
                var buffer = new byte[1048576];
                long writtenBytes = 0;

                // 上传范围
                while (true)
                {
                    // Each read asks for at most one byte more than the limit still allows, so an
                    // oversized body is caught. With limit 6445568, after six full reads (6291456
                    // bytes) the next request is for 154113 bytes. Once exactly 6445568 bytes are
                    // read, one more byte is requested; zero bytes ends the loop, and any extra
                    // byte triggers 413.
                    var writeSize = (int)Math.Min(buffer.Length, maxLimit - writtenBytes + 1);


                    var readBytes = await this.Request.Body.ReadAsync(buffer.AsMemory(0, writeSize), cancellationToken);
                    // Zero bytes read means the request body has ended.
                    if (readBytes == 0)
                    {
                        break;
                    }

                    writtenBytes += readBytes;
                    // The body went past the limit. The part file is cut back to its length before
                    // this request, dropping every byte this chunk already wrote.
                    if (writtenBytes > maxLimit)
                    {
                        stream.SetLength(currentPartLength);
                        return BuildResponse(CalteTra.Model.ApiStatusCode.Status_Err, ResourceLookup.agl(968293509), 413);
                    }

                    await stream.WriteAsync(buffer.AsMemory(0, readBytes), cancellationToken);
                }

                // An empty body is refused; no bytes were written.
                if (writtenBytes == 0)
                {
                    return BadRequestResponse(ResourceLookup.agl(968293476));
                }


                // 刷入缓存
                await stream.FlushAsync(cancellationToken);


                // The session object is not saved by this action. The returned total is the old
                // count plus this chunk, and the next call reads the count again from the store.
                var uploadedBytes = currentPartLength + writtenBytes;


                return ProgressResponse(session, uploadedBytes, ResourceLookup.agl(968293499));
            }
            finally
            {
                // Runs on every return path inside the try, so an early 404, 403, 409 or 413 still
                // frees the lock.
                sessionLock.Release();
            }
        }

        /// <summary>
        /// 完成一次分块上传，并把组装后的文件移动到最终目录。
        /// </summary>
        /// <param name="uploadId">
        /// 上传会话标识。
        /// </param>
        /// <param name="cancellationToken">
        /// 请求取消标识。
        /// </param>
        [HttpPost("Complete/{uploadId}")]
        public async Task<IActionResult> CompleteUpload(string uploadId, CancellationToken cancellationToken)
        {
            var userInfo = this.AuthenticateUser(out var errorResponse);
            if (userInfo == null)
            {
                return errorResponse;
            }

            // Id validation here and in CancelUpload mirrors UploadChunk, minus the offset check.
            if (!CalteTra.Services.ChunkUploadSessionStore.IsValidUploadId(uploadId))
            {
                return this.BadRequestResponse(ResourceLookup.agl(968294008));
            }

            var sessionLock = this._sessionStore.GetLock(uploadId);
            await sessionLock.WaitAsync(cancellationToken);
            try
            {
                var session = await this._sessionStore.LoadAsync(uploadId, cancellationToken);


                if (session == null)
                {
                    return this.NotFoundResponse(ResourceLookup.agl(968293916));
                }


                if (session.UserId != Convert.ToInt32(userInfo.ui_id))
                {
                    return this.ForbiddenResponse(ResourceLookup.agl(968293883));
                }


                // Repeated Complete calls change nothing; they refresh storage statistics and
                // return the result stored on the session.
                if (session.IsCompleted)
                {
                    this._systemInfoBLL.RefreshStorageInfo(Path.Combine(_environment.WebRootPath, ResourceLookup.agl(968291890)));
                    return this.CompletedResponse(session);
                }



                var partFilePath = this._sessionStore.GetPartPath(uploadId);
                var sessionUploadBytes = this._sessionStore.GetUploadedBytes(uploadId);

                // Completion needs exactly FileSize bytes in the part file. The 409 response
                // reports how many are there.
                if (sessionUploadBytes != session.FileSize)
                {
                    return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Err_Status, ResourceLookup.agl(968293852), new CalteTra.Model.ChunkUploadResponseModel
                    {
                        UploadId = session.UploadId,
                        UploadedBytes = sessionUploadBytes.ToString(),
                        FileSize = session.FileSize.ToString(),
                        ChunkSize = session.ChunkSize.ToString(),
                        IsCompleted = ResourceLookup.agl(968132528)
                    }, 409);
                }

                // The stored virtual path is resolved again, so the same containment checks apply
                // when the file is placed.
                if (!this.TryResolveFolderPath(session.VirtualPath, out string virtualPath, out string physicalPath, out string pathError))
                {
                    return this.BadRequestResponse(pathError);
                }



                // Creates the target directory and any missing parents; an existing directory is
                // left as it is.
                Directory.CreateDirectory(physicalPath);
            

                var finalFileName = this.GetUniqueFileName(virtualPath, physicalPath, session.FileName);
                var finalFilePath = Path.Combine(physicalPath, finalFileName);




                try
                {

                    // Moving consumes the part file. The catch block relies on that to tell
                    // whether the move happened.
                    System.IO.File.Move(partFilePath, finalFilePath);

                    // Runs after the move. Its result becomes the record's permission ids, and if
                    // it throws, the catch block moves the file back.
                    var usePermissionIds = this.EnsureUploadFolder(virtualPath, session.UserId);
                    var finalType = Path.GetExtension(finalFileName);

                    var model = new CalteTra.Model.FileModel
                    {
                        f_user_id = session.UserId,
                        f_files_name = finalFileName,
                        f_files_rel_name = finalFileName,
                        f_file_extensions = finalType,
                        f_files_size = session.FileSize,
                        f_type = CalteTra.Model.FileType.GetTypeName(finalType),
                        f_route = virtualPath,
                        FileNameWithoutExt = Path.GetFileNameWithoutExtension(finalFileName),
                        f_files_img = string.Empty,
                        f_permission_ids = usePermissionIds
                    };

                    // An id of zero or less is treated as a failure by throwing, which sends
                    // control to the catch block's restore step.
                    var fileRecordId = this._fileBLL.InsertAndGetId(model);
                    if (fileRecordId <= 0)
                    {
                        throw new InvalidOperationException(ResourceLookup.agl(968293811));
                    }

                    // The completion fields are filled only after the record exists, so
                    // CompletedResponse and later repeat calls see the final name, type and id.
                    session.IsCompleted = true;
                    session.FileRecordId = fileRecordId;
                    session.FinalFileName = finalFileName;
                    session.FinalFileType = model.f_type;


                    // Any exception from saving the session is caught and dropped here. The file
                    // stays moved, the record stays inserted, and a completed response is still
                    // returned.
                    try
                    {
                        await this._sessionStore.SaveAsync(session, cancellationToken);
                    }
                    catch
                    {
                    }



                    // Storage statistics are refreshed for the upload root after a successful
                    // completion.
                    this._systemInfoBLL.RefreshStorageInfo(Path.Combine(_environment.WebRootPath, ResourceLookup.agl(968291890)));

                    return this.CompletedResponse(session);

                }
                catch (Exception exp)
                {
                    // 失败时尽量还原状态
                    if (System.IO.File.Exists(finalFilePath) && !System.IO.File.Exists(partFilePath))
                    {
                        // Puts the file back as the part file only when it reached the final path
                        // and the part path is empty, so Complete can be retried on the same
                        // session.
                        System.IO.File.Move(finalFilePath, partFilePath);
                    }

                    // The 500 message joins a resource prefix with the exception's own message.
                    return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Err, ResourceLookup.agl(968293776) + exp.Message, 500);
                }

            }
            finally
            {
                sessionLock.Release();
            }
        }



        /// <summary>
        /// 取消一次分块上传并删除会话和临时文件。
        /// </summary>
        /// <param name="uploadId">
        /// 上传会话标识。
        /// </param>
        /// <param name="cancellationToken">
        /// 请求取消标识。
        /// </param>
        [HttpDelete("Session/{uploadId}")]
        public async Task<IActionResult> CancelUpload(string uploadId, CancellationToken cancellationToken)
        {
            var userInfo = this.AuthenticateUser(out var errorResponse);
            if (userInfo == null)
            {
                return errorResponse;
            }

            if (!CalteTra.Services.ChunkUploadSessionStore.IsValidUploadId(uploadId))
            {
                return this.BadRequestResponse(ResourceLookup.agl(968294008));
            }

            var sessionLock = this._sessionStore.GetLock(uploadId);
            await sessionLock.WaitAsync(cancellationToken);
            try
            {
                var session = await this._sessionStore.LoadAsync(uploadId, cancellationToken);

                // An unknown or already removed session counts as cancelled and returns 200.
                if (session == null)
                {
                    return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Success, ResourceLookup.agl(968293967),200);
                }

                // Only the owner may cancel; other users get 403 and the session is kept.
                if (session.UserId != Convert.ToInt32(userInfo.ui_id))
                {
                    return this.ForbiddenResponse(ResourceLookup.agl(968293928));
                }



                // Removes the session through the store while the lock is still held, so no chunk
                // or complete call can run against it at the same time.
                await this._sessionStore.RemoveAsync(uploadId, true);
                return this.BuildResponse(CalteTra.Model.ApiStatusCode.Status_Success, ResourceLookup.agl(968293897),200);

            }
            finally
            {
                sessionLock.Release();
            }
        }
    }
}
