/*
 * Manages zip packaging jobs for selected files and folders. CreateTask removes duplicate ids,
 * checks that every id is still authorized, and stores a pending task row with the ids serialized
 * as JSON. Processing code then claims tasks, reports progress through the status pass-throughs,
 * and calls BuildEntries to recheck authorization and turn the stored ids into physical source
 * files and archive paths confined to the uploads root. GetTask and CreateTask return models
 * decorated by PrepareForResponse with status text, percentage and download URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;
public class PackageDownloadTaskBLL
{
    private readonly PackageDownloadTaskDAL packageDownloadTaskDAL;
    public PackageDownloadTaskBLL(DataHelper20251029 dataHelper)
    {
        packageDownloadTaskDAL = new PackageDownloadTaskDAL(dataHelper);
    }
    public PackageDownloadTaskModel CreateTask(int userId, int permissionId, bool isAdmin, string sourcePath, int[] fileIds, int[] folderIds, out string errorMessage)
    {
        errorMessage = "";
        var normalizedFileIds = NormalizeIds(fileIds);
        var normalizedFolderIds = NormalizeIds(folderIds);
        if (normalizedFileIds.Length == 0 && normalizedFolderIds.Length == 0)
        {
            errorMessage = "请选择要打包的文件或文件夹";
            return null;
        }
        // Authorization is checked by count: ids are already distinct, so any missing or forbidden
        // id makes the returned list shorter; with no file ids the check passes only if the lookup
        // returns an empty list.
        if (packageDownloadTaskDAL.GetAuthorizedFilesByIds(normalizedFileIds, userId, permissionId, isAdmin).Count != normalizedFileIds.Length)
        {
            errorMessage = "部分文件不存在或您已没有访问权限，请刷新页面后重试";
            return null;
        }
        if (packageDownloadTaskDAL.GetAuthorizedFoldersByIds(normalizedFolderIds, userId, permissionId, isAdmin).Count != normalizedFolderIds.Length)
        {
            errorMessage = "部分文件夹不存在或您已没有访问权限，请刷新页面后重试";
            return null;
        }
        var taskId = Guid.NewGuid().ToString("N");
        // The name is 打包文件_ plus a second-resolution timestamp plus the first six hex digits of
        // the task id, so two tasks created in the same second still get different names.
        var archiveName = "打包文件_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + taskId[..6] + ".zip";
        var task = new PackageDownloadTaskModel
        {
            pdt_task_id = taskId,
            pdt_user_id = userId,
            pdt_user_permission_id = permissionId,
            pdt_is_admin = isAdmin ? 1 : 0,
            pdt_source_path = NormalizeVirtualRoute(sourcePath),
            pdt_file_ids = JsonConvert.SerializeObject(normalizedFileIds),
            pdt_folder_ids = JsonConvert.SerializeObject(normalizedFolderIds),
            pdt_archive_name = archiveName,
            pdt_archive_path = "/打包文件/" + archiveName,
            pdt_status = 0,
            pdt_create_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        // Insert's return value is treated as the new row id; zero or negative counts as failure.
        task.pdt_id = packageDownloadTaskDAL.Insert(task);
        if (task.pdt_id <= 0)
        {
            errorMessage = "创建打包任务失败";
            return null;
        }
        return PrepareForResponse(task);
    }
    public PackageDownloadTaskModel GetTask(string taskId, int userId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return null;
        // The id is trimmed and looked up together with userId, so lookup is scoped to that user
        // as far as the data layer filters on it.
        var task = packageDownloadTaskDAL.GetModel(taskId.Trim(), userId);
        return task == null ? null : PrepareForResponse(task);
    }
    /// <summary>
    /// These state methods forward straight to the data layer; this class adds no checks to
    /// claiming, recovery or status changes.
    /// </summary>
    public PackageDownloadTaskModel ClaimNextPendingTask()
    {
        return packageDownloadTaskDAL.ClaimNextPendingTask();
    }
    public int RecoverInterruptedTasks()
    {
        return packageDownloadTaskDAL.RecoverInterruptedTasks();
    }
    public int SetPrepared(int taskId, int totalFiles, long totalBytes)
    {
        return packageDownloadTaskDAL.SetPrepared(taskId, totalFiles, totalBytes);
    }
    public int UpdateProgress(int taskId, int processedFiles, long processedBytes)
    {
        return packageDownloadTaskDAL.UpdateProgress(taskId, processedFiles, processedBytes);
    }
    public int SetCompleted(int taskId, int totalFiles, long totalBytes)
    {
        return packageDownloadTaskDAL.SetCompleted(taskId, totalFiles, totalBytes);
    }
    public int SetFailed(int taskId, string errorMessage)
    {
        return packageDownloadTaskDAL.SetFailed(taskId, errorMessage);
    }
    /// <summary>
    /// 将打包任务重新放回等待队列，后续由主程序继续处理。
    /// </summary>
    public int ReturnToPending(int taskId)
    {
        return packageDownloadTaskDAL.ReturnToPending(taskId);
    }
    /// <summary>
    /// 重新核对创建时文件和文件夹的当前 Route、RelativeName 与物理路径，防止打包期间写入站外内容。
    /// </summary>
    public List<PackageDownloadEntryModel> BuildEntries(PackageDownloadTaskModel task, string uploadsRootPath)
    {
        // The ids come from the JSON written by CreateTask; a JSON null becomes an empty array.
        var fileIds = JsonConvert.DeserializeObject<int[]>(task.pdt_file_ids) ?? Array.Empty<int>();
        var folderIds = JsonConvert.DeserializeObject<int[]>(task.pdt_folder_ids) ?? Array.Empty<int>();
        var isAdmin = task.pdt_is_admin == 1;
        var files = packageDownloadTaskDAL.GetAuthorizedFilesByIds(fileIds, task.pdt_user_id, task.pdt_user_permission_id, isAdmin);
        var folders = packageDownloadTaskDAL.GetAuthorizedFoldersByIds(folderIds, task.pdt_user_id, task.pdt_user_permission_id, isAdmin);
        // Authorization is rechecked with the permission id and admin flag stored on the task, and
        // any shortfall aborts the whole package instead of packing a subset.
        if (files.Count != fileIds.Length || folders.Count != folderIds.Length)
            throw new InvalidOperationException("打包前文件权限或文件状态已变化，请重新选择后打包");
        // Fully resolved with no trailing separator, so AddFileEntry can test containment against
        // the root plus exactly one separator.
        var safeUploadsRoot = Path.GetFullPath(uploadsRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Keys are prefixed file: or directory: and compared case-insensitively; file keys use the
        // physical path, so a file selected directly and again through a folder is packed once, at
        // its first archive path.
        var entries = new Dictionary<string, PackageDownloadEntryModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var selectedFile in files) AddFileEntry(entries, safeUploadsRoot, selectedFile, selectedFile.RelativeName);
        foreach (var folder in folders)
        {
            var route = NormalizeVirtualRoute(folder.Path);
            var baseName = GetSafeArchiveSegment(folder.Name);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "文件夹_" + folder.FolderId.ToString();
            var folderArchivePath = baseName + "/";
            entries.TryAdd("directory:" + folderArchivePath, new PackageDownloadEntryModel { ArchivePath = folderArchivePath, IsDirectory = true });
            foreach (var fileItem in packageDownloadTaskDAL.GetAuthorizedFilesUnderRoute(route, task.pdt_user_id, task.pdt_user_permission_id, isAdmin))
            {
                // Example: folder route /docs/ and file route /docs/a/b/ give relative route a/b,
                // so the entry becomes Name/a/b/file; a file route shorter than the folder route
                // puts the file at the folder's top level.
                var relativeRoute = fileItem.Route.Length >= route.Length ? fileItem.Route[route.Length..].Trim('/') : "";
                var archiveFilePath = baseName + "/";
                if (!string.IsNullOrWhiteSpace(relativeRoute)) archiveFilePath += NormalizeArchivePath(relativeRoute) + "/";
                archiveFilePath += GetSafeArchiveSegment(fileItem.RelativeName);
                AddFileEntry(entries, safeUploadsRoot, fileItem, archiveFilePath);
            }
        }
        var result = entries.Values.ToList();
        // An empty folder still adds its directory entry, so this throws only when the selection
        // produced no entries at all.
        if (result.Count == 0) throw new InvalidOperationException("选择内容中没有可打包的有效文件或文件夹");
        return result;
    }
    private static void AddFileEntry(Dictionary<string, PackageDownloadEntryModel> entries, string uploadsRoot, PackageDownloadSourceFileModel file, string archivePath)
    {
        var originalName = Path.GetFileName(file.RelativeName);
        // RelativeName must be a bare file name: if Path.GetFileName changes it, for example
        // sub/x.txt becoming x.txt, it contained a path and the whole build fails.
        if (!string.Equals(originalName, file.RelativeName, StringComparison.Ordinal))
            throw new InvalidOperationException("文件名包含非法路径：" + file.RelativeName);
        var route = file.Route.Trim('/').Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses any .. segments before the prefix test, and the appended separator
        // keeps a sibling folder whose name merely starts with the root's name from passing.
        var physicalPath = Path.GetFullPath(Path.Combine(uploadsRoot, route, originalName));
        if (!physicalPath.StartsWith(uploadsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("文件路径超出NAS上传目录：" + file.RelativeName);
        // A file row with no file on disk aborts the build instead of being skipped.
        if (!File.Exists(physicalPath)) throw new FileNotFoundException("数据库中的文件在磁盘上不存在", physicalPath);
        var normalizedArchivePath = NormalizeArchivePath(archivePath);
        if (entries.ContainsKey("file:" + physicalPath))
            return;
        // GetUniqueArchivePath runs before Add, so the new entry is compared only against entries
        // already present.
        entries.Add("file:" + physicalPath, new PackageDownloadEntryModel
        {
            SourcePath = physicalPath,
            ArchivePath = GetUniqueArchivePath(entries.Values, normalizedArchivePath),
            FileSize = new FileInfo(physicalPath).Length,
            IsDirectory = false
        });
    }
    /// <summary>
    /// Rebuilds a case-insensitive set of every existing archive path on each call, directory
    /// entries included, then appends _2, _3 and so on before the extension until free; for
    /// example, if a/report.pdf and a/report_2.pdf are taken, the result is a/report_3.pdf.
    /// </summary>
    private static string GetUniqueArchivePath(IEnumerable<PackageDownloadEntryModel> entries, string archivePath)
    {
        var archivePaths = entries.Select(item => item.ArchivePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!archivePaths.Contains(archivePath)) return archivePath;
        var directory = Path.GetDirectoryName(archivePath)?.Replace('\\', '/') ?? "";
        var baseName = Path.GetFileNameWithoutExtension(archivePath);
        var extension = Path.GetExtension(archivePath);
        var index = 2;
        string candidate;
        do
        {
            candidate = (string.IsNullOrWhiteSpace(directory) ? "" : directory + "/") + baseName + "_" + index + extension;
            index++;
        } while (archivePaths.Contains(candidate));
        return candidate;
    }
    private static int[] NormalizeIds(int[] ids)
    {
        // Drops non-positive and repeated ids and maps null to an empty array, so {3, 0, 3, -1, 5}
        // becomes {3, 5}.
        return ids?.Where(id => id > 0).Distinct().ToArray() ?? Array.Empty<int>();
    }
    private static string NormalizeVirtualRoute(string route)
    {
        // Produces a forward-slash route with leading and trailing slashes: blank becomes /, and
        // docs\a becomes /docs/a/.
        var normalized = string.IsNullOrWhiteSpace(route) ? "/" : route.Replace('\\', '/');
        if (!normalized.StartsWith('/')) normalized = "/" + normalized;
        if (!normalized.EndsWith('/')) normalized += "/";
        return normalized;
    }
    private static string NormalizeArchivePath(string path)
    {
        // Splits on either slash, drops empty, . and .. segments and sanitizes the rest, so
        // ./a//../b becomes a/b.
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("/", segments.Where(segment => segment != "." && segment != "..").Select(GetSafeArchiveSegment));
    }
    private static string GetSafeArchiveSegment(string value)
    {
        // Slashes become underscores and the value is trimmed; a bare . or .. becomes _dot or
        // _dotdot so it cannot act as a relative step.
        var normalized = (value ?? "").Replace("/", "_").Replace("\\", "_").Trim();
        return normalized is "." or ".." ? "_" + normalized.Replace(".", "dot") : normalized;
    }
    private static PackageDownloadTaskModel PrepareForResponse(PackageDownloadTaskModel model)
    {
        model.StatusText = model.pdt_status switch
        {
            0 => "等待启明主程序处理",
            1 => "正在打包",
            2 => "打包完成",
            3 => "打包失败",
            _ => "未知状态"
        };
        // Progress is processed bytes as a percentage capped at 100, so 30 of 120 bytes gives 25;
        // without a byte total it is 100 only for a completed task and 0 otherwise.
        model.Progress = model.pdt_total_bytes > 0 ? (int)Math.Min(100, model.pdt_processed_bytes * 100 / model.pdt_total_bytes) : model.pdt_status == 2 ? 100 : 0;
        if (model.pdt_status == 2 && !string.IsNullOrWhiteSpace(model.pdt_archive_path))
        {
            // Each path segment is escaped on its own so the separating slashes survive in the
            // /Uploads/ URL.
            var encodedPath = model.pdt_archive_path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            model.DownloadUrl = "/Uploads/" + string.Join("/", encodedPath.Select(Uri.EscapeDataString));
        }
        return model;
    }
}
