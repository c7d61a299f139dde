/*
 * Manages website categories. It validates requests, rejects duplicates, assigns sort indexes and
 * runs multi-row changes inside a TransactionScope. Storage goes to WebsiteCategoriesDAL and link
 * removal to WebsiteLinksDAL, all built on the one DataHelper given to the constructor. Insert,
 * UpdateSort, Change and Del use a flag pattern in which the first failed check sets Status and
 * Message and later steps are skipped. Each of them takes wc_user_id separately from the request
 * and passes it to the DAL. The GetModel and GetList overloads are direct lookups used by these
 * methods and by callers.
 */
using System.Linq;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    /// <summary>
    /// 网站分类BLL
    /// </summary>
    public class WebsiteCategoriesBLL
    {
        private DataHelper20251029 dataHelper;
        private WebsiteCategoriesDAL mWebsiteCategoriesDAL;
        private UserInfoBLL mUserInfoBLL;
        private WebsiteLinksDAL mWebsiteLinksDAL;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="mdataHelper"></param>
        public WebsiteCategoriesBLL(DataHelper20251029 mdataHelper)
        {
            // The three data objects and the UserInfoBLL are all constructed on this one
            // DataHelper.
            this.dataHelper = mdataHelper;
            mWebsiteCategoriesDAL = new WebsiteCategoriesDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mWebsiteLinksDAL = new WebsiteLinksDAL(dataHelper);
        }

        /// <summary>
        /// 校验记录是否存在
        /// </summary>
        /// <param name="job_id">工种ID </param>
        /// <param name="ui_id"></param>
        /// <param name="cat_list">已查询的分类记录列表</param>
        /// <returns></returns>
        public List<WebsiteCategoriesModel> CheckCatExist(string catName, int job_id, int ui_id, List<WebsiteCategoriesModel> cat_list)
        {
            // Filters an already loaded list in memory with no database call. The model's job and
            // user fields are strings, so the ints are compared through ToString(). An empty list
            // is returned when nothing matches, and a null cat_list throws from Where.
            return cat_list.Where(p => p.wc_title == catName && p.wc_job_id == job_id.ToString() && p.wc_user_id == ui_id.ToString()).ToList();
        }

        /// <summary>
        /// 插入 超级工种下 的网站分类
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonDetailResponse<WebsiteCategoriesModel> Insert(WebsiteCategoriesRequest request, int wc_user_id)
        {
            JsonDetailResponse<WebsiteCategoriesModel> mData = new JsonDetailResponse<WebsiteCategoriesModel>();
            bool is_insert_ok = true;
            int job_id = 0;
            //职业ID
            if (!new StringManage().IsNumber(request.job_id, true))
            {
                is_insert_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "职业ID不能为空";
            }
            else
            {
                // This runs only after StringManage.IsNumber accepts job_id. A value of 0 or below
                // is stored as job 0, so "-3" becomes 0 and "7" stays 7.
                if (Convert.ToInt32(request.job_id) <= 0)
                    job_id = 0;
                else
                    job_id = Convert.ToInt32(request.job_id);
            }
            //分类名称
            if (is_insert_ok && string.IsNullOrEmpty(request.title))
            {
                is_insert_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "请填写分类名称";
            }
            //查询记录
            if (is_insert_ok)
            {
                // The duplicate check runs in the database by title, job and user, so the same
                // title may exist under another job or user.
                WebsiteCategoriesModel mcat = GetModel(request.title, job_id, wc_user_id);
                if (mcat != null)
                {
                    is_insert_ok = false;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "记录已存在，请不要重复添加";
                }
            }
            if (is_insert_ok)
            {
                //新增记录
                int max_index = mWebsiteCategoriesDAL.GetMaxIndex(job_id);
                // The new category goes after the current highest index for this job: if
                // GetMaxIndex(job_id) returns 4, wc_index becomes 5. The maximum is looked up by
                // job only, not by user. The sub title starts empty and the category is not a top
                // menu.
                WebsiteCategoriesModel wc=new WebsiteCategoriesModel();
                wc.wc_job_id =job_id.ToString();
                wc.wc_user_id = wc_user_id.ToString();
                wc.wc_title=request.title;
                wc.wc_sub_title = "";
                wc.wc_is_top_menu = "0";
                wc.wc_index=max_index+1;
                int i = mWebsiteCategoriesDAL.Insert(wc);
                if (i == 0)
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "添加失败";
                }
                else
                {
                    // After a successful insert, the response object is the model GetTop1Model
                    // returns for request.job_id and the user, read separately from the insert.
                    WebsiteCategoriesModel mcat = mWebsiteCategoriesDAL.GetTop1Model(Convert.ToInt32(request.job_id), wc_user_id);
                    mData.obj = mcat;
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "添加成功";
                }
            }

            return mData;
        }

        /// <summary>
        /// 网站分类排序
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonBaseResponse UpdateSort(WebsiteCategoriesRequest request, int wc_user_id)
        {
            JsonBaseResponse mData = new JsonBaseResponse();
            bool is_update_ok = true;
            // The null test must come first: the && on is_update_ok keeps SortArr.Count from being
            // read when SortArr is null.
            if (is_update_ok && request.SortArr == null)
            {
                is_update_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "排序信息不能为空";
            }
            if (is_update_ok && request.SortArr.Count == 0)
            {
                is_update_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "排序信息不能为空";
            }
            if (is_update_ok)
            {
                // yune is set to 1 and not changed in this method, so each block below that tests
                // it runs once the array is non-empty.
                int yune = 1;
                var options = new System.Transactions.TransactionOptions
                {
                    //指定事务的隔离级别为ReadCommitted。
                    IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                    //指定事务的超时时间为30秒。
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // All UpdateSort calls share one ReadCommitted scope with a 30 second timeout. If
                // a call throws, the scope is disposed without Complete and the enlisted work is
                // rolled back.
                using (var trans = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, options))
                {
                    if (yune > 0)
                    {
                        foreach (var obj in request.SortArr)
                        {
                            // Each entry sets the index of one category ID, scoped by wc_user_id.
                            // The affected row count is not checked, so an ID not found for this
                            // user neither stops the loop nor changes the reported result.
                            mWebsiteCategoriesDAL.UpdateSort(wc_user_id, obj.Id, obj.Index);
                        }
                    }
                    if (yune > 0)
                    {
                        trans.Complete();
                    }
                }
                if (yune > 0)
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "更新成功";
                }
            }
            return mData;
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonBaseResponse Change(WebsiteCategoriesRequest request, int wc_user_id)
        {
            JsonBaseResponse mData = new JsonBaseResponse();
            bool is_update_ok = true;
            if (is_update_ok && string.IsNullOrEmpty(request.title))
            {
                is_update_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "请填写网站名称";
            }
            if (is_update_ok && request.Id <= 0)
            {
                is_update_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "未传ID值";
            }
            // is_top_menu in the request is overwritten with "0" before the request is handed to
            // the DAL below.
            request.is_top_menu="0";
            if (string.IsNullOrEmpty(request.is_top_menu) && request.is_top_menu == "1")
            {
                request.is_top_menu = "1";
            }
            // The record is looked up by ID and wc_user_id, so an ID belonging to another user
            // reads as not found. The lookup is skipped when an earlier check failed.
            WebsiteCategoriesModel? model = is_update_ok ? GetModel(request.Id,wc_user_id) : null;
            if (is_update_ok && model == null)
            {
                is_update_ok = false;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "修改记录不存在";
            }
            if (is_update_ok)
            {
                // The whole request is passed to the DAL together with wc_user_id, and 0 affected
                // rows is reported as failure.
                int i = mWebsiteCategoriesDAL.Change(wc_user_id, request);
                if (i == 0)
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "修改失败";
                }
                else
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "修改成功";
                }
            }
            return mData;
        }

        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="wc_id"></param>
        /// <returns></returns>
        public WebsiteCategoriesModel? GetModel(int wc_id)
        {
            return mWebsiteCategoriesDAL.GetModel(wc_id);
        }

        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="wc_id"></param>
        /// <returns></returns>
        public WebsiteCategoriesModel? GetModel(int wc_id, int wc_user_id)
        {
            return mWebsiteCategoriesDAL.GetModel(wc_id, wc_user_id);
        }

        /// <summary>
        ///获取详情
        /// </summary>
        /// <param name="wc_title"></param>
        /// <returns></returns>
        public WebsiteCategoriesModel? GetModel(string wc_title, int wc_job_id, int wc_user_id)
        {
            return mWebsiteCategoriesDAL.GetModel(wc_title, wc_job_id, wc_user_id);
        }


        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="wc_job_id"></param>
        public List<WebsiteCategoriesModel> GetList(int wc_user_id, int wc_job_id)
        {
            return mWebsiteCategoriesDAL.GetList(wc_user_id, wc_job_id);
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="wc_user_id"></param>
        /// <returns></returns>
        public List<WebsiteCategoriesModel> GetList(int wc_user_id)
        {
            return mWebsiteCategoriesDAL.GetList(wc_user_id);
        }

        /// <summary>
        /// 删除 网站分类
        /// </summary>
        /// <returns></returns>
        public JsonBaseResponse Del(WebsiteCategoriesRequest request, int wc_user_id)
        {
            JsonBaseResponse mData = new JsonBaseResponse();

            // yune is first the success flag and, after Del, the affected row count. Any value
            // above 0 lets the next step run.
            int yune = 1;
            //参数校验
            if (yune > 0 && request.Id <= 0)
            {
                yune = 0;
                mData.Status = ApiStatusCode.Status_Err;
                mData.Message = "ID值不正确";
            }
            WebsiteCategoriesModel? model = null;
            if (yune > 0)
            {
                // This lookup uses the ID alone, and the user scope is applied only by Del below.
                // A category owned by another user therefore passes here and then yields 0 rows
                // there.
                model = mWebsiteCategoriesDAL.GetModel(request.Id);
                if (model == null)
                {
                    yune = 0;
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "未找到关联记录";
                }
            }
            if (yune > 0)
            {
                var options = new System.Transactions.TransactionOptions
                {
                    //指定事务的隔离级别为ReadCommitted。
                    IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                    //指定事务的超时时间为30秒。
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // The category row and its links are removed in one ReadCommitted scope with a 30
                // second timeout. Complete is reached only when Del removed at least one row;
                // otherwise disposing the scope rolls the work back.
                using (var trans = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, options))
                {


                    if (yune > 0)
                    {
                        yune = mWebsiteCategoriesDAL.Del(request.Id, wc_user_id);
                        if (yune == 0)
                        {
                            mData.Status = ApiStatusCode.Status_Err;
                            mData.Message = "未找到关联记录";
                        }
                    }
                    if (yune > 0)
                    {
                        // Links are deleted by the category's own wc_id and the same user, and
                        // only after the category delete has succeeded.
                        mWebsiteLinksDAL.DelWidthCatId(Convert.ToInt32(model.wc_id), wc_user_id);
                    }

                    if (yune > 0)
                    {
                        trans.Complete();
                    }
                }

                // This final status replaces the message set inside the scope, so a 0-row Del ends
                // as "删除失败".
                if (yune > 0)
                {
                    mData.Status = ApiStatusCode.Status_Success;
                    mData.Message = "删除成功";
                }
                else
                {
                    mData.Status = ApiStatusCode.Status_Err;
                    mData.Message = "删除失败";
                }
            }
            return mData;
        }
    }
}
