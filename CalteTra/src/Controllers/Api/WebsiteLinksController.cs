/*
 * Handles management of collected website links through one POST endpoint, with Act selecting
 * list, add, change, delete, sort update or move. Post stores the request in a field and runs at
 * most one parameterless action. Each action validates the bearer token through UserInfoBLL before
 * calling WebsiteLinksBLL with the request and the caller's user id. Add, Del, UpdateSort and
 * Change return the BLL's response object as is, while Move checks its input first, keeps its own
 * response, copies over the BLL outcome and logs exceptions. The action writes the serialized
 * response into mJsonString for Post to return; if none does, the body is an empty string.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    //收录网站管理，通过POST请求，req.Act表达增删改查
    [Route("api/[controller]")]
    [ApiController]
    public class WebsiteLinksController : BearerControllerBase
    {
        /// <summary>
        /// Request set by Post and read by every action method; it must be assigned before they
        /// run.
        /// </summary>
        WebsiteLinksRequest req = null;
        public WebsiteLinksController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            env20251029 = env;
            wlinkBLL = new WebsiteLinksBLL(_dataHelper);
            uiBLL = new UserInfoBLL(_dataHelper);
        }
        WebsiteLinksBLL wlinkBLL = null;
        UserInfoBLL uiBLL = null;
        /// <summary>
        /// Serialized response for the current request, returned by Post.
        /// </summary>
        string mJsonString = string.Empty;
        private readonly IWebHostEnvironment env20251029;

        [HttpPost]
        public string Post([FromBody] WebsiteLinksRequest req)
        {
            this.req = req;
            // Branches are tested in order against ResourceLookup strings; the last one routes to
            // Move.
            if (req.Act == ResourceLookup.agl(968290590))
            {
                GetList();
            }
            else if (req.Act == ResourceLookup.agl(968290554))
            {
                Add();
            }
            else if (req.Act == ResourceLookup.agl(968290500))
            {
                Change();
            }
            else if (req.Act == ResourceLookup.agl(968288698))
            {
                Del();
            }
            else if (req.Act == ResourceLookup.agl(968288644))
            {
                UpdateSort();
            }
            else if (req.Act == ResourceLookup.agl(968281946))
            {
                Move();
            }
            return mJsonString;
        }

        /// <summary>
        /// Moves a website to another category: req.Id is the website and req.category_id the
        /// target, and both must be positive.
        /// </summary>
        private void Move()
        {
            JsonBaseResponse r = new JsonBaseResponse();
            r.Status = ApiStatusCode.Status_Err;
            string message = "未知错误，可能是参数错误";
            r.Message = message;

            //整体是否继续执行
            bool b = true;

            JsonBaseResponse moveResult = null;

            //执行用的用户信息实体
            UserInfoModel ump = null;

            string token64 = BearerToken ?? string.Empty;

            // Input is checked before the token, so for example Id 5 with category_id 0 is
            // rejected with the parameter error without calling ValidateToken.
            if (req == null || req.Id <= 0 || req.category_id <= 0)
            {
                b = false;
                message = "参数不完整或网站ID错误";
            }

            string status1 = string.Empty, message2 = string.Empty;
            bool isAdmin = false;
            if (b)
            {
                ump = uiBLL.ValidateToken(-1, token64, out isAdmin, out status1, out message2);
                // A null user or a non-blank message fails validation; a blank status or message
                // falls back to Status_Token_Err and a generic login error.
                if (ump == null || !string.IsNullOrWhiteSpace(message2))
                {
                    b = false;
                    r.Status = string.IsNullOrWhiteSpace(status1) ? ApiStatusCode.Status_Token_Err : status1;
                    message = string.IsNullOrWhiteSpace(message2) ? "登陆身份验证错误" : message2;
                }
            }

            if (b)
            {
                try
                {
                    moveResult = wlinkBLL.Move(req, Convert.ToInt32(ump.ui_id));
                    // Any status other than Status_Success from the BLL is passed to the client
                    // along with its message.
                    if (moveResult.Status != ApiStatusCode.Status_Success)
                    {
                        b = false;
                        r.Status = moveResult.Status;
                        message = moveResult.Message;
                    }
                    // IsAdmin is set on the local response whether or not the move succeeded,
                    // since r is kept rather than replaced by moveResult.
                    r.IsAdmin = isAdmin ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528);
                }
                catch (Exception innerExp)
                {
                    b = false;
                    // The logger is resolved from the request's service provider only when an
                    // exception occurs, and it records the website id, target category id and user
                    // id.
                    HttpContext.RequestServices.GetRequiredService<ILogger<WebsiteLinksController>>().LogError(innerExp, "移动网站时发生错误, website_id: {websiteId}, target_category_id: {targetCategoryId}, user_id: {userId}", req.Id, req.category_id, ump.ui_id);
                    r.Status = "288";
                    message = "移动网站时发生错误";
                }
            }

            // Success keeps the BLL's own message, so the text shown to the client comes from
            // WebsiteLinksBLL.Move.
            if (b)
            {
                r.Status = ApiStatusCode.Status_Success;
                //保存成功消息
                message = moveResult.Message;
            }

            // Message is written last so it holds the default, validation, BLL or catch-block
            // text, whichever was set latest.
            r.Message = message;
            mJsonString = JsonConvert.SerializeObject(r);
        }

        /// <summary>
        /// Validates the token, then lets WebsiteLinksBLL.Insert build the whole response, which
        /// replaces r.
        /// </summary>
        public void Add()
        {
            JsonDetailResponse<WebsiteLinksModel> r = new JsonDetailResponse<WebsiteLinksModel>();
            bool isContinue = true;
            string message = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isContinue)
            {
                user = uiBLL.ValidateToken(-1, BearerToken, out isAdmin, out status, out message);
                // Success is judged only by the message being exactly empty; on failure the
                // validation status and message are returned and Insert is skipped.
                if (message == string.Empty)
                {
                    r.IsAdmin = isAdmin ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528);
                }
                else
                {
                    isContinue = false;
                    r.Status = status;
                    r.Message = message;
                }
            }

            if (isContinue)
            {
                r = wlinkBLL.Insert(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }
        /// <summary>
        /// Same flow as Add, deleting through WebsiteLinksBLL.Del with the request and the caller
        /// id.
        /// </summary>
        public void Del()
        {
            JsonBaseResponse r = new JsonBaseResponse();
            bool isContinue = true;
            string message = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isContinue)
            {
                user = uiBLL.ValidateToken(-1, BearerToken, out isAdmin, out status, out message);
                if (message == string.Empty)
                {
                    r.IsAdmin = isAdmin ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528);
                }
                else
                {
                    isContinue = false;
                    r.Status = status;
                    r.Message = message;
                }
            }

            if (isContinue)
            {
                r = wlinkBLL.Del(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }
        /// <summary>
        /// Same flow as Add, updating sort order through WebsiteLinksBLL.UpdateSort.
        /// </summary>
        public void UpdateSort()
        {
            JsonBaseResponse r = new JsonBaseResponse();
            bool isContinue = true;
            string message = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isContinue)
            {
                user = uiBLL.ValidateToken(-1, BearerToken, out isAdmin, out status, out message);
                if (message == string.Empty)
                {
                    r.IsAdmin = isAdmin ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528);
                }
                else
                {
                    isContinue = false;
                    r.Status = status;
                    r.Message = message;
                }
            }

            if (isContinue)
            {
                r = wlinkBLL.UpdateSort(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }
        /// <summary>
        /// Same flow as Add, editing a link through WebsiteLinksBLL.Change.
        /// </summary>
        public void Change()
        {
            JsonBaseResponse r = new JsonBaseResponse();
            bool isContinue = true;
            string message = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isContinue)
            {
                user = uiBLL.ValidateToken(-1, BearerToken, out isAdmin, out status, out message);
                if (message == string.Empty)
                {
                    r.IsAdmin = isAdmin ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528);
                }
                else
                {
                    isContinue = false;
                    r.Status = status;
                    r.Message = message;
                }
            }

            if (isContinue)
            {
                r = wlinkBLL.Change(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }

        public void GetList()
        {
        }
    }
}
