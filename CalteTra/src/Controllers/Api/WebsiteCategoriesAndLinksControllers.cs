using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using Newtonsoft.Json.Linq;
using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using HtmlAgilityPack;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using System.Security.Cryptography;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// Category endpoint: a single POST whose Act field selects the operation. Every operation
    /// except GetList first validates the request's token and then acts for that token's user.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class WebsiteCategoriesController : BearerControllerBase
    {
        /// <summary>
        /// The serialized response is held in a field. ASP.NET Core creates a new controller per
        /// request, so this state is not shared between requests.
        /// </summary>
        private string res = "";
        private WebsiteCategoriesRequest request;
        private WebsiteCategoriesBLL mWebsiteCategoriesBLL;
        private UserInfoBLL mUserInfoBLL;
        private readonly IWebHostEnvironment _env;

        public WebsiteCategoriesController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mWebsiteCategoriesBLL = new WebsiteCategoriesBLL(_dataHelper);
            mUserInfoBLL = new UserInfoBLL(_dataHelper);
        }

        [HttpPost]
        public string Post([FromBody] WebsiteCategoriesRequest req)
        {
            this.request = req;
            req.Token = BearerToken; // the token comes as Authorization: Bearer (Token is not read from the body)

            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "Add")
            {
                Add();
            }
            else if (req.Act == "Change")
            {
                Change();
            }
            else if (req.Act == "Del")
            {
                Del();
            }
            else if (req.Act == "UpdateSort")
            {
                UpdateSort();
            }
            return res;
        }

        public void Add()
        {
            JsonDetailResponse<WebsiteCategoriesModel> response = new JsonDetailResponse<WebsiteCategoriesModel>();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                // The user id always comes from the token, not from the request body.
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                // Reached only when validation succeeded, so mUserInfoModel is set here.
                response = mWebsiteCategoriesBLL.Insert(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void Del()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                response = mWebsiteCategoriesBLL.Del(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void UpdateSort()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                response = mWebsiteCategoriesBLL.UpdateSort(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void Change()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                response = mWebsiteCategoriesBLL.Change(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void GetList()
        {
            JsonDataResponse<WebsiteCategoriesModel> response = new JsonDataResponse<WebsiteCategoriesModel>();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                // The token user's rows, as WebsiteManage GetData reads them.
                response.Data = mWebsiteCategoriesBLL.GetList(Convert.ToInt32(mUserInfoModel.ui_id));
                response.Status = ApiStatusCode.Status_Success;
                response.Message = "success";
            }

            res = JsonConvert.SerializeObject(response);
        }
    }

    /// <summary>
    /// Link endpoint with the same Act dispatch and token check as the category endpoint.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class WebsiteLinksController : BearerControllerBase
    {
        private string res = "";
        private WebsiteLinksRequest request;
        private WebsiteLinksBLL mWebsiteLinksBLL;
        private UserInfoBLL mUserInfoBLL;
        private readonly IWebHostEnvironment _env;

        public WebsiteLinksController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mWebsiteLinksBLL = new WebsiteLinksBLL(_dataHelper);
            mUserInfoBLL = new UserInfoBLL(_dataHelper);
        }

        /// <summary>
        /// As with categories, an unrecognised Act returns res unchanged.
        /// </summary>
        [HttpPost]
        public string Post([FromBody] WebsiteLinksRequest req)
        {
            this.request = req;
            req.Token = BearerToken; // the token comes as Authorization: Bearer (Token is not read from the body)

            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "Add")
            {
                Add();
            }
            else if (req.Act == "Change")
            {
                Change();
            }
            else if (req.Act == "Del")
            {
                Del();
            }
            else if (req.Act == "UpdateSort")
            {
                UpdateSort();
            }
            return res;
        }

        public void Add()
        {
            JsonDetailResponse<WebsiteLinksModel> response = new JsonDetailResponse<WebsiteLinksModel>();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                // The user id is taken from the validated token.
                response = mWebsiteLinksBLL.Insert(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void Del()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                response = mWebsiteLinksBLL.Del(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void UpdateSort()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                response = mWebsiteLinksBLL.UpdateSort(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void Change()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                response = mWebsiteLinksBLL.Change(request, Convert.ToInt32(mUserInfoModel.ui_id));
            }

            res = JsonConvert.SerializeObject(response);
        }

        public void GetList()
        {
            JsonDataResponse<WebsiteLinksModel> response = new JsonDataResponse<WebsiteLinksModel>();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                // The token user's rows, as WebsiteManage GetData reads them.
                response.Data = mWebsiteLinksBLL.GetList(Convert.ToInt32(mUserInfoModel.ui_id));
                response.Status = ApiStatusCode.Status_Success;
                response.Message = "success";
            }

            res = JsonConvert.SerializeObject(response);
        }
    }

#if WEBSITEMANAGE_REPEAT // repeat of WebsiteManageController (the fuller copy is WebsiteManageController.cs): kept out of the build
    /// <summary>
    /// Bulk endpoint. Act "GetData" exports the collection and Act "ImportData" merges a previously
    /// exported one.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class WebsiteManageController : ControllerBase
    {
        private string res = "";
        private WebsiteRecordReqeust request;
        private WebsiteCategoriesBLL mWebsiteCategoriesBLL;
        private JobsBLL mJobsBLL;
        private WebsiteLinksBLL mWebsiteLinksBLL;
        private UserInfoBLL mUserInfoBLL;
        private readonly IWebHostEnvironment _env;

        public WebsiteManageController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mWebsiteCategoriesBLL = new WebsiteCategoriesBLL(_dataHelper);
            mJobsBLL = new JobsBLL(_dataHelper);
            mWebsiteLinksBLL = new WebsiteLinksBLL(_dataHelper);
            mUserInfoBLL = new UserInfoBLL(_dataHelper);
        }

        [HttpPost]
        public string Post([FromBody] WebsiteRecordReqeust req)
        {
            this.request = req;

            if (req.Act == "GetData")
            {
                GetData();
            }
            else if (req.Act == "ImportData")
            {
                ImportData();
            }
            return res;
        }

        /// <summary>
        /// Writes the status and message into the given response and serializes it into res, so a
        /// caller only needs to return afterwards.
        /// </summary>
        private void SetErrorAndReturn(JsonBaseResponse response, string status, string message)
        {
            response.Status = status;
            response.Message = message;
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Returns the id of the user's job with this name, creating the job if none matches.
        /// Returns 0 when the insert does not report success; callers treat 0 as "skip this job".
        /// </summary>
        private int GetOrInsertJob(string jobName, int uiId, List<JobsModel> existingJobs)
        {
            // The lookup runs against the list loaded once at the start of the import, not a fresh
            // query per job.
            List<JobsModel> existsJobs = mJobsBLL.CheckJobExist(jobName, uiId, existingJobs);
            if (existsJobs.Count > 0)
            {
                return existsJobs[0].j_id;
            }
            else
            {
                JobsRequest job = new JobsRequest { name = jobName };
                var jobResponse = mJobsBLL.Insert(job, uiId);
                if (jobResponse.Status == ApiStatusCode.Status_Success)
                {
                    return jobResponse.obj.j_id;
                }
                return 0;
            }
        }

        /// <summary>
        /// Finds or creates one category under jobId, then adds its links. A jobId of 0 makes it a
        /// top-level category, which is the same value GetData filters on when exporting. Existing
        /// categories and links are reused, so importing the same file twice adds nothing new.
        /// </summary>
        private void ProcessWebsiteCategory(WebSiteTypeJson categoryJson, int jobId, int uiId, List<WebsiteCategoriesModel> existingCategories, List<WebsiteLinksModel> existingLinks)
        {
            // A null entry or a blank title is ignored rather than failing the whole import.
            if (categoryJson == null || string.IsNullOrWhiteSpace(categoryJson.Title))
            {
                return;
            }

            int wcId = 0;
            // An existing category is matched by title, job and user against the preloaded list.
            // When one matches, its id is reused and its other fields are left as they are.
            List<WebsiteCategoriesModel> existsCategories = mWebsiteCategoriesBLL.CheckCatExist(categoryJson.Title, jobId, uiId, existingCategories);
            if (existsCategories.Count > 0)
            {
                wcId = Convert.ToInt32(existsCategories[0].wc_id);
            }
            else
            {
                WebsiteCategoriesRequest catReq = new WebsiteCategoriesRequest
                {
                    job_id = jobId.ToString(),
                    user_id = uiId.ToString(),
                    title = categoryJson.Title,
                    is_top_menu = "0",
                    sub_title = ""
                };

                var response = mWebsiteCategoriesBLL.Insert(catReq, uiId);
                if (response.Status == ApiStatusCode.Status_Success)
                {
                    wcId = Convert.ToInt32(response.obj.wc_id);
                }
                else
                {
                    // If the category cannot be inserted, its links are dropped too, because there
                    // is no category id to attach them to.
                    return;
                }
            }

            if (categoryJson.UrlArr != null && categoryJson.UrlArr.Count > 0)
            {
                foreach (var item in categoryJson.UrlArr)
                {
                    // Links are de-duplicated by name within this category only. The same name
                    // under a different category is still inserted.
                    List<WebsiteLinksModel> existsLinks = mWebsiteLinksBLL.CheckWebExist(item.Name, wcId, uiId, existingLinks);
                    if (existsLinks.Count == 0)
                    {
                        WebsiteLinksRequest linkReq = new WebsiteLinksRequest
                        {
                            category_id = wcId,
                            user_id = uiId.ToString(),
                            name = item.Name,
                            url = item.Url,
                            icon = "",
                            descr = item.Descr == null ? "" : item.Descr
                        };
                        // The insert result is not checked, so a failed link does not stop the
                        // remaining links or the import.
                        mWebsiteLinksBLL.Insert(linkReq, uiId);
                    }
                }
            }
        }

        /// <summary>
        /// Imports a JSON collection in the shape GetData produces. It adds only the jobs,
        /// categories and links that do not already exist for the token's user. It reports success
        /// once parsing has passed, whatever the individual inserts returned.
        /// </summary>
        public void ImportData()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            // An empty msg means the token is valid. Otherwise the validator's own status and
            // message are returned unchanged.
            mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
            if (msg == "")
            {
                response.IsAdmin = isAdmin ? "1" : "0";
            }
            else
            {
                response.Status = status;
                response.Message = msg;
                SetErrorAndReturn(response, status, msg);
                return;
            }

            // Rejects a missing or whitespace-only payload before any parsing.
            if (string.IsNullOrWhiteSpace(request.JsonStr))
            {
                SetErrorAndReturn(response, ApiStatusCode.Status_Err, "未填写JSON信息或提交的数据为空");
                return;
            }

            WebSiteRecordJson webSiteRecord = null;
            try
            {
                webSiteRecord = JsonConvert.DeserializeObject<WebSiteRecordJson>(request.JsonStr);

                // The literal JSON "null" deserializes to null without throwing. Both top-level
                // arrays must be present, even if they are empty.
                if (webSiteRecord == null || webSiteRecord.JobTypeDataArr == null || webSiteRecord.TypeDataArr == null)
                {
                    SetErrorAndReturn(response, ApiStatusCode.Status_Err, "导入失败：JSON 数据缺少必要的结构节点 (JobTypeDataArr 或 TypeDataArr)");
                    return;
                }
            }
            catch (JsonReaderException)
            {
                SetErrorAndReturn(response, ApiStatusCode.Status_Err, "导入失败：JSON 语法错误。");
                return;
            }
            catch (Exception)
            {
                SetErrorAndReturn(response, ApiStatusCode.Status_Err, "导入失败：JSON 数据解析异常。");
                return;
            }
            
            int uiId = Convert.ToInt32(mUserInfoModel.ui_id);
            
            // Existing data is read once, before the loops, and handed to every existence check.
            List<JobsModel> allExistingJobs = mJobsBLL.GetList(uiId);
            List<WebsiteCategoriesModel> allExistingCategories = mWebsiteCategoriesBLL.GetList(uiId);
            List<WebsiteLinksModel> allExistingLinks = mWebsiteLinksBLL.GetList(uiId);

            // Top-level categories (job id 0) are imported before the job-grouped ones.
            foreach (WebSiteTypeJson topCategory in webSiteRecord.TypeDataArr)
            {
                ProcessWebsiteCategory(topCategory, 0, uiId, allExistingCategories, allExistingLinks);
            }

            foreach (JobTypeDataJson jobItem in webSiteRecord.JobTypeDataArr)
            {
                int jobId = GetOrInsertJob(jobItem.Job, uiId, allExistingJobs);

                // A job whose lookup and insert both failed returns 0, and its categories are
                // skipped.
                if (jobId > 0)
                {
                    foreach (WebSiteTypeJson category in jobItem.TypeDataArr)
                    {
                        ProcessWebsiteCategory(category, jobId, uiId, allExistingCategories, allExistingLinks);
                    }
                }
            }
            
            response.Status = ApiStatusCode.Status_Success;
            response.Message = "success";
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Exports the token user's whole collection. TypeDataArr holds the categories with job id
        /// "0". JobTypeDataArr holds one entry per job with its categories. Categories are ordered
        /// by wc_index and links by wl_index.
        /// </summary>
        public void GetData()
        {
            JsonDetailResponse<WebSiteRecordJson> response = new JsonDetailResponse<WebSiteRecordJson>();
            bool flag = true;
            string msg = "";
            string status = "";
            UserInfoModel mUserInfoModel = null;
            bool isAdmin = false;

            if (flag)
            {
                mUserInfoModel = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = status;
                    response.Message = msg;
                }
            }

            if (flag)
            {
                WebSiteRecordJson mWebSiteRecordJson = new WebSiteRecordJson();
                List<WebSiteTypeJson> mWebSiteTypeList = new List<WebSiteTypeJson>();
                List<JobTypeDataJson> mJobTypeDataList = new List<JobTypeDataJson>();

                // The three lists are each read once, and all grouping is done in memory.
                int uiId = Convert.ToInt32(mUserInfoModel.ui_id);
                
                List<JobsModel> jobsModelList = mJobsBLL.GetList(uiId);
                List<WebsiteCategoriesModel> websiteCategoriesModelList = mWebsiteCategoriesBLL.GetList(uiId);
                List<WebsiteLinksModel> websiteLinksModelList = mWebsiteLinksBLL.GetList(uiId);
                
                // wc_job_id is compared as a string, so only the exact value "0" counts as
                // top-level.
                List<WebsiteCategoriesModel> mainCategoriesModel = websiteCategoriesModelList
                    .Where(p => p.wc_job_id == "0")
                    .OrderBy(p => p.wc_index)
                    .ToList();

                for (int i = 0; i < mainCategoriesModel.Count; i++)
                {
                    WebsiteCategoriesModel mWebsiteCategoriesModel = mainCategoriesModel[i];
                    
                    List<WebsiteLinksModel> websiteModelList = websiteLinksModelList
                        .Where(p => p.wl_category_id == mWebsiteCategoriesModel.wc_id)
                        .OrderBy(q => q.wl_index)
                        .ToList();
                    
                    WebSiteTypeJson mWebSiteTypeJson = new WebSiteTypeJson();
                    mWebSiteTypeJson.Id = mWebsiteCategoriesModel.wc_id;
                    mWebSiteTypeJson.SubTitle = mWebsiteCategoriesModel.wc_sub_title;
                    mWebSiteTypeJson.Title = mWebsiteCategoriesModel.wc_title;
                    // Only the stored value "1" maps to true. Any other value exports as false.
                    mWebSiteTypeJson.TopMenu = mWebsiteCategoriesModel.wc_is_top_menu == "1" ? true : false;
                    
                    // A category with no links still exports, with an empty UrlArr rather than
                    // null.
                    List<WebsiteJson> mWebsiteList = new List<WebsiteJson>();
                    if (websiteModelList.Count > 0)
                    {
                        mWebsiteList = websiteModelList.Select(p => new WebsiteJson
                        {
                            Id = p.wl_id,
                            Icon = p.wl_icon,
                            Name = p.wl_name,
                            Url = p.wl_url,
                            CatId = p.wl_category_id,
                            Index = p.wl_index.ToString(),
                            Descr = p.wl_descr
                        }).ToList();
                    }

                    mWebSiteTypeJson.UrlArr = mWebsiteList;
                    mWebSiteTypeList.Add(mWebSiteTypeJson);
                }

                for (int j = 0; j < jobsModelList.Count; j++)
                {
                    JobsModel mJobsModel = jobsModelList[j];
                    
                    // Categories are matched to the job by comparing wc_job_id with the job id
                    // rendered as a string, e.g. 12 becomes "12".
                    List<WebsiteCategoriesModel> websiteCategoriesModel2 = websiteCategoriesModelList
                        .Where(p => p.wc_job_id == mJobsModel.j_id.ToString())
                        .OrderBy(q => q.wc_index)
                        .ToList();
                    
                    mJobTypeDataList.Add(new JobTypeDataJson
                    {
                        Id = mJobsModel.j_id.ToString(),
                        Job = mJobsModel.j_name,
                        TypeDataArr = websiteCategoriesModel2.OrderBy(pz => pz.wc_index)
                        .Select(p => new WebSiteTypeJson
                        {
                            Id = p.wc_id,
                            SubTitle = p.wc_sub_title,
                            Title = p.wc_title,
                            TopMenu = p.wc_is_top_menu == "1" ? true : false,
                            UrlArr = websiteLinksModelList
                            .OrderBy(pz => pz.wl_index)
                            .Where(k => k.wl_category_id == p.wc_id)
                            .OrderBy(k => k.wl_index)
                            .Select(k => new WebsiteJson
                            {
                                Id = k.wl_id,
                                Icon = k.wl_icon,
                                Name = k.wl_name,
                                Index = k.wl_index.ToString(),
                                Descr = k.wl_descr,
                                CatId = k.wl_category_id,
                                Url = k.wl_url
                            }).ToList()
                        }).ToList()
                    });
                }

                mWebSiteRecordJson.TypeDataArr = mWebSiteTypeList;
                mWebSiteRecordJson.JobTypeDataArr = mJobTypeDataList;
                response.obj = mWebSiteRecordJson;
                response.Message = "success";
                response.Status = ApiStatusCode.Status_Success;
            }

            res = JsonConvert.SerializeObject(response);
        }
    }
#endif
}
