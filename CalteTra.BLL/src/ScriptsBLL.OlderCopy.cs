/*
 * Business layer for scripts, mostly forwarding to ScriptsDAL. SetWaitRunByVoiceKw turns a spoken
 * keyword into a script marked for running. It tries the voice keyword table first and the
 * script's own keyword second. GetWaitRunModel and SetRunResult read and record that run through
 * the DAL. Del removes a script and its voice links inside one TransactionScope.
 */
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using System.Transactions;

namespace CalteTra.BLL
{
    public class ScriptsBLL
    {
        DataHelper20251029 dataHelper;

        private ScriptsDAL mScriptsDAL;
        private VoiceScriptsDAL mVoiceScriptsDAL;

        private UserInfoBLL mUserInfoBLL;

        public ScriptsBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mScriptsDAL = new ScriptsDAL(this.dataHelper);
            this.mVoiceScriptsDAL = new VoiceScriptsDAL(this.dataHelper);
        }
        public int Insert(ScriptsModel m)
        {
            return this.mScriptsDAL.Insert(m);
        }

        /// <summary>
        /// A voice mapping hit uses vs_script_id and does not fall back to GetModelByKw, so a
        /// mapping to a missing script returns 0. With no mapping, the script is searched by kw
        /// directly. Either way the script goes to SetWaitingRun with an empty string, the keyword
        /// and true. The result is the DAL count, or 0 when no script is found.
        /// </summary>
        public int SetWaitRunByVoiceKw(string kw)
        {
            int iR = 0;
            VoiceScriptsModel? tVoiceScriptsModel = this.mVoiceScriptsDAL.SearchKeyword(kw);
            if (tVoiceScriptsModel != null)
            {
                ScriptsModel? tScriptsModel = this.mScriptsDAL.GetModelById(tVoiceScriptsModel.vs_script_id);
                if (tScriptsModel != null)
                {
                    iR = this.mScriptsDAL.SetWaitingRun(Convert.ToInt32(tScriptsModel.s_id), "", kw, true);
                }
            }
            else
            {
                ScriptsModel? tScriptsModel = this.mScriptsDAL.GetModelByKw(kw);
                if (tScriptsModel != null)
                {
                    iR = this.mScriptsDAL.SetWaitingRun(Convert.ToInt32(tScriptsModel.s_id), "", kw, true);
                }
            }
            return iR;
        }

        public int SetRunResult(int s_id, string s_result)
        {
            return this.mScriptsDAL.SetRunResult(s_id, s_result);
        }

        public int Change(ScriptsModel scriptsModel, int s_id)
        {
            return this.mScriptsDAL.Change(scriptsModel, s_id);
        }

        public ScriptsModel? GetModel(string s_name)
        {
            return this.mScriptsDAL.GetModel(s_name);
        }
        public ScriptsModel? GetModelById(int s_id)
        {
            return this.mScriptsDAL.GetModelById(s_id);
        }

        public ScriptsModel? GetWaitRunModel()
        {
            return this.mScriptsDAL.GetWaitRunModel();
        }

        /// <summary>
        /// Pages through all scripts; a PageSize or PageIndex of 0 or below becomes 20 and 1
        /// respectively. Example: PageSize -5 and PageIndex 3 give 20 rows per page, page 3. Always
        /// reports success.
        /// </summary>
        public JsonDataResponse<ScriptsModel> GetList(ScriptsRequest request)
        {
            JsonDataResponse<ScriptsModel> response = new JsonDataResponse<ScriptsModel>();

            PageInfo pi = new PageInfo();

            pi.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
            pi.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
            // OrderByCode 0 is passed as is to the DAL.
            pi.OrderByCode = 0;

            List<ScriptsModel> mScriptsModelList = this.mScriptsDAL.GetList(pi);

            response.Data = mScriptsModelList;
            response.Status = ApiStatusCode.Status_Success;
            response.Message = "success";

            return response;
        }

        public int DelDefaultScript()
        {
            int iR = this.mScriptsDAL.DelDefaultScript();
            return iR;
        }


        /// <summary>
        /// Deletes the script and its voice keyword links in one transaction. A zero result from
        /// the script delete leaves the scope uncompleted, so both deletes roll back.
        /// </summary>
        public JsonBaseResponse Del(int s_id)
        {
            JsonBaseResponse response = new JsonBaseResponse();

            int iR = 1;

            // ReadCommitted isolation with a 30 second timeout; work running past the timeout
            // aborts the transaction.
            TransactionOptions transactionOptions = new TransactionOptions
            {
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Required joins an ambient transaction if the caller has one, so an outer scope also
            // decides the outcome.
            using (var scope = new TransactionScope(
              TransactionScopeOption.Required,
              transactionOptions))
            {

                // An iR of 0 means no script row was deleted, and the voice links are left alone.
                iR = this.mScriptsDAL.Del(s_id);
                if (iR == 0)
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "删除失败";
                }
                else
                {
                    // A script with no voice links gives 0 here, which is not a failure.
                    int iVs = this.mVoiceScriptsDAL.DelByScriptId(s_id);
                    // Setting iR to 0 here is what keeps the scope from being completed.
                    if (iVs < 0)
                    {
                        iR = 0;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "删除关联语音记录失败";
                    }
                }
                // The success status is set only together with Complete; failure statuses were set
                // in the branches above.
                if (iR > 0)
                {
                    scope.Complete();
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "删除成功";
                }
            }

            return response;
        }
    }
}
