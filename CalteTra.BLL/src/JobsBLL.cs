/*
 * Manages a user's jobs. It adds a job under a per-user unique name with the next sort index,
 * renames and reorders jobs, and deletes a job together with the website links and categories tied
 * to its id. Each operation checks its inputs in order behind a bContinue or iResult flag, so the
 * first failure sets the response and the later steps are skipped. Reordering and deletion run
 * their writes in one ambient TransactionScope that is completed only while the flag stays
 * positive. Lookups and listings pass straight through to the DAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class JobsBLL
    {
        DataHelper20251029 dataHelper;
        JobsDAL mJobsDAL;
        UserInfoBLL mUserInfoBLL;
        WebsiteCategoriesDAL mWebsiteCategoriesDAL;
        WebsiteLinksDAL mWebsiteLinksDAL;


        public JobsBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;

            mJobsDAL = new JobsDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            mWebsiteCategoriesDAL= new WebsiteCategoriesDAL(dataHelper);
            mWebsiteLinksDAL = new WebsiteLinksDAL(dataHelper);
        }

        /// <summary>
        /// Filters the supplied list in memory, not the database, returning every job with exactly
        /// that name and user id; an empty result means none matches.
        /// </summary>
        public List<JobsModel> CheckJobExist(string jobName, int ui_id, List<JobsModel> jobs_list)
        {
            List<JobsModel> jobs = new List<JobsModel>();
            return jobs_list.Where(p => p.j_name == jobName && p.j_user_id == ui_id).ToList();
        }

        /// <summary>
        /// Rejects a name the user already has, then appends the job. The response carries the row
        /// read back by name, so it includes the stored id.
        /// </summary>
        public JsonDetailResponse<JobsModel> Insert(JobsRequest request, int j_user_id)
        {
            JsonDetailResponse<JobsModel> Response = new JsonDetailResponse<JobsModel>();
            bool bContinue = true;

            if (bContinue)
            {
                if (GetModel(request.name, j_user_id) != null)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "记录已存在，请不要重复添加";
                }
            }
            if (bContinue)
            {
                // The new job goes after the current highest index: with a maximum of 4 it gets
                // index 5.
                int maxIndex = mJobsDAL.GetMaxIndex(j_user_id);
                JobsModel fm = new JobsModel();
                fm.j_user_id = j_user_id;
                fm.j_name = request.name;
                fm.j_index = (maxIndex + 1);
                int iiResult = mJobsDAL.Insert(fm);
                if (iiResult == 0)
                {
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "添加失败";
                }
                else
                {
                    JobsModel jobsModel = mJobsDAL.GetModel(request.name, j_user_id);
                    Response.obj = jobsModel;
                    Response.Status = ApiStatusCode.Status_Success;
                    Response.Message = "添加成功";
                }
            }

            return Response;
        }

        public JsonBaseResponse Change(JobsRequest request, int j_user_id)
        {
            JsonBaseResponse Response = new JsonBaseResponse();
            bool bContinue = true;

            if (bContinue)
            {
                if (string.IsNullOrEmpty(request.name))
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "请填写职业名称";
                }
            }
            if (bContinue && request.Id <= 0)
            {
                bContinue = false;
                Response.Status = ApiStatusCode.Status_Err;
                Response.Message = "未传ID值";
            }
            if (bContinue)
            {
                // The lookup is by the new name for this user, so renaming a job to its own
                // current name also finds a match and is refused.
                if (GetModel(request.name, j_user_id) != null)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "记录已存在，请不要重复添加";
                }
            }
            if (bContinue)
            {
                // Any non-zero count from the update counts as success.
                int iResult = mJobsDAL.Change(j_user_id,request.name, request.Id);
                if (iResult == 0)
                {
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "修改失败";
                }
                else
                {
                    Response.Status = ApiStatusCode.Status_Success;
                    Response.Message = "修改成功";
                }
            }

            return Response;
        }

        public JsonBaseResponse UpdateSort(JobsRequest request, int j_user_id)
        {
            JsonBaseResponse Response = new JsonBaseResponse();
            bool bContinue = true;
            if (bContinue)
            {
                if (request.SortArr == null)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "排序信息不能为空";
                }
            }
            // Null and empty lists are checked in separate steps, so Count is never read on a null
            // list.
            if (bContinue)
            {
                if (request.SortArr.Count == 0)
                {
                    bContinue = false;
                    Response.Status = ApiStatusCode.Status_Err;
                    Response.Message = "排序信息不能为空";
                }
            }
            if (bContinue)
            {
                int iResult = 1;
                TransactionOptions transactionOption = new TransactionOptions();
                transactionOption.IsolationLevel = IsolationLevel.ReadCommitted;
                transactionOption.Timeout = TimeSpan.FromSeconds(30);
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOption))
                {
                    if (iResult > 0)
                    {
                        // Each entry's Index is written for its Id together with the user id. The
                        // per-entry results are not inspected, so iResult stays 1 and the scope is
                        // completed after the loop.
                        foreach(var v in request.SortArr)
                        {
                            mJobsDAL.UpdateSort(j_user_id,v.Id, v.Index);
                        }
                    }
                    if (iResult > 0)
                    {
                        transactionScope.Complete();
                    }
                }

                if (iResult > 0)
                {
                    Response.Status = ApiStatusCode.Status_Success;
                    Response.Message = "更新成功";
                }
            }

            return Response;
        }

        public JobsModel GetModel(int j_id)
        {
            return mJobsDAL.GetModel(j_id);
        }

        public JobsModel GetModel(string j_name, int j_user_id)
        {
            return mJobsDAL.GetModel(j_name,j_user_id);
        }

        public List<JobsModel> GetList(int j_user_id)
        {
            return mJobsDAL.GetList(j_user_id);
        }

        public JsonBaseResponse Del(JobsRequest request, int j_user_id)
        {
            JsonBaseResponse Response = new JsonBaseResponse();

            int iResult = 1;
            if (iResult > 0 && request.Id <= 0)
            {
                iResult = 0;
                Response.Status = (ApiStatusCode.Status_Err);
                Response.Message = "ID值不正确";
            }
            JobsModel jobs = null;
            if (iResult > 0)
            {
                jobs = mJobsDAL.GetModel(request.Id);
                // A job owned by another user is reported the same way as a missing one.
                if (jobs == null || jobs.j_user_id != j_user_id)
                {
                    iResult = 0;
                    Response.Status = (ApiStatusCode.Status_Err);
                    Response.Message = "未找到关联记录";
                }
            }
            if (iResult > 0)
            {
                TransactionOptions transactionOption = new TransactionOptions();
                transactionOption.IsolationLevel = IsolationLevel.ReadCommitted;
                transactionOption.Timeout = TimeSpan.FromSeconds(30);
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOption))
                {
                    if (iResult > 0)
                    {
                        iResult = mJobsDAL.Del(request.Id);
                        if (iResult == 0)
                        {
                            Response.Status = (ApiStatusCode.Status_Err);
                            Response.Message = "删除失败 未找到关联记录";
                        }
                    }
                    if (iResult > 0)
                    {
                        // Links and then categories referencing the job id are removed in the same
                        // scope, only after the job row itself was deleted; their counts do not
                        // affect completion.
                        mWebsiteLinksDAL.DelWidthJobId(jobs.j_id, j_user_id);
                    }
                    if(iResult > 0)
                    {
                        mWebsiteCategoriesDAL.DelWidthJobId(jobs.j_id,j_user_id);
                    }
                    if (iResult > 0)
                    {
                        transactionScope.Complete();
                    }
                }

            }


            // Success is reported only when every check and the job delete passed.
            if (iResult > 0)
            {
                Response.Status = (ApiStatusCode.Status_Success);
                Response.Message = "删除成功";
            }

            return Response;
        }
    }
}
