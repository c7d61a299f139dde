/*
 * Business logic for a user's saved website links. It checks request objects, hands storage to
 * WebsiteLinksDAL, and wraps each outcome in a JSON response with a status code and a Chinese
 * message. Insert behaves as an upsert keyed on name, category and user, so re-adding an existing
 * name updates that row instead of creating a second one. Move, Change and Del pass the caller's
 * user id to the DAL together with the record id. UpdateSort and Del run their writes inside a
 * ReadCommitted TransactionScope with a 30-second timeout, and the read methods forward straight
 * to the DAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    /// <summary>
    /// 任务关联网站BLL类
    /// </summary>
    public class WebsiteLinksBLL
    {
        DataHelper20251029 dataHelper = null;
        WebsiteLinksDAL mWebsiteLinksDAL = null;
        UserInfoBLL mUserInfoBLL = null;
        /// <summary>
        /// 构造函数
        /// </summary>
        public WebsiteLinksBLL(DataHelper20251029 mdataHelper)
        {
            // The same helper instance is given to both the DAL and UserInfoBLL, so both work over
            // one shared data helper.
            dataHelper = mdataHelper;
            mWebsiteLinksDAL = new WebsiteLinksDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
        }
        /// <summary>
        /// 检测网站是否存在
        /// </summary>
        public List<WebsiteLinksModel> CheckWebExist(string webName, int cat_id, int ui_id, List<WebsiteLinksModel> web_list)
        {
            // Filters a list the caller already holds rather than querying. The category and user
            // ids are compared as strings, so 7 matches "7" but not "07". The name comparison is
            // exact and case-sensitive, and an empty list comes back when nothing matches.
            return web_list.Where(p => p.wl_name == webName && p.wl_category_id == cat_id.ToString() && p.wl_user_id == ui_id.ToString()).ToList();
        }

        /// <summary>
        /// Returns the stored link in result.obj on success. A non-positive category_id stops the
        /// method before any lookup or write.
        /// </summary>
        public JsonDetailResponse<WebsiteLinksModel> Insert(WebsiteLinksRequest request, int wl_user_id)
        {
            JsonDetailResponse<WebsiteLinksModel> result = new JsonDetailResponse<WebsiteLinksModel>();
            // is_continue carries the result of the category check into the main block, which runs
            // only if that check passed.
            bool is_continue = true;
            int category_id = 0;
            StringManage strManage = new StringManage();
            if (request.category_id <= 0)
            {
                is_continue = false;
                result.Status = ApiStatusCode.Status_Err;
                result.Message = "分类ID不能为空";
            }
            else
            {
                category_id = Convert.ToInt32(request.category_id);
            }
            if (is_continue)
            {
                WebsiteLinksModel website_model = null;
                // A hit means this user already has a link with the same name in this category, so
                // the request becomes an update of that row.
                website_model = GetModel(request.name, category_id, wl_user_id);
                if (website_model != null)
                {
                    // The id in the request is replaced with the existing row's id, so any Id the
                    // caller sent is ignored on this path.
                    request.Id = Convert.ToInt32(website_model.wl_id);
                    if (mWebsiteLinksDAL.Change(request.Id, wl_user_id, category_id, request.name, request) > 0)
                    {
                        // The model read before the update is patched in memory rather than read
                        // again. Only name, url and description are refreshed; every other field
                        // keeps its earlier value.
                        website_model.wl_name = request.name;
                        website_model.wl_url = request.url;
                        website_model.wl_descr = request.descr;
                        result.obj = website_model;
                        result.Status = ApiStatusCode.Status_Success;
                        result.Message = "添加成功";
                    }
                    else
                    {
                        result.Status = ApiStatusCode.Status_Err;
                        result.Message = "添加失败，错误码：" + ApiStatusCode.Status_Err;
                    }

                }
                else
                {
                    // A new link goes after the category's current highest index. For example, if
                    // GetMaxIndex returns 4, the new row gets wl_index 5.
                    int max_index = mWebsiteLinksDAL.GetMaxIndex(category_id);
                    WebsiteLinksModel m = new WebsiteLinksModel();
                    m.wl_category_id = request.category_id.ToString();
                    m.wl_user_id = wl_user_id.ToString();
                    m.wl_name = request.name;
                    m.wl_url = request.url;
                    // New links start with an empty icon.
                    m.wl_icon = "";
                    m.wl_descr = request.descr;
                    m.wl_index = max_index + 1;
                    if (mWebsiteLinksDAL.Insert(m, request) == 0)
                    {
                        // 添加记录失败
                        result.Status = ApiStatusCode.Status_Err;
                        result.Message = "添加失败";
                    }
                    else
                    {
                        // The row is read back from the database by user and category instead of
                        // returning m, so the response carries what was actually stored.
                        WebsiteLinksModel db = mWebsiteLinksDAL.GetTop1Model(wl_user_id, request.category_id);
                        result.obj = db;
                        result.Status = ApiStatusCode.Status_Success;
                        result.Message = "添加成功";
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// 移动网站到目标分类
        /// </summary>
        public JsonBaseResponse Move(WebsiteLinksRequest request, int userId)
        {
            JsonBaseResponse result = new JsonBaseResponse();
            // All four ids must be positive. Otherwise the method returns at once without calling
            // the DAL.
            if (request == null || request.Id <= 0 || request.category_id <= 0 || userId <= 0)
            {
                result.Status = ApiStatusCode.Status_Err;
                result.Message = "请选择网站和目标分类";
                return result;
            }
            // Zero affected rows can have several causes that cannot be told apart here, so the
            // error message names all of them.
            int rownum = mWebsiteLinksDAL.Move(request.Id, userId, request.category_id);
            if (rownum > 0)
            {
                result.Status = ApiStatusCode.Status_Success;
                result.Message = "移动成功";
            }
            else
            {
                result.Status = ApiStatusCode.Status_Err;
                result.Message = "移动未完成：网站或分类已变化、无访问权限，或网站已在目标分类，请刷新后重试";
            }
            return result;
        }

        public JsonBaseResponse UpdateSort(WebsiteLinksRequest request, int wl_user_id)
        {
            JsonBaseResponse result = new JsonBaseResponse();
            // flag gates each check in turn, so the message comes from the first check that fails
            // and later checks are skipped.
            bool flag = true;
            if (flag)
            {
                if (request.SortArr == null)
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "排序信息不能为空";
                }
            }
            if (flag)
            {
                // This is kept separate from the null check above because reading Count on a null
                // list would throw.
                if (request.SortArr.Count == 0)
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "排序信息不能为空";
                }
            }
            if (flag)
            {
                // num is set to 1 and never changed. The transaction therefore always completes
                // and success is always reported; the values returned by the DAL's UpdateSort
                // calls are not examined.
                int num = 1;
                //事务
                TransactionOptions tOption = new TransactionOptions();
                tOption.IsolationLevel = IsolationLevel.ReadCommitted;
                tOption.Timeout = TimeSpan.FromSeconds(30);
                // All position updates share one ambient transaction. If any call throws, Complete
                // is never reached, and disposing the scope rolls every update back.
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, tOption))
                {
                    if (num > 0)
                    {
                        foreach (SortModel item in request.SortArr)
                        {
                            // Each SortModel supplies a link id and its new index. The user id is
                            // passed with every call.
                            mWebsiteLinksDAL.UpdateSort(wl_user_id, item.Id, item.Index);
                        }
                    }
                    if(num > 0)
                    {
                        transactionScope.Complete();
                    }
                }
                if (num > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "更新成功";
                }
            }
            return result;
        }

        public JsonBaseResponse Change(WebsiteLinksRequest request, int wl_user_id)
        {
            JsonBaseResponse result = new JsonBaseResponse();
            // As in UpdateSort, flag stops at the first failed check and keeps that check's
            // message.
            bool flag = true;
            if (flag)
            {
                if (string.IsNullOrEmpty(request.name))
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "请填写网站名称";
                }
            }
            if(flag)
            { 
                if (string.IsNullOrEmpty(request.url))
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "请填写网站地址";
                }
            }

            if (flag)
            {
                if(request.Id <= 0)
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "未传ID值";
                }
            }
            // A missing description becomes an empty string. This happens even when an earlier
            // check has already failed.
            if(string.IsNullOrEmpty(request.descr))
            {
                request.descr = "";
            }
            if (flag)
            {
                // A null account counts as length 0, so only over-long values are rejected: 128
                // characters pass and 129 fail.
                if ((request.account?.Length ?? 0) > 128)
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "账号不能超过128个字符";
                }
            }
            if (flag)
            {
                // The same rule applies to the password hint with a limit of 256, and null is
                // allowed.
                if ((request.password_hint?.Length ?? 0) > 256)
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "密码提示不能超过256个字符";
                }
            }
            if (flag)
            {
                WebsiteLinksModel websiteModel = null;
                // The existence check uses both the link id and the user id. Not finding the row
                // ends the method with an error.
                websiteModel = GetModel(request.Id, wl_user_id);
                if (websiteModel == null)
                {
                    flag = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "修改记录不存在";
                }
            }

            if (flag)
            {
   
                // The request's category_id is passed through as it arrives. Zero affected rows is
                // reported as a failure.
                if (mWebsiteLinksDAL.Change(request.Id, wl_user_id, request.category_id, request.name, request) == 0)
                {
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "修改失败";
                }else
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "修改成功";
                }

            }
            return result;
        }

        /// <summary>
        /// 按ID获取记录
        /// </summary>
        public WebsiteLinksModel GetModel(int wl_id, int wl_user_id)
        {
            return mWebsiteLinksDAL.GetModel(wl_id,wl_user_id);
        }

        /// <summary>
        /// 按网站名称获取 修改页面用
        /// </summary>
        public WebsiteLinksModel GetModel(string wl_name, int wl_category_id, int wl_user_id)
        {
            // Insert uses this lookup by name, category and user to find an existing row it can
            // update.
            return mWebsiteLinksDAL.GetModel(wl_name, wl_category_id,wl_user_id);
        }

        /// <summary>
        /// 按所属用户获取所有网址列表
        /// </summary>
        public List<WebsiteLinksModel> GetListByJob(int userId, int jobId)
        {
            return mWebsiteLinksDAL.GetListByJob(userId,jobId);
        }

        /// <summary>
        /// 按当前用户Id分类和用户=Id获取网站列表
        /// </summary>
        public List<WebsiteLinksModel> GetList(int wl_user_id, int wl_category_id)
        {
            return mWebsiteLinksDAL.GetList(wl_user_id,wl_category_id);           
        }
        /// <summary>
        /// 按当前用户Id分获取网站列表
        /// </summary>
        public List<WebsiteLinksModel> GetList(int wl_user_id)
        {
            return mWebsiteLinksDAL.GetList(wl_user_id);
        }


        /// <summary>
        /// 删除记录
        /// </summary>
        public JsonBaseResponse Del(WebsiteLinksRequest request, int wl_user_id)
        {
            JsonBaseResponse result = new JsonBaseResponse();
            // rownum starts at 1 as a go-ahead flag. Later it holds the number of rows the DAL
            // reports as deleted.
            int rownum = 1;
            if (rownum > 0)
            {
                if(request.Id <= 0)
                {
                    rownum = 0;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "ID值不正确";
                }
            }
            WebsiteLinksModel model = null;
            if (rownum > 0)
            {
                // This lookup uses the id alone, only to confirm the record exists. The user id is
                // applied when the delete itself runs.
                model = mWebsiteLinksDAL.GetModel(request.Id);
                if (model == null)
                {
                    rownum = 0;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "未找到关联记录";
                }
            }
            if (rownum > 0)
            {
                //事务
                TransactionOptions tOption = new TransactionOptions();
                tOption.IsolationLevel = IsolationLevel.ReadCommitted;
                tOption.Timeout = TimeSpan.FromSeconds(30);

                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, tOption))
                {
                    if (rownum > 0)
                    {
                        // The delete uses the id taken from the stored row plus the user id. If
                        // zero rows are removed, rownum becomes 0, Complete is skipped and the
                        // scope rolls back.
                        rownum = mWebsiteLinksDAL.Del(Convert.ToInt32(model.wl_id), wl_user_id);
                        if (rownum == 0)
                        {
                            result.Status = ApiStatusCode.Status_Err;
                            result.Message = "删除关联网站失败";
                        }
                    }
                    if (rownum > 0)
                    {
                        transactionScope.Complete();
                    }
                }
                // Success is reported only after the transaction has completed with at least one
                // row deleted.
                if (rownum > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "删除成功";
                }
            }
            return result;
        }

    }
}
