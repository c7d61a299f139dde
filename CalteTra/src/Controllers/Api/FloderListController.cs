/*
 * Exposes one POST endpoint that dispatches on the request's Act string to folder operations:
 * listing for signed-in users, listing for a TV client, creating, deleting, renaming, showing or
 * hiding, and setting permissions. Post stores the request in the req field, and each
 * parameterless handler reads it from there. Each handler writes its serialized JSON reply into
 * _returnMsg, which Post then returns. Create, GetList, ShowOrHide and Rename validate the bearer
 * token through UserInfoBLL before calling FloderListBLL, and they gate each later step on an
 * isSub flag instead of returning early. The TV listing is gated instead by a local-network check
 * and a TV session store.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.IO;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Services;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// Routed as Api/FloderList; Post is the only routed action, and GetListForTV is explicitly
    /// excluded from routing.
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class FloderListController : BearerControllerBase
    {
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
        private FloderListBLL _bll;
        private UserInfoBLL _userBll;
        private FileBLL _fileBll;
        private DataHelper20251029 _dataHelper;
        private readonly TvAccessSessionStore _tvAccessSessionStore;
        private readonly FileAccessSessionStore _fileAccessSessionStore;
        /// <summary>
        /// Physical uploads folder under the web root, built in the constructor; created folders
        /// must resolve inside it, and it is passed to the delete and folder-repair calls.
        /// </summary>
        private string _uploadPath = string.Empty;
        /// <summary>
        /// Path.Combine with a single argument returns it unchanged, so this is the web root
        /// itself; Rename receives this rather than the uploads path.
        /// </summary>
        private string _parentPath = string.Empty;
        /// <summary>
        /// Holds the reply from whichever handler ran; it stays empty when Act matches no branch.
        /// </summary>
        private string _returnMsg = string.Empty;
        /// <summary>
        /// Set by Post before dispatch so the handlers can read the request without parameters;
        /// ASP.NET Core creates controllers per request by default, so this is not shared between
        /// calls.
        /// </summary>
        private FloderListRequest req = null;
        /// <summary>
        /// The two BLL objects are built per controller over the injected data helper, while the
        /// two session stores are injected services shared across requests.
        /// </summary>
        public FloderListController(Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, DataHelper20251029 _dataHelper, TvAccessSessionStore tvAccessSessionStore, FileAccessSessionStore fileAccessSessionStore)
        {
            _env = env;
            _tvAccessSessionStore = tvAccessSessionStore;
            _fileAccessSessionStore = fileAccessSessionStore;
            this._dataHelper = _dataHelper;
            _parentPath = Path.Combine(_env.WebRootPath);
            _uploadPath = Path.Combine(_env.WebRootPath,"uploads");
            _bll = new FloderListBLL(this._dataHelper);
            _userBll = new UserInfoBLL(this._dataHelper);
        }
        [HttpPost()]
        public string Post([FromBody] FloderListRequest req)
        {
            this.req = req;
            // TV access is checked before dispatch, so a denied request returns the error JSON and
            // status code without running any handler.
            if (req.Act == "GetListForTV")
            {
                var denied = ValidateTvAccess();
                if (denied != null)
                {
                    return denied;
                }
            }
            // Act values are compared case-sensitively. If nothing matches, _returnMsg stays
            // empty, and Post returns an empty string with the default status.
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if(req.Act== "GetListForTV")
            {
                GetListForTV();
            }
            else if (req.Act == "Add")
            {
                Create();
            }
            else if (req.Act == "Del")
            {
                Delete();
            }
            else if (req.Act == "Rename")
            {
                Rename();
            }            
            else if(req.Act== "ShowOrHide")
            {
                ShowOrHide();
            }
            else if (req.Act == "SetPermission")
            {
                SetPermission();
            }
            return _returnMsg;
        }

        private string ValidateTvAccess()
        {
            // Network locality is checked first and its out value is discarded. Failing it sets
            // 403, while a missing, invalid or expired TV session sets 401, so a client can tell
            // the two failures apart.
            if (!LanNetworkChecker.IsSameLocalNetwork(HttpContext, out _))
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return JsonConvert.SerializeObject(new { code = "TvIpDenied", message = "仅允许本机或同一局域网设备访问可用。" });
            }

            if (!_tvAccessSessionStore.TryValidate(HttpContext))
            {
                Response.StatusCode = StatusCodes.Status401Unauthorized;
                return JsonConvert.SerializeObject(new { code = "TvSessionInvalid", message = "TV接口会话无效或已过期" });
            }

            // Null means both checks passed; Post treats any non-null string as the final
            // response.
            return null;
        }

        /// <summary>
        /// No token check is made here, and the whole request goes to the BLL. All file-access
        /// sessions are invalidated only when the status is success, so after a permission change
        /// every such session must be established again; a failed update leaves them in place.
        /// </summary>
        public void SetPermission()
        {
            var resp = _bll.SetFolderPermission(req);
            if (resp.Status == ApiStatusCode.Status_Success)
            {
                _fileAccessSessionStore.InvalidateAllSessions();
            }
            _returnMsg = JsonConvert.SerializeObject(resp);
        }

        public void Delete()
        {
            // Deletion is delegated entirely to the BLL with the uploads root, and its response
            // object is serialized as is.
            _returnMsg = JsonConvert.SerializeObject(_bll.Delete(_uploadPath, req));
        }

        public void Create()
        {
            // Each failed check adds one to errCode and puts it in the message. Because a failure
            // clears isSub so no later check runs, the code identifies the step: 10001 empty name,
            // 10002 name rejected by IsValidFolderName, 10003 empty parent path, 10004 target
            // outside the uploads root.
            JsonBaseResponse resp = new JsonBaseResponse();
            resp.Status = ApiStatusCode.Status_Err;
            int errCode = 10000;            
            resp.Message = "code:" + errCode.ToString();
            // isSub stays true while every check so far has passed; each later block runs only
            // while it is still set.
            bool isSub = true;
            
            UserInfoModel user = null;
            if (isSub)
            {
                string msg = string.Empty;
                string status = string.Empty;
                bool isAdmin = false;
                // A non-empty msg signals a token failure, and the status and message from the
                // token check become the reply.
                user = _userBll.ValidateToken(-1,BearerToken, out isAdmin,out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }
            }
            if(isSub && string.IsNullOrEmpty(req.Name))
            {
                errCode++;
                resp.Message = "code:" + errCode.ToString();
                isSub = false;
            }
            if(isSub)
            {
                StringManage sm = new StringManage();
                if (!sm.IsValidFolderName(req.Name))
                {
                    errCode++;
                    resp.Message = "code:" + errCode.ToString();
                    isSub = false;
                }
            }
            // preId defaults to Status_No and is replaced by the id the BLL finds for the parent
            // path, stored as a string.
            string preId = PublicConstant.Status_No;
            if(isSub)
            {
                if (string.IsNullOrEmpty(req.Path))
                {
                    errCode++;
                    isSub = false;
                    resp.Message = "code:" + errCode.ToString();
                }
                else
                {
                    preId = _bll.GetId(req.Path).ToString();
                }
            }
            string path = string.Empty;
            if (isSub)
            {
                // req.Path is joined directly to the name, so it must end with a slash: Path
                // "/docs/" and Name "reports" give "/docs/reports", and physRelative becomes
                // "uploads" plus that path with platform separators.
                path = req.Path + req.Name;
                string physRelative = "uploads" + path.Replace('/', Path.DirectorySeparatorChar);
                // GetFullPath resolves any ".." segments before the prefix test. The uploads root
                // gets a trailing separator, so a sibling folder such as "uploads2" does not match
                // the prefix.
                string fullPath = Path.GetFullPath(Path.Combine(_env.WebRootPath, physRelative));
                string uploadRoot = Path.GetFullPath(_uploadPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(uploadRoot, StringComparison.OrdinalIgnoreCase))
                {
                    errCode++;
                    isSub = false;
                    resp.Message = "code:" + errCode.ToString();
                }
                else if (!Directory.Exists(fullPath))
                {
                    // An existing directory is reused; only the database record decides whether
                    // the name counts as taken.
                    Directory.CreateDirectory(fullPath);
                }
            }
            // Folder records are stored with a trailing slash, for example "/docs/reports/".
            string searchPath = path + "/";
            FloderListModel fm = _bll.GetModelForPath(searchPath);
            if (isSub)
            {
                // There are three outcomes. With no record, a new row is inserted, owned by the
                // caller and under preId. A soft-deleted record is restored with SetNoDelete
                // instead of inserting a duplicate. A live record is reported as already existing.
                if (fm == null)
                {
                    FloderListModel m = new FloderListModel();
                    m.fl_path = searchPath;
                    m.fl_userId = Convert.ToInt32(user.ui_id);
                    m.fl_name = req.Name;
                    m.fl_preId = preId;
                    // Insert returns an affected-row count, and zero is reported as an insert
                    // error.
                    int count = _bll.Insert(m);
                    if (count > 0)
                    {
                        resp.Status = ApiStatusCode.Status_Success;
                        resp.Message = "insert ok";
                    }
                    else
                    {
                        resp.Status = ApiStatusCode.Status_Err;
                        resp.Message = "insert err";
                    }
                }
                else if (fm.fl_deleted == PublicConstant.Status_Yes)
                {
                    int count = _bll.SetNoDelete(Convert.ToInt32(fm.fl_id));
                    if (count <= 0)
                    {
                        resp.Status = ApiStatusCode.Status_Err;
                        resp.Message = "SetUndeleted err";
                    }
                    else
                    {
                        resp.Status = ApiStatusCode.Status_Success;
                        resp.Message = "insert ok";
                    }
                }
                else
                {
                    resp.Status = ApiStatusCode.Status_Err;
                    resp.Message = "folder name is exist";
                }
            }
            _returnMsg = JsonConvert.SerializeObject(resp);
        }

        public void GetList()
        {
            
            // The default "db err" reply is replaced on every path through the try block.
            JsonDataResponse<FloderListModel> resp = new JsonDataResponse<FloderListModel>();
            resp.Status = ApiStatusCode.Status_Err;
            resp.Message = "db err";
            try
            {
                bool isSub = true;
                UserInfoModel user = null;
                string kw = req.Kw;
                string path = string.Empty;
                path = req.Path;
                // An empty or missing path lists the root "/".
                if(string.IsNullOrEmpty(path))
                {
                    path = "/";
                }
                string msg = string.Empty;
                string status = string.Empty;
                bool isAdmin = true;
                if (isSub)
                {                    
                    user = _userBll.ValidateToken(-1,BearerToken, out isAdmin, out status, out msg);
                    // Unlike the other handlers, this one treats a null user as a token error even
                    // when msg is empty, which keeps user from being dereferenced below.
                    if (user == null)
                    {
                        isSub = false;
                        resp.Status = ApiStatusCode.Status_Token_Err;
                        resp.Message = "user is invalid";
                    }
                    else if(msg==string.Empty)
                    {
                        resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                    }
                    else
                    {
                        isSub = false;
                        resp.Status = status;
                        resp.Message = msg;
                    }
                }


                if (isSub)
                {
                    //防御
                    _bll.RepairMissingUploadFolders(_uploadPath, Convert.ToInt32(user.ui_id));
                    // After missing upload folders are repaired for the caller, the listing is
                    // filtered by keyword, user id, permission id and the admin flag.
                    var list = _bll.GetSubFolderList(path, kw, Convert.ToInt32(user.ui_id),
                        Convert.ToInt32(user.ui_permission_id),isAdmin, true);

                    // A null list and an empty list both report NoData and differ only in the
                    // message.
                    if (list != null)
                    {
                        if (list.Count == 0)
                        {
                            resp.Status = ApiStatusCode.Status_NoData;
                            resp.Message = "no data";
                        }
                        else
                        {
                            resp.Data = list;
                            resp.Status = ApiStatusCode.Status_Success;                    
                            resp.Message = "select ok";
                        }
                    }
                    else
                    {
                        resp.Status = ApiStatusCode.Status_NoData;
                        resp.Message = "no child";
                    }
                }         
            }
            catch (Exception ex)
            {
                // Any exception becomes an error reply carrying the full exception text instead of
                // propagating.
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = ex.ToString();
            }
            _returnMsg = JsonConvert.SerializeObject(resp);
        }

        /// <summary>
        /// NonAction keeps this public method from being routed, so it runs only through Post after
        /// ValidateTvAccess has passed.
        /// </summary>
        [NonAction]
        public void GetListForTV()
        {
            JsonDataResponse<FloderListModel> resp = new JsonDataResponse<FloderListModel>();
            resp.Status = ApiStatusCode.Status_Err;
            resp.Message = "db err";
            try
            {
                string path = req.Path;
                if (string.IsNullOrEmpty(path))
                {
                    path = "/";
                }

                // No token is read; fixed arguments are passed instead: an empty keyword, user id
                // 1, permission id 1, non-admin, and the same trailing true as GetList.
                var list = _bll.GetSubFolderList(path, string.Empty, 1, 1, false, true);
                if (list != null)
                {
                    if (list.Count == 0)
                    {
                        resp.Status = ApiStatusCode.Status_NoData;
                        resp.Message = "no data";
                    }
                    else
                    {
                        resp.Data = list;
                        resp.Status = ApiStatusCode.Status_Success;
                        resp.Message = "select ok";
                    }
                }
                else
                {
                    resp.Status = ApiStatusCode.Status_NoData;
                    resp.Message = "no child";
                }
            }
            catch (Exception ex)
            {
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = ex.ToString();
            }
            _returnMsg = JsonConvert.SerializeObject(resp);
        }
        //夹开关
        public void ShowOrHide()
        {
            int id = req.Id;            
            string show = req.Show;            
            // Any value other than Status_No or Status_Yes, including null, is treated as
            // Status_Yes.
            if(show != PublicConstant.Status_No && show != PublicConstant.Status_Yes)
            {
                show = PublicConstant.Status_Yes;
            }
            JsonBaseResponse resp = new JsonBaseResponse();
            resp.Status = ApiStatusCode.Status_Err;
            resp.Message = "db err";
            bool isSub = true;
            // Id 0, the value an absent Id gets by default, is rejected before the token is
            // checked.
            if (isSub && id == 0)
            {
                isSub = false;
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = "Id err";
            }
            string msg = string.Empty;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                UserInfoModel user = _userBll.ValidateToken(-1, BearerToken, out isAdmin, out status, out msg);                
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes : PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }
            }


            // Only admins may change visibility; isAdmin comes from the token check's out
            // parameter.
            if (isSub && !isAdmin)
            {
                isSub = false;
                resp.Status = ApiStatusCode.Status_NoPermission;
                resp.Message = "no Permission";
            }
            if (isSub)
            {
                // A zero update count is reported as Status_Err_Status.
                int upCount = _bll.SetShowOrHide(id, show);
                if (upCount > 0)
                {
                    resp.Status = ApiStatusCode.Status_Success;
                    resp.Message = "edit ok";
                }
                else
                {
                    resp.Status = ApiStatusCode.Status_Err_Status;
                    resp.Message = "ShowOrHide is err";
                }
            }
            _returnMsg = JsonConvert.SerializeObject(resp);
        }
        public void Rename()
        {
            JsonBaseResponse resp = new JsonBaseResponse();
            resp.Status = ApiStatusCode.Status_Err;
            resp.Message = "db err";
            int id = req.Id;            
            string name = req.Name;            
            bool isSub = true;
            if (isSub && id == 0)
            {
                isSub = false;
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = "Id err";
            }
            if (isSub && string.IsNullOrEmpty(name))
            {
                isSub = false;
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = "no name";
            }
            string msg = string.Empty;
            string status = string.Empty;
            bool isAdmin = false;
            if (isSub)
            {
                UserInfoModel user = _userBll.ValidateToken(-1,BearerToken, out isAdmin, out status, out msg);
                if (msg == string.Empty)
                {
                    resp.IsAdmin = (isAdmin == true) ? PublicConstant.Status_Yes:PublicConstant.Status_No;
                }
                else
                {
                    isSub = false;
                    resp.Status = status;
                    resp.Message = msg;
                }

            }

            // Admin rights are read back from resp.IsAdmin, which is assigned only when the token
            // check succeeded.
            if (isSub && resp.IsAdmin == PublicConstant.Status_No)
            {

                isSub = false;
                resp.Status = ApiStatusCode.Status_NoPermission;
                resp.Message = "no Permission";

            }            
            if (isSub)
            {
                // msg is reused as the rename's out message, which becomes the reply text when no
                // row is updated.
                msg = string.Empty;
                // Rename receives the web root, not the uploads path, together with the id and the
                // new name.
                int upInt = _bll.Rename(_parentPath, id, name, out msg);
                if (upInt > 0)
                {
                    resp.Status = ApiStatusCode.Status_Success;
                    resp.Message = "edit ok";
                }
                else
                {
                    resp.Status = ApiStatusCode.Status_Err_Status;
                    resp.Message = msg;
                }

            }            
            _returnMsg = JsonConvert.SerializeObject(resp);
        }
    }
}
