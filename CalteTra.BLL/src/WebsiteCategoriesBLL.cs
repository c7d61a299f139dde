/*
 * Manages a user's link categories, grouped by job id, and returns status responses with success
 * or error messages. Insert, Change and Del validate step by step: a flag stays true until the
 * first failing check sets Status and Message, and later steps then skip. Insert appends each new
 * category after the job's highest index. UpdateSort and Del run their writes inside a
 * read-committed TransactionScope with a 30-second timeout. Del removes a category's links in the
 * same scope, so both deletions commit together or not at all.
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
    public class WebsiteCategoriesBLL
    {
        private DataHelper20251029 dataHelper;
        private WebsiteCategoriesDAL mWebsiteCategoriesDAL;
        private UserInfoBLL mUserInfoBLL;
        private WebsiteLinksDAL mWebsiteLinksDAL;
        /// <summary>
        /// All three data-layer objects share the one helper passed in.
        /// </summary>
        public WebsiteCategoriesBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
            mWebsiteCategoriesDAL = new WebsiteCategoriesDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mWebsiteLinksDAL = new WebsiteLinksDAL(dataHelper);
        }

        public List<WebsiteCategoriesModel> CheckCatExist(string catName, int job_id, int ui_id, List<WebsiteCategoriesModel> cat_list)
        {
            // Filters an in-memory list rather than the database. Ids are compared as strings, so
            // job 5 matches "5" but not "05".
            return cat_list.Where(p => p.wc_title == catName && p.wc_job_id == job_id.ToString() && p.wc_user_id == ui_id.ToString()).ToList();
        }

        public JsonDetailResponse<WebsiteCategoriesModel> Insert(WebsiteCategoriesRequest request, int wc_user_id)
        {
            var response = new JsonDetailResponse<WebsiteCategoriesModel>();
            bool isOk = true;
            int job_id = 0;

            if (!new StringManage().IsNumber(request.job_id, true))
            {
                isOk = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "职业ID不能为空";
            }
            else
            {
                // Any accepted value of 0 or below is stored as job 0, so "-3" files the category
                // under job 0.
                if (Convert.ToInt32(request.job_id) <= 0)
                {
                    job_id = 0;
                }
                else
                {
                    job_id = Convert.ToInt32(request.job_id);
                }
            }

            if (isOk)
            {
                if (string.IsNullOrEmpty(request.title))
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请填写分类名称";
                }
            }
            if (isOk)
            {
                // Duplicate check on title, job and user; a match stops the insert.
                if (GetModel(request.title, job_id, wc_user_id) != null)
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "记录已存在，请不要重复添加";
                }
            }
            if (isOk)
            {
                // The maximum is looked up by job id alone. If it is 4, the new category gets
                // index 5.
                var maxIndex = mWebsiteCategoriesDAL.GetMaxIndex(job_id);
                var model = new WebsiteCategoriesModel
                {
                    wc_job_id = job_id.ToString(),
                    wc_user_id = wc_user_id.ToString(),
                    wc_title = request.title,
                    wc_sub_title = "",
                    wc_is_top_menu = "0",
                    wc_index = maxIndex + 1
                };
                if (mWebsiteCategoriesDAL.Insert(model) == 0)
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "添加失败";
                }
                else
                {
                    // Re-reads the newest row for this job and user so the response carries the
                    // stored record.
                    var newModel = mWebsiteCategoriesDAL.GetTop1Model(job_id, wc_user_id);
                    response.obj = newModel;
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "添加成功";
                }
            }
            return response;
        }

        public JsonBaseResponse UpdateSort(WebsiteCategoriesRequest request, int wc_user_id)
        {
            var response = new JsonBaseResponse();
            bool isOk = true;
            if (isOk)
            {
                // Null and empty lists give the same message. The null test comes first so Count
                // is never read on null.
                if (request.SortArr == null)
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "排序信息不能为空";
                }
            }
            if (isOk)
            {
                if (request.SortArr.Count == 0)
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "排序信息不能为空";
                }
            }
            if (isOk)
            {
                int num = 1;
                var options = new TransactionOptions()
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // If an update throws, the scope is disposed without Complete and enlisted changes
                // roll back. Per-row update counts are not checked.
                using (var transaction = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    if (num > 0)
                    {
                        foreach (var model in request.SortArr)
                        {
                            // Each entry sends its id and new index along with the caller's user
                            // id.
                            mWebsiteCategoriesDAL.UpdateSort(wc_user_id, model.Id, model.Index);
                        }
                    }

                    if (num > 0)
                    {
                        transaction.Complete();
                    }
                }

                if (num > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "更新成功";
                }
            }

            return response;
        }

        public JsonBaseResponse Change(WebsiteCategoriesRequest request, int wc_user_id)
        {
            var response = new JsonBaseResponse();
            bool isOk = true;

            if (isOk)
            {
                if (string.IsNullOrEmpty(request.title))
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请填写网站名称";
                }
            }
            if (isOk)
            {
                if (request.Id <= 0)
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "未传ID值";
                }
            }
            // Runs even when validation failed, so the request passed on to Change always carries
            // "0" as its top-menu flag.
            request.is_top_menu = "0";
            if (isOk)
            {
                // Existence is checked by id together with user id before updating.
                var model = GetModel(request.Id, wc_user_id);
                if (model == null)
                {
                    isOk = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "修改记录不存在";
                }
            }
            if (isOk)
            {
                var num = mWebsiteCategoriesDAL.Change(wc_user_id, request);
                // Zero affected rows is reported as a failure.
                if (num == 0)
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "修改失败";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "修改成功";
                }
            }

            return response;
        }

        public WebsiteCategoriesModel GetModel(int wc_id)
        {
            return mWebsiteCategoriesDAL.GetModel(wc_id);
        }

        public WebsiteCategoriesModel GetModel(int wc_id, int wc_user_id)
        {
            return mWebsiteCategoriesDAL.GetModel(wc_id, wc_user_id);
        }

        /// <summary>
        /// Used by Insert's duplicate check.
        /// </summary>
        public WebsiteCategoriesModel GetModel(string wc_title, int wc_job_id, int wc_user_id)
        {
            return mWebsiteCategoriesDAL.GetModel(wc_title, wc_job_id, wc_user_id);
        }

        public List<WebsiteCategoriesModel> GetList(int wc_user_id, int wc_job_id)
        {
            return mWebsiteCategoriesDAL.GetList(wc_user_id, wc_job_id);
        }

        public List<WebsiteCategoriesModel> GetList(int wc_user_id)
        {
            return mWebsiteCategoriesDAL.GetList(wc_user_id);
        }

        public JsonBaseResponse Del(WebsiteCategoriesRequest request, int wc_user_id)
        {
            var reponse = new JsonBaseResponse();
            // Serves first as a pass/fail flag, then as the affected-row count from the category
            // delete.
            int num = 1;
            if (num > 0)
            {
                if (request.Id <= 0)
                {
                    num = 0;
                    reponse.Status = ApiStatusCode.Status_Err;
                    reponse.Message = "ID值不正确";
                }
            }

            WebsiteCategoriesModel cModel = null;
            if (num > 0)
            {
                // Fetched by id alone; the record supplies wc_id for the link deletion below.
                cModel = mWebsiteCategoriesDAL.GetModel(request.Id);
                if (cModel == null)
                {
                    num = 0;
                    reponse.Status = ApiStatusCode.Status_Err;
                    reponse.Message = "未找到关联记录";
                }
            }

            if (num > 0)
            {
                var options = new TransactionOptions()
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                using (var transaction = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    if (num > 0)
                    {
                        // The delete passes the user id. A zero count sets a message here, but the
                        // final else below replaces it with the generic failure message.
                        num = mWebsiteCategoriesDAL.Del(request.Id, wc_user_id);
                        if (num == 0)
                        {
                            reponse.Status = ApiStatusCode.Status_Err;
                            reponse.Message = "未找到关联记录";
                        }
                    }
                    if (num > 0)
                    {
                        // Runs only after the category row was removed. If it throws, Complete is
                        // skipped and the category delete rolls back too.
                        mWebsiteLinksDAL.DelWidthCatId(Convert.ToInt32(cModel.wc_id), wc_user_id);
                    }

                    if (num > 0)
                    {
                        // Completed only when the category delete affected a row.
                        transaction.Complete();
                    }
                }

                if (num > 0)
                {
                    reponse.Status = ApiStatusCode.Status_Success;
                    reponse.Message = "删除成功";
                }
                else
                {
                    reponse.Status = ApiStatusCode.Status_Err;
                    reponse.Message = "删除失败";
                }
            }
            return reponse;
        }
    }
}
