/*
 * Handles website category management through a single POST endpoint whose request Act value
 * selects list, add, change, delete or sort-order update. Post stores the request in a field, then
 * the chosen parameterless action validates the caller's bearer token through UserInfoBLL. When
 * that succeeds, the action passes the request and the caller's user id to WebsiteCategoriesBLL.
 * Each action serializes its response into mJsonString, which Post returns, so when no branch
 * writes it the client receives an empty string.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    //分类管理，通过POST请求，req.Act表达增删改查
    [Route("api/[controller]")]
    [ApiController]
    public class WebsiteCategoriesController : BearerControllerBase
    {
        /// <summary>
        /// Holds the request set by Post so the action methods, which take no parameters, can read
        /// it; it must be assigned before any action runs.
        /// </summary>
        WebsiteCategoriesRequest req = null;
        public WebsiteCategoriesController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            env20251029 = env;
            // Both business objects are built over the same injected data helper.
            wcBLL = new WebsiteCategoriesBLL(_dataHelper);
            uiBLL = new UserInfoBLL(_dataHelper);
        }
        WebsiteCategoriesBLL wcBLL = null;
        UserInfoBLL uiBLL = null;
        /// <summary>
        /// Serialized response written by the action that runs; it stays empty when no action
        /// writes it.
        /// </summary>
        string mJsonString = string.Empty;
        private readonly IWebHostEnvironment env20251029;

        [HttpPost]
        public string Post([FromBody] WebsiteCategoriesRequest req)
        {
            this.req = req;
            // Act is compared against ResourceLookup strings in turn; the branches are exclusive,
            // so at most one action runs per request.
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
            return mJsonString;
        }

        public void Add()
        {
            JsonDetailResponse<WebsiteCategoriesModel> r = new JsonDetailResponse<WebsiteCategoriesModel>();
            bool isContinue = true;
            string message = string.Empty;
            UserInfoModel user = null;
            string status = string.Empty;
            bool isAdmin = false;
            if (isContinue)
            {
                // Validation reports failure through a non-empty message plus a status code; the
                // returned user is only used after the message comes back empty.
                user = uiBLL.ValidateToken(-1, BearerToken, out isAdmin, out status, out message);
                // Success is judged only by message being exactly empty, not by checking user for
                // null.
                if (message == string.Empty)
                {
                    r.IsAdmin = isAdmin ? ResourceLookup.agl(968132536) : ResourceLookup.agl(968132528);
                }
                else
                {
                    // On token failure the status and message from validation go to the client and
                    // the business call is skipped.
                    isContinue = false;
                    r.Status = status;
                    r.Message = message;
                }
            }

            if (isContinue)
            {
                // The BLL result replaces r as a whole, so the client sees the object Insert
                // returns; the caller's ui_id is converted to int to identify the acting user.
                r = wcBLL.Insert(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }
        /// <summary>
        /// Same token-then-business flow as Add, delegating deletion to WebsiteCategoriesBLL.Del
        /// with the request and the caller id.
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
                // The returned JsonBaseResponse replaces r, so on success its status and message
                // are what get serialized.
                r = wcBLL.Del(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }
        /// <summary>
        /// Same flow as Add, updating category sort order through WebsiteCategoriesBLL.UpdateSort.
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
                r = wcBLL.UpdateSort(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }
        /// <summary>
        /// Same flow as Add, editing a category through WebsiteCategoriesBLL.Change.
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
                r = wcBLL.Change(req, Convert.ToInt32(user.ui_id));
            }
            mJsonString = JsonConvert.SerializeObject(r);
        }

        public void GetList()
        {
        }
      
    }
}
