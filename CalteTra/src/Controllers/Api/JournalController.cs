/*
 * Serves a journal-entry API over HTTP: a single POST endpoint routes on the request's Act value
 * to list, summary, add, change, delete and detail handlers, and a separate route accepts file
 * uploads. Post stores the request body in mReq before calling a handler; each handler reads mReq,
 * validates the bearer token, checks fields in order and writes its serialized response into
 * mJson, which Post then returns. Entry content is HTML, and the src values of its img, video and
 * source tags are extracted and passed to the attachment service so that attachment records follow
 * the entry. Files that an attachment owns are granted to the current user through the file-access
 * session store whenever entries are uploaded, read or listed.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Services;
using CalteTra.Utils;
using System.Data;
using System.Threading.Tasks;
using System.Web;
using System.Linq;
using Microsoft.AspNetCore.Http;
using HtmlAgilityPack;
using System.Collections.Generic;

namespace CalteTra.Controllers.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class JournalController : BearerControllerBase
    {
        /// <summary>
        /// Response text that the Act handler writes and Post returns; it stays empty when Act
        /// matches no handler.
        /// </summary>
        private string mJson = string.Empty;
        /// <summary>
        /// Request body set by Post; every Act handler reads it, so it must be assigned before any
        /// handler runs.
        /// </summary>
        private JournalRequest mReq;
        private JournalBLL bLL;
        private UserInfoBLL userInfoBLL;
        private DataHelper20251029 dataHelper;
        private FileAccessSessionStore mFileAccessSessionStore;
        private BusinessAttachmentService mBusinessAttachmentService;

        /// <summary>
        /// Both business-layer objects are built over the same injected data helper, so journal and
        /// user queries share it.
        /// </summary>
        public JournalController(DataHelper20251029 _dataHelper, FileAccessSessionStore fileAccessSessionStore, BusinessAttachmentService businessAttachmentService)
        {
            dataHelper = _dataHelper;
            bLL = new JournalBLL(dataHelper);
            userInfoBLL = new UserInfoBLL(dataHelper);
            mFileAccessSessionStore = fileAccessSessionStore;
            mBusinessAttachmentService = businessAttachmentService;
        }

        [HttpGet]
        public string GET()
        {
            // Returns an empty string in every case.
            return string.Empty;
        }

        [HttpPost]
        public string Post([FromBody] JournalRequest req)
        {
            // Stored in a field because the handlers take no parameters and read the request from
            // mReq.
            mReq = req;

            // Act is compared exactly and is case-sensitive; an unmatched or null Act calls no
            // handler, so the response is an empty string.
            if (req.Act == "JournalGetList")
            {
                GetList();
            }
            else if (req.Act == "JournalGetSumInfo")
            {
                GetSumInfo();
            }
            else if (req.Act == "JournalAdd")
            {
                AddJournal();
            }
            else if (req.Act == "JournalChange")
            {
                ChangeJournal();
            }
            else if (req.Act == "JournalDel")
            {
                DelJournal();
            }
            else if (req.Act == "JournalGetDetail")
            {
                GetDetail();
            }


            return mJson;
        }

        public void AddJournal()
        {
            // CodeSite is incremented before each check and appended to that check's error
            // message, so the number shows which step failed: the category check reports 10001,
            // the title check 10002 and the content check 10003.
            int CodeSite = 10000;
            JsonBaseResponse jRsp = new JsonBaseResponse();
            jRsp.Status = ApiStatusCode.Status_Err;
            jRsp.Message = "接口代码:" + CodeSite.ToString();

            bool flagContinue = true;

            #region Token验证

            UserInfoModel u = null;
            bool isAdmin = true;
            if (flagContinue == true)
            {
                // A null user, or a non-empty Msg, stops the request. A null Msg also takes the
                // failure branch here, because only an exact empty string counts as success.
                u = userInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out string StatusCode, out string Msg);
                if (u == null)
                {
                    flagContinue = false;
                    jRsp.Status = ApiStatusCode.Status_Token_Err;
                    jRsp.Message = "Token无效";
                }
                else if (Msg == string.Empty)
                {
                    jRsp.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flagContinue = false;   //Token失效
                    jRsp.Status = StatusCode;
                    jRsp.Message = Msg;
                }
            }
            #endregion Token验证

            CodeSite++;

            if (flagContinue == true)
            {
                // CategoryId is nullable, so both a missing value and a value of zero or less are
                // rejected.
                if (mReq.CategoryId == null || mReq.CategoryId <= 0)
                {
                    jRsp.Message = "日志分類ID不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }
            CodeSite++;

            if (flagContinue == true)
            {
                if (String.IsNullOrEmpty(mReq.title))
                {
                    jRsp.Message = "日志标题不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }

            CodeSite++;
            if (flagContinue == true)
            {
                if (String.IsNullOrEmpty(mReq.content))
                {
                    jRsp.Message = "日志内容不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }

            // These steps run even after a failed check. A null or blank content gives an empty
            // list, so ImgsJson becomes an empty string.
            string ImgsJson = string.Empty;
            List<string> imgList = new List<string>();
            imgList = ExtractImageSrcValues(mReq.content);
            // The image sources are stored as one comma-joined string, which SplitStoredImagePaths
            // splits again when entries are listed; for example, two images give "a.png,b.png".
            ImgsJson = string.Join(",", imgList);

            if (flagContinue == true)
            {
                JournalModel mm = new JournalModel();
                mm.j_imgs = ImgsJson;
                mm.j_tt = mReq.title;
                mm.j_ct = mReq.content;
                mm.j_jt_id = mReq.CategoryId.ToString();
                // The entry is owned by the id of the token's user, not by any id sent in the
                // request.
                mm.j_user_id = Convert.ToInt32(u.ui_id);
                mm.j_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                //Insert
                int mayBeNewID = bLL.Insert(mm);
                //Insert
                if (mayBeNewID > 0)
                {
                    // Attachments are synced only after a successful insert, using the
                    // deduplicated img, video and source paths from the content.
                    mBusinessAttachmentService.SyncBusinessAttachments(Convert.ToInt32(u.ui_id), BusinessAttachmentService.MyJournalModule, mayBeNewID, ExtractResourceSrcValues(mReq.content));
                    jRsp.Status = ApiStatusCode.Status_Success;
                    jRsp.Message = "ok";
                }
                else
                {
                    jRsp.Status = ApiStatusCode.Status_Err;
                    jRsp.Message = "操作失败";
                }

            }
            mJson = Newtonsoft.Json.JsonConvert.SerializeObject(jRsp);

        }

        /// <summary>
        /// Returns img src values in document order, trimmed, skipping blank ones and keeping
        /// duplicates. Only img tags are read, so video sources are not included in j_imgs.
        /// </summary>
        public static List<string> ExtractImageSrcValues(string htmlContent)
        {
            List<string> srcValues = new List<string>();
            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                return srcValues;
            }
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(htmlContent);
            // SelectNodes returns null rather than an empty collection when nothing matches, so
            // the null check is needed before the loop.
            var imgNodes = htmlDoc.DocumentNode.SelectNodes("//img[@src]");
            if (imgNodes != null)
            {
                foreach (var node in imgNodes)
                {
                    var src = node.GetAttributeValue("src", string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(src))
                    {
                        srcValues.Add(src);
                    }
                }
            }

            return srcValues;
        }

        /// <summary>
        /// Like ExtractImageSrcValues, but it also reads video and source tags and removes
        /// duplicates.
        /// </summary>
        public static List<string> ExtractResourceSrcValues(string htmlContent)
        {
            List<string> srcValues = new List<string>();
            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                return srcValues;
            }

            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(htmlContent);
            // The XPath union returns matching nodes in document order across all three tag kinds.
            var resourceNodes = htmlDoc.DocumentNode.SelectNodes("//img[@src] | //video[@src] | //source[@src]");
            if (resourceNodes == null)
            {
                return srcValues;
            }

            foreach (var node in resourceNodes)
            {
                var src = node.GetAttributeValue("src", string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(src))
                {
                    srcValues.Add(src);
                }
            }

            // Duplicates are removed ignoring case, keeping the first spelling; for example,
            // "A.png" followed by "a.png" yields only "A.png".
            return srcValues.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The request size limit is 1024 × 1024 × 512 = 536,870,912 bytes, which is 512 MiB.
        /// </summary>
        [HttpPost("UploadResource")]
        [RequestSizeLimit(1024L * 1024L * 512L)]
        public async Task<string> UploadResource([FromForm] IFormFile file)
        {
            var resp = new JsonDetailResponse<BusinessAttachmentModel>();

            bool isAdmin;
            // Uses the shared helper, so a failed token returns its normalized status and message
            // straight away.
            var u = ValidateAndBuildToken(out isAdmin, out string statusCode, out string msg);
            if (u == null)
            {
                resp.Status = statusCode;
                resp.Message = msg;
                return Newtonsoft.Json.JsonConvert.SerializeObject(resp);
            }

            try
            {
                int userId = Convert.ToInt32(u.ui_id);
                // The upload is saved under the journal module for the token's user; the returned
                // attachment model is sent back to the client.
                resp.obj = await mBusinessAttachmentService.SaveUploadAsync(file, userId, BusinessAttachmentService.MyJournalModule, true);
                // Access to the new original and thumbnail paths is granted right after saving, so
                // the uploader can fetch them before the entry is saved.
                mFileAccessSessionStore.GrantPathsForUser(userId, new[] { resp.obj.ba_original_path, resp.obj.ba_thumbnail_path });
                resp.IsAdmin = isAdmin ? "1" : "0";
                resp.Status = ApiStatusCode.Status_Success;
                resp.Message = "ok";
            }
            catch (InvalidOperationException ex)
            {
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = ex.Message;
            }
            catch
            {
                resp.Status = ApiStatusCode.Status_Err;
                resp.Message = "附件上传失败";
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(resp);
        }

        public void DelJournal()
        {

            // Uses the same CodeSite numbering as AddJournal: the id check reports 10001 and the
            // lookup 10002.
            int CodeSite = 10000;
            JsonBaseResponse jRsp = new JsonBaseResponse();
            jRsp.Status = ApiStatusCode.Status_Err;
            jRsp.Message = "接口代码:" + CodeSite.ToString();

            bool flagContinue = true;

            #region Token验证
            UserInfoModel uDel = ValidateAndBuildToken(out bool isAdmin, out string statusCodeDel, out string msgDel);
            if (uDel == null)
            {
                flagContinue = false;
                jRsp.Status = statusCodeDel;
                jRsp.Message = msgDel;
            }
            #endregion Token验证

            CodeSite++;

            if (flagContinue == true)
            {
                // Only an Id of 0 is rejected at this step; any other value goes on to the lookup
                // below.
                if (mReq.Id == 0)
                {
                    jRsp.Message = "日志ID不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }

            #region 数据库操作
            // Falls back to user id 0 when the token failed; GetModel is then skipped because
            // flagContinue is already false.
            int currentUserId = uDel == null ? 0 : Convert.ToInt32(uDel.ui_id);
            // The lookup passes the current user id together with the entry id, and a null result
            // stops the delete with a not-found message.
            JournalModel journalModel = flagContinue ? bLL.GetModel(mReq.Id, currentUserId) : null;
            CodeSite++;

            if (flagContinue == true && journalModel == null)
            {
                jRsp.Message = "日志信息不存在" + CodeSite.ToString();
                flagContinue = false;
            }
            if (flagContinue == true)
            {
                // The content's resource paths are registered for the entry before the row is
                // deleted. Attachments are deleted only when Del reports affected rows, so a
                // failed delete leaves them in place.
                mBusinessAttachmentService.EnsureBusinessAttachments(currentUserId, BusinessAttachmentService.MyJournalModule, mReq.Id, ExtractResourceSrcValues(journalModel.j_ct));
                int RowsAffected = bLL.Del(mReq.Id);
                if (RowsAffected > 0)
                {
                    mBusinessAttachmentService.DeleteBusinessAttachments(currentUserId, BusinessAttachmentService.MyJournalModule, mReq.Id);
                    jRsp.IsAdmin = isAdmin ? "1" : "0";
                    jRsp.Status = ApiStatusCode.Status_Success;
                    jRsp.Message = "ok";
                }
                else
                {
                    jRsp.Status = ApiStatusCode.Status_Err;
                    jRsp.Message = "操 作失敗";
                }
            }
            #endregion 数据库操作


            mJson = Newtonsoft.Json.JsonConvert.SerializeObject(jRsp);

        }
        public void ChangeJournal()
        {
            // CodeSite numbering in this method: id 10001, existence 10002, category 10003, title
            // 10004, content 10005.
            int CodeSite = 10000;
            JsonBaseResponse jRsp = new JsonBaseResponse();
            jRsp.Status = ApiStatusCode.Status_Err;
            jRsp.Message = "接口代码:" + CodeSite.ToString();

            bool flagContinue = true;

            #region Token验证

            UserInfoModel u = ValidateAndBuildToken(out bool isAdmin, out string statusCode, out string msg);
            if (u == null)
            {
                flagContinue = false;
                jRsp.Status = statusCode;
                jRsp.Message = msg;
            }

            #endregion Token验证

            CodeSite++;

            if (flagContinue == true)
            {
                if (mReq.Id <= 0)
                {
                    jRsp.Message = "日志ID不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }
            CodeSite++;
            JournalModel MightBeExist = null;
            if (flagContinue == true)
            {
                // The existence check passes the current user id together with the entry id, as
                // DelJournal and GetDetail do.
                MightBeExist = bLL.GetModel(mReq.Id, Convert.ToInt32(u.ui_id));
                if (MightBeExist == null)
                {
                    jRsp.Message = "日志信息不存在" + CodeSite.ToString();
                    flagContinue = false;
                }
            }
            CodeSite++;
            if (flagContinue == true)
            {
                if (mReq.CategoryId == null || mReq.CategoryId <= 0)
                {
                    jRsp.Message = "日志分類ID不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }
            CodeSite++;
            if (flagContinue == true)
            {
                if (String.IsNullOrEmpty(mReq.title))
                {
                    jRsp.Message = "日志标题不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }

            CodeSite++;
            if (flagContinue == true)
            {
                if (String.IsNullOrEmpty(mReq.content))
                {
                    jRsp.Message = "日志内容不能为空" + CodeSite.ToString();
                    flagContinue = false;
                }
            }

            string ImgsJson = string.Empty;
            List<string> imgList = new List<string>();
            // Runs whether or not validation passed; a null content gives an empty list.
            imgList = ExtractImageSrcValues(mReq.content);
            ImgsJson = string.Join(",", imgList);
            #region 数据库操作

            if (flagContinue == true)
            {
                JournalModel mm = new JournalModel();
                // Only id, title, content, images, category and time are set; the owner is not set
                // on an update.
                mm.j_id = mReq.Id.ToString();

                mm.j_imgs = ImgsJson;
                mm.j_tt = mReq.title;
                mm.j_ct = mReq.content;
                mm.j_jt_id = mReq.CategoryId.ToString();
                // j_addtime is overwritten with the current time on every change.
                mm.j_addtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                int rowsAffectedUpdate = bLL.Change(mm);
                if (rowsAffectedUpdate > 0)
                {
                    // After a successful update, the attachments are synced to the resources found
                    // in the new content.
                    mBusinessAttachmentService.SyncBusinessAttachments(Convert.ToInt32(u.ui_id), BusinessAttachmentService.MyJournalModule, mReq.Id, ExtractResourceSrcValues(mReq.content));
                    jRsp.IsAdmin = isAdmin ? "1" : "0";
                    jRsp.Status = ApiStatusCode.Status_Success;
                    jRsp.Message = "ok";
                }
                else
                {
                    jRsp.Status = ApiStatusCode.Status_Err;
                    jRsp.Message = "操作失败";
                }

            }
            #endregion 数据库操作


            mJson = Newtonsoft.Json.JsonConvert.SerializeObject(jRsp);
        }

        public void GetDetail()
        {

            // The response starts as an error with a generic message, which is kept if a later
            // step does not replace it.
            JsonDetailResponse<JournalModel> jRsp = new JsonDetailResponse<JournalModel>();
            jRsp.Status = ApiStatusCode.Status_Err;
            jRsp.Message = "獲取日志信息詳情出錯";


            bool flagContinue = true;
            string csStatus = string.Empty;
            string csMsg = string.Empty;

            JournalModel mm;

            int CodeSite = 10000;

            #region Token验证
            bool isAdmin = true;
            UserInfoModel u = userInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out csStatus, out csMsg);
            // Token failure covers both a null user and any non-empty message, with fallbacks when
            // the service leaves status or message empty. Unlike AddJournal, IsAdmin is never set
            // in this response.
            if (u == null || !String.IsNullOrEmpty(csMsg))
            {
                flagContinue = false;
                jRsp.Status = String.IsNullOrEmpty(csStatus) ? ApiStatusCode.Status_Token_Err : csStatus;  //返回Token超时错误
                jRsp.Message = String.IsNullOrEmpty(csMsg) ? "Token无效" : csMsg;  //返回错误原因
            }
            #endregion Token验证

            CodeSite++;

            // The entry id comes straight from mReq.Id, and the lookup also passes the current
            // user id.
            int currentEduId = mReq.Id;

            CodeSite++;
            // The ternary skips the lookup when the token failed, which also avoids reading u
            // while it may be null.
            mm = flagContinue ? bLL.GetModel(currentEduId, Convert.ToInt32(u.ui_id)) : null;
            if (flagContinue == true && mm == null)
            {
                jRsp.Message = "查询不到相关记录" + CodeSite.ToString();
                flagContinue = false;
            }



            if (flagContinue == true)
            {
                // The stored view count is incremented, and the loaded copy is then bumped by one
                // so the response shows the new count. A blank or non-numeric value parses as 0;
                // for example, "7" becomes "8" and "" becomes "1".
                bLL.UpdateViewTimes(currentEduId);
                int tt = 0;
                int.TryParse(mm.j_view_times, out tt);
                mm.j_view_times = (tt + 1).ToString();
                // With preferContent set to true, the attachment paths come from the HTML content
                // rather than from the stored j_imgs string.
                AttachBusinessAttachments(Convert.ToInt32(u.ui_id), mm, true);

                jRsp.obj = mm;
                jRsp.Status = ApiStatusCode.Status_Success;
                jRsp.Message = "ok";
            }


            mJson = Newtonsoft.Json.JsonConvert.SerializeObject(jRsp);


        }

        public void GetList()
        {

            JsonDataResponse<JournalModel> jRsp = new JsonDataResponse<JournalModel>();
            jRsp.Status = ApiStatusCode.Status_Err;
            jRsp.Message = "获取当前列表出错";


            bool flagContinue = true;
            string csStatus = String.Empty;
            string csMsg = String.Empty;

            PageInfo page;
            List<JournalModel> listModel;

            UserInfoModel userModel;

            #region Token验证
            userModel = null;
            bool isAdmin = true;
            if (flagContinue == true)
            {
                // Same token pattern as AddJournal: a null user gives Token_Err, an exactly empty
                // message is success, and anything else returns the service's status and message.
                userModel = userInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out csStatus, out csMsg);
                if (userModel == null)
                {
                    flagContinue = false;
                    jRsp.Status = ApiStatusCode.Status_Token_Err;  //返回Token超时错误
                    jRsp.Message = "Token无效";  //返回错误原因
                }
                else if (csMsg == string.Empty)
                {
                    jRsp.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flagContinue = false;   //Token失效
                    jRsp.Status = csStatus;
                    jRsp.Message = csMsg;
                }
            }
            #endregion Token验证

            if (flagContinue == true)
            {
                // A missing category becomes 0 and a missing keyword becomes an empty string
                // before they go into the paging object.
                int iTypeId = 0;
                if (mReq.CategoryId.HasValue)
                {
                    iTypeId = (int)mReq.CategoryId;
                }

                string keyWords = String.Empty;
                if (mReq.Kw != null)
                {
                    keyWords = (string)mReq.Kw;
                }
                page = new PageInfo();
                // Non-positive paging values fall back to 30 items per page and page 1; for
                // example, PageSize 0 and PageIndex -2 become 30 and 1.
                page.PageSize = mReq.PageSize <= 0 ? 30 : mReq.PageSize;
                page.PageIndex = mReq.PageIndex <= 0 ? 1 : mReq.PageIndex;
                page.OrderByCode = 0;
                page.TypeId = iTypeId;
                page.Kw = keyWords;
                page.StartDate = mReq.StartDate;
                page.EndDate = mReq.EndDate;
                page.IncludeFullContent = mReq.IncludeFullContent;

                // SortType is matched ignoring case. CreateTime and ViewTimes set their field with
                // OrderByCode 0 and 1; any other value, including null, sorts on j_addtime with
                // OrderByCode 1.
                if (string.Equals(mReq.SortType, "CreateTime", StringComparison.OrdinalIgnoreCase))
                {
                    page.OrderByFld = "j_addtime";
                    page.OrderByCode = 0;
                }
                else if (string.Equals(mReq.SortType, "ViewTimes", StringComparison.OrdinalIgnoreCase))
                {
                    page.OrderByFld = "j_view_times";
                    page.OrderByCode = 1;
                }
                else
                {
                    page.OrderByFld = "j_addtime";
                    page.OrderByCode = 1;
                }

                // The user model is passed into the query through the paging object.
                page.mUserInfoModel = userModel;
                listModel = bLL.GetList(page);
                if (listModel != null)
                {
                    foreach (JournalModel journalModel in listModel)
                    {
                        // List items take their attachment paths from the stored j_imgs string
                        // (preferContent is false), so video sources in content are not read here.
                        AttachBusinessAttachments(Convert.ToInt32(userModel.ui_id), journalModel, false);
                    }
                    // Runs once per successful list request, after every item's attachments have
                    // been processed.
                    mBusinessAttachmentService.CleanupExpiredAttachments(Convert.ToInt32(userModel.ui_id));

                    jRsp.Data = listModel;
                    jRsp.Status = ApiStatusCode.Status_Success;
                    jRsp.Message = "ok";
                }
                else
                {
                    // Only a null list is reported as no data; an empty list is still returned as
                    // success.
                    jRsp.Status = ApiStatusCode.Status_NoData;
                    jRsp.Message = "没有相关记录";
                }
            }

            mJson = Newtonsoft.Json.JsonConvert.SerializeObject(jRsp);
        }

        /// <summary>
        /// Normalizes token checks: a null user gives Token_Err with a fixed message, and a
        /// non-empty message gives null with Status_Err when the service gave no status. A user is
        /// returned only when msg is null or empty.
        /// </summary>
        private UserInfoModel ValidateAndBuildToken(out bool isAdmin, out string statusCode, out string msg)
        {
            UserInfoModel userModel = userInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out statusCode, out msg);
            if (userModel == null)
            {
                statusCode = ApiStatusCode.Status_Token_Err;
                msg = "Token无效";
                return null;
            }

            if (!String.IsNullOrEmpty(msg))
            {
                statusCode = String.IsNullOrEmpty(statusCode) ? ApiStatusCode.Status_Err : statusCode;
                return null;
            }

            return userModel;
        }

        /// <summary>
        /// Loads or creates the entry's attachment records from its resource paths, picks a preview
        /// image and grants the user access to every non-blank attachment path.
        /// </summary>
        private void AttachBusinessAttachments(int currentUserId, JournalModel journalModel, bool preferContent)
        {
            List<string> imagePaths = preferContent ? ExtractResourceSrcValues(journalModel.j_ct) : SplitStoredImagePaths(journalModel.j_imgs);
            int businessId = Convert.ToInt32(journalModel.j_id);
            journalModel.j_attachments = mBusinessAttachmentService.EnsureBusinessAttachments(currentUserId, BusinessAttachmentService.MyJournalModule, businessId, imagePaths);

            // The cover is the first image that has a thumbnail. Otherwise it is the first image
            // of any kind, and the path used is its thumbnail if present or its original. With no
            // image, the path is empty; for example, an image with original "o.jpg" and no
            // thumbnail gives "o.jpg".
            var coverImage = journalModel.j_attachments.FirstOrDefault(element => element.ba_media_type == "image" && !string.IsNullOrWhiteSpace(element.ba_thumbnail_path));
            var preferredImage = coverImage != null ? coverImage : journalModel.j_attachments.FirstOrDefault(element => element.ba_media_type == "image");
            journalModel.j_thumbnail_path = preferredImage == null ? string.Empty : (string.IsNullOrWhiteSpace(preferredImage.ba_thumbnail_path) ? preferredImage.ba_original_path : preferredImage.ba_thumbnail_path);
            // Original and thumbnail paths are flattened into one sequence, and blank values are
            // dropped before access is granted.
            IEnumerable<string> ownedPaths = journalModel.j_attachments.SelectMany(element => new[] { element.ba_original_path, element.ba_thumbnail_path }).Where(value => !string.IsNullOrWhiteSpace(value));
            mFileAccessSessionStore.GrantPathsForUser(currentUserId, ownedPaths);
        }

        /// <summary>
        /// Reverses the comma join made on save, trimming items, dropping empty ones and removing
        /// duplicates ignoring case; for example, "a.png, b.png,,A.PNG" gives ["a.png", "b.png"]. A
        /// null value gives an empty list.
        /// </summary>
        private List<string> SplitStoredImagePaths(string rawValue)
        {
            return (rawValue ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void GetSumInfo()
        {
            JsonDetailResponse<JournalSumModel> jRsp = new JsonDetailResponse<JournalSumModel>();
            jRsp.Status = ApiStatusCode.Status_Err;
            jRsp.Message = "獲取統計信息詳情出錯";


            bool flagContinue = true;
            string csStatus = string.Empty;
            string csMsg = string.Empty;


            #region Token验证
            UserInfoModel userModel = null;
            bool isAdmin = true;
            if (flagContinue == true)
            {
                // Same token pattern as GetList; IsAdmin is set only on success.
                userModel = userInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out csStatus, out csMsg);
                if (userModel == null)
                {
                    flagContinue = false;
                    jRsp.Status = ApiStatusCode.Status_Token_Err;  //返回Token超时错误
                    jRsp.Message = "Token无效";  //返回错误原因
                }
                else if (csMsg == string.Empty)
                {  //Token有效
                    jRsp.IsAdmin = isAdmin ? "1" : "0";
                }
                else
                {
                    flagContinue = false;   //Token失效
                    jRsp.Status = csStatus;
                    jRsp.Message = csMsg;
                }
            }
            #endregion Token验证
            if (flagContinue == true)
            {
                // The summary is fetched for the token's user only, and success is reported
                // whatever the call returns, including null.
                JournalSumModel mm = bLL.GetSumInfo(Convert.ToInt32(userModel.ui_id));

                jRsp.obj = mm;
                jRsp.Status = ApiStatusCode.Status_Success;
                jRsp.Message = "ok";

            }

            mJson = Newtonsoft.Json.JsonConvert.SerializeObject(jRsp);
        }



    }
}
