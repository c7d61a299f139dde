/*
 * Handles journal requests posted as JSON to api/Journal. Post stores the body in the request
 * field, dispatches on its Act string to one action, and returns the JSON that action left in res.
 * Every action first checks request.Token through UserInfoBLL.ValidateToken, then runs its own
 * validations in order under a single flag that stops at the first failure. Delete, change and
 * detail act only on records whose j_user_id matches the caller's ui_id. ExtractImageSrcValues
 * turns the HTML content into the comma-separated image list stored with a journal on add and
 * change.
 */
using HtmlAgilityPack;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class JournalController : ControllerBase
    {
        /// <summary>
        /// Set by Post before any action runs; the action methods read all their input from this
        /// field, so calling one directly on a fresh instance would find it null.
        /// </summary>
        private JournalRequest request;
        private JournalBLL mJournalBLL;
        private UserInfoBLL mUserInfoBLL;

        private readonly IWebHostEnvironment _env;
        DataHelper20251029 mDataHelper;
        /// <summary>
        /// Holds the serialized JSON reply; each action overwrites it and Post returns it
        /// unchanged.
        /// </summary>
        string res = "";

        public JournalController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;

            mDataHelper = _dataHelper;
            // Both business-logic objects share the injected data helper.
            mJournalBLL = new JournalBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }

        [HttpGet]
        public string GET()
        {
            // A plain GET only returns this fixed label; all real work goes through Post.
            return "日志接口";
        }

        [HttpPost]
        public string Post([FromBody] JournalRequest req)
        {
            request = req;
            // Act is compared exactly and case-sensitively against each name in turn.
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "GetSumInfo")
            {
                GetSumInfo();
            }
            else if (req.Act == "AddJournal")
            {
                AddJournal();
            }
            else if (req.Act == "ChangeJournal")
            {
                ChangeJournal();
            }
            else if (req.Act == "DelJournal")
            {
                DelJournal();
            }
            else if (req.Act == "GetDetail")
            {
                GetDetail();
            }

            // When Act matches no branch, nothing runs and the initial empty string is returned.
            return res;
        }

        #region 添加记录
        public void AddJournal()
        {
            // cw is the error code counter, incremented before each validation so every failure
            // reports its own number: 10001 for category, 10002 for title and 10003 for content.
            int cw = 10000;

            JsonBaseResponse jr = new JsonBaseResponse();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误 错误码：" + cw;

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                // Three outcomes are used: a null user is a login failure; a user with an empty
                // token output is accepted and its admin flag copied as "1" or "0"; a user with a
                // non-empty token output is rejected, with err_msg becoming the status and the
                // token text becoming the message.
                user = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out err_msg, out token);
                if (user == null)
                {
                    flag = false;
                    jr.Status = ApiStatusCode.Status_Token_Err;
                    jr.Message = "账号或密码错误";
                }
                else if (token == "")
                {
                    jr.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    jr.Status = err_msg;
                    jr.Message = token;
                }

            }


            cw++;
            // Null and non-positive category ids are rejected alike; the flag guard keeps an
            // earlier failure's message from being overwritten by a later check.
            if (flag && (request.CategoryId == null || request.CategoryId <= 0))
            {
                jr.Message ="类别不能为空 错误码：" + cw;
                flag = false;
            }

            cw++;
            if (flag && string.IsNullOrEmpty(request.title))
            {
                jr.Message = "标题不能为空 错误码：" + cw;
                flag = false;
            }

            cw++;
            if (flag && string.IsNullOrEmpty(request.content))
            {
                jr.Message = "内容不能为空 错误码：" + cw;
                flag = false;
            }

            string s1 = "";

            List<string> t2 = new List<string>();

            //提取图片链接
            t2 = ExtractImageSrcValues(request.content);

            // Joins the extracted src values with commas, e.g. two images a.png and b.png give
            // "a.png,b.png"; content without images gives an empty string.
            s1 = string.Join(",", t2);

            if (flag)
            {
                JournalModel zh = new JournalModel();
                zh.j_imgs = s1;
                zh.j_tt = request.title;
                zh.j_ct = request.content;
                // CategoryId is nullable but known to be positive here, so ToString yields just
                // its digits.
                zh.j_jt_id = request.CategoryId.ToString();
                // The owner is recorded as the caller's ui_id converted to int; the delete, change
                // and detail checks compare against this value.
                zh.j_user_id = Convert.ToInt32 (user.ui_id);
                // The add time is local server time, stored as a string in this year-first format.
                zh.j_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Only a positive Insert result counts as success.
                int ji = mJournalBLL.Insert(zh);
                if (ji > 0)
                {
                    jr.Status = ApiStatusCode.Status_Success;
                    jr.Message = "success" ;
                }
                else
                {
                    jr.Status = ApiStatusCode.Status_Err;
                    jr.Message = "添加失败" ;
                }
            }

            res = JsonConvert.SerializeObject(jr);
        }
        //提取img标签
        public static List<string> ExtractImageSrcValues(string htmlContent)
        {
            // An empty list, not null, is returned for null, empty or whitespace input and for
            // HTML with no usable images.
            List<string> imageSrcValues = new List<string>();

            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                return imageSrcValues;
            }

            // 2. 加载 HTML 文档
            var htmlDoc = new HtmlDocument();
            // The fragment is parsed as a whole document so that the XPath below can search it
            // from the root.
            htmlDoc.LoadHtml(htmlContent);

            // 3. 使用 XPath 查找所有带有 src 属性的 <img> 标签
            var imgNodes = htmlDoc.DocumentNode.SelectNodes("//img[@src]");

            // 4. 检查是否找到任何节点
            if (imgNodes != null)
            {
                // SelectNodes returns null rather than an empty collection when nothing matches,
                // which is why the null check guards this loop.
                foreach (var imgNode in imgNodes)
                {
                    // 5. 获取 src 属性的值
                    string srcValue = imgNode.GetAttributeValue("src", string.Empty).Trim();

                    // Each src is trimmed and whitespace-only values are dropped, so an img with
                    // src=" " contributes nothing; duplicates are kept, in document order.
                    if (!string.IsNullOrWhiteSpace(srcValue))
                    {
                        imageSrcValues.Add(srcValue);
                    }
                }
            }

            return imageSrcValues;
        }


        
        #endregion


        #region 删除记录
        /// <summary>
        /// Deletes one of the caller's journals: after the token check, code 10001 is a zero Id and
        /// 10002 a record that is missing or owned by another user, the two cases giving the same
        /// message.
        /// </summary>
        public void DelJournal()
        {
            int cw = 10000;

            JsonBaseResponse jr = new JsonBaseResponse();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误 错误码：" + cw;

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                user = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out err_msg, out token);
                if (user == null)
                {
                    flag = false;
                    jr.Status = ApiStatusCode.Status_Token_Err;
                    jr.Message = "账号或密码错误";
                }
                else if (token == "")
                {
                    jr.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    jr.Status = err_msg;
                    jr.Message = token;
                }

            }

            cw++;
            // Only zero is rejected here; any other value goes on to the lookup.
            if (flag && request.Id == 0)
            {
                jr.Message = "类别ID不能为空 错误码：" + cw;
                flag = false;
            }

            // The lookup is skipped once a check has failed, which also keeps user from being
            // dereferenced when token validation returned null.
            JournalModel jm = flag ? mJournalBLL.GetModel(request.Id) : null;
            cw++;
            if (flag && (jm == null || Convert.ToInt32(jm.j_user_id) != Convert.ToInt32(user.ui_id)))
            {
                jr.Message = "类别不存在 错误码：" + cw;
                flag = false;
            }

            if (flag)
            {
                // Del is keyed by Id alone; the ownership comparison above is what limits it to
                // the caller's records.
                int zj = mJournalBLL.Del(request.Id);
                if (zj > 0)
                {
                    jr.Status = ApiStatusCode.Status_Success;
                    jr.Message = "success";
                }
                else
                {
                    jr.Status = ApiStatusCode.Status_Err;
                    jr.Message = "删除失败";
                }
            }

            res = JsonConvert.SerializeObject(jr);
        }

        #endregion


        #region 修改记录
        /// <summary>
        /// Updates a journal; checks run token, Id (10001, rejecting zero and negatives), existence
        /// and ownership (10002), category (10003), title (10004) and content (10005).
        /// </summary>
        public void ChangeJournal()
        {
            int cw = 10000;

            JsonBaseResponse jr = new JsonBaseResponse();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误 错误码：" + cw;

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                user = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out err_msg, out token);
                if (user == null)
                {
                    flag = false;
                    jr.Status = ApiStatusCode.Status_Token_Err;
                    jr.Message = "账号或密码错误";
                }
                else if (token == "")
                {
                    jr.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    jr.Status = err_msg;
                    jr.Message = token;
                }

            }

            cw++;
            if (flag && request.Id <= 0)
            {
                jr.Message = "修改的ID不能为空 错误码：" + cw;
                flag = false;
            }

            cw++;
            JournalModel jm = null;
            if (flag)
            {
                jm = mJournalBLL.GetModel(request.Id);
                // Owner ids are compared as integers, so a record of another user is reported
                // exactly like a missing one.
                if (jm == null || Convert.ToInt32(jm.j_user_id) != Convert.ToInt32(user.ui_id))
                {
                    jr.Message = "日志不存在 错误码：" + cw;
                    flag = false;
                }
            }

            cw++;
            if (flag && (request.CategoryId == null || request.CategoryId <= 0))
            {
                jr.Message = "类别不能为空 错误码：" + cw;
                flag = false;
            }

            cw++;
            if (flag && string.IsNullOrEmpty(request.title))
            {
                jr.Message = "标题不能为空 错误码：" + cw;
                flag = false;
            }

            cw++;
            if (flag && string.IsNullOrEmpty(request.content))
            {
                jr.Message = "内容不能为空 错误码：" + cw;
                flag = false;
            }

            string s1 = "";

            List<string> t2 = new List<string>();

            //提取图片链接
            t2 = ExtractImageSrcValues(request.content);

            s1 = string.Join(",", t2);

            if (flag)
            {
                // A fresh model replaces the fetched one, which served only for the ownership
                // check; it carries no j_user_id, and j_addtime is reset to the current time.
                jm = new JournalModel();
                jm.j_id = request.Id.ToString();
                jm.j_imgs = s1;
                jm.j_tt = request.title;
                jm.j_ct = request.content;
                jm.j_jt_id = request.CategoryId.ToString();
                jm.j_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Only a positive Change result counts as success.
                int ji = mJournalBLL.Change(jm);
                if (ji > 0)
                {
                    jr.Status = ApiStatusCode.Status_Success;
                    jr.Message = "success" ;
                }
                else
                {
                    jr.Status = ApiStatusCode.Status_Err;
                    jr.Message = "添加失败" ;
                }
            }

            res = JsonConvert.SerializeObject(jr);
        }
        #endregion

        #region 根据ID获取日记详情
        /// <summary>
        /// Returns one of the caller's journals in obj; there is no separate Id check, so any Id,
        /// including zero, goes straight to the lookup.
        /// </summary>
        public void GetDetail()
        {
            JsonDetailResponse<JournalModel> jdr = new JsonDetailResponse<JournalModel>();
            jdr.Status = ApiStatusCode.Status_Err;
            jdr.Message = "参数错误";

            bool flag = true;
            int cw = 10000;

            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                user = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out err_msg, out token);
                if (user == null)
                {
                    flag = false;
                    jdr.Status = ApiStatusCode.Status_Token_Err;
                    jdr.Message = "账号或密码错误";
                }
                else if (token == "")
                {
                    jdr.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    jdr.Status = err_msg;
                    jdr.Message = token;
                }

            }

            int id = 0;

            cw++;
            id = request.Id;

            // After the two increments cw is 10002, the code reported when the record is missing
            // or belongs to another user.
            cw++;
            JournalModel jm = flag ? mJournalBLL.GetModel(id) : null;
            if (flag && (jm == null || Convert.ToInt32(jm.j_user_id) != Convert.ToInt32(user.ui_id)))
            {
                flag = false;
                jdr.Message = "未找到日记记录 错误码：" + cw;
            }

            if (flag)
            {
                jdr.obj = jm;
                jdr.Status = ApiStatusCode.Status_Success;
                jdr.Message = "success";
            }

            res = JsonConvert.SerializeObject(jdr);
        }
        #endregion

        #region 获取记录列表
        /// <summary>
        /// Lists journals through a PageInfo that also carries the validated user object to
        /// JournalBLL.GetList.
        /// </summary>
        public void GetList()
        {
            JsonDataResponse<JournalModel> jr = new JsonDataResponse<JournalModel>();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误";

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                user = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin,out err_msg ,out token);
                if (user == null)
                {
                    flag = false;
                    jr.Status = ApiStatusCode.Status_Token_Err;
                    jr.Message = "账号或密码错误";
                } 
                else if (token == "")
                {
                    jr.IsAdmin = isAdmin ? "1": "0";
                }
                else
                {
                    flag = false;
                    jr.Status = err_msg;
                    jr.Message = token;
                }

            }

            if (flag)
            {
                int catergoryid = 0;
                // A missing CategoryId becomes 0 and a missing Kw the empty string before they
                // reach PageInfo.
                if (request.CategoryId != null)
                {
                    catergoryid = request.CategoryId.Value;
                }

                string kw = "";
                if (request.Kw != null)
                {
                    kw = request.Kw;
                }
                PageInfo pi = new PageInfo();
                // Non-positive paging values fall back to defaults: PageSize 0 and PageIndex -3
                // become 20 and 1, while PageSize 50 and PageIndex 2 pass through unchanged.
                pi.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
                pi.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
                pi.OrderByCode = 0;
                pi.TypeId = catergoryid;
                pi.Kw = kw;
                pi.mUserInfoModel = user;

                List<JournalModel> kc = mJournalBLL.GetList(pi);
                // Only a null list is reported as no data; an empty list is returned as success
                // with empty Data.
                if (kc != null)
                {
                    jr.Data = kc;
                    jr.Status = ApiStatusCode.Status_Success;
                    jr.Message = "success" ;
                }
                else
                {
                    jr.Status = ApiStatusCode.Status_NoData;
                    jr.Message = "no data" ;
                }
            }

            res = JsonConvert.SerializeObject(jr);
        }
        #endregion


        #region 获取统计头部信息
        /// <summary>
        /// Returns summary figures for the caller in obj; once the token is accepted the status is
        /// success whatever GetSumInfo returns.
        /// </summary>
        public void GetSumInfo()
        {
            JsonDetailResponse<JournalSumModel> jdr = new JsonDetailResponse<JournalSumModel>();
            jdr.Status = ApiStatusCode.Status_Err;
            jdr.Message = "参数错误";

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                user = mUserInfoBLL.ValidateToken(-1, request.Token, out isAdmin, out err_msg, out token);
                if (user == null)
                {
                    flag = false;
                    jdr.Status = ApiStatusCode.Status_Token_Err;
                    jdr.Message = "账号或密码错误";
                }
                else if (token == "")
                {
                    jdr.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    jdr.Status = err_msg;
                    jdr.Message = token;
                }

            }

            if(flag)
            {
                // The summary is keyed by the integer form of the caller's ui_id.
                JournalSumModel js = mJournalBLL.GetSumInfo(Convert.ToInt32(user.ui_id));
                jdr.obj = js;
                jdr.Status = ApiStatusCode.Status_Success;
                jdr.Message = "success" ;
            }

            res = JsonConvert.SerializeObject(jdr);
        }
        #endregion



    }
}
