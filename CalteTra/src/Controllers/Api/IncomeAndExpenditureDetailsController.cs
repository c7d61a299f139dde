/*
 * Serves a single POST endpoint for a user's income and expenditure records. It validates the
 * bearer token, then picks a handler by the request's Act value: list, add, change or delete. Post
 * stores the request and the caller's user id in fields before dispatch, and each handler reads
 * those fields. Each handler writes its serialized JSON reply into the shared res field, which
 * Post then returns. Each handler validates its input step by step and reports the first failing
 * check with a numbered error code.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using HtmlAgilityPack;
using CalteTra.Model;
using Newtonsoft.Json;
using CalteTra.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using Microsoft.AspNetCore.Hosting;
using System.Security.Policy;
namespace CalteTra.Controllers.Api
{
    public class IncomeAndExpenditureDetailsController : ControllerBase
    {
        /// <summary>
        /// Set by Post before any handler runs; the handlers read their input only from here, so
        /// calling one directly without Post gives it no request.
        /// </summary>
        IncomeAndExpenditureDetailsRequest request;
        IncomeAndExpenditureDetailsBLL mIncomeAndExpenditureDetailsBLL;
        UserInfoBLL mUserInfoBLL;
        /// <summary>
        /// Taken from the validated token's user and passed to every business-layer call, so
        /// records are read and written with the caller's id.
        /// </summary>
        int userId;
        private readonly IWebHostEnvironment _env;
        DataHelper20251029 mDataHelper;

        /// <summary>
        /// Both business-layer objects are built over the same injected data helper.
        /// </summary>
        public IncomeAndExpenditureDetailsController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            mIncomeAndExpenditureDetailsBLL = new IncomeAndExpenditureDetailsBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }

        /// <summary>
        /// Starts empty, so an unrecognised Act makes Post return an empty string rather than JSON.
        /// </summary>
        string res = "";
        [HttpPost]
        public string Post([FromBody] IncomeAndExpenditureDetailsRequest req)
        {
            request = req;
            // Failure is signalled either by a null user or by a non-empty message, and both cases
            // return the status and message that validation supplied.
            UserInfoModel user = mUserInfoBLL.ValidateToken(-1, req.BearerToken, out bool isAdmin, out string status, out string msg);
            if (user == null || !string.IsNullOrEmpty(msg))
            {
                return JsonConvert.SerializeObject(new JsonBaseResponse { Status = status, Message = msg });
            }
            userId = Convert.ToInt32(user.ui_id);
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "AddIncomeAndExpenditureDetails")
            {
                AddIncomeAndExpenditureDetails();
            }
            else if (req.Act == "ChangeIncomeAndExpenditureDetails")
            {
                ChangeIncomeAndExpenditureDetails();
            }
            else if (req.Act == "DelIncomeAndExpenditureDetails")
            {
                DelIncomeAndExpenditureDetails();
            }

            // Whichever handler ran has overwritten res with its serialized response by this
            // point.
            return res;
        }

        public void AddIncomeAndExpenditureDetails()
        {
            // The code starts at 10000 and is incremented before each check, so the number in a
            // message shows which check failed; here a bad money format reports 10001.
            int errUnderStr = 10000;
            JsonBaseResponse ge = new JsonBaseResponse();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误 错误码：" + errUnderStr;

            bool bNext = true;
            errUnderStr++;

            if (bNext)
            {
                StringManage ns = new StringManage();
                // Money must pass the IsMoney check before anything is inserted; if it fails,
                // nothing is inserted and the error message is returned.
                if (!ns.IsMoney(request.money))
                {
                    ge.Message = "金钱的格式不正确 错误码：" + errUnderStr;
                    bNext = false;
                }
            }

            if (bNext)
            {
                IncomeAndExpenditureDetailsModel em = new IncomeAndExpenditureDetailsModel();
                em.iaed_tt = request.tt;
                em.iaed_dowhat = request.dowhat;
                em.iaed_pur = request.pur;
                em.iaed_money = request.money;
                em.iaed_addtime = request.addtime;
                // The owner always comes from the token, never from the request body.
                em.iaed_user_id = userId;

                int i = mIncomeAndExpenditureDetailsBLL.Insert(em);
                // Any positive count returned by Insert is treated as success; zero or less gives
                // the add-failed message.
                if (i > 0)
                {
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_Err;
                    ge.Message = "添加失败";
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }



        public void DelIncomeAndExpenditureDetails()
        {
            int errUnderStr = 10000;
            JsonBaseResponse ge = new JsonBaseResponse();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误 错误码：" + errUnderStr;

            bool bNext = true;
            errUnderStr++;

            // An Id of zero gives code 10001; a missing record gives 10002.
            if (bNext && request.Id == 0)
            {
                ge.Message = "类别ID不能为空 错误码：" + errUnderStr;
                bNext = false;
            }
            // This lookup runs even when the Id check failed, but its result is only used while
            // bNext is still true, so the first error's message is the one kept.
            IncomeAndExpenditureDetailsModel em = mIncomeAndExpenditureDetailsBLL.GetModel(request.Id, userId);
            errUnderStr++;

            if (bNext && em == null)
            {
                ge.Message = "类别不存在 错误码：" + errUnderStr;
                bNext = false;
            }

            if (bNext)
            {
                //删收入支出
                int i = mIncomeAndExpenditureDetailsBLL.Del(request.Id, userId);
                if (i > 0)
                {
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_Err;
                    ge.Message = "删除失败";
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }

        public void ChangeIncomeAndExpenditureDetails()
        {
            int errUnderStr = 10000;
            JsonBaseResponse ge = new JsonBaseResponse();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误 错误码：" + errUnderStr;

            bool bNext = true;
            errUnderStr++;

            // Codes here are 10001 for an empty money value, 10002 for a zero Id, and 10003 when
            // the record is not found. Money is only checked for being empty here, not for its
            // format.
            if (bNext && String.IsNullOrEmpty(request.money))
            {
                ge.Message = "不能为空 错误码：" + errUnderStr;
                bNext = false;
            }

            errUnderStr++;
            if (bNext && request.Id == 0)
            {
                ge.Message = "ID不能为空 错误码：" + errUnderStr;
                bNext = false;
            }

            // The lookup passes userId along with the Id, and a null result is reported as not
            // existing.
            IncomeAndExpenditureDetailsModel em = mIncomeAndExpenditureDetailsBLL.GetModel(request.Id, userId);
            errUnderStr++;
            if (bNext && em == null)
            {
                ge.Message = "不存在 错误码：" + errUnderStr;
                bNext = false;
            }

            if (bNext)
            {
                // Only the type, what, purpose and money fields are overwritten; the add time and
                // owner keep the values loaded from the stored record.
                IncomeAndExpenditureDetailsModel m = em;
                m.iaed_tt = request.tt;
                m.iaed_dowhat = request.dowhat;
                m.iaed_pur = request.pur;
                m.iaed_money = request.money;
                int i = mIncomeAndExpenditureDetailsBLL.Change(m);
                if (i > 0)
                {
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_Err;
                    ge.Message = "修改失败";
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }

        public void GetList()
        {
            JsonDataResponse<IncomeAndExpenditureDetailsModel> ge = new JsonDataResponse<IncomeAndExpenditureDetailsModel>();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误";

            bool bNext = true;

            if (bNext)
            {
                PageInfo p = new PageInfo();
                // Non-positive paging values fall back to defaults; for example, PageSize 0 and
                // PageIndex -2 become 30 and 1.
                p.PageSize = request.PageSize <= 0 ? 30 : request.PageSize;
                p.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
                List<IncomeAndExpenditureDetailsModel> m = mIncomeAndExpenditureDetailsBLL.GetList(p, userId);
                // Only a null result counts as no data; an empty list is still reported as success
                // with empty Data.
                if (m != null)
                {
                    ge.Data = m;
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_NoData;
                    ge.Message = "no data";
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }

    }
}
