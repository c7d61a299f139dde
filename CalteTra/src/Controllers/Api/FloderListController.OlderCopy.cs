/*
 * Handles folder actions posted as one JSON body whose Act field picks the operation: listing, a
 * token-free listing, create, delete, rename, show or hide, and set permission. Post stores the
 * body in the request field, runs one helper, and returns the JSON that helper left in res. Most
 * helpers first validate the token through UserInfoBLL and stop at the first failing check using a
 * bNext flag, so the response keeps the status and message of that first failure. Create also
 * makes the physical directory under wwwroot/uploads before it writes or restores the database
 * row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using HtmlAgilityPack;
using CalteTra.Model;
using Newtonsoft.Json;
using CalteTra.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using ObsaRix.Data;
namespace CalteTra.Controllers.Api
{
    [ApiController]
    [Route("Api/[controller]")]
    public class FloderListController : ControllerBase
    {
        /// <summary>
        /// Physical uploads root under the web root; Create checks new folders against it, and
        /// Delete receives it.
        /// </summary>
        string WebsiteUploadsPath = "";
        /// <summary>
        /// Web root itself, which Rename receives in place of the uploads root.
        /// </summary>
        string WebSitePath = "";

        string res = "";

        private readonly IWebHostEnvironment _env;

        FloderListBLL mFloderListBLL;
        UserInfoBLL mUserInfoBLL;
        FileBLL mFileBLL;
        DataHelper20251029 mDataHelper;

        /// <summary>
        /// Both paths are computed once per controller instance; Path.Combine with a single
        /// argument returns WebRootPath unchanged.
        /// </summary>
        public FloderListController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            WebSitePath = Path.Combine(_env.WebRootPath);
            WebsiteUploadsPath = Path.Combine(_env.WebRootPath, "uploads");

            mFloderListBLL = new FloderListBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }

        /// <summary>
        /// Set by Post before any helper runs; every helper reads its input from here instead of
        /// taking parameters.
        /// </summary>
        FloderListRequest request;
        /// <summary>
        /// Act is matched exactly and case-sensitively; an unknown or missing Act runs no helper,
        /// so the reply is an empty string.
        /// </summary>
        [HttpPost]
        public string Post([FromBody] FloderListRequest req)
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
            else if (req.Act == "Create")
            {
                Create();
            }
            else if (req.Act == "Delete")
            {
                Delete();
            }
            else if (req.Act == "Rename") 
            {
                Rename();
            }
            else if (req.Act == "ShowOrHide")
            {
                ShowOrHide();
            }
            else if (req.Act == "SetPermission")
            {
                SetPermission();
            }

            return res;
        }
        /// <summary>
        /// The whole request is handed to the BLL with no token check in this method, and its
        /// response is serialized as is.
        /// </summary>
        public void SetPermission()
        {
            JsonBaseResponse ge = mFloderListBLL.SetFolderPermission(request);
            res = JsonConvert.SerializeObject(ge);
        }
        /// <summary>
        /// The uploads root is passed so the BLL can resolve the folder on disk under it.
        /// </summary>
        public void Delete()
        {
            JsonBaseResponse ge = mFloderListBLL.Delete(WebsiteUploadsPath, request);
            res = JsonConvert.SerializeObject(ge);
        }
        /// <summary>
        /// Runs these checks in order: token, non-empty name, valid name, non-empty parent path,
        /// and target inside the uploads root. It then creates the directory if missing and inserts
        /// a row, or restores a soft-deleted row with the same path.
        /// </summary>
        public void Create()
        {
            // Base of the numeric code appended to messages; at most one check can fail before
            // bNext stops the rest, so a failed check reports 10001.
            int iErrUnder = 10000;
             
            JsonBaseResponse ge = new JsonBaseResponse();

            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误 错误码：" + iErrUnder;

            bool bNext = true;



            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (bNext)
            {
                // Validation counts as successful only when strErr comes back empty; on failure
                // the status and message from the BLL are returned instead of the default.
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin ? "1":"0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }
                
            }

            if (bNext && String.IsNullOrEmpty(request.Name))
            {
                iErrUnder++;
                ge.Message = "文件夹名称不能为空 错误码：" + iErrUnder;
                bNext = false;
            }

            if (bNext)
            {
                StringManage ns = new StringManage();
                if(!ns.IsValidFolderName(request.Name)) 
                {
                    iErrUnder++;
                    ge.Message = "文件夹名称不合法 错误码：" + iErrUnder;
                    bNext = false;
                }
            }

            string Id = "0";

            // The parent path is required because its database id becomes the new row's fl_preId.
            if (bNext)
            {
                if (string.IsNullOrEmpty(request.Path))
                {
                    iErrUnder++;
                    bNext = false;
                    ge.Message = "文件夹所在目录不能为空 错误码：" + iErrUnder;
                }
                else
                {
                    Id = mFloderListBLL.GetId(request.Path).ToString();
                }
            }  

            string strRequestFolderPath = "";

            if (bNext)
            {
                // Path and Name are joined with no separator, so Path must end with "/": Path
                // "/docs/" and Name "a" give "/docs/a", which maps to uploads\docs\a on Windows.
                strRequestFolderPath = request.Path + request.Name;
                string WebsiteThisUploadsPath = "uploads" + strRequestFolderPath.Replace("/", Path.DirectorySeparatorChar.ToString());
                string FullUploadsPath = Path.Combine(_env.WebRootPath, WebsiteThisUploadsPath);
                // Rejects a target that resolves outside the uploads root, for example a name or
                // path containing "..". An existing directory is reused as is.
                if (!IsInsideFolder(WebsiteUploadsPath, FullUploadsPath))
                {
                    iErrUnder++;
                    bNext = false;
                    ge.Message = "文件夹所在目录不合法 错误码：" + iErrUnder;
                }
                //判断文件夹WebsiteThisUploadsPath是否存在 
                //不存在就创建
                else if (!Directory.Exists(FullUploadsPath))
                {
                    Directory.CreateDirectory(FullUploadsPath);
                }
            }

            // Rows store folder paths with a trailing slash, so "/docs/a" is looked up and saved
            // as "/docs/a/".
            string strDbPath = strRequestFolderPath + "/";

            // The lookup runs even after a failed check, but its result is used only while bNext
            // is still true.
            FloderListModel fm = mFloderListBLL.GetModelForPath(strDbPath);
            if (bNext)
            {
                if (fm == null)
                {
                    FloderListModel floder = new FloderListModel();
                    floder.fl_path = strDbPath;
                    // userInfo is non-null here only because token validation passed above.
                    floder.fl_userId = Convert.ToInt32(userInfo.ui_id);
                    floder.fl_name = request.Name;
                    floder.fl_preId = Id;
                    int i = mFloderListBLL.Insert(floder);
                    if (i > 0)
                    {
                        ge.Status = ApiStatusCode.Status_Success;
                        ge.Message = "success";
                    }
                    else
                    {
                        ge.Status = ApiStatusCode.Status_Err;
                        ge.Message = "添加失败";
                    }
                }
                else
                {
                    // A row with fl_deleted "1" is undeleted instead of duplicated; a live row
                    // with the same path yields the "already exists" error.
                    if (fm.fl_deleted == "1")
                    {
                        int i = mFloderListBLL.SetNoDelete(Convert.ToInt32(fm.fl_id));
                        if (i <= 0)
                        {
                            ge.Status = ApiStatusCode.Status_Err;
                            ge.Message = "更新文件夹为未删除失败";
                        }
                        else
                        {
                            ge.Status = ApiStatusCode.Status_Success;
                            ge.Message = "success";
                        }
                    }
                    else
                    {
                        ge.Status = ApiStatusCode.Status_Err;
                        ge.Message = "文件夹已存在！";
                    }
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }

        /// <summary>
        /// Lists the subfolders of request.Path (default "/") filtered by Kw for the token's user.
        /// Any exception is caught and its full text is returned as the message.
        /// </summary>
        public void GetList()
        {

            JsonDataResponse<FloderListModel> ge = new JsonDataResponse<FloderListModel>();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误";

            try
            { 
                string kw = request.Kw;
                string path = request.Path;

                if(String.IsNullOrEmpty(path))
                {
                    path = "/";
                }

                bool bNext = true;


                string strErr = "";
                string status = "";
                UserInfoModel userInfo = null;

                // The initial true is always overwritten by ValidateToken's out parameter.
                bool IsAdmin = true;
                if (bNext)
                {

                    userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                    // A null user is checked before strErr and reported as a token error,
                    // regardless of what strErr holds.
                    if (userInfo == null )
                    {
                        bNext = false;
                        ge.Status = ApiStatusCode.Status_Token_Err;
                        ge.Message = "账号或密码错误"; 
                    }
                    else    if (strErr == "")
                    { 
                        ge.IsAdmin = IsAdmin ? "1" : "0";
                        
                        
                    }
                    else
                    {
                        bNext = false;
                        ge.Status = status;
                        ge.Message = strErr;
                    } 
                }

                if (bNext)
                {
                    // Visibility depends on the user's id, permission id and admin flag, all taken
                    // from the validated token.
                    List<FloderListModel> m = mFloderListBLL.GetSubFolderList(path, kw, Convert.ToInt32(userInfo.ui_id), Convert.ToInt32(userInfo.ui_permission_id), IsAdmin, true);
                    if (m != null)
                    {
                        // An empty list and a null list both give NoData, but with different
                        // messages.
                        if(m.Count==0)
                        { 
                            ge.Status = ApiStatusCode.Status_NoData; 
                            ge.Message = "暂无数据";
                        }
                        else
                        { 
                            ge.Data = m;
                            ge.Status = ApiStatusCode.Status_Success;
                            ge.Message = "success";
                        }
                    }
                    else
                    {
                        ge.Status = ApiStatusCode.Status_NoData;
                        ge.Message = "no data";
                    }
                }
            }
            catch (Exception ex)
            {
                ge.Status = ApiStatusCode.Status_Err;
                ge.Message = ex.ToString();
            }

            res = JsonConvert.SerializeObject(ge);
        }
        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator before the prefix
        /// test. Base "/www/uploads" with candidate "/www/uploads/../x" resolves to "/www/x/",
        /// which fails. The added separator also keeps "/www/uploads2" from matching
        /// "/www/uploads/".
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string candidate)
        {
            char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string root = Path.GetFullPath(baseFolder).TrimEnd(seps) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(candidate).TrimEnd(seps) + Path.DirectorySeparatorChar;
            // Windows paths compare without case, other systems compare exactly.
            StringComparison cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(root, cmp);
        }
        /// <summary>
        /// Same listing as GetList, but no token is read; keyword, user id, permission id and admin
        /// flag are fixed arguments instead.
        /// </summary>
        public void GetListForTV()
        {

            JsonDataResponse<FloderListModel> ge = new JsonDataResponse<FloderListModel>();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误";

            try
            { 
                string path = request.Path;

                if (String.IsNullOrEmpty(path))
                {
                    path = "/";
                }

                bool bNext = true;

                if (bNext)
                { 
                    // Always lists with empty keyword, user id 1, permission id 1 and non-admin.
                    List<FloderListModel> m = mFloderListBLL.GetSubFolderList(path, "",1,1,false, true);
                    if (m != null)
                    {
                        if (m.Count == 0)
                        {
                            ge.Status = ApiStatusCode.Status_NoData;
                            ge.Message = "暂无数据";
                        }
                        else
                        {
                            ge.Data = m;
                            ge.Status = ApiStatusCode.Status_Success;
                            ge.Message = "success";
                        }
                    }
                    else
                    {
                        ge.Status = ApiStatusCode.Status_NoData;
                        ge.Message = "no data";
                    }
                }
            }
            catch (Exception ex)
            {
                ge.Status = ApiStatusCode.Status_Err;
                ge.Message = ex.ToString();
            }

            res = JsonConvert.SerializeObject(ge);
        }
        /// <summary>
        /// Sets a folder's visible flag by Id; only admins may do it.
        /// </summary>
        public void ShowOrHide()
        {
            int Id = request.Id;
            string Show = request.Show;

            // Any value other than "0" or "1", including null, is treated as "1".
            if (Show != "0" && Show !="1") 
            {
                Show = "1";
            }

            JsonBaseResponse ge = new JsonBaseResponse();

            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误";

            bool bNext = true;

            // Id 0 is rejected before the token is checked.
            if (bNext && Id == 0)
            {
                bNext = false;
                ge.Status = ApiStatusCode.Status_Err;
                ge.Message = "Id不能为0";
            }


            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;

            bool IsAdmin = false;
            if (bNext)
            {
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }
            }

            // ge.IsAdmin is set to "0" or "1" only when validation succeeded, so this test applies
            // only after a valid token.
            if (bNext && ge.IsAdmin == "0")
            {
                bNext = false;
                ge.Status = ApiStatusCode.Status_NoPermission;
                ge.Message = "无权操作";
            }

            if (bNext)
            {

                int i = mFloderListBLL.SetShowOrHide(Id, Show);
                if (i > 0)
                {
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_Err_Status;
                    ge.Message = "重命名失败";
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }
        /// <summary>
        /// Renames folder Id to Name for admins only. The web root is passed so the BLL can rename
        /// on disk, and on failure the BLL's own error text becomes the message.
        /// </summary>
        public void Rename()
        {
            int Id = request.Id;
            string strName = request.Name;

             
            JsonBaseResponse ge = new JsonBaseResponse();

            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误";

            bool bNext = true;

            if (bNext && Id == 0)
            {
                bNext = false;
                ge.Status = ApiStatusCode.Status_Err;
                ge.Message = "Id不能为0";
            }

            if (bNext && String.IsNullOrEmpty(strName))
            {
                bNext = false;
                ge.Status = ApiStatusCode.Status_Err;
                ge.Message = "文件夹名称不能为空";
            }


            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;

            bool IsAdmin = false;
            if (bNext)
            {
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin? "1":"0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }
            }

            if (bNext && ge.IsAdmin == "0")
            {
                bNext = false;
                ge.Status = ApiStatusCode.Status_NoPermission;
                ge.Message = "无权操作";
            }

            if (bNext)
            {
                // strErr is reset so that only the Rename error, not a leftover validation value,
                // can reach the response.
                strErr = "";
                int i = mFloderListBLL.Rename(WebSitePath,Id, strName, out strErr);
                if (i > 0)
                {
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_Err_Status;
                    ge.Message = strErr;
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }
    }
}
