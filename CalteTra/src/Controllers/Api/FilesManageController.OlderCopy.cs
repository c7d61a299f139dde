/*
 * Serves file-management requests for files stored on disk under the web root's uploads folder,
 * with their records kept through the business and data-access objects built in the constructor. A
 * JSON POST is dispatched on the request's Act string to a private handler, and a separate
 * multipart endpoint saves one uploaded file. Post stores the request in the request field before
 * any handler runs, because handlers take no arguments and read everything from that field. Most
 * handlers validate the token first, then fill a response object in steps guarded by an isSuccess
 * flag. Each handler returns nothing and leaves its serialized JSON in the res field, which Post
 * then returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so these
    /// actions live under Api/FilesManage.
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class FilesManageController : ControllerBase
    {
        /// <summary>
        /// Supplies both roots this controller works from: WebRootPath for stored uploads and
        /// ContentRootPath for the external tool executable.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Static, so one value is shared by every request in the process; the queue-script action
        /// refuses to run while this is true.
        /// </summary>
        public static bool IsAutoScriptRunning = false;
        FileBLL mFileBLL;
        SystemInfoBLL mSystemInfoBLL;
        UserInfoBLL mUserInfoBLL;
        UserInfoDAL mUserInfoDAL;
        ScriptsDAL mScriptsDAL;
        FloderListBLL mFloderListBLL;
        /// <summary>
        /// The one data helper injected per request; every business and data-access object below is
        /// built on this same instance.
        /// </summary>
        DataHelper20251029 mDataHelper = null;
        /// <summary>
        /// Set by Post before dispatch; every Act handler reads its parameters and token from here
        /// instead of taking arguments.
        /// </summary>
        FilesManageReqeust request;
        /// <summary>
        /// Absolute uploads root set in the constructor; the SmallPic and ConvertVideo subfolders
        /// and every stored file path are built from it.
        /// </summary>
        string WebsiteUploadsPath = "";
        string WebSitePath = "";
        /// <summary>
        /// Output channel between the handlers and Post: each handler overwrites it with serialized
        /// JSON and Post returns whatever it holds.
        /// </summary>
        string res = "";
        /// <summary>
        /// Derives both path roots from the hosting environment, then builds each helper object on
        /// the injected data helper so they all share it.
        /// </summary>
        public FilesManageController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            WebsiteUploadsPath = Path.Combine(_env.WebRootPath, "uploads");
            WebSitePath = _env.ContentRootPath;
            mDataHelper = _dataHelper;

            mFileBLL = new FileBLL(mDataHelper);
            mSystemInfoBLL = new SystemInfoBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
            mUserInfoDAL = new UserInfoDAL(mDataHelper);
            mScriptsDAL = new ScriptsDAL(mDataHelper);
            mFloderListBLL = new FloderListBLL(mDataHelper);
        }
        /// <summary>
        /// Compares Act with exact, case-sensitive string equality, so "getlist" or a null Act
        /// falls through to the error branch. Each branch calls a handler that writes res; Post
        /// itself only returns that value.
        /// </summary>
        [HttpPost]
        public string Post([FromBody] FilesManageReqeust req)
        {
            request = req;
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "GetListForTV")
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
            else if (req.Act == "DelFolderList")
            {
                //删除选中的文件夹，选中了文件夹，就删除文件夹和文件夹下的文件
                DelFolderListForMoveFinish();
            }
            else if (req.Act == "MoveFile")
            {
                MoveFile();
            }
            else if (req.Act == "GetMoveFilesInfo")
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
            else
            {
                // Any Act not listed above gets an error status with a fixed message instead of a
                // thrown exception.
                JsonBaseResponse err = new JsonBaseResponse();
                err.Message = "无效的Act参数";
                err.Status = ApiStatusCode.Status_Err;
                res = JsonConvert.SerializeObject(err);
            }
            // Holds the JSON written by whichever handler ran, or the error object built just
            // above.
            return res;
        }
        /// <summary>
        /// The route id comes from the URL, while path, Token and Act come from the query string,
        /// not the form. Only the first file in the form is saved. Act "SetBg" redirects the upload
        /// to a fixed system folder and then records the saved file as the user's background.
        /// </summary>
        [HttpPost("UploadFiles/{id}")]
        public async Task<IActionResult> UploadFiles(int id)
        {
            bool isSuccess = true;
            string fl_path = (string)Request.Query["path"];
            string Token = (string)Request.Query["Token"];
            string Act = (string)Request.Query["Act"];
            // An empty or missing path means the uploads root, "/".
            if (fl_path == "" || fl_path == null)
            {
                fl_path = "/";
            }
            // Runs after the defaulting above, so for SetBg the fixed folder wins whatever path
            // was sent.
            if(Act== "SetBg")
            {
                fl_path = "/系统文件/";
            }
            Console.WriteLine($"Received ID: {id}");
            if (Request.Form != null)
            {
                JsonDetailResponse<FileModel> response = new JsonDetailResponse<FileModel>();
                string errMsg = "";
                string status = "";
                UserInfoModel? mUserInfoModel = null;
                bool IsAdmin = true;
                if (isSuccess)
                {
                    // The user lookup decides isSuccess: a null user yields a token error with the
                    // returned message, and a non-empty errMsg copies the returned status. Folder
                    // creation below still runs when this fails; only the save and the record
                    // insert check isSuccess.
                    mUserInfoModel = mUserInfoBLL.ValidateToken(-1, Token, out IsAdmin, out status, out errMsg);
                    if (mUserInfoModel == null)
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Token_Err;
                        response.Message = errMsg;
                    }
                    else
                    {
                        if (errMsg == "")
                        {
                            response.IsAdmin = IsAdmin ? "1" : "0";
                        }
                        else
                        {
                            isSuccess = false;
                            response.Status = status;
                            response.Message = errMsg;
                        }
                    }
                }
                var files = Request.Form.Files;
                // A JSON int array used as the permission list when the upload goes to the root or
                // to a folder with no stored record.
                string fl_permission_ids = "[1]";
                if (files.Count > 0)
                {
                    string path = "";
                    string smallPath = WebsiteUploadsPath + "\\SmallPic" ;
                    if (fl_path == "/")
                    {
                        path = WebsiteUploadsPath;
                    }
                    else
                    {
                        // Turns the URL-style folder into a relative Windows path under the web
                        // root, e.g. "/photos/trip/" becomes "uploads\photos\trip\".
                        string str = "uploads" + fl_path;
                        str = str.Replace("/", "\\");
                        path = Path.Combine(_env.WebRootPath, str);
                        // Rejects any folder that resolves outside the uploads root after
                        // normalization, e.g. "/../other/" maps above uploads and returns
                        // BadRequest before anything is created or written.
                        if (!IsInsideFolder(WebsiteUploadsPath, path))
                        {
                            return BadRequest("无效的路径");
                        }
                        
                        // A known folder lends its stored permission list to the new file. An
                        // unknown folder gets a record inserted for the current user, but only
                        // when token validation produced a user.
                        var fModel = mFloderListBLL.GetModelForPath(fl_path);
                        if (fModel == null)
                        {
                            if (mUserInfoModel != null)
                            {
                                // Takes the last segment before the trailing slash:
                                // "/photos/trip/" splits into "", "photos", "trip", "", so index
                                // Length-2 gives "trip". Without a trailing slash, "/photos/trip"
                                // would give "photos".
                                string[] strarry = fl_path.Split('/');
                                string fl_name = strarry[strarry.Length - 2];
                                FloderListModel model = new FloderListModel();
                                model.fl_path = fl_path;
                                model.fl_userId = Convert.ToInt32(mUserInfoModel.ui_id);
                                model.fl_name = fl_name;
                                model.fl_preId = "0";
                                mFloderListBLL.Insert(model);
                            }
                        }
                        else
                        {
                            fl_permission_ids = fModel.fl_permission_ids;
                        }
                    }
                    // Both the target folder and the thumbnail folder are created on demand;
                    // CreateDirectory also builds any missing parent folders.
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    if (!Directory.Exists(smallPath))
                    {
                        Directory.CreateDirectory(smallPath);
                    }
                    // Any further files in the same form are ignored.
                    var file = files[0];
                    
                    if (isSuccess)
                    {
                        
                        try
                        {
                            
                            // GetFileName drops any directory part the client sent, e.g.
                            // "a/b/clip.mp4" becomes "clip.mp4", so the file lands in the chosen
                            // folder.
                            string FileName = Path.GetFileName(file.FileName);
                            string FileNameWithoutExt= Path.GetFileNameWithoutExtension(FileName);
                            string FileExtension = Path.GetExtension(FileName);
                            long FileSize = file.Length;
                            string FileTypeCn = FileType.GetTypeName(FileExtension);
                            JiaMi mJiaMi = new JiaMi();
                            // Built from the bare name plus a yyyyMMddHHmmss stamp passed through
                            // mJiaMi.Pwd, ending in "_small.jpg".
                            string smallFileName = mJiaMi.Pwd(FileNameWithoutExt + DateTime.Now.ToString("yyyyMMddHHmmss")) + "_small.jpg";
                            var filePath = Path.Combine(path, FileName);
                            // On a name collision, "_" and a yyyyMMddHHmmss stamp go before the
                            // extension, so "clip.mp4" becomes "clip_<stamp>.mp4", and the record
                            // below uses this new name.
                            if (System.IO.File.Exists(filePath))
                            {
                                FileName = FileNameWithoutExt + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + FileExtension;
                                filePath = Path.Combine(path, FileName);
                            }
                            string smallfilePath = Path.Combine(smallPath, smallFileName);
                            // FileMode.Create creates the file, or truncates it if a file of that
                            // name is still there.
                            using (var stream = new FileStream(filePath, FileMode.Create))
                            {
                                //上传文件
                                await file.CopyToAsync(stream);

                            }

                            // A record is inserted only when none exists yet for this folder route
                            // and final file name.
                            FileModel? existModel=mFileBLL.GetModel(fl_path, FileName);
                            if (existModel == null)
                            {
                                errMsg = "";
                                FileModel model = new FileModel();
                                model.f_user_id = Convert.ToInt32(mUserInfoModel.ui_id);
                                model.f_files_name = FileName;
                                model.f_files_rel_name = FileName;
                                model.f_file_extensions = FileExtension;
                                model.f_files_size = FileSize;
                                model.f_type = FileTypeCn;
                                model.f_route = fl_path;
                                model.FileNameWithoutExt= FileNameWithoutExt;
                                // The folder's permission list arrives as a JSON string such as
                                // "[1]", is parsed into ints, and is stored in the form
                                // PermissionUtil.GetIntStr produces.
                                List<int> arr = JsonConvert.DeserializeObject<List<int>>(fl_permission_ids);
                                model.f_permission_ids =PermissionUtil.GetIntStr(arr);
                                string smallPathByNoMain = "";
                                
                                model.f_files_img = smallPathByNoMain;
                                if (errMsg == "")
                                {
                                    int rel = mFileBLL.Insert(model);
                                    
                                    // The response carries the route id from the URL together with
                                    // type, route and stored name, not the value Insert returned.
                                    FileModel modelTemp = new FileModel();
                                    modelTemp.f_id = id.ToString();
                                    modelTemp.f_type = model.f_type;
                                    modelTemp.f_route = model.f_route;
                                    modelTemp.f_files_rel_name = model.f_files_rel_name;
                                    if (Act == "SetBg")
                                    {
                                        // The background is saved as route plus stored name, e.g.
                                        // the fixed system folder followed by "bg.jpg", for the
                                        // current user's id.
                                        string bg = model.f_route + model.f_files_rel_name;
                                        int result = mUserInfoDAL.SetBg(Convert.ToInt32(mUserInfoModel.ui_id), bg);
                                        Console.WriteLine(result);
                                    }
                                    response.obj = modelTemp;
                                    response.Status = ApiStatusCode.Status_Success;
                                    response.Message = "success";
                                }
                                else
                                {
                                    response.Status = ApiStatusCode.Status_Err;
                                    response.Message = errMsg;
                                }
                            }
                           
                        }
                        catch (Exception ex)
                        {
                            // Any failure in saving or inserting is reported through ApiUtil and
                            // sent back with the full exception text as the message.
                            ApiUtil.SubmitWinformReportAsync("上传错误", ex.ToString());
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = ex.ToString();
                        }
                    }
                    // The response is serialized here and then wrapped by Ok, so the client
                    // receives the JSON as a string body.
                    res = JsonConvert.SerializeObject(response);
                    return Ok(res);
                }
                else
                {
                    return BadRequest("没有选择要上传的文件。");
                }
            }
            return BadRequest("没有Form对象");
        }

        private static bool IsInsideFolder(string baseFolder, string target)
        {
            string baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder));
            string targetFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            StringComparison cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return string.Equals(targetFull, baseFull, cmp)
                || targetFull.StartsWith(baseFull + Path.DirectorySeparatorChar, cmp);
        }

        /// <summary>
        /// Appends one framed, time-stamped entry to Logs\{tt}_{yyyyMMdd}.txt under the app's base
        /// directory, so each tag gets one file per day, e.g. tt "MoveFile" writes to
        /// MoveFile_&lt;day&gt;.txt. Empty info writes nothing, and write errors go only to the
        /// console.
        /// </summary>
        void LogInfo(string info, string tt)
        {
            if(info == "")
            {
                return;
            }
            try
            {
                // 1. 确定日志目录：程序当前运行目录下，新建 Logs 文件夹
                string logFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

                // 2. 如果文件夹不存在，自动创建
                if (!Directory.Exists(logFolderPath))
                {
                    Directory.CreateDirectory(logFolderPath);
                }

                // 3. 定义日志文件名：按年月日命名 (例如：log_20251103.txt)
                // 这样每天只有一个日志文件，不会太乱，也不会写在一行
                string fileName = $"{tt}_{DateTime.Now:yyyyMMdd}.txt";
                string filePath = Path.Combine(logFolderPath, fileName);

                // 4. 准备要写入的内容
                // 使用 \n 换行，确保每次运行都是新的一行，不会被堆叠
                using (StreamWriter sw = new StreamWriter(filePath, true)) // true 代表 "追加模式" (Append)
                {
                    sw.WriteLine("----------------------------------------"); // 分隔线
                    sw.WriteLine($"日期: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    sw.WriteLine($"信息: \r\n{info}");
                    sw.WriteLine("----------------------------------------");
                    sw.WriteLine(); // 额外添加一个空行，让每条记录之间留白
                }
            }
            catch (Exception ex)
            {
                // 如果连写日志都失败了（例如硬盘满了），输出到控制台
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Runs the bundled ffmpeg.exe from ContentRoot\Exe to grab one frame of the video as an
        /// image. Success or failure is only printed to the console; the caller gets no result
        /// back.
        /// </summary>
        public void GetVedioPic(string videoFilePath, string thumbnailPath)
        {
            string wwwroot = _env.ContentRootPath;
            string exePath = Path.Combine(wwwroot, "Exe/ffmpeg.exe");

            // 配置进程启动信息
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // "-ss 00:00:05" placed before "-i" seeks the input to the five-second mark. "-vframes
            // 1" writes a single frame, and "-q:v 2" sets a high-quality JPEG scale. ArgumentList
            // passes each part as a separate argument, so spaces in paths need no quoting.
            processStartInfo.ArgumentList.Add("-ss");
            processStartInfo.ArgumentList.Add("00:00:05");
            processStartInfo.ArgumentList.Add("-i");
            processStartInfo.ArgumentList.Add(videoFilePath);
            processStartInfo.ArgumentList.Add("-vframes");
            processStartInfo.ArgumentList.Add("1");
            processStartInfo.ArgumentList.Add("-q:v");
            processStartInfo.ArgumentList.Add("2");
            processStartInfo.ArgumentList.Add(thumbnailPath);

            using (Process process = new Process())
            {
                process.StartInfo = processStartInfo;

                process.Start();

                // 读取标准输出和错误输出（虽然 FFmpeg 生成图片的过程通常只会输出一些状态信息）
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                // Stderr is already being drained asynchronously while stdout is read to the end
                // here, so neither pipe can fill up and leave ffmpeg blocked.
                string output = process.StandardOutput.ReadToEnd();
                string error = errorTask.Result;

                // 等待进程结束
                process.WaitForExit();

                // 检查命令是否执行成功
                if (process.ExitCode == 0)
                {
                    Console.WriteLine("缩略图生成成功！");
                }
                else
                {
                    Console.WriteLine("缩略图生成失败！");
                    Console.WriteLine(error);
                }
            }
        }
        /// <summary>
        /// Builds paging from the request with defaults, then asks FileBLL.GetList for one page
        /// filtered by material type, folder, type and keyword. The caller's admin flag is passed
        /// along. A null list and an empty list both report no data, each with its own message.
        /// </summary>
        public void GetList()
        {
            string Type = request.Type;
            string path = request.Path;
            string kw = request.Kw;
            string OrderByType = request.OrderByType;
            string OrderByTypeIndex = request.OrderByTypeIndex;
            string MaterialType = request.MaterialType;
            if (path == "" || path == null)
            {
                path = "/";
            }
            JsonDataResponse<FileModel> response = new JsonDataResponse<FileModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            string errMsg = "";
            string status = "";
            
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = true;
            if (isSuccess)
            {
                // A null user gets a fixed credential message instead of errMsg; a user with a
                // non-empty errMsg gets the generic error status.
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                
                if (mUserInfoModel == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = "账号或密码错误";
                }
                else
                {
                    if (errMsg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = errMsg;
                    }
                }
            }
            if (isSuccess)
            {
                
                int total = 0;
                int page_count = 0;
                PageInfo pageInfo=new PageInfo();
                // A page size of zero or less becomes 20 and a page index of zero or less becomes
                // 1, e.g. PageIndex -3 is read as page 1.
                pageInfo.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
                pageInfo.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
                pageInfo.OrderByType = request.OrderByType;
                // Convert.ToInt32 turns a null string into 0 and throws a FormatException on
                // non-numeric text.
                pageInfo.OrderByCode = Convert.ToInt32(request.OrderByTypeIndex);
                pageInfo.mUserInfoModel = mUserInfoModel;
                pageInfo.Kw = kw;
                // The validated user travels inside pageInfo, and IsAdmin goes as its own
                // argument.
                List<FileModel>? list = mFileBLL.GetList(pageInfo, MaterialType, path, Type, IsAdmin);
                if (list != null)
                {
                    if (list.Count == 0)
                    {
                        response.Status = ApiStatusCode.Status_NoData;
                        response.Message = "暂无数据";
                    }
                    else
                    {
                        response.Data = list;
                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "success";
                    }
                }
                else
                {
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "no data";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Lists folder contents with no token check. The path is URL-decoded first, e.g.
        /// "%2Fmovies%2F" becomes "/movies/", and the sort code is fixed at 1. Converted-video
        /// references whose file no longer exists are cleared both in the response and in storage.
        /// </summary>
        public void GetListForTV()
        {
            string Type = request.Type;
            string path = HttpUtility.UrlDecode(request.Path);
            string kw = request.Kw;
            if (path == "" || path == null)
            {
                path = "/";
            }
            JsonDataResponse<FileModel> response = new JsonDataResponse<FileModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            if (isSuccess)
            {
                
                int total = 0;
                int page_count = 0;
                PageInfo pageInfo = new PageInfo();
                pageInfo.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
                pageInfo.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
                pageInfo.OrderByCode = 1;
                pageInfo.Kw=kw;
                List<FileModel>? list = mFileBLL.GetListForTV(pageInfo, path, Type);
                if (list != null)
                {
                    if (list.Count == 0)
                    {
                        response.Status = ApiStatusCode.Status_NoData;
                        response.Message = "暂无数据";
                    }
                    else
                    {
                        List<int> idArr = new List<int>();
                        // For each item with a converted file name, the code checks for
                        // uploads\ConvertVideo\<name>. A missing file blanks the name in the
                        // returned item and queues its id, e.g. f_mp4_file "a.mp4" with no file on
                        // disk is returned as "".
                        for (int i = 0;i< list.Count; i++)
                        {
                            var m = list[i];
                            if (m.f_mp4_file != "")
                            {
                                string p = WebsiteUploadsPath + "\\ConvertVideo\\" + m.f_mp4_file;
                                if (!System.IO.File.Exists(p))
                                {
                                    m.f_mp4_file = "";
                                    idArr.Add(Convert.ToInt32(m.f_id));
                                }
                            }
                        }
                        // The stale ids are cleared in one batch call, and only when at least one
                        // was found.
                        if (idArr.Count > 0) { 
                            mFileBLL.UpdateMp4FilesEmty(idArr);
                        }
                        response.Data = list;
                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "success";
                    }
                }
                else
                {
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "no data";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Returns one file plus a neighboring list for playback. The order is: validate the token,
        /// check the id, load the record, check permission, then clear stale converted-video
        /// references. The main file and the neighbors share one id list, so at most one batch
        /// update runs.
        /// </summary>
        public void GetDetailForPlay()
        {
            FileModel model = null;
            int Id = request.Id;
            JsonDetailResponse<FileModel> response = new JsonDetailResponse<FileModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            string errMsg = "";
            string status = "";
            
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = false;
            if (isSuccess)
            {
                // Only errMsg decides failure here; a returned status is passed through as the
                // response status.
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                if (errMsg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            if (isSuccess)
            {
                if (Id <= 0)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "暂无数据";
                }
            }
            if (isSuccess)
            {
                model = mFileBLL.GetModel(Id);
                if (model == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "记录不存在";
                    
                }
                else
                {
                    //校验有没有权限看此文件
                    int[] permission = JsonConvert.DeserializeObject<int[]>(model.f_permission_ids);
                    // f_permission_ids holds a JSON int array. The user's permission id must be in
                    // it, e.g. "[1,3]" allows permission ids 1 and 3 and refuses 2 with a
                    // no-permission error.
                    bool p = permission.Contains(Convert.ToInt32(mUserInfoModel.ui_permission_id));
                    if (!p)
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "无权查看";
                    }
                }
            }
            if (isSuccess)
            {
                //存在Mp4文件判断一下文件是否存在，不存在要修改为空
                List<int> idarr = new List<int>();
                // Same stale check as the list handlers: a converted file missing from
                // uploads\ConvertVideo is blanked in the response and its id is queued.
                if (model.f_mp4_file != "")
                {
                    string p = WebsiteUploadsPath + "\\ConvertVideo\\" + model.f_mp4_file;
                    if (!System.IO.File.Exists(p)) {
                        model.f_mp4_file = "";
                        idarr.Add(Convert.ToInt32(model.f_id));
                    }
                }
                    
                response.obj = model;
                //附近的图片列表//文件类型//文件类型，路径，权限过滤
                List<FileModel> list = mFileBLL.GetListForPlay(Convert.ToInt32(mUserInfoModel.ui_permission_id), model.f_route, model.f_type, request);
                for (int i = 0; i < list.Count; i++)
                {
                    var m = list[i];
                    if (m.f_mp4_file != "")
                    {
                        string p = WebsiteUploadsPath + "\\ConvertVideo\\" + m.f_mp4_file;
                        if (!System.IO.File.Exists(p))
                        {
                            m.f_mp4_file = "";
                            idarr.Add(Convert.ToInt32(m.f_id));
                        }
                    }
                }
                // The ids of both the main file and its neighbors are cleared together in one
                // call.
                if (idarr.Count > 0)
                {
                    mFileBLL.UpdateMp4FilesEmty(idarr);
                }
                response.list = list;
                response.Status = ApiStatusCode.Status_Success;
                response.Message = "success";
            }
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Hands the uploads root and the whole request to FileBLL.Delete and serializes the
        /// returned response as it is.
        /// </summary>
        public void Delete()
        {
            JsonBaseResponse response=mFileBLL.Delete(WebsiteUploadsPath,request);
             
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Queues a named automation script to send a stored file. Steps: refuse while the static
        /// flag is set, require a recipient name, validate the token, load the file record, load
        /// the script by name, check that the file exists on disk, rewrite the script steps, then
        /// mark the script as waiting to run.
        /// </summary>
        public void GetFromQQ()
        {
            int id = request.Id;
            var response= new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            if (FilesManageController.IsAutoScriptRunning)
            {
                isSuccess = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "当前有其他自动化脚本正在运行，请稍后再试！";
            }
            // When both this check and the flag check fail, this later message overwrites the
            // earlier one.
            if (request.QQName == "" || request.QQName == null)
            {
                isSuccess = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "QQ昵称不能为空！";
            }
            string errMsg = "";
            string status = "";

            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = true;


            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(1, request.Token, out IsAdmin, out status, out errMsg);
                if (mUserInfoModel == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = "账号或密码错误";
                }
                else
                {
                    if (errMsg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        isSuccess = false;
                        response.Status = status;
                        response.Message = errMsg;
                    };
                }
            }
            
            FileModel mFileModel = null;
            if (isSuccess)
            {
                mFileModel=mFileBLL.GetModel(id);
                if (mFileModel == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件不存在";
                }
            }
            ScriptsModel model = null;
            if (isSuccess)
            {
                model =mScriptsDAL.GetModel("QQ文件传输");
                if (model == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "无QQ传输文件脚本";
                }
            }
            string str = "";
            if (isSuccess)
            {
                //读取脚本信息，修改脚本信息
                string path = "uploads" + mFileModel.f_route.Replace("/", "\\") + mFileModel.f_files_rel_name;
                string uploadfill = Path.Combine(this._env.WebRootPath, path);
                if (System.IO.File.Exists(uploadfill))
                {

                    str = model.s_script;
                    try
                    {

                        // The script is a JSON array of step objects, and each step's user_params
                        // is itself a JSON string. That string is parsed, one property is
                        // replaced, and the object is serialized back compactly as a string, so
                        // its stored shape stays the same.
                        JArray mArray = JArray.Parse(str);
                        for (var i = 0; i < mArray.Count; i++)
                        {
                            JObject item = (JObject)mArray[i];
                            var typeTemp = item["type"]?.ToString();
                            // PasteText steps get the recipient name as the text to paste.
                            if (typeTemp == "PasteText")
                            {
                                // user_params 原本是一个字符串，需要解析
                                var userParamsTemp = item["user_params"]?.ToString();
                                if (!string.IsNullOrEmpty(userParamsTemp))
                                {
                                    JObject userParamsObj = JObject.Parse(userParamsTemp);
                                    userParamsObj["TextToPaste"] = request.QQName;

                                    // 再把 user_params 写回去（以字符串格式）
                                    string newUserParamsJson = userParamsObj.ToString(Newtonsoft.Json.Formatting.None);
                                    item["user_params"] = newUserParamsJson;
                                }
                            }
                            // WaitForKeyword steps wait for the recipient name, and CopyFile steps
                            // get the absolute path of the file found above.
                            if (typeTemp == "WaitForKeyword")
                            {
                                // user_params 原本是一个字符串，需要解析
                                var userParamsTemp = item["user_params"]?.ToString();
                                if (!string.IsNullOrEmpty(userParamsTemp))
                                {
                                    JObject userParamsObj = JObject.Parse(userParamsTemp);
                                    userParamsObj["TargetText"] = request.QQName;

                                    // 再把 user_params 写回去（以字符串格式）
                                    string newUserParamsJson = userParamsObj.ToString(Newtonsoft.Json.Formatting.None);
                                    item["user_params"] = newUserParamsJson;
                                }
                            }
                            else if (typeTemp == "CopyFile")
                            {
                                // user_params 原本是一个字符串，需要解析
                                var userParamsTemp = item["user_params"]?.ToString();
                                if (!string.IsNullOrEmpty(userParamsTemp))
                                {
                                    JObject userParamsObj = JObject.Parse(userParamsTemp);
                                    userParamsObj["FilePath"] = uploadfill;

                                    // 再把 user_params 写回去（以字符串格式）
                                    string newUserParamsJson = userParamsObj.ToString(Newtonsoft.Json.Formatting.None);
                                    item["user_params"] = newUserParamsJson;
                                }
                            }


                        }


                        // Any parse or cast error during the rewrite lands in the catch below and
                        // reports a script update failure.
                        str = mArray.ToString(Newtonsoft.Json.Formatting.None);
                    }
                    catch (Exception ex)
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "脚本更新失败";
                    }
                }
                else
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件不存在";
                }
            }
            if (isSuccess)
            {
                // Stores the rewritten script and marks it as waiting to run; any positive row
                // count counts as success.
                int result= mScriptsDAL.SetWaitingRun(Convert.ToInt32(model.s_id), str, "", true);
                if (result > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "脚本更新失败";
                }
            }
            res= JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Lets a client poll the script queued by the sending action: s_waiting_run "0" returns
        /// success, and any other value returns an error status with a running message.
        /// </summary>
        public void GetFromQQResult()
        {
            
            var response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            string errMsg = "";
            string status = "";


            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = true;

            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(1, request.Token, out IsAdmin, out status, out errMsg);
                if (mUserInfoModel == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = "账号或密码错误";
                }
                else
                {
                    if (errMsg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        isSuccess = false;
                        response.Status = status;
                        response.Message = errMsg;
                    }
                }
            }
            ScriptsModel model = null;
            if (isSuccess)
            {
                model = mScriptsDAL.GetModel("QQ文件传输");
                if (model == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "无QQ传输文件脚本";
                }
            }
            if (isSuccess)
            {
                // Compared as a string, so only the exact text "0" counts as finished.
                if(model.s_waiting_run == "0")
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "运行中...";
                }
            }
            res = JsonConvert.SerializeObject(response);

        }
        /// <summary>
        /// Rejects id 0 and an empty or null name before validating the token. It then hands the
        /// user id, the uploads root, the file id and the new name to FileBLL.Rename, whose errMsg
        /// becomes the failure message.
        /// </summary>
        public void Rename()
        {
            int id = request.Id;
            string Name = request.Name;
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            if (isSuccess)
            {
                if (id == 0)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "Id不能为0";
                }
            }
            if (isSuccess)
            {
                if (string.IsNullOrEmpty(Name))
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件名不能为空";
                }
            }
            string errMsg = "";
            string status = "";

     
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin =false;
            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                if (errMsg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            if (isSuccess)
            {
                errMsg = "";
                // Any result above zero counts as success; otherwise the message comes from the
                // business layer.
                int result= mFileBLL.Rename(Convert.ToInt32(mUserInfoModel.ui_id), this.WebsiteUploadsPath,id, Name,out errMsg);
                if (result > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = errMsg;
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Sets a file's convert-to-MP4 flag. It needs a positive id, a valid token, an existing
        /// record whose type is the video label, and ownership unless the caller's permission id is
        /// 1. After the flag is stored, any previously converted MP4 on disk is deleted.
        /// </summary>
        public void ConverToMP4()
        {
            int id = request.Id;
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            if (isSuccess)
            {
                if (id <= 0)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "Id值不正确";
                }
            }
            string errMsg = "";
            string status = "";

          
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = false;
            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                if (errMsg == "") {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            FileModel mFileModel = null;
            if (isSuccess)
            {
                mFileModel = mFileBLL.GetModel(id);
                if (mFileModel == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "无此文件";
                }
                else
                {
                    // Only records whose type text equals the video label pass; any other type is
                    // refused before ownership is checked.
                    if (mFileModel.f_type!= "视频")
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "只能转换视频格式";
                    }
                }
                
            }
            if (isSuccess)
            {
                // Permission id 1 skips the ownership check. Everyone else must own the file,
                // compared as strings: the record's numeric user id, rendered as text, must equal
                // the user's ui_id.
                if (mUserInfoModel.ui_permission_id != 1)
                {
                    //校验权限
                    //管理员不需要校验
                    //非管理员只能操作自己的文件
                    if (mFileModel.f_user_id.ToString() != mUserInfoModel.ui_id)
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "无权操作";
                    }
                }
            }
                if (isSuccess)
            {
                int ConvertInt = 1;
                // Normalizes the requested flag to 1 or 0, e.g. 2 becomes 1, and 0 or -1 becomes
                // 0.
                if (request.Convert >= 1)
                {
                    ConvertInt = 1;
                }
                else
                {
                    ConvertInt = 0;
                }
                int result = mFileBLL.ConverToMP4(Convert.ToInt32(mFileModel.f_id), ConvertInt);
                if (result > 0)
                {
                    //把mp4地址去掉
                    if (mFileModel.f_mp4_file != "") 
                    {
                        string filepath= WebsiteUploadsPath + "\\ConvertVideo\\" + mFileModel.f_mp4_file;
                        if (System.IO.File.Exists(filepath))
                        {
                            System.IO.File.Delete(filepath);
                        }
                        
                    }
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = "执行转换命令失败";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Delegates wholly to FileBLL.SetPermission with the whole request and serializes its
        /// response.
        /// </summary>
        public void SetPermission()
        {
             JsonBaseResponse response= mFileBLL.SetPermission(request);
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Stores a file's visible flag. Any show value other than "0" or "1", including null, is
        /// treated as "1". Callers without permission id 1 may change only files they uploaded.
        /// </summary>
        public void ShowOrHide()
        {
            int id = request.Id;
            string show = request.Show;
            if (show != "0" && show != "1")
            {
                show = "1";
            } 
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            if (isSuccess)
            {
                // Sets an error message for id 0 but leaves isSuccess as it is, so the steps below
                // still run and overwrite this message.
                if (id == 0)
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "Id不能为0";
                }
            }
            string errMsg = "";
            string status = "";

           
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = false;
            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin,out status, out errMsg);
                if (errMsg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            // An id with no record is refused the same way as a file owned by someone else.
            if (isSuccess && mUserInfoModel.ui_permission_id != 1)
            {
                //非管理员只能操作自己的文件
                FileModel mFileModel = mFileBLL.GetModel(id);
                if (mFileModel == null || mFileModel.f_user_id.ToString() != mUserInfoModel.ui_id)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "无权操作";
                }
            }
            if (isSuccess)
            {
                // The message on failure does not depend on which step failed; any result above
                // zero counts as success.
                int result = mFileBLL.SetShowOrHide(id, show);
                if (result > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = "重命名失败";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Passes the uploads root and the whole request to FileBLL.DeleteSomeFiles and serializes
        /// its response unchanged.
        /// </summary>
        public void DeleteSomeFiles()
        {
            JsonBaseResponse response=mFileBLL.DeleteSomeFiles(WebsiteUploadsPath, request); 
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Deletes the selected folders after checking that the folder id array is present and not
        /// empty and that the token is valid. The user, the uploads root and the ids go to the
        /// business call, which reports failure through errMsg by reference.
        /// </summary>
        public void DelFolderListForMoveFinish()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            // Null and empty arrays both give the same message; the empty check runs only when the
            // array is not null.
            if (request.FloderIdArr == null)
            {
                isSuccess = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "请选择要删除的文件夹";
            }
            else if (request.FloderIdArr.Length == 0)
            {
                isSuccess = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "请选择要删除的文件夹";
            }
            
            string errMsg = "";
            string status = "";

       
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = false;
            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                if (errMsg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            // errMsg is reset because token validation may have left text in it, and the business
            // call only adds to it by reference.
            if (isSuccess)
            {
                errMsg = "";
                int result = mFileBLL.DelFolderListForMoveFinish(mUserInfoModel, WebsiteUploadsPath, request.FloderIdArr, ref errMsg);
                if (result > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = errMsg;
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
         
        /// <summary>
        /// Moves one file by id from SourceFile to MovePath after checking that both strings are
        /// non-null and the id is positive. Empty strings pass these checks. A failed move is also
        /// written to the daily MoveFile log before the error is returned.
        /// </summary>
        public void MoveFile()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";

            bool isSuccess = true;
            if (isSuccess)
            {
                if (request.SourceFile == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "源文件路径不能为空";
                }
            }
            if (isSuccess)
            {
                if (request.MovePath == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "移动位置不能为空";
                }
            }
            if (isSuccess)
            {
                // Zero and negative ids are refused with different messages; only values of 1 or
                // more go on.
                if (request.Id == 0)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "移动的文件ID不能为空";
                }
                else
                {
                    if (request.Id <= 0)
                    {
                        isSuccess = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "移动的文件ID必须是大于0的数字"; 
                    }
                }
            }
            string errMsg = "";
            string status = "";

         
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = false;
            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                if (errMsg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            if (isSuccess)
            {
                errMsg = "";
                int result = mFileBLL.MoveFile(WebsiteUploadsPath,request.Id, request.SourceFile, request.MovePath,out errMsg);
                if (result > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    // Writes the business-layer reason to Logs\MoveFile_<yyyyMMdd>.txt; LogInfo
                    // skips an empty message, but the prefix here keeps this one non-empty.
                    LogInfo("文件移动失败，原因："+ errMsg, "MoveFile");
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = errMsg;
                }
            }
            res = JsonConvert.SerializeObject(response);
        }

     
        
        /// <summary>
        /// Checks a move of selected files and folders and returns the affected file records. Both
        /// id arrays must be present, at least one must be non-empty, and both source and target
        /// paths must be non-empty. Callers without permission id 1 may move only files they
        /// uploaded.
        /// </summary>
        public void GetMoveFilesInfoAndCreateFolder()
        {
            JsonDataResponse<FileModel> response = new JsonDataResponse<FileModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool isSuccess = true;
            // For example, FileIdArr [] with FloderIdArr [5] passes. Two empty arrays fail, and so
            // does a null in either array.
            if (request.FileIdArr == null || request.FloderIdArr == null)
            {
                isSuccess = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "请选择要删除的文件或文件夹";
            }
            else if( request.FileIdArr.Length == 0 && request.FloderIdArr.Length == 0)
            {
                isSuccess = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "请选择要删除的文件或文件夹";
            }
            if (isSuccess)
            {
                if (request.SourcePath == "" || request.SourcePath == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "文件/文件夹所在目录不能为空";
                }
            }
            if (isSuccess)
            {
                if (request.MovePath == "" || request.MovePath == null)
                {
                    isSuccess = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请选择移动到的文件夹";
                }
            }
            string errMsg = "";
            string status = "";

     
            UserInfoModel mUserInfoModel = null;
            bool IsAdmin = false;
            if (isSuccess)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out errMsg);
                if (errMsg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    isSuccess = false;
                    response.Status = status;
                    response.Message = errMsg;
                }
            }
            if (isSuccess)
            {
                errMsg = "";
                // The file ids are copied into a List<int> for the business call; the folder ids
                // go as the original array.
                List<int> fileIdArr= new List<int>(request.FileIdArr);
                List<FileModel> list = mFileBLL.GetMoveFilesInfoAndCreateFolder(mUserInfoModel,WebsiteUploadsPath, request.SourcePath,request.MovePath,fileIdArr,request.FloderIdArr, ref errMsg);
                // An empty result reports no data with whatever reason the business call put in
                // errMsg.
                if (list.Count > 0)
                {
                    
                    //不是管理员，查看文件有非本人添加的文件不能移动
                    if (mUserInfoModel.ui_permission_id != 1)
                    {
                        // Collects every returned record uploaded by someone else. Even one such
                        // file rejects the whole request, and no list is returned.
                        List<FileModel> worngList = list.FindAll(p => p.f_user_id.ToString() != mUserInfoModel.ui_id);
                        if (worngList.Count == 0)
                        {
                            response.Data = list;
                            response.Status = ApiStatusCode.Status_Success;
                            response.Message = "success";
                        }
                        else
                        {
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = "选中文件有非本人添加的文件，不能移动（除非你是管理员）";
                        }
                    }
                    else
                    {
                        response.Data = list;
                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "success";
                    }
                }
                else
                {
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = errMsg;
                }
            }
            res = JsonConvert.SerializeObject(response);
        }

    }


}
