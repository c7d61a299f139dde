/*
 * Serves the file-library JSON API. One POST endpoint reads an Act string from the body and
 * dispatches to one handler per action, and a separate route takes multipart uploads. Post stores
 * the body in requestModel and clears returnStr. Each handler reads requestModel, usually
 * validates the bearer token through UserInfoBLL.ValidateToken, calls FileBLL or another business
 * or data object, and leaves its serialized JSON reply in returnStr for Post to return. Handlers
 * start from a reply preset to an error and use an isSuccess flag: a failing step clears it so
 * later gated steps are skipped. The TV listing is gated by a LAN check and a TV session instead
 * of the token.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Services;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// ASP.NET Core creates a new controller for each request, so requestModel and returnStr are
    /// not shared between requests, while the static IsAutoScriptRunning is seen by all of them.
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class FilesManageController : BearerControllerBase
    {
        /// <summary>
        /// Set in the constructor to the uploads folder under the web root. Most paths handed to
        /// FileBLL and most on-disk checks below are built from it.
        /// </summary>
        private string webRootPath = string.Empty;
        private string contentRootPath = string.Empty;
        private readonly IWebHostEnvironment _webHostEnvironment;
        /// <summary>
        /// Reply buffer: Post clears it, the chosen handler writes its serialized JSON into it, and
        /// Post returns it.
        /// </summary>
        private string returnStr = string.Empty;
        /// <summary>
        /// Static, so one value is seen by every request in the process; GetFromQQ refuses to queue
        /// its script while it is true.
        /// </summary>
        public static bool IsAutoScriptRunning;
        /// <summary>
        /// These business and data objects are built in the constructor over the same injected data
        /// helper, so each controller instance has its own set.
        /// </summary>
        private FileBLL mFileBLL;
        private PackageDownloadTaskBLL mPackageDownloadTaskBLL;
        private SystemInfoBLL mSystemInfoBLL;
        private UserInfoBLL mUserInfoBLL;
        private UserInfoDAL mUserInfoDAL;
        private ScriptsDAL mScriptsDAL;
        private FloderListBLL mFloderListBLL;
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// Consulted by EnsureTvLanAccess to admit TV listing requests that carry no bearer token.
        /// </summary>
        private readonly TvAccessSessionStore tvAccessSession;
        /// <summary>
        /// Receives the files listed by GetList and the download URL returned by
        /// GetPackageDownload. Its InvalidateAllSessions is called after a successful
        /// SetPermission.
        /// </summary>
        private readonly FileAccessSessionStore fileAccessSession;


        /// <summary>
        /// Stores the injected services and derives the two root paths; each business and data
        /// object below is handed the same data helper.
        /// </summary>
        public FilesManageController(IWebHostEnvironment env, DataHelper20251029 _dataHelper, TvAccessSessionStore tvAccessSessionStore, FileAccessSessionStore fileAccessSessionStore)
        {
            _webHostEnvironment = env;
            tvAccessSession = tvAccessSessionStore;
            fileAccessSession = fileAccessSessionStore;
            // Example: a WebRootPath of /srv/app/wwwroot gives /srv/app/wwwroot/uploads, the base
            // that uploads, conversions and lyrics work under.
            webRootPath = Path.Combine(_webHostEnvironment.WebRootPath, "uploads");
            contentRootPath = _webHostEnvironment.ContentRootPath;
            dataHelper = _dataHelper;
            mFileBLL = new FileBLL(dataHelper);
            mPackageDownloadTaskBLL = new PackageDownloadTaskBLL(dataHelper);
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mUserInfoDAL = new UserInfoDAL(dataHelper);
            mScriptsDAL = new ScriptsDAL(dataHelper);
            mFloderListBLL = new FloderListBLL(dataHelper);
        }
        /// <summary>
        /// Set by Post before dispatch. Handlers read the request only through this field, and
        /// several dereference it directly, so they rely on Post having stored a non-null body.
        /// </summary>
        FilesManageReqeust requestModel;//轮替参数

        /// <summary>
        /// Dispatches on Act with an exact, case-sensitive string match. An Act that matches no
        /// branch, null included, returns an error reply at once without reaching any handler.
        /// </summary>
        [HttpPost]
        public string Post([FromBody] FilesManageReqeust req)
        {
            requestModel = req;
            returnStr = String.Empty;

            // The TV listing does not read the bearer token, so the LAN and TV-session gate runs
            // before dispatch; when the gate fails, its JSON body is returned and GetListForTV
            // never runs.
            if (req.Act == "GetInfoForTV")
            {
                var accessError = EnsureTvLanAccess();
                if (accessError != null)
                {
                    return accessError;
                }
            }

            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "GetInfoForTV")
            {
                GetListForTV();
            }
            else if (req.Act == "GetFromQQ")
            {
                GetFromQQ();
            }
            else if (req.Act == "GetFromQQResult")
            {
                GetFromQQResult();
            }
            else if (req.Act == "GetDetailForPlay")
            {
                GetDetailForPlay();
            }
            else if (req.Act == "GetAudioLyrics")
            {
                GetAudioLyrics();
            }
            else if (req.Act == "SetAudioLyrics")
            {
                SetAudioLyrics();
            }
            else if (req.Act == "SetUserRating")
            {
                SetUserRating();
            }
            else if (req.Act == "Delete")
            {
                Delete();
            }
            else if (req.Act == "SetPermission")
            {
                SetPermission();
            }
            else if (req.Act == "DeleteSomeFiles")
            {
                DeleteSomeFiles();
            }
            else if (req.Act == "DelFolderListForMoveFinish")
            {
                DelFolderListForMoveFinish();
            }
            else if (req.Act == "MoveFile")
            {
                MoveFile();
            }
            else if (req.Act == "GetMoveFilesInfoAndCreateFolder")
            {
                GetMoveFilesInfoAndCreateFolder();
            }
            else if (req.Act == "ConverToMP4")
            {
                ConverToMP4();
            }
            else if (req.Act == "Rename")
            {
                Rename();
            }
            else if (req.Act == "ShowOrHide")
            {
                ShowOrHide();
            }
            else if (req.Act == "CreatePackageDownload")
            {
                CreatePackageDownload();
            }
            else if (req.Act == "GetPackageDownload")
            {
                GetPackageDownload();
            }
            else
            {
                JsonBaseResponse mjsonbase = new JsonBaseResponse();
                mjsonbase.Message = "未知请求";
                mjsonbase.Status = ApiStatusCode.Status_Err;
                returnStr = Newtonsoft.Json.JsonConvert.SerializeObject(mjsonbase);
                return returnStr;
            }
            return returnStr;
        }

        /// <summary>
        /// Creates a package-download task for the selected files and folders in four gated steps:
        /// request check, token check, download-folder check, then task creation. The first failure
        /// sets the message and the later steps are skipped.
        /// </summary>
        private void CreatePackageDownload()
        {
            var detail = new JsonDetailResponse<PackageDownloadTaskModel>();
            detail.Status = ApiStatusCode.Status_Err;
            string message = "系统错误";
            detail.Message = message;
            bool isSuccess = true;

            // At least one positive id is needed across FileIdArr and FloderIdArr. For example,
            // FileIdArr [0, -1] with FloderIdArr null is rejected, while FileIdArr [0, 5] passes
            // even though it also carries a zero.
            if (requestModel == null ||
                ((requestModel.FileIdArr == null || !requestModel.FileIdArr.Any(id => id > 0)) &&
                 (requestModel.FloderIdArr == null || !requestModel.FloderIdArr.Any(id => id > 0))))
            {
                isSuccess = false;
                message = "请求参数错误";
            }

            UserInfoModel? user = null;
            bool isAdmin = false;
            if (isSuccess)
            {
                var t = BearerToken ?? string.Empty;
                // The fourth out value becomes the reply status and the fifth the message, as in
                // the other handlers. A null user or a non-empty fifth value fails the step; a
                // blank fourth value falls back to Status_Token_Err.
                user = mUserInfoBLL.ValidateToken(-1, t, out isAdmin, out string message_2, out string retStatus);
                if (user == null || !string.IsNullOrWhiteSpace(retStatus))
                {
                    isSuccess = false;
                    detail.Status = string.IsNullOrWhiteSpace(message_2) ? ApiStatusCode.Status_Token_Err : message_2;
                    message = string.IsNullOrWhiteSpace(retStatus) ? "系统错误" : retStatus;
                }
            }

            if (isSuccess)
            {
                // The user's download folder is checked under the uploads root, keyed by user id
                // and permission id, before any task exists. A problem there is reported with its
                // own message prefix instead of as a task error.
                var downloadError = mFileBLL.EnsurePackageDownloadFolder(
                    webRootPath,
                    Convert.ToInt32(user!.ui_id),
                    user.ui_permission_id);
                if (!string.IsNullOrWhiteSpace(downloadError))
                {
                    isSuccess = false;
                    message = "下载目录校验失败：" + downloadError;
                }
            }

            PackageDownloadTaskModel? task = null;
            if (isSuccess)
            {
                string createError = null;
                // A missing Path defaults to a single backslash, the same root marker GetList
                // uses. CreateTask signals failure by returning null and putting the reason in
                // createError, which becomes the reply message.
                task = mPackageDownloadTaskBLL.CreateTask(
                    Convert.ToInt32(user!.ui_id),
                    user.ui_permission_id,
                    isAdmin,
                    requestModel.Path ?? "\\",
                    requestModel.FileIdArr,
                    requestModel.FloderIdArr,
                    out createError);
                if (task == null)
                {
                    isSuccess = false;
                    message = createError;
                }
            }

            if (isSuccess)
            {
                detail.obj = task;
                detail.Status = ApiStatusCode.Status_Success;
                message = "下载任务已创建";
            }

            detail.Message = message;
            returnStr = Newtonsoft.Json.JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Reads one package-download task by TaskId for the calling user and reports its state. A
        /// blank TaskId and a null lookup result both answer with the same not-found message.
        /// </summary>
        private void GetPackageDownload()
        {
            var detail = new JsonDetailResponse<PackageDownloadTaskModel>();
            detail.Status = ApiStatusCode.Status_Err;
            string message = "系统错误";
            detail.Message = message;
            bool isSuccess = true;

            var taskId = requestModel?.TaskId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(taskId))
            {
                isSuccess = false;
                message = "下载任务不存在";
            }

            UserInfoModel? user = null;
            if (isSuccess)
            {
                var t = BearerToken ?? string.Empty;
                // The fourth out value is the status and the fifth the failure message, the same
                // positions CreatePackageDownload uses.
                user = mUserInfoBLL.ValidateToken(-1, t, out _, out string retStatus, out string message_2);
                if (user == null || !string.IsNullOrWhiteSpace(message_2))
                {
                    isSuccess = false;
                    detail.Status = string.IsNullOrWhiteSpace(retStatus) ? ApiStatusCode.Status_Token_Err : retStatus;
                    message = string.IsNullOrWhiteSpace(message_2) ? "系统错误" : message_2;
                }
            }

            PackageDownloadTaskModel? task = null;
            if (isSuccess)
            {
                // GetTask receives the caller's user id alongside the task id.
                task = mPackageDownloadTaskBLL.GetTask(taskId, Convert.ToInt32(user!.ui_id));
                if (task == null)
                {
                    isSuccess = false;
                    message = "下载任务不存在";
                }
            }

            // The URL is granted to the user in the file access store only when pdt_status is 2
            // and DownloadUrl is non-blank. For any other state nothing is granted, and the task
            // is still returned.
            if (isSuccess && task!.pdt_status == 2 && !string.IsNullOrWhiteSpace(task.DownloadUrl))
            {
                fileAccessSession.GrantPathsForUser(Convert.ToInt32(user!.ui_id), new[] { task.DownloadUrl });
            }

            if (isSuccess)
            {
                detail.obj = task;
                detail.Status = ApiStatusCode.Status_Success;
                // The message is pdt_error_message when pdt_status is 3, and StatusText otherwise.
                // Status is success in both cases, so callers must read pdt_status to tell the
                // states apart.
                message = task!.pdt_status == 3
                    ? task.pdt_error_message
                    : task.StatusText;
            }

            detail.Message = message;
            returnStr = Newtonsoft.Json.JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Returns null when the request may proceed, or a serialized error body after setting the
        /// HTTP status: 403 when the client is not on the same local network, 401 when the TV
        /// session does not validate. The LAN check runs first, so an outside client gets 403 even
        /// with a valid session.
        /// </summary>
        private string? EnsureTvLanAccess()
        {
            if (!LanNetworkChecker.IsSameLocalNetwork(HttpContext, out _))
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { message = "TV API only supports local LAN access.", status = "err_status" });
            }

            if (!tvAccessSession.TryValidate(HttpContext))
            {
                Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { message = "TV session is invalid. Please scan the QR code again.", status = "err_token" });
            }

            return null;
        }
        /// <summary>
        /// Receives one multipart upload. The type query string picks the folder under uploads, the
        /// file is written to disk, and a file row is inserted with the folder's permission ids.
        /// The route id is only logged and echoed back; it plays no part in where the file is
        /// stored.
        /// </summary>
        [Route("UploadFiles/{id}")]
        [HttpPost]
        public async Task<IActionResult> UploadFiles(int id)//上传文件
        {
            // type is a slash-delimited folder path such as /photos/trip/, in the same form the
            // file rows store in f_route.
            string type = Request.Query["type"].ToString();//分类
            string toTvType = Request.Query["toTvType"].ToString();//设为电脑桌面音乐、设为电视背景
            var token = BearerToken;
            bool isSuccess = true;
            if (string.IsNullOrEmpty(type))
            {
                type = "/";//根目录，与文件表 f_route 的写法一致
            }
            // music_desktop overrides any type given, placing the file in the fixed music folder.
            // After the insert, the stored file is also passed to SetBg for the user.
            if (toTvType == "music_desktop")
            {
                type = "/我的音乐/";
            }
            Console.WriteLine($"各线程入口：{id}");
            if (Request.Form != null)
            {
                var mJsonDetail = new JsonDetailResponse<FileModel>();
                //获取token
                string msg = string.Empty;
                string status = string.Empty;

                UserInfoModel? model = null;
                bool isAdmin = true;
                if (isSuccess)
                {
                    // A token failure here clears isSuccess but does not return. The folder
                    // handling below still runs, and only the file write and row insert are
                    // skipped.
                    model = mUserInfoBLL.ValidateToken(-1, token, out isAdmin, out status, out msg);
                    if (model == null)
                    {
                        isSuccess = false;
                        mJsonDetail.Status = ApiStatusCode.Status_Token_Err;
                        mJsonDetail.Message = msg;
                    }
                    else if (msg == string.Empty)
                    {
                        mJsonDetail.IsAdmin = isAdmin ? "on" : "off";
                    }
                    else
                    {
                        isSuccess = false;
                        mJsonDetail.Status = status;
                        mJsonDetail.Message = msg;
                    }
                }
                //获取文件，保存
                var files = Request.Form.Files;
                // Default permission list for files at the root and for files in a folder that has
                // no folder-list row yet. It is a JSON array string, parsed later.
                string permission_ids = "[1]";
                if (files.Count > 0)
                {
                    string relPath = string.Empty;
                    // Folder under uploads/Image/video, created on each upload if absent.
                    string realPath = Path.Combine(webRootPath, "Image", "video");
                    // Root uploads go straight into the uploads folder. Any other type is mapped
                    // to a subfolder and checked before use.
                    if (type == "/")
                    {
                        relPath = this.webRootPath;
                    }
                    else
                    {
                        string t_relPath = "uploads" + type;
                        // Slashes in type become the platform separator. For example, type
                        // /docs/2/ becomes uploads\docs\2\ on Windows and stays uploads/docs/2/ on
                        // Linux.
                        t_relPath = t_relPath.Replace('/', Path.DirectorySeparatorChar);
                        relPath = Path.Combine(_webHostEnvironment.WebRootPath, t_relPath);
                        // Rejects a type that resolves outside uploads, such as /../config/,
                        // because GetFullPath resolves the .. before the prefix test.
                        if (!IsPathUnderFolder(webRootPath, relPath))
                        {
                            return BadRequest("目录无效");
                        }

                        // An existing folder-list row for this exact path supplies the permission
                        // ids the new file inherits.
                        var folderListModel = mFloderListBLL.GetModelForPath(type);
                        if (folderListModel != null)
                        {
                            permission_ids = folderListModel.fl_permission_ids;
                        }
                        else
                        {
                            // With no row, one is inserted for the path and named after its last
                            // segment. /docs/reports/ splits into '', docs, reports and '', and
                            // index Length-2 picks reports. A type without a trailing slash picks
                            // the segment before the last one instead.
                            string[] arr = type.Split('/');
                            string tmpName = arr[(arr.Length - 2)];
                            var StorageListModel = new FloderListModel();
                            StorageListModel.fl_path = type;
                            StorageListModel.fl_userId = Convert.ToInt32(model.ui_id);
                            StorageListModel.fl_name = tmpName;
                            StorageListModel.fl_preId = "off";
                            mFloderListBLL.Insert(StorageListModel);
                        }



                    }
                    // Both folders are created on demand; CreateDirectory also creates any missing
                    // parent folders.
                    if (!Directory.Exists(relPath))
                    {
                        Directory.CreateDirectory(relPath);
                    }
                    if (!Directory.Exists(realPath))
                    {
                        Directory.CreateDirectory(realPath);
                    }

                    // Only the first file in the form is stored; any other files in the same
                    // request are ignored.
                    var file = files[0];
                    if (isSuccess)
                    {
                        try
                        {
                            // GetFileName drops any directory part the client put in the name, so
                            // only its last segment is used.
                            string fileName = Path.GetFileName(file.FileName);
                            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                            string fileExt = Path.GetExtension(fileName);
                            long fileSize = file.Length; // 获取文件大小
                            string fileType = FileType.GetTypeName(fileExt);
                            string vedioImgName = new JiaMi().Pwd(fileNameWithoutExt + DateTime.Now.ToString("yyyy-MM-dd")) + ".jpg";


                            string rpath = Path.Combine(relPath, fileName);
                            // On a name clash, the date in yyyy-MM-dd form is inserted before the
                            // extension, so song.mp3 becomes song_ plus today's date plus .mp3.
                            if (System.IO.File.Exists(rpath))
                            {
                                fileName = fileNameWithoutExt + @"_" + DateTime.Now.ToString("yyyy-MM-dd") + fileExt;
                                rpath = Path.Combine(relPath, fileName);
                            }
                            // A second containment check, on the final file path within the chosen
                            // folder.
                            if (!IsPathUnderFolder(relPath, rpath))
                            {
                                return BadRequest("文件名无效");
                            }

                            string picPath = Path.Combine(realPath, vedioImgName);



                            // FileMode.Create creates the file or truncates an existing one. The
                            // using block closes the stream before the database is queried.
                            using (var stream = new FileStream(rpath, FileMode.Create))
                            {
                                await file.CopyToAsync(stream);
                            }

                            // Looks up a row by route and stored name, and a new row is inserted
                            // only when none exists. A re-upload that matches an existing row
                            // still writes the bytes but leaves the row and the reply status
                            // unchanged.
                            FileModel file_t_model = mFileBLL.GetModel(type, fileName);
                            if (file_t_model == null)
                            {
                                string msg_2 = string.Empty;
                                FileModel fileInfoModel = new FileModel();
                                fileInfoModel.f_user_id = Convert.ToInt32(model.ui_id);
                                fileInfoModel.f_files_name = fileName;
                                fileInfoModel.f_files_rel_name = fileName;
                                fileInfoModel.f_file_extensions = fileExt;
                                fileInfoModel.f_files_size = fileSize;
                                fileInfoModel.f_type = fileType;
                                fileInfoModel.f_route = type;
                                fileInfoModel.FileNameWithoutExt = fileNameWithoutExt;
                                // permission_ids is a JSON array string such as [1,3]. It is
                                // parsed to ints and rewritten through PermissionUtil.GetIntStr
                                // into the stored f_permission_ids form.
                                List<int> permission_ids_List = JsonConvert.DeserializeObject<List<int>>(permission_ids);
                                fileInfoModel.f_permission_ids = PermissionUtil.GetIntStr(permission_ids_List);
                                fileInfoModel.f_files_img = string.Empty;
                                if (msg_2 == string.Empty)
                                {
                                    mFileBLL.Insert(fileInfoModel);
                                    FileModel file_t = new FileModel();
                                    // The reply's f_id is the route id from the URL, not a value
                                    // read back from the inserted row.
                                    file_t.f_id  = id.ToString();
                                    file_t.f_type = fileInfoModel.f_type;
                                    file_t.f_route = fileInfoModel.f_route;
                                    file_t.f_files_rel_name = fileInfoModel.f_files_rel_name;
                                    if (toTvType == "music_desktop")
                                    {
                                        // The background key is route plus stored name, so /我的音乐/
                                        // and a.mp3 give /我的音乐/a.mp3. The row count returned by
                                        // SetBg is only written to the console.
                                        string f_id = fileInfoModel.f_route + fileInfoModel.f_files_rel_name;
                                        int cc = mUserInfoDAL.SetBg(Convert.ToInt32(model.ui_id), f_id);
                                        System.Console.WriteLine(cc);
                                    }
                                    mJsonDetail.obj = file_t;
                                    mJsonDetail.Status = ApiStatusCode.Status_Success;
                                    mJsonDetail.Message = "成功";
                                    // Storage figures are refreshed after each successful insert,
                                    // so totals include the new file.
                                    mSystemInfoBLL.RefreshStorageInfo(webRootPath);

                                }
                                else
                                {
                                    mJsonDetail.Status = ApiStatusCode.Status_Err;
                                    mJsonDetail.Message = msg_2;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception during the write or insert is logged, and its full
                            // text, stack trace included, becomes the reply message.
                            LogUtils.LogError("[FilesManageController.UploadFiles]", "文件上传失败！", ex);
                            mJsonDetail.Status = ApiStatusCode.Status_Err;
                            mJsonDetail.Message = ex.ToString();
                        }
                    }
                    returnStr = JsonConvert.SerializeObject(mJsonDetail);
                    return Ok(returnStr);
                }
                else
                {
                    return BadRequest("无文件");
                }
            }
            else
            {
                return BadRequest("没有接收到数据");
            }
        }

        /// <summary>
        /// Returns true when path resolves to baseFolder itself or anywhere inside it. Both paths
        /// are made absolute, their trailing separators trimmed, then one separator appended, so
        /// /www/uploads2/a is not taken as inside /www/uploads. The comparison ignores case.
        /// </summary>
        private static bool IsPathUnderFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends a framed, timestamped entry to Logs/{prefix}_{yyyy-MM-dd}.txt under the
        /// application base directory, giving one file per prefix per day. Empty text writes
        /// nothing, and any I/O error is printed to the console rather than thrown.
        /// </summary>
        private void LogLogText(string text, string fileNamePrefix)//写入日志文件
        {
            if (text == string.Empty)
            {
                return;
            }
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                string logPath = Path.Combine(logDir, $"{fileNamePrefix}_{DateTime.Now:yyyy-MM-dd}.txt");
                using (StreamWriter writer = new StreamWriter(logPath, true))
                {
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine($"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    writer.WriteLine("内容：" + text);
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// 获取指定视频的预览图
        /// </summary>
        /// <param name="videoFilePath"></param>
        /// <param name="thumbnailPath"></param>
        public void GetVedioPic(string videoFilePath, string thumbnailPath)//获取视频预览图
        {
            // Runs ffmpeg to write the first frame of videoFilePath to thumbnailPath, preferring
            // the ffmpeg.exe kept under the content root.
            string rootPath = contentRootPath;

            string apath = Path.Combine(rootPath, "ffmpeg\\ffmpeg.exe");
            if (!System.IO.File.Exists(apath)) apath = "ffmpeg";//未部署 ffmpeg.exe 时（如 Linux）使用系统 PATH 中的 ffmpeg


            // 创建并配置ProcessStartInfo对象
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = apath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each item as a separate argument, so paths containing spaces
            // need no quoting. -y overwrites an existing output, -vframes 1 with -ss at zero takes
            // the first frame, and -f image2 writes a single image file.
            foreach (string arg in new[] { "-y", "-i", videoFilePath, "-vframes", "1", "-ss", "00:00:00.00", "-f", "image2", thumbnailPath })
            {
                psi.ArgumentList.Add(arg);
            }

            // 启动外部程序
            using (Process process = new Process { StartInfo = psi })
            {
                process.Start();

                // 读取标准输出和标准错误信息
                string output = process.StandardOutput.ReadToEnd();
                // Both streams are read to the end before WaitForExit, so the call blocks until
                // ffmpeg closes them.
                string error = process.StandardError.ReadToEnd();

                // A non-zero exit code only writes ffmpeg's error text to the console and nothing
                // is thrown, so callers cannot tell from the return whether the thumbnail was
                // written.
                process.WaitForExit();
                // 检查退出代码
                if (process.ExitCode == 0)
                {
                    Console.WriteLine("获取图片成功");
                }
                else
                {
                    Console.WriteLine("错误发生:");
                    Console.WriteLine(error);
                }
            }
        }


        /// <summary>
        /// Returns one page of files for a folder path, scoped by the caller's token. The token is
        /// checked and paging values defaulted. FileBLL.GetList runs the query with the admin flag.
        /// Each returned file is then granted to the user and passed through the video metadata
        /// check before the reply is built.
        /// </summary>
        public void GetList()//获取目录文档
        {
            var detail = new JsonDataResponse<FileModel>();
            var fileInfoModelList = new List<FileModel>();
            PageInfo pageInfo;
            string type = this.requestModel.Type;
            string path = this.requestModel.Path;
            string keyWord = this.requestModel.Kw;
            string orderByTyp = this.requestModel.OrderByType;
            string otBTI = this.requestModel.OrderByTypeIndex;
            string materialType = this.requestModel.MaterialType;

            // An empty or null path means the root, written as a single backslash.
            if (string.IsNullOrEmpty(path))
            {
                path = "\\";
            }



            detail = new JsonDataResponse<FileModel>();
            detail.Status = ApiStatusCode.Status_Err;
            var msg = "系统错误";
            detail.Message = msg;

            var isSuccess = true;
            var status = string.Empty;
            var msg1 = string.Empty;
            bool isAdmin = true;
            UserInfoModel? geti_model = null;
            if (isSuccess)//token验证
            {
                // isAdmin starts true but is replaced by the out value, as out arguments must be
                // assigned. A null user gives the re-login reply; a non-empty fifth value gives
                // its own text with Status_Err.
                geti_model = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg1);
                if (geti_model == null)
                {
                    isSuccess = false;
                    detail.Status = ApiStatusCode.Status_Token_Err;
                    detail.Message = "请重新登录";
                }
                else if (msg1 == string.Empty)
                {
                    detail.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    detail.Status = ApiStatusCode.Status_Err;
                    detail.Message = msg1;
                }
            }

            if (isSuccess)//获取列表
            {
                pageInfo = new PageInfo();
                // A PageSize or PageIndex of zero or less falls back to 20 and 1, so a request
                // with neither set gets the first 20 rows.
                pageInfo.PageSize = requestModel.PageSize <= 0 ? 20 : this.requestModel.PageSize;
                pageInfo.PageIndex = requestModel.PageIndex <= 0 ? 1 : this.requestModel.PageIndex;
                pageInfo.OrderByType = this.requestModel.OrderByType;
                // Convert.ToInt32 returns 0 for a null OrderByTypeIndex and throws a
                // FormatException for non-numeric text.
                pageInfo.OrderByCode = Convert.ToInt32(this.requestModel.OrderByTypeIndex);
                pageInfo.mUserInfoModel = geti_model;
                pageInfo.Kw = keyWord;
                fileInfoModelList = mFileBLL.GetList(pageInfo, materialType, path, type, isAdmin);
                if (fileInfoModelList != null)
                {
                    // The grant runs before the empty check, and only when ui_id parses as an int.
                    // What is granted is exactly the page just returned.
                    if (geti_model.ui_id is not null && int.TryParse(geti_model.ui_id, out var userId))
                    {
                        fileAccessSession.GrantFilesForUser(userId, fileInfoModelList);
                    }

                    // A query that returns an empty list answers Status_NoData with the no-data
                    // message; a null list also answers Status_NoData, with a different message.
                    if (fileInfoModelList.Count == 0)
                    {
                        detail.Status = ApiStatusCode.Status_NoData;
                        detail.Message = "无数据";
                    }
                    else
                    {
                        //对视频的大小尺寸进行校验与重算
                        foreach (var item in fileInfoModelList)
                        {
                            // Runs once for every listed item, with the uploads root as base,
                            // before the list is put into the reply.
                            mFileBLL.ValidateVideoMetadataForResponse(webRootPath, item);
                        }
                        detail.Data = fileInfoModelList;
                        detail.Status = ApiStatusCode.Status_Success;
                        detail.Message = "成功";
                    }
                }
                else
                {
                    detail.Status = ApiStatusCode.Status_NoData;
                    detail.Message = "未知错误";
                }
            }
            returnStr = JsonConvert.SerializeObject(detail);
        }
        /// <summary>
        /// No token is read here because Post has already run EnsureTvLanAccess, and
        /// FileBLL.GetListForTV receives no user or admin flag. [NonAction] keeps this public
        /// method from being routed as an action.
        /// </summary>
        [NonAction]
        public void GetListForTV()//获取tv目录列表
        {
            var detail = new JsonDataResponse<FileModel>();
            var fileInfoModelList = new List<FileModel>();
            PageInfo pageInfo;

            string type = this.requestModel.Type;
            // The TV client's path is URL-decoded first, so %2Fmovies%2F becomes /movies/. An
            // empty result falls back to the root backslash.
            string path = HttpUtility.UrlDecode(this.requestModel.Path);
            string keyWord = this.requestModel.Kw;
            string orderByTyp = this.requestModel.OrderByType;
            string otBTI = this.requestModel.OrderByTypeIndex;
            if (string.IsNullOrEmpty(path))
            {
                path = "\\";
            }
            detail.Status = ApiStatusCode.Status_Err;
            detail.Message = "系统错误";

            pageInfo = new PageInfo();
            pageInfo.PageSize = requestModel.PageSize <= 0 ? 20 : this.requestModel.PageSize;
            pageInfo.PageIndex = requestModel.PageIndex <= 0 ? 1 : this.requestModel.PageIndex;
            pageInfo.OrderByType = orderByTyp;
            // Unlike GetList, no user is attached to pageInfo; the same Convert.ToInt32 behaviour
            // applies to the order index.
            pageInfo.OrderByCode = Convert.ToInt32(otBTI);
            pageInfo.Kw = keyWord;
            fileInfoModelList = mFileBLL.GetListForTV(pageInfo, path, type);
            if (fileInfoModelList != null)
            {
                if (fileInfoModelList.Count == 0)
                {
                    detail.Status = ApiStatusCode.Status_NoData;
                    detail.Message = "无数据";
                }
                else
                {
                    //对视频的大小尺寸进行校验与重算
                    List<int> ids = new List<int>();
                    // Converted files are looked for under uploads/ConvertVideo. A record naming a
                    // file that is no longer there has f_mp4_file cleared in the reply and its id
                    // queued.
                    for (int i = 0; i < fileInfoModelList.Count; i++)
                    {
                        var file = fileInfoModelList[i];
                        if (file.f_mp4_file != string.Empty)
                        {
                            string mp4FilePath = webRootPath + @"/ConvertVideo/" + file.f_mp4_file;
                            if (!System.IO.File.Exists(mp4FilePath))
                            {
                                file.f_mp4_file = string.Empty;
                                ids.Add(Convert.ToInt32(file.f_id));
                            }
                        }

                    }
                    // The queued ids are cleared in the database in one call, so later listings no
                    // longer name the missing MP4.
                    if (ids.Count > 0)
                    {
                        mFileBLL.UpdateMp4FilesEmty(ids);
                    }

                    foreach (var item in fileInfoModelList)
                    {
                        mFileBLL.ValidateVideoMetadataForResponse(webRootPath, item);
                    }
                    detail.Data = fileInfoModelList;
                    detail.Status = ApiStatusCode.Status_Success;
                    detail.Message = "成功";
                }
            }
            else
            {
                detail.Status = ApiStatusCode.Status_NoData;
                detail.Message = "未知错误";
            }


            returnStr = JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Returns one file's details plus the list from GetListForPlay for its route and type.
        /// Before that, the caller's permission id must appear in the file's permission list.
        /// </summary>
        public void GetDetailForPlay()//获取目录文档
        {
            var detail = new JsonDetailResponse<FileModel>();
            FileModel fileInfoModel = null;
            int id = requestModel.Id;

            detail = new JsonDetailResponse<FileModel>();
            detail.Status = ApiStatusCode.Status_Err;
            var msg = "系统错误";
            detail.Message = msg;

            var isSuccess = true;
            var status = string.Empty;
            var msg1 = string.Empty;
            bool isAdmin = false;
            UserInfoModel? model_del = null;
            if (isSuccess)//token验证
            {
                // On failure the fourth out value becomes the status directly, with no fallback to
                // Status_Token_Err.
                model_del = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg1);
                if (msg1 == string.Empty)
                {
                    detail.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    detail.Status = msg;
                    detail.Message = msg1;
                }
            }

            if (isSuccess)
            {
                // A missing or non-positive Id answers Status_NoData rather than an error status.
                if (id <= 0)
                {
                    isSuccess = false;
                    detail.Status = ApiStatusCode.Status_NoData;
                    detail.Message = "无数据";
                }
            }

            if (isSuccess)//获取详情和视频列表
            {
                fileInfoModel = mFileBLL.GetModel(id);
                if (fileInfoModel == null)//获取详情
                {
                    isSuccess = false;
                    detail.Status = ApiStatusCode.Status_NoData;
                    detail.Message = "未获取到文件信息";
                }
                else//允许查看？
                {
                    // f_permission_ids must parse as a JSON int array such as [1,3]: a user with
                    // permission id 3 may play the file, one with 2 may not. This check has no
                    // admin or owner exception.
                    List<int> ids = JsonConvert.DeserializeObject<List<int>>(fileInfoModel.f_permission_ids);
                    if (!ids.Contains(Convert.ToInt32(model_del.ui_permission_id)))
                    {
                        isSuccess = false;
                        detail.Status = ApiStatusCode.Status_Err;
                        detail.Message = "没有权限";
                    }
                }
            }

            if (isSuccess)
            {
                List<int> ids = new List<int>();
                // The detail file and the play list share one ids list, so missing MP4s from both
                // are cleared by the single update below.
                if (fileInfoModel.f_mp4_file != string.Empty)
                {
                    string mp4FilePath = webRootPath + @"/ConvertVideo/" + fileInfoModel.f_mp4_file;
                    if (!System.IO.File.Exists(mp4FilePath))
                    {
                        fileInfoModel.f_mp4_file = string.Empty;
                        ids.Add(Convert.ToInt32(fileInfoModel.f_id));
                    }
                }
                mFileBLL.ValidateVideoMetadataForResponse(webRootPath, fileInfoModel);
                detail.obj = fileInfoModel;
                //获取视频列表
                List<FileModel> list_1 = mFileBLL.GetListForPlay(Convert.ToInt32(model_del.ui_permission_id), fileInfoModel.f_route, fileInfoModel.f_type, requestModel);

                // The same ConvertVideo existence check as GetListForTV, applied to each file in
                // the play list.
                for (int i = 0; i < list_1.Count; i++)
                {
                    var file = list_1[i];
                    if (file.f_mp4_file != string.Empty)
                    {
                        string mp4FilePath = webRootPath + @"/ConvertVideo/" + file.f_mp4_file;
                        if (!System.IO.File.Exists(mp4FilePath))
                        {
                            file.f_mp4_file = string.Empty;
                            ids.Add(Convert.ToInt32(file.f_id));
                        }
                    }

                }
                if (ids.Count > 0)
                {
                    mFileBLL.UpdateMp4FilesEmty(ids);
                }

                foreach (var item in list_1)
                {
                    mFileBLL.ValidateVideoMetadataForResponse(webRootPath, item);
                }
                detail.list = list_1;
                detail.Status = ApiStatusCode.Status_Success;
                detail.Message = "成功";
            }


            returnStr = JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Reads the lyrics stored for an audio file in this order: id check, token, read access
        /// through ValidateAudioLyricsAccess, then FileBLL.GetAudioLyrics under the uploads root.
        /// The access check and the read each catch and log their own exceptions, so the reply
        /// names the stage that failed.
        /// </summary>
        private void GetAudioLyrics()
        {
            var detail = new JsonDetailResponse<string>();
            detail.Status = ApiStatusCode.Status_Err;
            string message = "系统错误";
            detail.Message = message;

            bool isSuccess = true;
            int id = requestModel?.Id ?? 0;
            UserInfoModel? user = null;
            bool isAdmin = false;
            string lyricsText = string.Empty;
            string token = BearerToken ?? string.Empty;

            // A non-positive id fails with the generic system-error message and nothing is looked
            // up.
            if (id <= 0)
            {
                isSuccess = false;
            }

            if (isSuccess)
            {
                user = mUserInfoBLL.ValidateToken(-1, token, out isAdmin, out string retStatus, out string message_2);
                if (user == null || !string.IsNullOrWhiteSpace(message_2))
                {
                    isSuccess = false;
                    detail.Status = string.IsNullOrWhiteSpace(retStatus) ? ApiStatusCode.Status_Token_Err : retStatus;
                    message = string.IsNullOrWhiteSpace(message_2) ? "系统错误" : message_2;
                }
            }

            if (isSuccess)
            {
                try
                {
                    // requireManage is false, so a non-admin may read lyrics when the file is
                    // shown and they either own it or hold a listed permission id.
                    message = ValidateAudioLyricsAccess(user!, isAdmin, false, id);
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        isSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    message = "歌词校验失败。";
                    LogUtils.LogError("[FilesManageController.ValidateAudioLyricsAccess]", message, ex);
                }
            }

            if (isSuccess)
            {
                try
                {
                    lyricsText = mFileBLL.GetAudioLyrics(webRootPath, id);
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    message = "歌词读取失败。";
                    LogUtils.LogError("[FilesManageController.AudioLyrics]", message, ex);
                }
            }

            if (isSuccess)
            {
                detail.obj = lyricsText;
                detail.Status = ApiStatusCode.Status_Success;
                message = "成功";
            }

            detail.Message = message;
            returnStr = JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Saves or clears the lyrics of an audio file. Writing needs admin rights, enforced
        /// through ValidateAudioLyricsAccess with requireManage true; the saved text is returned in
        /// obj.
        /// </summary>
        private void SetAudioLyrics()
        {
            var detail = new JsonDetailResponse<string>();
            detail.Status = ApiStatusCode.Status_Err;
            string message = "系统错误";
            detail.Message = message;

            bool isSuccess = true;
            int id = requestModel?.Id ?? 0;
            string lyricsName = requestModel?.LyricsName ?? string.Empty;
            string lyricsText = requestModel?.LyricsText ?? string.Empty;
            bool clearLyrics = requestModel?.LyricsClear ?? false;
            UserInfoModel? user = null;
            bool isAdmin = false;
            string savedLyrics = string.Empty;
            string token = BearerToken ?? string.Empty;

            if (id <= 0)
            {
                isSuccess = false;
            }

            // Content is validated before the token, so a bad payload is refused without a user
            // lookup. When LyricsClear is set, name and text are not validated.
            if (isSuccess && !clearLyrics && !FileBLL.IsValidAudioLyrics(lyricsName, lyricsText))
            {
                isSuccess = false;
                message = "歌词必须是 .lrc 文件，且内容不能为空。";
            }

            if (isSuccess)
            {
                user = mUserInfoBLL.ValidateToken(-1, token, out isAdmin, out string retStatus, out string message_2);
                if (user == null || !string.IsNullOrWhiteSpace(message_2))
                {
                    isSuccess = false;
                    detail.Status = string.IsNullOrWhiteSpace(retStatus) ? ApiStatusCode.Status_Token_Err : retStatus;
                    message = string.IsNullOrWhiteSpace(message_2) ? "系统错误" : message_2;
                }
            }

            if (isSuccess)
            {
                try
                {
                    message = ValidateAudioLyricsAccess(user!, isAdmin, true, id);
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        isSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    message = "歌词校验失败。";
                    LogUtils.LogError("[FilesManageController.ValidateAudioLyricsAccess]", message, ex);
                }
            }

            if (isSuccess)
            {
                try
                {
                    // SaveAudioLyrics also receives the clear flag, so one call handles both
                    // saving and clearing; its return value is sent back as obj.
                    savedLyrics = mFileBLL.SaveAudioLyrics(
                        webRootPath,
                        id,
                        lyricsName,
                        lyricsText,
                        clearLyrics);
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    message = "歌词保存失败。";
                    LogUtils.LogError("[FilesManageController.AudioLyrics]", message, ex);
                }
            }

            if (isSuccess)
            {
                detail.obj = savedLyrics;
                detail.Status = ApiStatusCode.Status_Success;
                message = "歌词已保存";
            }

            detail.Message = message;
            returnStr = JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Returns an empty string to allow, or the refusal text. Checks run in order: managing
        /// needs admin; the file must exist with f_type 音频; admins then pass; others need f_show
        /// equal to "1" and either ownership or their permission id in f_permission_ids.
        /// </summary>
        private string ValidateAudioLyricsAccess(UserInfoModel user, bool isAdmin, bool requireManage, int id)
        {
            if (requireManage && !isAdmin)
            {
                return "无管理歌词权限";
            }

            FileModel? fileModel = mFileBLL.GetModel(id);
            if (fileModel == null || fileModel.f_type != "音频")
            {
                return "媒体不存在或不是音频";
            }

            if (isAdmin)
            {
                return string.Empty;
            }

            if (fileModel.f_show != "1")
            {
                return "无查看歌词权限";
            }

            int[] ids;
            try
            {
                // A null permission list counts as []. Malformed JSON is caught and also treated
                // as empty, which leaves ownership as the only way in.
                ids = JsonConvert.DeserializeObject<int[]>(fileModel.f_permission_ids ?? "[]") ?? Array.Empty<int>();
            }
            catch
            {
                ids = Array.Empty<int>();
            }

            // Example: a file owned by user 7 with permissions [2,4]. User 7 passes, user 9 with
            // permission 4 passes, and user 9 with permission 3 is refused.
            if (fileModel.f_user_id != Convert.ToInt32(user.ui_id) && !ids.Contains(Convert.ToInt32(user.ui_permission_id)))
            {
                return "无查看歌词权限";
            }

            return string.Empty;
        }


        /// <summary>
        /// Stores a rating for a file after checking the value, the token, and that the caller is
        /// an admin, the owner, or holds a listed permission id. The stored value is echoed in obj;
        /// [NonAction] keeps this method off the routing table.
        /// </summary>
        [NonAction]
        public void SetUserRating()//评分
        {
            var detail = new JsonDetailResponse<double>();
            detail.Status = ApiStatusCode.Status_Err;
            string message = "系统错误";
            detail.Message = message;

            bool isSuccess = true;
            // A missing Rating becomes NaN so the finiteness test below rejects it.
            double rating = requestModel?.Rating ?? double.NaN;
            //只接受 0.5 的倍数
            double rating_1 = Math.Round(rating * 2, MidpointRounding.AwayFromZero) / 2.0;
            int id = requestModel?.Id ?? 0;
            UserInfoModel? user = null;
            bool isAdmin = false;
            string token = BearerToken ?? string.Empty;

            // Only multiples of 0.5 from 0.5 to 5 pass. 3.5 doubles to 7, rounds to 7, halves back
            // to 3.5 and matches. 3.3 doubles to 6.6, rounds to 7, gives 3.5, differs by 0.2 and
            // is refused. 0.25 rounds up to 0.5 but differs by 0.25 and is refused. Refused input
            // keeps the generic message.
            if (id <= 0 || !double.IsFinite(rating) || rating_1 < 0.5 || rating_1 > 5 || Math.Abs(rating - rating_1) >= 0.000001)
            {
                isSuccess = false;
            }

            if (isSuccess)
            {
                user = mUserInfoBLL.ValidateToken(-1, token, out isAdmin, out string retStatus, out string message_2);
                if (user == null || !string.IsNullOrWhiteSpace(message_2))
                {
                    isSuccess = false;
                    detail.Status = string.IsNullOrWhiteSpace(retStatus) ? ApiStatusCode.Status_Token_Err : retStatus;
                    message = string.IsNullOrWhiteSpace(message_2) ? "系统错误" : message_2;
                }
            }

            FileModel? fileModel = null;
            if (isSuccess)
            {
                fileModel = mFileBLL.GetModel(id);
                if (fileModel == null)
                {
                    isSuccess = false;
                    detail.Status = ApiStatusCode.Status_NoData;
                    message = "媒体不存在或不是视频";
                }
                else
                {
                    int[] permissionIds;
                    try
                    {
                        // The same permission parsing as ValidateAudioLyricsAccess: a null or
                        // malformed list counts as empty.
                        permissionIds = JsonConvert.DeserializeObject<int[]>(fileModel.f_permission_ids ?? "[]") ?? Array.Empty<int>();
                    }
                    catch
                    {
                        permissionIds = Array.Empty<int>();
                    }

                    // Unlike the lyrics check, f_show and f_type are not consulted here; being an
                    // admin, the owner, or holding a listed permission id is enough.
                    if (!isAdmin && fileModel.f_user_id != Convert.ToInt32(user.ui_id) && !permissionIds.Contains(Convert.ToInt32(user.ui_permission_id)))
                    {
                        isSuccess = false;
                        message = "无评分权限";
                    }
                }
            }

            // UpdateUserRating returning zero or less is treated as a failed save.
            if (isSuccess && mFileBLL.UpdateUserRating(id, rating_1) <= 0)
            {
                isSuccess = false;
                message = "评分保存失败，请稍后重试";
            }

            if (isSuccess)
            {
                detail.obj = rating_1;
                detail.Status = ApiStatusCode.Status_Success;
                message = "评分已保存";
            }

            detail.Message = message;
            returnStr = JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// Passes the uploads root and the whole request to FileBLL.Delete, which builds the
        /// complete reply; this method only serializes it.
        /// </summary>
        public void Delete()
        {
            JsonBaseResponse? retResp = null;
            retResp = mFileBLL.Delete(webRootPath, requestModel);

            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Queues the auto-1 script to run for one file. After the busy flag, QQName, token and
        /// file checks, the stored script JSON is edited so its steps carry QQName and the file's
        /// absolute path, then written back through SetWaitingRun.
        /// </summary>
        public void GetFromQQ()
        {
            int fileId = requestModel.Id;
            JsonBaseResponse? retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            bool isSuccess = true;

            // The two input checks are not chained. When the busy flag is set and QQName is also
            // empty, the QQName message is the one returned.
            if (IsAutoScriptRunning)
            {
                isSuccess = false;
                retResp.Status = ApiStatusCode.Status_Err;
                retResp.Message = "请等待本次任务执行完毕";
            }
            if (string.IsNullOrEmpty(requestModel.QQName))
            {
                isSuccess = false;
                retResp.Status = ApiStatusCode.Status_Err;
                retResp.Message = "请输入QQ";
            }

            string geti_message = string.Empty;
            string geti_retStateus_del = string.Empty;
            UserInfoModel? geti_model_del = null;
            bool geti_is_admin_code = true;
            if (isSuccess)//token验证
            {
                // This handler and GetFromQQResult pass 1 as the first argument to ValidateToken,
                // where the other handlers pass -1.
                geti_model_del = mUserInfoBLL.ValidateToken(1, BearerToken, out geti_is_admin_code, out geti_retStateus_del, out geti_message);
                if (geti_model_del == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Token_Err;
                    retResp.Message = "请重新登录";
                }
                else if (geti_message == string.Empty)
                {
                    retResp.IsAdmin = geti_is_admin_code ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = geti_retStateus_del;
                    retResp.Message = geti_message;
                }
            }

            FileModel model = null;


            if (isSuccess)
            {
                model = mFileBLL.GetModel(fileId);
                if (model == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "未获取到文件信息";
                }
            }


            ScriptsModel smodel_m = null;



            //获取开始提交文件
            if (isSuccess)
            {
                // The script row is fetched by the key auto-1; GetFromQQResult reads the same row
                // to report its state.
                smodel_m = mScriptsDAL.GetModel("auto-1");
                if (smodel_m == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "脚本未能解析";
                }
            }
            string jsonStr = string.Empty;
            if (isSuccess)
            {
                // Routes are stored like /movies/, so route /movies/ with name a.mp4 gives
                // uploads/movies/a.mp4 (backslashes on Windows), which is then combined under the
                // web root.
                string fileName_1 = "uploads" + model.f_route.Replace('/', Path.DirectorySeparatorChar) + model.f_files_rel_name;
                string absolutePath = Path.Combine(_webHostEnvironment.WebRootPath, fileName_1);
                if (!System.IO.File.Exists(absolutePath))
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "未获取到文件信息";

                }
                else
                {
                    jsonStr = smodel_m.s_script;
                    try
                    {
                        // s_script must be a JSON array of objects, each with a type and a data
                        // field whose value is itself a JSON string. Any parse failure, or an
                        // element that is not an object, lands in the catch below.
                        JArray jsonArray = JArray.Parse(jsonStr);
                        for (int i = 0; i < jsonArray.Count; i++)
                        {
                            var jsonItemO = (JObject)jsonArray[i];
                            // captureFields steps get User_UserID[0] set to QQName. This test
                            // stands apart from the chain below, so each step is tested against
                            // all three types.
                            if (jsonItemO["type"]?.ToString() == "captureFields")
                            {
                                var jsonItemStr = jsonItemO["data"]?.ToString();
                                if (!string.IsNullOrEmpty(jsonItemStr))
                                {
                                    JObject json = JObject.Parse(jsonItemStr);
                                    json["User_UserID[0]"] = requestModel.QQName;
                                    string strNew = json.ToString(Formatting.None);
                                    jsonItemO["data"] = strNew;
                                }
                            }
                            // sendMessage steps get content set to QQName; UploadVideo steps get
                            // path set to the absolute file path.
                            if (jsonItemO["type"]?.ToString() == "sendMessage")
                            {
                                var jsonItemStr = jsonItemO["data"]?.ToString();
                                if (!string.IsNullOrEmpty(jsonItemStr))
                                {
                                    JObject json = JObject.Parse(jsonItemStr);
                                    json["content"] = requestModel.QQName;
                                    string strNew = json.ToString(Formatting.None);
                                    jsonItemO["data"] = strNew;
                                }

                            }
                            else if (jsonItemO["type"]?.ToString() == "UploadVideo")
                            {
                                var jsonItemStr = jsonItemO["data"]?.ToString();
                                if (!string.IsNullOrEmpty(jsonItemStr))
                                {
                                    JObject json = JObject.Parse(jsonItemStr);
                                    json["path"] = absolutePath;
                                    string strNew = json.ToString(Formatting.None);
                                    jsonItemO["data"] = strNew;
                                }
                            }
                        }
                        // Each edited data value was written back as a compact string, not a
                        // nested object, so the script keeps the shape it was read in.
                        jsonStr = jsonArray.ToString(Formatting.None);
                    }
                    catch (Exception)
                    {
                        isSuccess = false;
                        retResp.Status = ApiStatusCode.Status_Err;
                        retResp.Message = "json文件解析失败";
                    }
                }
            }

            if (isSuccess)
            {
                // Stores the edited script on the row, with an empty string and true as the last
                // two arguments. A result of zero or less answers with the same message as a JSON
                // parse failure.
                int retInt = mScriptsDAL.SetWaitingRun(Convert.ToInt32(smodel_m.s_id), jsonStr, string.Empty, true);
                if (retInt > 0)
                {
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "json文件解析失败";
                }
            }

            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Reports the state of the auto-1 script row after a token check. s_waiting_run equal to
        /// "0" answers success; any other value answers with the still-running message.
        /// </summary>
        public void GetFromQQResult()
        {
            JsonBaseResponse? retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            bool isSuccess = true;

            string geti_message = string.Empty;
            string geti_retStateus_del = string.Empty;
            UserInfoModel? geti_model_del = null;
            bool geti_is_admin_code = true;
            if (isSuccess)//token验证
            {
                geti_model_del = mUserInfoBLL.ValidateToken(1, BearerToken, out geti_is_admin_code, out geti_retStateus_del, out geti_message);
                if (geti_model_del == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Token_Err;
                    retResp.Message = "请重新登录";
                }
                else if (geti_message == string.Empty)
                {
                    retResp.IsAdmin = geti_is_admin_code ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = geti_retStateus_del;
                    retResp.Message = geti_message;
                }
            }


            ScriptsModel smodel_m = null;
            if (isSuccess)
            {
                smodel_m = mScriptsDAL.GetModel("auto-1");
                if (smodel_m == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "脚本未能解析";
                }
            }

            if (isSuccess)
            {
                if (smodel_m.s_waiting_run == "0")
                {
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "文件正在运行中";
                }
            }

            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Renames a file after checking id, name and token. The user's id, the uploads root, the
        /// file id and the new name all go to FileBLL.Rename.
        /// </summary>
        public void Rename()//重命名
        {
            JsonBaseResponse retResp;
            bool isSuccess = true;
            int id = this.requestModel.Id;
            string name = this.requestModel.Name;

            retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            if (isSuccess)
            {
                // Only zero is rejected here; negative ids go on to the token check and
                // FileBLL.Rename.
                if (id == 0)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "参数错误";
                }
            }
            if (isSuccess)
            {
                if (string.IsNullOrEmpty(name))
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "请输入要修改文件名称";
                }
            }


            //验证
            var msg_1 = string.Empty;
            string msg = string.Empty;
            UserInfoModel model = null;
            bool isAdmin = false;

            if (isSuccess)
            {
                model = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg_1);
                if (msg_1 == string.Empty)
                {
                    retResp.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = msg;
                    retResp.Message = msg_1;
                }
            }


            if (isSuccess)
            {
                msg_1 = string.Empty;
                // msg_1 is reset and reused as the out reason. A non-positive result sends
                // Status_Err_Status with that reason.
                int ret = mFileBLL.Rename(Convert.ToInt32(model.ui_id), webRootPath, id, name, out msg_1);
                if (ret > 0)
                {
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    retResp.Status = ApiStatusCode.Status_Err_Status;
                    retResp.Message = msg_1;
                }
            }

            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Sets or clears the convert-to-MP4 flag on a video record and removes any MP4 already
        /// produced for it. Only files of type 视频 qualify, and users whose permission id is not 1
        /// may act only on their own files.
        /// </summary>
        public void ConverToMP4()//转为MP4
        {
            JsonBaseResponse? retResp;
            bool isSuccess = true;
            int id = this.requestModel.Id;
            retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            if (isSuccess)
            {
                if (id <= 0)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "参数错误";
                }
            }

            //验证
            var msg_1 = string.Empty;
            string msg = string.Empty;
            UserInfoModel model = null;
            bool isAdmin = false;

            if (isSuccess)
            {
                model = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg_1);
                if (msg_1 == string.Empty)
                {
                    retResp.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = msg;
                    retResp.Message = msg_1;
                }
            }

            FileModel fileModel = null;
            if (isSuccess)//源文件是否存在
            {

                fileModel = mFileBLL.GetModel(id);
                if (fileModel == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_NoData;
                    retResp.Message = "未找到指定文件 ";

                }
                else if (fileModel.f_type != "视频")
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "只有视频才能转为MP4";
                }
            }
            if (isSuccess)//对于普通用户，只能修改自己的的文件
            {
                // Permission id 1, not the isAdmin flag from ValidateToken, is what lets a user
                // act on other users' files here. Ownership compares f_user_id as text against
                // ui_id.
                if (model.ui_permission_id != 1)
                {
                    if (fileModel.f_user_id.ToString() != model.ui_id)
                    {
                        isSuccess = false;
                        retResp.Status = ApiStatusCode.Status_Err;
                        retResp.Message = "只能修改自己的文件";

                    }
                }
            }

            if (isSuccess)
            {
                int convert = 1;
                // Any Convert value of 1 or more is stored as 1 and anything else as 0, so 5
                // becomes 1 and -2 becomes 0.
                if (this.requestModel.Convert >= 1)
                {
                    convert = 1;
                }
                else
                {
                    convert = 0;
                }
                int ret = mFileBLL.ConverToMP4(Convert.ToInt32(fileModel.f_id), convert);
                if (ret > 0)
                {
                    // f_mp4_file comes from the record read before the update. The MP4 produced
                    // earlier is therefore deleted from uploads/ConvertVideo once the flag change
                    // succeeds, whichever way the flag was set.
                    if (fileModel.f_mp4_file != string.Empty)
                    {
                        string f = webRootPath + @"/ConvertVideo/" + fileModel.f_mp4_file;
                        if (System.IO.File.Exists(f))
                        {
                            System.IO.File.Delete(f);
                        }
                    }
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    retResp.Status = ApiStatusCode.Status_Err_Status;
                    retResp.Message = "没有修改";
                }
            }
            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// FileBLL.SetPermission applies the whole request and builds the reply.
        /// InvalidateAllSessions is called on the file access store only after a successful change.
        /// </summary>
        public void SetPermission()//设置权限
        {
            JsonBaseResponse? retResp;
            retResp = mFileBLL.SetPermission(requestModel);
            if (retResp.Status == ApiStatusCode.Status_Success)
            {
                fileAccessSession.InvalidateAllSessions();
            }
            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Sets a file's show flag to on or off. Users whose permission id is not 1 must own the
        /// file.
        /// </summary>
        public void ShowOrHide()//显示隐藏
        {
            int id = this.requestModel.Id;
            string show = this.requestModel.Show;

            // Anything other than the exact strings off and on, null included, becomes on.
            if (show != "off" && show != "on")
            {
                show = "on";
            }

            JsonBaseResponse retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            bool isSuccess = true;

            if (isSuccess)
            {
                if (id == 0)
                {
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "参数错误";

                }
            }

            //验证
            var msg_1 = string.Empty;
            string msg = string.Empty;
            UserInfoModel model = null;
            bool isAdmin = false;

            if (isSuccess)
            {
                model = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg_1);
                if (msg_1 == string.Empty)
                {
                    retResp.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = msg;
                    retResp.Message = msg_1;
                }
            }


            // For those users the file is read first; a missing file is refused with the same
            // own-files message as another user's file.
            if (isSuccess && model.ui_permission_id != 1)//对于普通用户，只能修改自己的的文件
            {
                FileModel fileModel = mFileBLL.GetModel(id);
                if (fileModel == null || fileModel.f_user_id.ToString() != model.ui_id)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "只能修改自己的文件";
                }
            }

            if (isSuccess)
            {

                // A row count of zero or less answers Status_Err_Status.
                int ret = mFileBLL.SetShowOrHide(id, show);
                if (ret > 0)
                {
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    retResp.Status = ApiStatusCode.Status_Err_Status;
                    retResp.Message = "没有修改";
                }
            }

            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// The uploads root and the request go to FileBLL.DeleteSomeFiles, whose reply is
        /// serialized unchanged.
        /// </summary>
        public void DeleteSomeFiles()//批量删除
        {
            returnStr = JsonConvert.SerializeObject(mFileBLL.DeleteSomeFiles(webRootPath, requestModel));
        }
        /// <summary>
        /// Removes the folders named in FloderIdArr once a move has finished. A null or empty array
        /// is refused before the token is checked; the user model goes to FileBLL along with the
        /// uploads root.
        /// </summary>
        public void DelFolderListForMoveFinish()//移动文件完毕，删除无效的文件夹
        {
            JsonBaseResponse retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            bool isSuccess = true;

            if (requestModel.FloderIdArr == null)
            {
                isSuccess = false;
                retResp.Status = ApiStatusCode.Status_Err;
                retResp.Message = "文件夹ID列表为空";
            }
            else if (requestModel.FloderIdArr.Length == 0)
            {
                isSuccess = false;
                retResp.Status = ApiStatusCode.Status_Err;
                retResp.Message = "文件夹ID列表为空";

            }
            //验证
            var msg_1 = string.Empty;
            string msg = string.Empty;
            UserInfoModel model = null;
            bool isAdmin = false;

            if (isSuccess)
            {
                model = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg_1);
                if (msg_1 == string.Empty)
                {
                    retResp.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = msg;
                    retResp.Message = msg_1;
                }
            }

            if (isSuccess)//开始批量删除
            {
                msg_1 = string.Empty;
                int ret = mFileBLL.DelFolderListForMoveFinish(model, webRootPath, requestModel.FloderIdArr, out msg_1);
                if (ret > 0)
                {
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = msg_1;

                }
            }
            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Moves the files in SourceFile to MovePath, with Id naming the target folder. All three
        /// must be present and Id positive; then the token is checked and FileBLL.MoveFile does the
        /// move.
        /// </summary>
        public void MoveFile()//移动文件
        {
            JsonBaseResponse retResp = new JsonBaseResponse();
            retResp.Status = ApiStatusCode.Status_Err;
            retResp.Message = "系统错误";
            bool isSuccess = true;


            if (isSuccess)//判断
            {
                if (requestModel.SourceFile == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "待转移的文件名ID列表不能为空";
                }
            }
            if (isSuccess)//判断
            {
                if (requestModel.MovePath == null)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "转移目标目录不存在";
                }
            }


            if (isSuccess)//判断
            {
                // Zero and negative ids are both refused, each with its own message.
                if (requestModel.Id == 0)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "请设置一个转移目标目录";
                }
                else if (requestModel.Id <= 0)
                {
                    isSuccess = false;
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = "未指定转移目标目录";
                }
            }


            //验证
            var msg_1 = string.Empty;
            string msg = string.Empty;
            UserInfoModel model = null;
            bool isAdmin = false;

            if (isSuccess)
            {
                model = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg_1);
                if (msg_1 == string.Empty)
                {
                    retResp.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {
                    isSuccess = false;
                    retResp.Status = msg;
                    retResp.Message = msg_1;
                }
            }

            if (isSuccess)//开始移动
            {
                msg_1 = string.Empty;
                int ret = mFileBLL.MoveFile(webRootPath, requestModel.Id, requestModel.SourceFile, requestModel.MovePath, out msg_1, model);
                if (ret > 0)
                {
                    retResp.Status = ApiStatusCode.Status_Success;
                    retResp.Message = "成功";
                }
                else
                {
                    // A failed move is also appended, with its reason text, to the daily MoveFile
                    // log through LogLogText.
                    LogLogText("；：MoveFile" + msg_1, "MoveFile");
                    retResp.Status = ApiStatusCode.Status_Err;
                    retResp.Message = msg_1;

                }
            }

            returnStr = JsonConvert.SerializeObject(retResp);
        }
        /// <summary>
        /// Prepares a move: after checking the id arrays, both paths and the token, it asks FileBLL
        /// for the files to move and to create the target folders. Users whose permission id is not
        /// 1 are refused if any returned file lacks their permission id.
        /// </summary>
        public void GetMoveFilesInfoAndCreateFolder()//移动准备 - 获取移动文件信息并创建文件夹
        {
            var detail = new JsonDataResponse<FileModel>();
            detail.Status = ApiStatusCode.Status_Err;
            detail.Message = "系统错误";
            bool isSuccess = true;
            // Both arrays must be present, but one may be empty; only both empty is refused.
            if (requestModel.FileIdArr == null || requestModel.FloderIdArr == null)
            {
                isSuccess = false;
                detail.Status = ApiStatusCode.Status_Err;
                detail.Message = "参数错误";
            }
            else if (requestModel.FileIdArr.Length == 0 && requestModel.FloderIdArr.Length == 0)
            {
                isSuccess = false;
                detail.Status = ApiStatusCode.Status_Err;
                detail.Message = "参数错误";

            }
            if (isSuccess && string.IsNullOrEmpty(requestModel.SourcePath))
            {
                isSuccess = false;
                detail.Status = ApiStatusCode.Status_Err;
                detail.Message = "读取文件夹失败";
            }
            if (isSuccess && string.IsNullOrEmpty(requestModel.MovePath))
            {
                isSuccess = false;
                detail.Status = ApiStatusCode.Status_Err;
                detail.Message = "目标文件夹不存在";
            }

            //验证
            var msg_1 = string.Empty;
            string msg = string.Empty;
            UserInfoModel? userInfoModel = null;
            bool isAdmin = false;

            if (isSuccess)
            {
                userInfoModel = mUserInfoBLL.ValidateToken(-1, this.BearerToken, out isAdmin, out msg, out msg_1);
                if (msg_1 == string.Empty)
                {
                    detail.IsAdmin = isAdmin ? "on" : "off";
                }
                else
                {

                    isSuccess = false;
                    detail.Status = msg;
                    detail.Message = msg_1;
                }
            }

            if (isSuccess)//开始获取信息
            {
                msg_1 = string.Empty;
                // FileIdArr is copied into a list for the call, while FloderIdArr is passed as the
                // array itself.
                List<int> fileIdList = new List<int>(requestModel.FileIdArr);
                List<FileModel> fileInfoModelList = mFileBLL.GetMoveFilesInfoAndCreateFolder(userInfoModel, webRootPath, requestModel.SourcePath, requestModel.MovePath, fileIdList, requestModel.FloderIdArr, out msg_1);

                // A non-empty out message from FileBLL is reported as an error even when files
                // were returned.
                if (!string.IsNullOrEmpty(msg_1))
                {
                    detail.Status = ApiStatusCode.Status_Err;
                    detail.Message = msg_1;
                }
                else if (fileInfoModelList.Count > 0 || requestModel.FloderIdArr.Length != 0)
                {
                    // Users with permission id 1 skip the per-file check.
                    if (userInfoModel.ui_permission_id != 1)//校验权限
                    {
                        var retErr = fileInfoModelList.FindAll(x =>
                        {
                            // f_permission_ids is split as text, so [1,3] gives 1 and 3 and a user
                            // with permission id 3 passes. Any single file without the user's id
                            // fails the whole request.
                            string[] arr = x.f_permission_ids.Trim('[', ']').Split(',');
                            return !arr.Contains(userInfoModel.ui_permission_id.ToString());

                        });
                        if (retErr.Count == 0)
                        {
                            detail.Data = fileInfoModelList;
                            detail.Status = ApiStatusCode.Status_Success;
                            detail.Message = "成功";
                        }
                        else
                        {
                            detail.Status = ApiStatusCode.Status_Err;
                            detail.Message = "无权操作或存文件访问权限!";
                        }
                    }
                    else
                    {
                        detail.Data = fileInfoModelList;
                        detail.Status = ApiStatusCode.Status_Success;
                        detail.Message = "成功";
                    }
                }
                else
                {
                    // With no files returned and no folder ids, the reply is Status_NoData. msg_1
                    // is empty at this point, so the message is empty too.
                    detail.Status = ApiStatusCode.Status_NoData;
                    detail.Message = msg_1;
                }
            }

            returnStr = JsonConvert.SerializeObject(detail);
        }





    }
}
