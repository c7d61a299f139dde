/*
 * Stores uploaded images and videos under the web root, records each one as an attachment row, and
 * keeps those rows in step with the ledger or journal document that uses them. SaveUploadAsync
 * writes the file, makes a JPEG thumbnail and inserts an unbound record with business id 0 and
 * status 0. SyncBusinessAttachments or EnsureBusinessAttachments later tie records to a document
 * by their normalized "/Storage/..." path. DeleteAttachment removes a record, and removes its
 * files only when no other record refers to the same original. Paths given by callers go through
 * NormalizeAttachmentPath and GetPhysicalPath, so files are read or deleted only where they
 * resolve inside the Storage folder.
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
    /// 业务附件服务：负责图片/视频上传、缩略图生成及业务单据附件关系维护。
    /// </summary>
    public class BusinessAttachmentService
    {
        /// <summary>
        /// These two values are the only modules ValidateModule accepts; they are stored as
        /// ba_module and also form a folder segment in thumbnail paths.
        /// </summary>
        public const string MyLedgerModule = "MyLedger";
        public const string MyJournalModule = "MyJournal";

        private readonly BusinessAttachmentBLL attachmentBll;
        /// <summary>
        /// Kept as a full path so that prefix checks in IsInsideFolder compare like with like
        /// against Path.GetFullPath results.
        /// </summary>
        private readonly string webRootPath;

        /// <summary>
        /// 初始化业务附件服务。
        /// </summary>
        /// <param name="dataHelper">传统数据访问入口</param>
        /// <param name="webHostEnvironment">Web 宿主环境</param>
        public BusinessAttachmentService(DataHelper20251029 dataHelper, IWebHostEnvironment webHostEnvironment)
        {
            attachmentBll = new BusinessAttachmentBLL(dataHelper);
            webRootPath = Path.GetFullPath(webHostEnvironment.WebRootPath);
        }

        #region 上传
        /// <summary>
        /// Extension sets use OrdinalIgnoreCase, so ".JPG" and ".jpg" both match.
        /// </summary>
        private static readonly HashSet<string> imageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".gif",
            ".webp",
            ".bmp"
        };

        private static readonly HashSet<string> videoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4",
            ".webm",
            ".ogg",
            ".mov",
            ".m4v",
            ".avi",
            ".mkv"
        };

        /// <summary>
        /// 保存上传附件，并返回待业务方绑定的附件模型。
        /// </summary>
        /// <param name="file">上传文件</param>
        /// <param name="userId">当前用户编号</param>
        /// <param name="module">业务模块标识</param>
        /// <param name="allowVideo">当前业务是否允许上传视频</param>
        /// <returns>附件模型</returns>
        public async Task<BusinessAttachmentModel> SaveUploadAsync(IFormFile file, int userId, string module, bool allowVideo)
        {
            // An unknown module throws before the file is touched.
            ValidateModule(module);
            if (file == null || file.Length <= 0)
            {
                throw new InvalidOperationException("上传文件不能为空");
            }

            string extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            bool isImage = imageExtensions.Contains(extension);
            // A video extension counts only when the caller allows video, so ".mp4" with
            // allowVideo false is rejected by the check below.
            bool isVideo = allowVideo && videoExtensions.Contains(extension);

            if (!isImage && !isVideo)
            {
                throw new InvalidOperationException(allowVideo ? "仅支持常见图片或视频文件" : "仅支持常见图片文件");
            }

            // Each upload first purges this user's expired or pending-delete records, so cleanup
            // needs no separate schedule.
            CleanupExpiredAttachments(userId);

            // Any module other than MyLedger lands in the journal folder; ValidateModule has
            // already narrowed it to the two constants.
            string moduleFolder = module == MyLedgerModule ? "用账" : "日记";
            string yearMonth = DateTime.Now.ToString("yyyy-MM");
            string businessId = Guid.NewGuid().ToString("N");
            string fileName = $"{businessId}{extension}";
            // Originals go to Storage/<module folder>/<userId>/<yyyy-MM>; IsOwnedPath later
            // recognises ownership by this same prefix.
            string folder = Path.Combine(webRootPath, "Storage", moduleFolder, userId.ToString(), yearMonth);
            string filePath = Path.Combine(folder, fileName);
            Directory.CreateDirectory(folder);

            try
            {
                // CreateNew throws if the file already exists, and the GUID name makes a clash
                // unlikely, so an existing file is never overwritten.
                using (FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await file.CopyToAsync(stream);
                }

                // The thumbnail shares the GUID name, with a .jpg extension, in a separate
                // thumbnail tree; it stays empty if video frame extraction fails.
                string thumbnailPath = string.Empty;
                if (isImage)
                {
                    thumbnailPath = await CreateImageThumbnailAsync(filePath, module, userId, yearMonth, businessId);
                }
                else if (isVideo)
                {
                    thumbnailPath = await CreateVideoThumbnailAsync(filePath, extension, module, userId, yearMonth, businessId);
                }

                BusinessAttachmentModel model = new BusinessAttachmentModel();
                model.ba_user_id = userId;
                model.ba_module = module;
                // Business id 0 and status 0 mark the record as uploaded but not yet bound; the
                // sync methods bind such records, and GetPendingList cleanup may remove them.
                model.ba_business_id = 0;
                model.ba_original_path = "/Storage/" + moduleFolder + "/" + userId + "/" + yearMonth + "/" + fileName;
                model.ba_thumbnail_path = thumbnailPath;
                model.ba_media_type = isImage ? "image" : "video";
                // Uploaded files always belong to the record, so deleting the last reference also
                // deletes the original.
                model.ba_owns_file = 1;
                model.ba_status = 0;

                int id = attachmentBll.Insert(model);
                if (id <= 0)
                {
                    // When the row cannot be inserted, both files are removed before throwing; the
                    // catch below then finds the original already gone.
                    DeleteAttachmentFile(model.ba_thumbnail_path);
                    DeleteAttachmentFile(model.ba_original_path);
                    throw new InvalidOperationException("附件记录保存失败");
                }

                model.ba_id = id.ToString();
                return model;
            }
            catch
            {
                // Any failure after the copy removes the original so no orphan file stays on disk;
                // the exception is rethrown unchanged.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                throw;
            }
        }
        #endregion

        #region 业务同步
        /// <summary>
        /// 根据前端最终保留的路径，同步业务单据附件关系。
        /// </summary>
        /// <param name="userId">当前用户编号</param>
        /// <param name="module">业务模块标识</param>
        /// <param name="businessId">业务单据编号</param>
        /// <param name="originalPaths">最终保留的原图路径集合</param>
        /// <returns>同步后的附件集合</returns>
        public List<BusinessAttachmentModel> SyncBusinessAttachments(int userId, string module, int businessId, IEnumerable<string> originalPaths)
        {
            // Makes the document's attachments match exactly the paths the client kept: kept paths
            // gain records, and existing records whose path is missing are deleted.
            ValidateModule(module);
            List<BusinessAttachmentModel> existingItems = attachmentBll.GetList(userId, module, businessId);
            // Paths are normalized, filtered to this user's module folders and de-duplicated
            // case-insensitively before use.
            string[] paths = GetAttachmentPaths(userId, module, originalPaths).ToArray();

            foreach (string path in paths)
            {
                BusinessAttachmentModel model = attachmentBll.GetModel(userId, module, path);
                if (model == null)
                {
                    // No record yet: BuildAndInsert adds a bound record when the file exists, and
                    // does nothing when it does not.
                    model = BuildAndInsert(userId, module, businessId, path);
                    continue;
                }

                int id = Convert.ToInt32(model.ba_id);
                // A pending upload, status 0, is simply bound to this document.
                if (model.ba_status == 0)
                {
                    attachmentBll.Bind(id, userId, module, businessId);
                }
                else if (model.ba_business_id != businessId
                    && !existingItems.Any(item => string.Equals(NormalizeAttachmentPath(item.ba_original_path), path, StringComparison.OrdinalIgnoreCase)))
                {
                    // The path is already bound to another document and not to this one, so a
                    // second bound row is added that points to the same original and thumbnail;
                    // DeleteAttachment's reference count then keeps the shared files alive while
                    // either row remains.
                    BusinessAttachmentModel info = new BusinessAttachmentModel();
                    info.ba_user_id = userId;
                    info.ba_module = module;
                    info.ba_business_id = businessId;
                    info.ba_original_path = model.ba_original_path;
                    info.ba_thumbnail_path = model.ba_thumbnail_path;
                    info.ba_media_type = model.ba_media_type;
                    info.ba_owns_file = model.ba_owns_file;
                    info.ba_status = 1;
                    attachmentBll.Insert(info);
                }
            }

            // Removal compares normalized paths case-insensitively, so "/storage/A.jpg" kept by
            // the client keeps a record stored as "/Storage/a.jpg".
            HashSet<string> keptPaths = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            foreach (BusinessAttachmentModel item in existingItems)
            {
                if (!keptPaths.Contains(NormalizeAttachmentPath(item.ba_original_path)))
                {
                    DeleteAttachment(item);
                }
            }

            // Re-reads the list so the caller sees rows inserted, bound or deleted above.
            return attachmentBll.GetList(userId, module, businessId);
        }
        /// <summary>
        /// 批量绑定编辑场景原始 HTML 中已有的附件，避免未改动的图片在保存时缺少业务绑定。
        /// </summary>
        /// <param name="userId">当前用户编号</param>
        /// <param name="module">业务模块标识</param>
        /// <param name="businessId">业务单据编号</param>
        /// <param name="originalPaths">原始 HTML 中保留的附件路径集合</param>
        /// <returns>绑定后的业务附件集合</returns>
        public List<BusinessAttachmentModel> EnsureBusinessAttachments(int userId, string module, int businessId, IEnumerable<string> originalPaths)
        {
            // Unlike SyncBusinessAttachments, this only adds or binds and never deletes, so rows
            // the client did not list survive.
            ValidateModule(module);
            string[] paths = GetAttachmentPaths(userId, module, originalPaths).ToArray();

            List<BusinessAttachmentModel> existingItems = attachmentBll.GetList(userId, module, businessId);
            HashSet<string> boundPaths = new HashSet<string>(
                existingItems.Select(item => NormalizeAttachmentPath(item.ba_original_path)),
                StringComparer.OrdinalIgnoreCase);

            foreach (string path in paths)
            {
                // Paths already bound to this document are skipped, so repeated calls add no
                // duplicate rows.
                if (boundPaths.Contains(path))
                {
                    continue;
                }

                BusinessAttachmentModel model = attachmentBll.GetModel(userId, module, path);
                if (model != null && model.ba_status == 0)
                {
                    attachmentBll.Bind(Convert.ToInt32(model.ba_id), userId, module, businessId);
                    continue;
                }

                // Any path that is neither bound here nor pending becomes a new bound row; for
                // images this also creates a fresh thumbnail under the "legacy" folder.
                BuildAndInsert(userId, module, businessId, path);
            }

            return attachmentBll.GetList(userId, module, businessId);
        }

        /// <summary>
        /// 业务删除时一并删除业务附件。
        /// </summary>
        /// <param name="userId">当前用户编号</param>
        /// <param name="module">业务模块标识</param>
        /// <param name="businessId">业务单据编号</param>
        /// <returns>成功返回 true</returns>
        public bool DeleteBusinessAttachments(int userId, string module, int businessId)
        {
            bool result = true;
            // The module is not validated here; an unknown module simply matches no rows.
            List<BusinessAttachmentModel> items = attachmentBll.GetList(userId, module, businessId);
            foreach (BusinessAttachmentModel item in items)
            {
                // Failures do not stop the loop; each row is tried and the result is false if any
                // one failed.
                if (!DeleteAttachment(item))
                {
                    result = false;
                }
            }

            return result;
        }
        #endregion

        #region 清理
        /// <summary>
        /// 清理指定用户的过期临时附件。
        /// </summary>
        /// <param name="userId">当前用户编号</param>
        public void CleanupExpiredAttachments(int userId)
        {
            // Candidates are the user's pending rows plus temporary rows older than 24 hours, with
            // the cutoff passed as a "yyyy-MM-dd HH:mm:ss" string.
            List<BusinessAttachmentModel> items = attachmentBll.GetPendingList(userId);
            items.AddRange(attachmentBll.GetTemporaryList(userId, DateTime.Now.AddHours(-24).ToString("yyyy-MM-dd HH:mm:ss")));

            // A row may appear in both lists; grouping by ba_id keeps the first copy, so each
            // record is deleted once.
            foreach (BusinessAttachmentModel item in items.GroupBy(x => x.ba_id).Select(x => x.First()))
            {
                DeleteAttachment(item);
            }
        }
        #endregion

        #region 文件处理
        private BusinessAttachmentModel BuildAndInsert(int userId, string module, int businessId, string originalPath)
        {
            // Returns null without inserting when the path does not resolve inside Storage or the
            // file is missing.
            string filePath = GetPhysicalPath(originalPath);
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            string extension = Path.GetExtension(filePath);
            bool isImage = imageExtensions.Contains(extension);
            // Only images get a thumbnail here; any other extension is recorded as video with an
            // empty thumbnail.
            string thumbnailPath = isImage ? CreateThumbnailForExistingImage(filePath, module, userId) : string.Empty;
            BusinessAttachmentModel model = new BusinessAttachmentModel();
            model.ba_user_id = userId;
            model.ba_module = module;
            model.ba_business_id = businessId;
            model.ba_original_path = originalPath;
            model.ba_thumbnail_path = thumbnailPath;
            model.ba_media_type = isImage ? "image" : "video";
            // Ledger paths may point into another user's folder (see IsModuleOwnedPath); such rows
            // get 0, so deleting them never removes that user's original.
            model.ba_owns_file = IsOwnedPath(userId, module, originalPath) ? 1 : 0;
            model.ba_status = 1;

            int id = attachmentBll.Insert(model);
            model.ba_id = id.ToString();
            return model;
        }
        /// <summary>
        /// Returns true when the row is removed, and false when any step after the status change
        /// throws.
        /// </summary>
        private bool DeleteAttachment(BusinessAttachmentModel item)
        {
            int id = Convert.ToInt32(item.ba_id);
            // Status 2 is written before any file is touched, so an interrupted delete leaves the
            // row marked rather than looking intact.
            attachmentBll.SetStatus(id, 2);
            try
            {
                // The count is asked for with the row's id, user and original path; only a zero
                // result lets files be deleted, so rows sharing files keep them.
                int refCount = attachmentBll.GetOtherReferenceCount(id, item.ba_user_id, item.ba_original_path);
                if (refCount == 0)
                {
                    DeleteAttachmentFile(item.ba_thumbnail_path);
                    // The thumbnail goes with the last reference, but the original is deleted only
                    // when this row owns it.
                    if (item.ba_owns_file == 1)
                    {
                        DeleteAttachmentFile(item.ba_original_path);
                    }
                }

                attachmentBll.Delete(id);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the row is left with status 3 and the error is logged instead of
                // thrown.
                attachmentBll.SetStatus(id, 3);
                LogUtils.LogInfo("删除业务附件失败 ID：" + item.ba_id + "，文件：" + item.ba_original_path + "，错误：" + ex, LogType.LogErr);
                return false;
            }
        }

        /// <summary>
        /// Writes a JPEG thumbnail named after businessId and returns its web path; load or save
        /// errors propagate to the caller.
        /// </summary>
        private async Task<string> CreateImageThumbnailAsync(string sourcePath, string module, int userId, string yearMonth, string businessId)
        {
            string thumbFolder = Path.Combine(webRootPath, "Storage", "业务附件", "缩略图", module, userId.ToString(), yearMonth);
            Directory.CreateDirectory(thumbFolder);

            string thumbName = $"{businessId}.jpg";
            string thumbPath = Path.Combine(thumbFolder, thumbName);

            using var image = await Image.LoadAsync(sourcePath);
            // ResizeMode.Max keeps the aspect ratio inside 1172x884; for example 4000x3000 scales
            // by 1172/4000 to 1172x879, since 884/3000 would be larger.
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new Size(1172, 884),
                Mode = ResizeMode.Max,
                Sampler = KnownResamplers.Lanczos3
            }));
            await image.SaveAsJpegAsync(thumbPath, new JpegEncoder { Quality = 82 });

            return $"/Storage/业务附件/缩略图/{module}/{userId}/{yearMonth}/{thumbName}";
        }

        /// <summary>
        /// Used for files bound without an upload; a new GUID names the thumbnail and "legacy"
        /// replaces the year-month folder. The async work is waited on synchronously.
        /// </summary>
        private string CreateThumbnailForExistingImage(string sourcePath, string module, int userId)
        {
            string businessId = Guid.NewGuid().ToString("N");
            return CreateImageThumbnailAsync(sourcePath, module, userId, "legacy", businessId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlike the image version, this never throws: every failure is logged and yields an empty
        /// path, so the upload still succeeds without a thumbnail.
        /// </summary>
        private async Task<string> CreateVideoThumbnailAsync(string sourcePath, string extension, string module, int userId, string yearMonth, string businessId)
        {
            string thumbFolder = Path.Combine(webRootPath, "Storage", "业务附件", "缩略图", module, userId.ToString(), yearMonth);
            Directory.CreateDirectory(thumbFolder);

            string thumbName = $"{businessId}.jpg";
            // The extracted frame is written beside the target under a "frame_" prefix and is
            // always removed in the finally block.
            string tempFramePath = Path.Combine(thumbFolder, $"frame_{businessId}.jpg");
            string storagePath = $"/Storage/业务附件/缩略图/{module}/{userId}/{yearMonth}/{thumbName}";

            try
            {
                // The ffmpeg executable is expected under the web root at Video/TransCode.
                string ffmpegPath = Path.Combine(webRootPath, "Video", "TransCode", "ffmpeg.exe");
                (string thumbnailPath, string error) = await VideoUtil.GetVideoThumbnailAsync(ffmpegPath, extension, sourcePath, tempFramePath);
                // An empty path returned from VideoUtil means extraction failed; its error text is
                // logged.
                if (string.IsNullOrWhiteSpace(thumbnailPath))
                {
                    LogUtils.LogInfo("视频缩略图提取失败 file：" + sourcePath + "，错误：" + error, LogType.LogErr);
                    return string.Empty;
                }

                // The frame gets the same resize and JPEG quality as image thumbnails, so both
                // media types produce alike thumbnails.
                using var image = await Image.LoadAsync(thumbnailPath);
                image.Mutate(x => x.Resize(new ResizeOptions
                {
                    Size = new Size(1172, 884),
                    Mode = ResizeMode.Max,
                    Sampler = KnownResamplers.Lanczos3
                }));

                string targetThumbPath = Path.Combine(thumbFolder, thumbName);
                await image.SaveAsJpegAsync(targetThumbPath, new JpegEncoder { Quality = 82 });
                return storagePath;
            }
            catch (Exception ex)
            {
                // Removes a thumbnail that may have been partly written before the exception.
                DeleteAttachmentFile(storagePath);
                LogUtils.LogInfo("视频缩略图提取异常 file：" + sourcePath + "，错误：" + ex, LogType.LogErr);
                return string.Empty;
            }
            finally
            {
                // Cleanup failures are logged but not rethrown, so they never replace the method's
                // return value.
                try
                {
                    if (File.Exists(tempFramePath))
                    {
                        File.Delete(tempFramePath);
                    }
                }
                catch (Exception ex)
                {
                    LogUtils.LogInfo("删除视频缩略图临时文件失败 file：" + tempFramePath + "，错误：" + ex, LogType.LogErr);
                }
            }
        }

        private IEnumerable<string> GetAttachmentPaths(int userId, string module, IEnumerable<string> originalPaths)
        {
            // A null collection counts as empty; invalid entries are filtered out rather than
            // rejected.
            return (originalPaths ?? Array.Empty<string>())
                .Select(NormalizeAttachmentPath)
                .Where(path => IsModuleOwnedPath(userId, module, path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private bool IsModuleOwnedPath(int userId, string module, string path)
        {
            if (IsOwnedPath(userId, module, path))
            {
                return true;
            }

            // The ledger module also accepts any file inside the shared Storage/用账 folder, not
            // only this user's subfolder.
            return module == MyLedgerModule
                && path.StartsWith("/Storage/用账/", StringComparison.OrdinalIgnoreCase)
                && IsInsideFolder(GetPhysicalPath(path), Path.Combine(webRootPath, "Storage", "用账"));
        }

        private bool IsOwnedPath(int userId, string module, string path)
        {
            string moduleFolder = module == MyLedgerModule ? "用账" : "日记";
            // The trailing "/" in the prefix stops user 12 from matching "/Storage/用账/123/...".
            return path.StartsWith("/Storage/" + moduleFolder + "/" + userId + "/", StringComparison.OrdinalIgnoreCase)
                && IsInsideFolder(GetPhysicalPath(path), Path.Combine(webRootPath, "Storage", moduleFolder, userId.ToString()));
        }

        private static bool IsInsideFolder(string filePath, string folder)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            // Appending one separator after trimming makes "Storage\12" match only true children,
            // never "Storage\123".
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Paths that do not resolve inside Storage, or files already gone, are ignored silently.
        /// </summary>
        private void DeleteAttachmentFile(string path)
        {
            string filePath = GetPhysicalPath(path);
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Returns an empty string when the path is outside Storage, which callers treat as "no
        /// file".
        /// </summary>
        private string GetPhysicalPath(string path)
        {
            string attachmentPath = NormalizeAttachmentPath(path);
            if (!attachmentPath.StartsWith("/Storage/", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            string relativePath = attachmentPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath resolves ".." segments, so "/Storage/../web.config" resolves outside
            // Storage and fails the check below.
            string fullPath = Path.GetFullPath(Path.Combine(webRootPath, relativePath));
            if (!IsInsideFolder(fullPath, Path.Combine(webRootPath, "Storage")))
            {
                return string.Empty;
            }

            return fullPath;
        }

        /// <summary>
        /// Turns any client form into a rooted web path: an absolute URL keeps only its path,
        /// escapes are decoded and backslashes become slashes; for example "Storage\a%20b.jpg"
        /// becomes "/Storage/a b.jpg".
        /// </summary>
        private string NormalizeAttachmentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            string result = path.Trim();
            if (Uri.TryCreate(result, UriKind.Absolute, out Uri uri))
            {
                result = uri.AbsolutePath;
            }

            result = Uri.UnescapeDataString(result).Replace('\\', '/');
            // Leading slashes collapse to one, so "//Storage/x" becomes "/Storage/x"; blank input
            // becomes "", which never starts with "/Storage/".
            return "/" + result.TrimStart('/');
        }

        /// <summary>
        /// The comparison is case-sensitive, so "myledger" is rejected.
        /// </summary>
        private void ValidateModule(string module)
        {
            if (module != MyLedgerModule && module != MyJournalModule)
            {
                throw new InvalidOperationException("不支持的业务模块");
            }
        }
        #endregion
    }
}
