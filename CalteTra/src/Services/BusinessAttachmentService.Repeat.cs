/*
 * Stores image and video uploads for two business modules under the web root, records each as an
 * attachment row, and keeps rows and files in step with the business records that use them. An
 * upload gets a GUID name in a per-user, per-month folder and a JPEG thumbnail, and is saved
 * unbound with status 0. SyncBusinessAttachments or EnsureBusinessAttachments later binds it to a
 * business id or adds rows for older paths found in a form. Deletion goes through
 * DeleteAttachment, and web paths pass through NormalizeWebPath and ToPhysicalPath, which keeps
 * file access inside the web root.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Services
{
    /// <summary>
    /// 业务附件服务，统一处理上传、绑定、删除和历史清理。
    /// </summary>
    public class BusinessAttachmentService
    {
        /// <summary>
        /// ValidateModule accepts only these two values; MyLedger maps to its own upload folder and
        /// every other accepted value maps to the journal folder.
        /// </summary>
        public const string MyLedgerModule = "MyLedger";
        public const string MyJournalModule = "MyJournal";

        /// <summary>
        /// Entries carry the leading dot, as Path.GetExtension returns it, and are matched
        /// case-insensitively.
        /// </summary>
        private static readonly HashSet<string> ImageExtensionSet = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".webp",
            ".gif",
            ".bmp"
        };

        /// <summary>
        /// Accepted only when the caller passes allowVideo; RegisterLegacyAttachment labels any
        /// non-image file as video.
        /// </summary>
        private static readonly HashSet<string> VideoExtensionSet = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4",
            ".mkv",
            ".avi",
            ".mov",
            ".wmv",
            ".webm",
            ".m4v"
        };

        private readonly BusinessAttachmentBLL mBusinessAttachmentBLL;
        private readonly string mWebRootPath;

        public BusinessAttachmentService(DataHelper20251029 dataHelper, IWebHostEnvironment webHostEnvironment)
        {
            mBusinessAttachmentBLL = new BusinessAttachmentBLL(dataHelper);
            // Resolved to a full path once so that ToPhysicalPath can compare it by prefix against
            // GetFullPath results.
            mWebRootPath = Path.GetFullPath(webHostEnvironment.WebRootPath);
        }

        /// <summary>
        /// 保存临时上传文件并登记附件记录。
        /// </summary>
        public async Task<BusinessAttachmentModel> SaveUploadAsync(IFormFile file, int userId, string module, bool allowVideo)
        {
            ValidateModule(module);

            // Null or zero-length files are rejected before any folder or file is created.
            if (file == null || file.Length <= 0)
            {
                throw new InvalidOperationException("请选择要上传的文件");
            }

            // Lowercased, so an upload named "PHOTO.JPG" is stored as "<guid>.jpg"; a name without
            // an extension yields "" and fails the checks below.
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            var isImage = ImageExtensionSet.Contains(extension);
            var isVideo = allowVideo && VideoExtensionSet.Contains(extension);
            if (!isImage && !isVideo)
            {
                throw new InvalidOperationException(allowVideo ? "仅支持图片或视频文件" : "仅支持图片文件");
            }

            // Each upload first purges this user's expired unbound attachments and pending ones.
            CleanupExpiredAttachments(userId);

            // ValidateModule has already run, so any module other than MyLedger here is the
            // journal module.
            var moduleFolder = module == MyLedgerModule ? "我的账本" : "知识库";
            // Local time, six digits of year then month, so files are grouped into one folder per
            // month.
            var monthFolder = DateTime.Now.ToString("yyyyMM");
            // A 32-hex-digit GUID makes the stored name unique and independent of the client's
            // file name; the same stem names the thumbnail.
            var fileNameWithoutExtension = Guid.NewGuid().ToString("N");
            var originalFileName = fileNameWithoutExtension + extension;
            var originalFolderPath = Path.Combine(mWebRootPath, "Uploads", moduleFolder, userId.ToString(), monthFolder);
            var originalPhysicalPath = Path.Combine(originalFolderPath, originalFileName);

            Directory.CreateDirectory(originalFolderPath);
            try
            {
                // CreateNew throws rather than overwriting if the file already exists; writes use
                // an 81920-byte buffer with asynchronous I/O.
                await using (var stream = new FileStream(originalPhysicalPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await file.CopyToAsync(stream);
                }

                var thumbnailWebPath = string.Empty;
                if (isImage)
                {
                    // Image thumbnail errors propagate, so the catch below removes the original
                    // and the whole upload fails.
                    thumbnailWebPath = await CreateThumbnailAsync(originalPhysicalPath, module, userId, monthFolder, fileNameWithoutExtension);
                }
                else if (isVideo)
                {
                    // Video thumbnail failures are absorbed inside and return an empty path, so
                    // the upload still succeeds without a thumbnail.
                    thumbnailWebPath = await CreateVideoThumbnailAsync(originalPhysicalPath, extension, module, userId, monthFolder, fileNameWithoutExtension);
                }

                // Business id 0 and status 0 mark the row as unbound; CleanupExpiredAttachments
                // removes such rows after 24 hours unless Sync or Ensure binds them first.
                var attachment = new BusinessAttachmentModel
                {
                    ba_user_id = userId,
                    ba_module = module,
                    ba_business_id = 0,
                    ba_original_path = $"/Uploads/{moduleFolder}/{userId}/{monthFolder}/{originalFileName}",
                    ba_thumbnail_path = thumbnailWebPath,
                    ba_media_type = isImage ? "image" : "video",
                    ba_owns_file = 1,
                    ba_status = 0
                };

                // A non-positive id means the insert failed; both files are removed by web path
                // and the exception then passes through the catch, which rethrows it.
                var attachmentId = mBusinessAttachmentBLL.Insert(attachment);
                if (attachmentId <= 0)
                {
                    DeletePhysicalPath(attachment.ba_thumbnail_path);
                    DeletePhysicalPath(attachment.ba_original_path);
                    throw new InvalidOperationException("附件信息保存失败");
                }

                // The id is kept as a string on the model; the other methods convert it back with
                // Convert.ToInt32.
                attachment.ba_id = attachmentId.ToString();
                return attachment;
            }
            catch
            {
                // Any failure after the file is opened removes the original, so no uploaded file
                // is left without a row.
                if (File.Exists(originalPhysicalPath))
                {
                    File.Delete(originalPhysicalPath);
                }
                throw;
            }
        }

        /// <summary>
        /// 提交表单时同步业务附件列表，删除被移除的附件。
        /// </summary>
        public List<BusinessAttachmentModel> SyncBusinessAttachments(int userId, string module, int businessId, IEnumerable<string>? originalPaths)
        {
            ValidateModule(module);

            // Loaded before the loop, so rows bound or inserted by the loop are never candidates
            // for deletion at the end.
            var dbAttachments = mBusinessAttachmentBLL.GetList(userId, module, businessId);
            // Only paths allowed for this user and module survive; a posted path that is filtered
            // out is ignored, and an existing row with that path is deleted below.
            var desiredPaths = NormalizeBusinessPaths(userId, module, originalPaths).ToArray();

            foreach (var path in desiredPaths)
            {
                // Looked up by user, module and path, regardless of business id.
                var attachment = mBusinessAttachmentBLL.GetModel(userId, module, path);
                if (attachment == null)
                {
                    // No row for the path: a bound row is added if the file exists inside the web
                    // root; otherwise the path is skipped.
                    RegisterLegacyAttachment(userId, module, businessId, path);
                    continue;
                }

                var attachmentId = Convert.ToInt32(attachment.ba_id);
                // An unbound upload is bound to this business; a row already bound to this same
                // business is left unchanged.
                if (attachment.ba_status == 0)
                {
                    mBusinessAttachmentBLL.Bind(attachmentId, userId, module, businessId);
                }
                else if (attachment.ba_business_id != businessId)
                {
                    // The row belongs to another business, so a second row sharing the same files
                    // is added with status 1; DeleteAttachment's reference count then keeps the
                    // files while either row remains.
                    var reference = new BusinessAttachmentModel
                    {
                        ba_user_id = userId,
                        ba_module = module,
                        ba_business_id = businessId,
                        ba_original_path = attachment.ba_original_path,
                        ba_thumbnail_path = attachment.ba_thumbnail_path,
                        ba_media_type = attachment.ba_media_type,
                        ba_owns_file = attachment.ba_owns_file,
                        ba_status = 1
                    };

                    mBusinessAttachmentBLL.Insert(reference);
                }
            }

            // Case-insensitive to match the Distinct in NormalizeBusinessPaths.
            var desiredPathSet = new HashSet<string>(desiredPaths, StringComparer.OrdinalIgnoreCase);
            foreach (var attachment in dbAttachments)
            {
                if (!desiredPathSet.Contains(NormalizeWebPath(attachment.ba_original_path)))
                {
                    DeleteAttachment(attachment);
                }
            }

            // Re-read so the result reflects the binds, inserts and deletions made above.
            return mBusinessAttachmentBLL.GetList(userId, module, businessId);
        }

        /// <summary>
        /// 读取详情页附件时补齐历史表单中遗留的图片引用。
        /// </summary>
        public List<BusinessAttachmentModel> EnsureBusinessAttachments(int userId, string module, int businessId, IEnumerable<string>? originalPaths)
        {
            // Unlike SyncBusinessAttachments, this only adds rows and never deletes.
            ValidateModule(module);

            var desiredPaths = NormalizeBusinessPaths(userId, module, originalPaths).ToArray();
            var attachments = mBusinessAttachmentBLL.GetList(userId, module, businessId);
            var existingPathSet = new HashSet<string>(attachments.Select(item => NormalizeWebPath(item.ba_original_path)), StringComparer.OrdinalIgnoreCase);

            foreach (var path in desiredPaths)
            {
                if (!existingPathSet.Contains(path))
                {
                    // Only paths missing from this business's rows reach here; an unbound upload
                    // is bound, and anything else (no row, or a row in another status) becomes a
                    // new bound row if its file exists.
                    var attachment = mBusinessAttachmentBLL.GetModel(userId, module, path);
                    if (attachment != null && attachment.ba_status == 0)
                    {
                        mBusinessAttachmentBLL.Bind(Convert.ToInt32(attachment.ba_id), userId, module, businessId);
                    }
                    else
                    {
                        RegisterLegacyAttachment(userId, module, businessId, path);
                    }
                }
            }

            return mBusinessAttachmentBLL.GetList(userId, module, businessId);
        }

        /// <summary>
        /// 删除业务表单时删除该业务绑定的全部附件。
        /// </summary>
        public bool DeleteBusinessAttachments(int userId, string module, int businessId)
        {
            // The module is not validated here; a failed deletion does not stop the loop, and the
            // result is false if any attachment failed.
            var isSuccess = true;
            var attachments = mBusinessAttachmentBLL.GetList(userId, module, businessId);
            foreach (var attachment in attachments)
            {
                if (!DeleteAttachment(attachment))
                {
                    isSuccess = false;
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// 清理超过24小时未绑定和删除中断的附件。
        /// </summary>
        public void CleanupExpiredAttachments(int userId)
        {
            var attachments = mBusinessAttachmentBLL.GetPendingList(userId);
            // The cutoff is local time 24 hours back, passed as a "yyyy-MM-dd HH:mm:ss" string.
            attachments.AddRange(mBusinessAttachmentBLL.GetTemporaryList(userId, DateTime.Now.AddHours(-24).ToString("yyyy-MM-dd HH:mm:ss")));

            // A row can appear in both lists; grouping by ba_id processes it once. Failures are
            // not reported here and leave the row with status 3.
            foreach (var attachment in attachments
                         .GroupBy(item => item.ba_id)
                         .Select(group => group.First()))
            {
                DeleteAttachment(attachment);
            }
        }

        private BusinessAttachmentModel? RegisterLegacyAttachment(int userId, string module, int businessId, string originalPath)
        {
            var physicalPath = ToPhysicalPath(originalPath);
            // Returns null without writing anything when the path does not resolve to an existing
            // file inside the web root.
            if (string.IsNullOrEmpty(physicalPath) || !File.Exists(physicalPath))
            {
                return null;
            }

            // Not lowercased, which is fine because the extension set ignores case.
            var extension = Path.GetExtension(physicalPath);
            var isImage = ImageExtensionSet.Contains(extension);
            // Images get a new thumbnail in the Legacy folder; everything else is recorded without
            // one.
            var thumbnailPath = isImage ? CreateLegacyThumbnail(physicalPath, module, userId) : string.Empty;
            // The row owns its file only when the path lies under this user's own module folder;
            // other paths get 0, so DeleteAttachment never removes their original.
            var attachment = new BusinessAttachmentModel
            {
                ba_user_id = userId,
                ba_module = module,
                ba_business_id = businessId,
                ba_original_path = originalPath,
                ba_thumbnail_path = thumbnailPath,
                ba_media_type = isImage ? "image" : "video",
                ba_owns_file = IsNewBusinessPath(userId, module, originalPath) ? 1 : 0,
                ba_status = 1
            };

            var attachmentId = mBusinessAttachmentBLL.Insert(attachment);
            attachment.ba_id = attachmentId.ToString();
            return attachment;
        }

        private bool DeleteAttachment(BusinessAttachmentModel model)
        {
            var attachmentId = Convert.ToInt32(model.ba_id);
            // The row is marked 2 before any file work; this call is outside the try, so an
            // exception from it reaches the caller.
            mBusinessAttachmentBLL.SetStatus(attachmentId, 2);

            try
            {
                // Counts other rows of this user that use the same original path, excluding this
                // row; with one extra reference row from Sync the count is 1 and both files stay.
                var referenceCount = mBusinessAttachmentBLL.GetOtherReferenceCount(attachmentId, model.ba_user_id, model.ba_original_path);
                if (referenceCount == 0)
                {
                    // The thumbnail is removed when no other row uses it, even if owns_file is 0,
                    // because this service generated it.
                    DeletePhysicalPath(model.ba_thumbnail_path);
                    if (model.ba_owns_file == 1)
                    {
                        DeletePhysicalPath(model.ba_original_path);
                    }
                }

                // The row is deleted only after its files were removed without error.
                mBusinessAttachmentBLL.Delete(attachmentId);
                return true;
            }
            catch (Exception ex)
            {
                // Status 3 keeps the row in place as a failed deletion, and the error is logged
                // instead of thrown.
                mBusinessAttachmentBLL.SetStatus(attachmentId, 3);
                LogUtils.LogInfo($"删除业务附件失败，附件ID：{model.ba_id}，原文件：{model.ba_original_path}，原因：{ex}", LogType.LogErr);
                return false;
            }
        }

        private async Task<string> CreateThumbnailAsync(string originalPhysicalPath, string module, int userId, string monthFolder, string fileNameWithoutExtension)
        {
            // Thumbnails are grouped by the module constant itself, not by the module's upload
            // folder.
            var thumbnailFolderPath = Path.Combine(mWebRootPath, "Uploads", "SmallPic", "Business", module, userId.ToString(), monthFolder);
            Directory.CreateDirectory(thumbnailFolderPath);

            var thumbnailFileName = fileNameWithoutExtension + ".jpg";
            var thumbnailPhysicalPath = Path.Combine(thumbnailFolderPath, thumbnailFileName);

            using (var image = await Image.LoadAsync(originalPhysicalPath))
            {
                // AutoOrient applies the EXIF rotation before resizing; Max keeps the aspect ratio
                // within 500x500, e.g. 4000x3000 becomes 500x375.
                image.Mutate(context => context.AutoOrient().Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Max,
                    Size = new Size(500, 500)
                }));

                // Always JPEG at quality 82, whatever the source format, which is why the name
                // ends in ".jpg".
                await image.SaveAsJpegAsync(thumbnailPhysicalPath, new JpegEncoder
                {
                    Quality = 82
                });
            }

            return $"/Uploads/SmallPic/Business/{module}/{userId}/{monthFolder}/{thumbnailFileName}";
        }

        private async Task<string> CreateVideoThumbnailAsync(string originalPhysicalPath, string extension, string module, int userId, string monthFolder, string fileNameWithoutExtension)
        {
            // 部署路径：wwwroot/Exe/ffmpeg.exe。
            var thumbnailFolderPath = Path.Combine(mWebRootPath, "Uploads", "SmallPic", "Business", module, userId.ToString(), monthFolder);
            Directory.CreateDirectory(thumbnailFolderPath);

            var thumbnailFileName = fileNameWithoutExtension + ".jpg";
            var thumbnailPhysicalPath = Path.Combine(thumbnailFolderPath, thumbnailFileName);
            // ffmpeg writes the extracted frame to this separate file, which is then resized into
            // the final thumbnail.
            var capturedFramePhysicalPath = Path.Combine(thumbnailFolderPath, fileNameWithoutExtension + "_source.jpg");
            // ffmpeg is expected at the Exe folder under the web root.
            var ffmpegPath = Path.Combine(mWebRootPath, "Exe", "ffmpeg.exe");

            try
            {
                // An empty path means extraction failed, and captureError holds the reason.
                var (capturedFramePath, captureError) = await VideoUtil.GetVideoThumbnailAsync(ffmpegPath, extension, originalPhysicalPath, capturedFramePhysicalPath);
                if (string.IsNullOrWhiteSpace(capturedFramePath))
                {
                    LogUtils.LogInfo($"知识库视频截图生成失败，视频：{originalPhysicalPath}，原因：{captureError}", LogType.LogErr);
                    return string.Empty;
                }

                using (var image = await Image.LoadAsync(capturedFramePath))
                {
                    image.Mutate(context => context.AutoOrient().Resize(new ResizeOptions
                    {
                        Mode = ResizeMode.Max,
                        Size = new Size(500, 500)
                    }));

                    await image.SaveAsJpegAsync(thumbnailPhysicalPath, new JpegEncoder
                    {
                        Quality = 82
                    });
                }

                // 中间截图用于 ImageSharp 缩放，最终只向页面返回 jpg 缩略图。
                return $"/Uploads/SmallPic/Business/{module}/{userId}/{monthFolder}/{thumbnailFileName}";
            }
            catch (Exception ex)
            {
                // Removes a final thumbnail that may be partly written; the extracted frame is
                // handled in finally.
                DeletePhysicalPath(string.Concat("/Uploads/SmallPic/Business/", module, "/", userId.ToString(), "/", monthFolder, "/", thumbnailFileName));
                LogUtils.LogInfo($"知识库视频截图处理异常，视频：{originalPhysicalPath}，原因：{ex}", LogType.LogErr);
                return string.Empty;
            }
            finally
            {
                // Runs on success, on failure and on exception; a deletion error is only logged,
                // so it cannot replace the returned path.
                try
                {
                    if (File.Exists(capturedFramePhysicalPath))
                    {
                        File.Delete(capturedFramePhysicalPath);
                    }
                }
                catch (Exception deleteEx)
                {
                    LogUtils.LogInfo($"知识库视频截图中间文件删除失败，文件：{capturedFramePhysicalPath}，原因：{deleteEx}", LogType.LogErr);
                }
            }
        }

        private string CreateLegacyThumbnail(string originalPhysicalPath, string module, int userId)
        {
            // A fresh GUID names the thumbnail, and the Legacy folder is used instead of a month
            // folder; the call blocks on the async helper because this chain is synchronous.
            var fileNameWithoutExtension = Guid.NewGuid().ToString("N");
            return CreateThumbnailAsync(originalPhysicalPath, module, userId, "Legacy", fileNameWithoutExtension)
                .GetAwaiter()
                .GetResult();
        }

        private IEnumerable<string> NormalizeBusinessPaths(int userId, string module, IEnumerable<string>? originalPaths)
        {
            // A null list counts as empty; the sequence is lazy, and callers call ToArray so it is
            // evaluated once.
            return (originalPaths ?? Array.Empty<string>())
                .Select(NormalizeWebPath)
                .Where(path => IsAllowedBusinessPath(userId, module, path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private bool IsAllowedBusinessPath(int userId, string module, string path)
        {
            if (IsNewBusinessPath(userId, module, path))
            {
                return true;
            }

            // The journal module also accepts paths under one further fixed upload prefix, checked
            // by prefix only.
            return module == MyJournalModule && path.StartsWith("/Uploads/智库/", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsNewBusinessPath(int userId, string module, string path)
        {
            var moduleFolder = module == MyLedgerModule ? "我的账本" : "知识库";
            // The slash after the user id keeps user 5 from matching ".../50/"; any ".." segment,
            // as in "/Uploads/<folder>/5/../7/a.jpg", is rejected.
            return path.StartsWith($"/Uploads/{moduleFolder}/{userId}/", StringComparison.OrdinalIgnoreCase)
                && !path.Split('/').Contains("..");
        }

        private void DeletePhysicalPath(string? webPath)
        {
            var physicalPath = ToPhysicalPath(webPath);
            if (!string.IsNullOrEmpty(physicalPath) && File.Exists(physicalPath))
            {
                // Missing files and paths outside the web root are skipped silently; an exception
                // from File.Delete goes to the caller.
                File.Delete(physicalPath);
            }
        }

        private string ToPhysicalPath(string? webPath)
        {
            var normalizedPath = NormalizeWebPath(webPath);
            // Only paths under "/Uploads/" map to files; any other path yields empty.
            if (!normalizedPath.StartsWith("/Uploads/", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var relativePath = normalizedPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath resolves ".." first, so "/Uploads/../../x" ends above the root and fails
            // the check below.
            var physicalPath = Path.GetFullPath(Path.Combine(mWebRootPath, relativePath));
            // The trailing separator stops a sibling folder with the same name prefix, such as
            // "wwwroot2" next to "wwwroot", from passing.
            var rootPath = mWebRootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!physicalPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return physicalPath;
        }

        private string NormalizeWebPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalized = path.Trim();
            if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                normalized = uri.AbsolutePath;
            }

            // Percent escapes are decoded and backslashes become slashes; "Uploads\a.jpg" comes
            // out as "/Uploads/a.jpg", with exactly one leading slash.
            normalized = Uri.UnescapeDataString(normalized).Replace('\\', '/');
            return "/" + normalized.TrimStart('/');
        }

        private void ValidateModule(string module)
        {
            if (module != MyLedgerModule && module != MyJournalModule)
            {
                throw new InvalidOperationException("不支持的附件业务模块");
            }
        }
    }
}
