/*
 * Manages a user's saved website links, grouped by category. It validates each request, hands
 * storage to WebsiteLinksDAL, and wraps the outcome in a JSON response object that carries a
 * status code and a Chinese message. Insert acts as an upsert: it looks up a link by name,
 * category and user, then either appends a new link at the end of the category's order or updates
 * the one it found. Change and Del check that the target record exists before writing. UpdateSort
 * and Del run their writes inside a ReadCommitted TransactionScope with a 30-second timeout and
 * complete the scope only on the success path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalteTra.Model;
using CalteTra.DAL;
using System.Transactions;
using CalteTra.Utils;


namespace CalteTra.BLL
{
    /// <summary>
    /// 网址收藏夹BLL
    /// </summary>
    public class WebsiteLinksBLL
    {
        DataHelper20251029 dataHelper = null;
        WebsiteLinksDAL mWebsiteLinksDAL = null;
        UserInfoBLL mUserInfoBLL = null;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="mdataHelper"></param>
        public WebsiteLinksBLL(DataHelper20251029 mdataHelper)
        {
            // The same helper instance is handed to both collaborators created below, so every
            // component built here uses the helper this object was given.
            dataHelper = mdataHelper;
            mWebsiteLinksDAL = new WebsiteLinksDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
        }

        /// <summary>
        /// 判断网站是否存在
        /// </summary>
        /// <param name="webName"></param>
        /// <param name="cat_id"></param>
        /// <param name="ui_id"></param>
        /// <param name="web_list"></param>
        /// <returns></returns>
        public List<WebsiteLinksModel> CheckWebExist(string webName, int cat_id, int ui_id, List<WebsiteLinksModel> web_list)
        {
            // Filters an already loaded list in memory and runs no query. The category and user
            // ids are compared as strings because the model stores them that way, so cat_id 7
            // matches "7" but not "07". A null web_list makes Where throw ArgumentNullException.
            return web_list.Where(p => p.wl_name == webName && p.wl_category_id == cat_id.ToString() && p.wl_user_id == ui_id.ToString()).ToList();
        }

        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonDetailResponse<WebsiteLinksModel> Insert(WebsiteLinksRequest request, int wl_user_id)
        {
            var response = new JsonDetailResponse<WebsiteLinksModel>();
            bool isContinue = true;
            StringManage strMag = new StringManage();
            // Stays 0 unless the category check passes, and is only read when it did.
            int categoryId = 0;
            // Zero or negative ids are rejected, and isContinue then skips all lookups and writes.
            if (request.category_id <= 0)
            {
                isContinue = false;
                response.Status = ApiStatusCode.Status_Err;
                response.Message = "分类ID不能为空";
            }
            else
            {
                categoryId = Convert.ToInt32(request.category_id);
            }

            if (isContinue)
            {
                WebsiteLinksModel model = null;

                // Looks for an existing link with the same name in the same category, passing the
                // caller's user id as the third argument. A hit turns this call into an update
                // instead of adding a second row.
                model = GetModel(request.name, categoryId, wl_user_id);
                if (model == null)
                {
                    //新添加
                    int index = mWebsiteLinksDAL.GetMaxIndex(categoryId);

                    //新增
                    WebsiteLinksModel model1 = new WebsiteLinksModel();
                    model1.wl_category_id = request.category_id.ToString();
                    model1.wl_user_id = wl_user_id.ToString();
                    model1.wl_name = request.name;
                    model1.wl_url = request.url;
                    // The icon is always stored empty on insert; nothing in this class fills it.
                    model1.wl_icon = "";
                    model1.wl_descr = request.descr;
                    model1.wl_index = index + 1;
                    // A return of 0 is treated as no row written.
                    if (mWebsiteLinksDAL.Insert(model1) == 0)
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "添加失败";
                    }
                    else
                    {
                        // The stored row is read back by user and category rather than returning
                        // model1, so the response carries the record as the DAL returns it.
                        WebsiteLinksModel web = mWebsiteLinksDAL.GetTop1Model(wl_user_id, request.category_id);
                        response.obj = web;
                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "添加成功";
                    }

                }
                else
                {
                    //补全Id，用于修改
                    request.Id = Convert.ToInt32(model.wl_id);

                    // Change receives the id copied from the found row together with user,
                    // category and name. On success the already loaded model is patched with the
                    // new fields and returned, so callers get the same "added" message whether a
                    // row was created or updated. The failure message appends the error status
                    // code.
                    if (mWebsiteLinksDAL.Change(request.Id, wl_user_id, categoryId, request.name, request) > 0)
                    {
                        model.wl_name = request.name;
                        model.wl_url = request.url;
                        model.wl_descr = request.descr;
                        response.obj = model;
                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "添加成功";
                    }
                    else
                    {
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "添加失败，错误码：" + ApiStatusCode.Status_Err;
                    }
                }

            }

            return response;
        }


        /// <summary>
        /// 更新排序
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonBaseResponse UpdateSort(WebsiteLinksRequest request, int wl_user_id)
        {
            var response = new JsonBaseResponse();
            bool isContinue = true;

            if (isContinue)
            {
                // Null and empty lists are rejected in separate steps with the same message.
                // Checking null first keeps Count from being read on a null list.
                if (request.SortArr == null)
                {
                    isContinue = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "排序信息不能为空";
                }
            }
            if (isContinue)
            {
                if (request.SortArr.Count == 0)
                {
                    isContinue = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "排序信息不能为空";
                }
            }
           

            if (isContinue)
            {
                int rowCount = 1;

                // All index updates below run inside this one scope, which is completed only at
                // the end of the block.
                TransactionOptions opstion = new TransactionOptions() { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(30) };
                using (var tscope = new TransactionScope(TransactionScopeOption.Required, opstion))
                {
                    if (rowCount > 0)
                    {
                        // Each entry sets one link's index for this user, and links absent from
                        // the list keep their old index. If an id appears twice, the later entry
                        // is the one written last.
                        foreach (SortModel sm in request.SortArr)
                        {
                            mWebsiteLinksDAL.UpdateSort(wl_user_id, sm.Id, sm.Index);
                        }
                    }

                    //如果操作成功继续
                    if (rowCount > 0)
                    {
                        //事务提交
                        tscope.Complete();
                    }
                }
                if (rowCount > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "更新成功";
                }
            }


            return response;
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonBaseResponse Change(WebsiteLinksRequest request, int wl_user_id)
        {
            var response = new JsonBaseResponse();
            bool isContinue = true;

            if (isContinue)
            {
                // Name, url and id are checked in that order, and only the first failure is
                // reported.
                if (String.IsNullOrEmpty(request.name))
                {
                    isContinue = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请填写网站名称";
                }
            }
            if (isContinue)
            {
                if (String.IsNullOrEmpty(request.url))
                {
                    isContinue = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请填写网站地址";
                }
            }
            if (isContinue)
            {
                if (request.Id <= 0)
                {
                    isContinue = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "未传ID值";
                }
            }
            // This runs even when validation has already failed, so the request object always
            // leaves this method with a non-null descr.
            if (String.IsNullOrEmpty(request.descr))
            {
                //防止为空值导致底层查询不到
                request.descr = "";
            }
            if (isContinue)
            {
                // Existence is checked by id and user id before writing, so an id the lookup
                // misses gets "record does not exist" rather than a failed update.
                if (GetModel(request.Id, wl_user_id) == null)
                {
                    isContinue = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "修改记录不存在";
                }
            }

            if (isContinue)
            {
                // The category passed here comes from the request, not from the stored row. Zero
                // rows affected is reported as failure.
                if (mWebsiteLinksDAL.Change(request.Id, wl_user_id, request.category_id, request.name, request) == 0)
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



        /// <summary>
        /// 查询实体
        /// </summary>
        /// <param name="wl_name"></param>
        /// <param name="wl_category_id"></param>
        /// <param name="wl_id"></param>
        /// <returns></returns>
        public WebsiteLinksModel GetModel(string wl_name, int wl_category_id, int wl_id)
        {
            // Insert treats a null result as "no link with this name yet" and adds a new row.
            return mWebsiteLinksDAL.GetModel(wl_name, wl_category_id, wl_id);
        }

        /// <summary>
        /// 查询实体
        /// </summary>
        /// <param name="wl_id"></param>
        /// <param name="wl_user_id"></param>
        /// <returns></returns>
        public WebsiteLinksModel GetModel(int wl_id, int wl_user_id)
        {
            // Change treats a null result as the record being absent.
            return mWebsiteLinksDAL.GetModel(wl_id, wl_user_id);
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="wl_user_id"></param>
        /// <param name="wl_category_id"></param>
        /// <returns></returns>
        public List<WebsiteLinksModel> GetList(int wl_user_id, int wl_category_id)
        {
            // Returns the user's links in one category, exactly as the DAL lists them.
            return mWebsiteLinksDAL.GetList(wl_user_id, wl_category_id);
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="wl_user_id"></param>
        /// <returns></returns>
        public List<WebsiteLinksModel> GetList(int wl_user_id)
        {
            // Returns the user's links across all categories, exactly as the DAL lists them.
            return mWebsiteLinksDAL.GetList(wl_user_id);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="request"></param>
        /// <param name="wl_user_id"></param>
        /// <returns></returns>
        public JsonBaseResponse Del(WebsiteLinksRequest request, int wl_user_id)
        {
            var response = new JsonBaseResponse();
            // rowCount serves first as the continue flag and later as the affected-row count from
            // the delete, so any 0 stops the remaining steps.
            int rowCount = 1;

            if (rowCount > 0)
            {
                if (request.Id <= 0)
                {
                    rowCount = 0;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "ID值不正确";
                }
            }

            WebsiteLinksModel model = null;
            if (rowCount > 0)
            {
                // This lookup uses the id alone; the user id only enters at the delete call below.
                model = mWebsiteLinksDAL.GetModel(request.Id);
                if (model == null)
                {
                    rowCount = 0;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "未找到关联记录";
                }
            }



            if (rowCount > 0)
            {
                TransactionOptions opstion = new TransactionOptions() { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(30) };
                using (var tscope = new TransactionScope(TransactionScopeOption.Required, opstion))
                {

                    //关联业务删除
                    if (rowCount > 0)
                    {
                        // Deletes by the id read from the stored row together with the caller's
                        // user id. If nothing matches that pair, 0 rows is reported as failure and
                        // the scope is left uncompleted, so it rolls back on dispose.
                        rowCount = mWebsiteLinksDAL.Del(Convert.ToInt32(model.wl_id), wl_user_id);
                        if (rowCount == 0)
                        {
                            response.Status = ApiStatusCode.Status_Err;
                            response.Message = "删除关联网站失败";
                        }
                    }

                    //如果操作成功继续
                    if (rowCount > 0)
                    {
                        //事务提交
                        tscope.Complete();
                    }
                }
                // Success is set only here, after the scope has closed with a positive row count.
                if (rowCount > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "删除成功";
                }
            }


            return response;
        }



    }

}
