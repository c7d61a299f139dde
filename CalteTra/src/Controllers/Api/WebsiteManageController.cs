/*
 * Serves a single POST endpoint through which a bearer-token user exports and imports their own
 * website-link data: categories of links, either ungrouped or grouped under named jobs. Post
 * stores the request in a field and dispatches on its Act string to Save, GetData or ImportData.
 * Each handler checks the token and writes a serialized JSON response into a shared return field,
 * which Post then returns. GetData exports every ungrouped category and every job with its
 * categories and links, and Save exports one job's categories marked as partial. ImportData parses
 * a document of the same shape, rejects partial or dynamic-tagged data, and creates the jobs,
 * categories and links that the existence checks do not find among the user's records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.DAL;
namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// The route template resolves to api/WebsiteManage, and every operation arrives through the
    /// one POST action below, told apart by the Act field.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class WebsiteManageController : BearerControllerBase
    {
        /// <summary>
        /// Holds the current request; Post sets it before any handler runs, and the handlers read
        /// Id and JsonStr from it instead of taking parameters.
        /// </summary>
        private WebsiteRecordReqeust m_req;
        private WebsiteCategoriesBLL m_bllCat;
        private JobsBLL m_bllJob;
        private WebsiteLinksBLL m_bllWeb;
        private UserInfoBLL m_bllUser;
        /// <summary>
        /// Holds the serialized response; each handler path ends by assigning it, and Post returns
        /// whatever it holds.
        /// </summary>
        private string m_strReturn = string.Empty;
        private readonly IWebHostEnvironment _webHostEnvironment;
        /// <summary>
        /// All four business objects are built over the same injected data helper instance.
        /// </summary>
        public WebsiteManageController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _webHostEnvironment = env;
            m_bllCat = new WebsiteCategoriesBLL(_dataHelper);
            m_bllJob = new JobsBLL(_dataHelper);
            m_bllWeb = new WebsiteLinksBLL(_dataHelper);
            m_bllUser = new UserInfoBLL(_dataHelper);
        }

        [HttpPost]
        public string Post([FromBody] WebsiteRecordReqeust req)
        {
            // m_strReturn is cleared before dispatch so that no earlier value can be returned.
            m_req = req;
            m_strReturn = string.Empty;
            // Act is compared with enum member names via nameof, so the client must send the exact
            // name, such as "GetData"; a null body or any other value falls through to the
            // Status_Err response.
            if (req != null && req.Act == nameof(WebsiteRecordAct.Save))
            {
                Save();
            }
            else if (req != null && req.Act == nameof(WebsiteRecordAct.GetData))
            {
                GetData();
            }
            else if (req != null && req.Act == nameof(WebsiteRecordAct.ImportData))
            {
                ImportData();
            }
            else
            {
                JsonBaseResponse obj = new JsonBaseResponse();
                obj.Status = ApiStatusCode.Status_Err;
                obj.Message = "未知API请求";
                m_strReturn = JsonConvert.SerializeObject(obj);
            }
            return m_strReturn;
        }

        #region Private methods
        /// <summary>
        /// Sets status and message on the given response and serializes it into m_strReturn;
        /// callers return right after, so this becomes the final response.
        /// </summary>
        private void SetJsonResult(JsonBaseResponse v, string strStatus, string strMessage)
        {
            v.Status = strStatus;
            v.Message = strMessage;
            m_strReturn = JsonConvert.SerializeObject(v);
        }

        /// <summary>
        /// Returns the id of the first job the check finds for this name and user, otherwise
        /// inserts a new job and returns its id; 0 means the insert failed, and ImportData then
        /// skips that job's categories.
        /// </summary>
        private int CreateOrGetJob(string strJobName, int nUserId, List<JobsModel> _lstJobs)
        {
            List<JobsModel> lstEx = m_bllJob.CheckJobExist(strJobName, nUserId, _lstJobs);
            if (lstEx.Count > 0)
                return lstEx[0].j_id;

            JobsRequest mJob = new JobsRequest { name = strJobName };
            JsonDetailResponse<JobsModel> _objJob = m_bllJob.Insert(mJob, nUserId);
            if (_objJob.Status == ApiStatusCode.Status_Success)
                return _objJob.obj.j_id;
            return 0;
        }

        /// <summary>
        /// Imports one category and its links under job nJobId, where 0 means ungrouped; a null
        /// item or blank title is skipped, an existing category matched by title, job and user is
        /// reused, and a failed category insert drops all of its links.
        /// </summary>
        private void ImportGroupTypeData(WebSiteTypeJson item, int nJobId, int nUserId, List<WebsiteCategoriesModel> _lstCats, List<WebsiteLinksModel> _lstLinks)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Title))
                return;

            int nCatId = 0;
            List<WebsiteCategoriesModel> lstEx = m_bllCat.CheckCatExist(item.Title, nJobId, nUserId, _lstCats);
            if (lstEx.Count > 0)
            {
                nCatId = Convert.ToInt32(lstEx[0].wc_id);
            }
            else
            {
                WebsiteCategoriesRequest mCat = new WebsiteCategoriesRequest
                {
                    job_id = nJobId.ToString(),
                    user_id = nUserId.ToString(),
                    title = item.Title,
                    is_top_menu = ConstDefine.const_Integer_0,
                    sub_title = string.Empty
                };
                JsonDetailResponse<WebsiteCategoriesModel> _objCat = m_bllCat.Insert(mCat, nUserId);
                if (_objCat.Status == ApiStatusCode.Status_Success)
                {
                    nCatId = Convert.ToInt32(_objCat.obj.wc_id);
                }
                else
                {
                    return;
                }
            }

            // The category has already been found or created at this point, so an entry with no
            // links still leaves an empty category behind.
            if (item.UrlArr == null || item.UrlArr.Count == 0)
                return;

            foreach (WebsiteJson wurl in item.UrlArr)
            {
                // Links are matched by name within the category; a name the check finds is neither
                // inserted again nor updated, so its stored URL and other fields are kept.
                List<WebsiteLinksModel> lstWeb = m_bllWeb.CheckWebExist(wurl.Name, nCatId, nUserId, _lstLinks);
                if (lstWeb.Count == 0)
                {
                    WebsiteLinksRequest mWeb = new WebsiteLinksRequest
                    {
                        category_id = nCatId,
                        user_id = nUserId.ToString(),
                        name = wurl.Name,
                        url = wurl.Url,
                        icon = string.Empty,
                        descr = wurl.Descr == null ? string.Empty : wurl.Descr,
                        account = wurl.Account == null ? string.Empty : wurl.Account,
                        password_hint = wurl.PasswordHint == null ? string.Empty : wurl.PasswordHint
                    };
                    // The insert result is discarded, so one failed link does not stop the
                    // remaining links.
                    _ = m_bllWeb.Insert(mWeb, nUserId);
                }
            }
        }

        /// <summary>
        /// Validates the token, parses JsonStr, rejects dynamic data, then imports ungrouped
        /// categories before job-bound ones, writing exactly one response.
        /// </summary>
        public void ImportData()
        {
            JsonBaseResponse obj = new JsonBaseResponse();
            // 验证令牌
            string strMessage = string.Empty;
            string strResult = string.Empty;
            UserInfoModel _userInfo = m_bllUser.ValidateToken(-1, BearerToken, out bool isAdmin, out strResult, out strMessage);
            // An empty message from ValidateToken means the token was accepted; otherwise its
            // result code and message become the response.
            if (strMessage == string.Empty)
            {
                obj.IsAdmin = isAdmin ? ConstDefine.const_Integer_1 : ConstDefine.const_Integer_0;
            }
            else
            {
                obj.Status = strResult;
                obj.Message = strMessage;
                SetJsonResult(obj, strResult, strMessage);
                return;
            }

            // JsonStr carries the whole import document as a string inside the request.
            if (String.IsNullOrWhiteSpace(m_req.JsonStr))
            {
                SetJsonResult(obj, ApiStatusCode.Status_Err, "未传入导入数据");
                return;
            }

            WebSiteRecordJson mRecordDataJson = null;
            try
            {
                mRecordDataJson = JsonConvert.DeserializeObject<WebSiteRecordJson>(m_req.JsonStr);
                // Both arrays must be present, though they may be empty: a document whose two
                // arrays are present but empty passes this check and imports nothing.
                if (mRecordDataJson == null || mRecordDataJson.JobTypeDataArr == null || mRecordDataJson.TypeDataArr == null)
                {
                    SetJsonResult(obj, ApiStatusCode.Status_Err, "传入数据结构不符合规范，请赋值模板中的JSON数据");
                    return;
                }
            }
            catch (JsonReaderException)
            {
                SetJsonResult(obj, ApiStatusCode.Status_Err, "传入数据不是有效的JSON格式");
                return;
            }
            catch (Exception)
            {
                SetJsonResult(obj, ApiStatusCode.Status_Err, "请检查传入数据是否符合模板定义");
                return;
            }

            // 禁止导入动态数据
            bool blnPartial = mRecordDataJson.IsPartial.GetValueOrDefault();
            // Dynamic data is recognised by tags: CardBind on any job, or AmountInputCalculator on
            // any top-level category.
            bool tagBind = mRecordDataJson.JobTypeDataArr.Any(a => a.Tag == WebsiteTags.CardBind);
            bool inputCalc = mRecordDataJson.TypeDataArr.Any(a => a.Tag == WebsiteTags.AmountInputCalculator);
            // Only evaluated when no job itself carries the CardBind tag, because that case
            // already rejects the import; it finds the calculator tag on a job's own categories.
            bool tagCalc = !tagBind && mRecordDataJson.JobTypeDataArr.Any(a => a.TypeDataArr.Any(t => t.Tag == WebsiteTags.AmountInputCalculator));
            if (blnPartial || tagBind || inputCalc || tagCalc)
            {
                SetJsonResult(obj, ApiStatusCode.Status_Err, "无法导入动态数据，请删除动态数据");
                return;
            }

            // 逐条导入数据
            int nUserId = Convert.ToInt32(_userInfo.ui_id);
            // The user's existing jobs, categories and links are loaded once, before any insert,
            // and the same lists are handed to every existence check below.
            List<JobsModel> _lstJobs = m_bllJob.GetList(nUserId);
            List<WebsiteCategoriesModel> _lstCats = m_bllCat.GetList(nUserId);
            List<WebsiteLinksModel> _lstLinks = m_bllWeb.GetList(nUserId);

            foreach (WebSiteTypeJson item in mRecordDataJson.TypeDataArr)
            {
                // Ungrouped categories are passed job id 0, which is stored as "0", the same value
                // GetData filters on for the ungrouped list.
                ImportGroupTypeData(item, 0, nUserId, _lstCats, _lstLinks);
            }

            foreach (JobTypeDataJson item in mRecordDataJson.JobTypeDataArr)
            {
                int nCurrentJobId = CreateOrGetJob(item.Job, nUserId, _lstJobs);
                // A job whose lookup and insert both failed returns 0, and its categories are
                // skipped entirely.
                if (nCurrentJobId > 0)
                {
                    foreach (WebSiteTypeJson subItem in item.TypeDataArr)
                    {
                        ImportGroupTypeData(subItem, nCurrentJobId, nUserId, _lstCats, _lstLinks);
                    }
                }
            }

            // Success is reported once both loops finish; results of individual category and link
            // inserts are not collected into the response.
            obj.Status = ApiStatusCode.Status_Success;
            obj.Message = "操作成功";
            m_strReturn = JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Exports one job's categories for editing. An Id below 0 is refused before any token
        /// check, 0 selects the ungrouped categories, and a positive Id must name a job owned by
        /// the caller.
        /// </summary>
        private void Save()
        {
            JsonDetailResponse<WebSiteRecordJson> obj = new JsonDetailResponse<WebSiteRecordJson>();
            obj.Status = ApiStatusCode.Status_Err;
            obj.Message = "未知请求";

            bool blnOnekrun = true;
            string message = obj.Message;
            int nId = m_req.Id;
            UserInfoModel _userInfo = null;
            if (nId < 0)
            {
                blnOnekrun = false;
                message = "请先登录网站再提交记录";
            }

            if (blnOnekrun)
            {
                // 验证令牌
                _userInfo = m_bllUser.ValidateToken(-1, BearerToken, out bool isAdmin, out string strResult, out string strMessage);
                // A null user is treated as a failed validation even without a message, falling
                // back to Status_Token_Err and a default re-login message.
                if (!string.IsNullOrEmpty(strMessage) || _userInfo == null)
                {
                    blnOnekrun = false;
                    obj.Status = string.IsNullOrEmpty(strResult) ? ApiStatusCode.Status_Token_Err : strResult;
                    message = string.IsNullOrEmpty(strMessage) ? "访问操作被拒绝，请重新登录" : strMessage;
                }
                else
                {
                    obj.IsAdmin = isAdmin ? ConstDefine.const_Integer_1 : ConstDefine.const_Integer_0;
                    if (nId > 0)
                    {
                        JobsModel mJob = m_bllJob.GetModel(nId);
                        // For example, job 7 stored with j_user_id 3 but requested by user 5
                        // yields Status_NoPermission, and nothing is loaded.
                        if (mJob == null || mJob.j_user_id != Convert.ToInt32(_userInfo.ui_id))
                        {
                            blnOnekrun = false;
                            obj.Status = ApiStatusCode.Status_NoPermission;
                            message = "没有权限操作查询对应的记录";
                        }
                    }
                }
            }

            WebSiteRecordJson mContent = null;
            if (blnOnekrun)
            {
                // 开始获取
                int nUserId = Convert.ToInt32(_userInfo.ui_id);
                List<JobsModel> _lstJobs = m_bllJob.GetList(nUserId);
                // Categories and links are limited to nId, while the job list covers all of the
                // user's jobs but carries only id and name, with no categories.
                List<WebsiteCategoriesModel> _lstCatsEx = m_bllCat.GetList(nUserId, nId);
                List<WebsiteLinksModel> _lstLinksEx = m_bllWeb.GetListByJob(nUserId, nId);

                // IsPartial = true marks this result so ImportData rejects it, and LoadedJobId
                // echoes the requested id as a string.
                mContent = new WebSiteRecordJson
                {
                    IsPartial = true,
                    LoadedJobId = nId.ToString(),
                    TypeDataArr = TransformDataCat(_lstCatsEx, _lstLinksEx),
                    JobTypeDataArr = _lstJobs.Select(a => new JobTypeDataJson { Id = a.j_id.ToString(), Job = a.j_name }).ToList()
                };
            }

            // 返回结果
            if (blnOnekrun)
            {
                obj.obj = mContent;
                obj.Status = ApiStatusCode.Status_Success;
                message = "操作成功";
            }

            obj.Message = message;
            m_strReturn = JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Builds the nested category-to-links shape. Links are grouped by category id once through
        /// a lookup, and a category with no links gets an empty UrlArr because a lookup returns an
        /// empty sequence for a missing key. Categories keep their input order.
        /// </summary>
        private List<WebSiteTypeJson> TransformDataCat(List<WebsiteCategoriesModel> lstCat, List<WebsiteLinksModel> _lstLinks)
        {
            var linksByCat = _lstLinks.ToLookup(l => l.wl_category_id);
            return lstCat.Select(c =>
            {
                var urlArr = linksByCat[c.wc_id].Select(l => new WebsiteJson
                {
                    Name = l.wl_name,
                    Url = l.wl_url,
                    Account = l.wl_account,
                    PasswordHint = l.wl_password_hint,
                    Descr = l.wl_descr,
                }).ToList();

                return new WebSiteTypeJson
                {
                    Title = c.wc_title,
                    SubTitle = c.wc_sub_title,
                    Id = c.wc_id,
                    TopMenu = c.wc_is_top_menu == ConstDefine.const_Integer_1 ? true : false,
                    UrlArr = urlArr
                };
            }).ToList();
        }

        /// <summary>
        /// Exports the whole data set: ungrouped categories in TypeDataArr and every job with its
        /// categories in JobTypeDataArr. The result has no IsPartial value, so an unmodified export
        /// passes ImportData's partial check.
        /// </summary>
        public void GetData()
        {
            // 检查令牌
            JsonDetailResponse<WebSiteRecordJson> obj = new JsonDetailResponse<WebSiteRecordJson>();
            bool blnOnekrun = true;
            string message = string.Empty;
            UserInfoModel _userInfo = null;
            if (blnOnekrun)
            {
                // message receives the validator's message directly; an empty string means the
                // token was accepted.
                _userInfo = m_bllUser.ValidateToken(-1, BearerToken, out bool isAdmin, out string strResult, out message);
                if (message == string.Empty)
                {
                    obj.IsAdmin = isAdmin ? ConstDefine.const_Integer_1 : ConstDefine.const_Integer_0;
                }
                else
                {
                    blnOnekrun = false;
                    obj.Status = strResult;
                    obj.Message = message;
                }
            }

            WebSiteRecordJson mContent = null;
            if (blnOnekrun)
            {
                mContent = new WebSiteRecordJson();
                List<WebSiteTypeJson> lstTypeDataArr = new List<WebSiteTypeJson>();
                List<JobTypeDataJson> lstJobTypeDataArr = new List<JobTypeDataJson>();
                int nUserId = Convert.ToInt32(_userInfo.ui_id);
                List<JobsModel> _lstJobs = m_bllJob.GetList(nUserId);
                List<WebsiteCategoriesModel> _lstCats = m_bllCat.GetList(nUserId);
                List<WebsiteLinksModel> _lstLinks = m_bllWeb.GetList(nUserId);

                // Categories with job id 0 form the ungrouped list, ordered by id. Their links
                // are ordered by wl_id.
                var defaultCategories = _lstCats.Where(a => a.wc_job_id == "0").ToList();
                defaultCategories = defaultCategories.OrderBy(a => a.wc_id).ToList();
                for (int cc = 0; cc < defaultCategories.Count; cc++)
                {
                    var item = defaultCategories[cc];
                    var itemLinks = _lstLinks.Where(a => a.wl_category_id == item.wc_id).ToList();
                    itemLinks = itemLinks.OrderBy(a => a.wl_id).ToList();
                    var typeData = new WebSiteTypeJson();
                    typeData.Id = item.wc_id;
                    typeData.SubTitle = item.wc_sub_title;
                    typeData.Title = item.wc_title;
                    typeData.TopMenu = item.wc_is_top_menu == ConstDefine.const_Integer_1 ? true : false;
                    List<WebsiteJson> urlArr = new List<WebsiteJson>();
                    // Without matching links, urlArr stays the empty list created above rather
                    // than null.
                    if (itemLinks.Count > 0)
                    { 
                        urlArr = itemLinks.Select(a => new WebsiteJson
                        {
                            Account = a.wl_account,
                            Descr = a.wl_descr,
                            Name = a.wl_name,
                            PasswordHint = a.wl_password_hint,
                            Url = a.wl_url
                        }).ToList();
                    }
                    typeData.UrlArr = urlArr;
                    lstTypeDataArr.Add(typeData);
                }

                for (int cj = 0; cj < _lstJobs.Count; cj++)
                {
                    var itemJob = _lstJobs[cj];
                    // The job id is converted to a string to match wc_job_id; categories of jobs
                    // not in the user's job list are not exported.
                    List<WebsiteCategoriesModel> lstCats = _lstCats.Where(a => a.wc_job_id == itemJob.j_id.ToString()).ToList();
                    lstCats = lstCats.OrderBy(a => a.wc_id).ToList();
                    // This is the same list object as lstJobTypeDataArr, so the Add below fills
                    // the array returned in JobTypeDataArr.
                    List<JobTypeDataJson> _lstTypeDataArr = lstJobTypeDataArr;
                    JobTypeDataJson _mTypeData = new JobTypeDataJson
                    {
                        Id = itemJob.j_id.ToString(),
                        Job = itemJob.j_name,
                        TypeDataArr = lstCats.OrderBy(a => a.wc_id)
                            .Select(cat => new WebSiteTypeJson
                            {
                                Title = cat.wc_title,
                                SubTitle = cat.wc_sub_title,
                                Id = cat.wc_id,
                                TopMenu = cat.wc_is_top_menu == ConstDefine.const_Integer_1 ? true : false,
                                UrlArr = _lstLinks.Where(l => l.wl_category_id == cat.wc_id)
                                .Select(l => new WebsiteJson
                                {
                                    Name = l.wl_name,
                                    Url = l.wl_url,
                                    Account = l.wl_account,
                                    PasswordHint = l.wl_password_hint,
                                    Descr = l.wl_descr,
                                }).ToList()
                            }).ToList()
                    };
                    _lstTypeDataArr.Add(_mTypeData);
                }

                // On success both arrays are non-null, even when empty, so the output also meets
                // ImportData's structure check.
                mContent.TypeDataArr = lstTypeDataArr;
                mContent.JobTypeDataArr = lstJobTypeDataArr;
                obj.obj = mContent;
                obj.Message = "操作成功";
                obj.Status = ApiStatusCode.Status_Success;
            }

            m_strReturn = JsonConvert.SerializeObject(obj);
        }
        #endregion Private methods
    }
}
