/*
 * Manages journal categories posted as JSON to Api/JournalType, which ASP.NET Core routing matches
 * case-insensitively. Post keeps the body in the request field, dispatches on Act, and returns the
 * JSON that the chosen action wrote into res. Unlike the journal endpoints, the caller is
 * identified by the inherited BearerToken rather than a token field in the body. Each action
 * validates under one flag that stops at the first failure, numbering errors from 10001, and
 * deletes and changes first confirm the category through GetModel with both the id and the
 * caller's ui_id.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class JournalTypeController : BearerControllerBase
    {
        /// <summary>
        /// Filled by Post before dispatch; the actions read all input from it.
        /// </summary>
        private JournalTypeRequest request;
        private JournalTypeBLL mJournalTypeBLL;
        private UserInfoBLL mUserInfoBLL;

        private readonly IWebHostEnvironment _env;
        DataHelper20251029 mDataHelper;
        /// <summary>
        /// Reply JSON; it stays empty when Act matches no branch.
        /// </summary>
        string res = "";

        public JournalTypeController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;

            mDataHelper = _dataHelper;
            mJournalTypeBLL = new JournalTypeBLL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }

        [HttpPost]
        public string Post([FromBody] JournalTypeRequest req)
        {
            request = req;
            // Act values are compared exactly, so a name in different case falls through to the
            // empty reply.
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "AddJournalType")
            {
                AddJournalType();
            }
            else if (req.Act == "ChangeJournalType")
            {
                ChangeJournalType();
            }
            else if (req.Act == "DelJournalType")
            {
                DelJournalType();
            }

            return res;
        }

        #region 添加记录
        /// <summary>
        /// Adds a category; the name is checked before the token (code 10001), so an empty name is
        /// rejected without any token lookup.
        /// </summary>
        public void AddJournalType()
        {
            int cw = 10000;

            JsonBaseResponse jr = new JsonBaseResponse();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误 错误码：" + cw;

            bool flag = true;
            cw++;
            if (flag && string.IsNullOrEmpty(request.JournalType))
            {
                jr.Message ="类别不能为空 错误码：" + cw;
                flag = false;
            }

            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                // A null user is a login error, an empty token output accepts the caller, and a
                // non-empty one is returned with err_msg as status and the token text as message.
                user = mUserInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out err_msg, out token);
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

            if (flag)
            {
                JournalTypeModel jm = new JournalTypeModel();
                jm.jt_name = request.JournalType;
                // The new category is tied to the caller through jt_user_id.
                jm.jt_user_id = user.ui_id;

                // Only a positive Insert result counts as success.
                int ji = mJournalTypeBLL.Insert(jm);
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


        #region 删除记录
        /// <summary>
        /// Deletes a category after the token check: a zero Id gives 10001, and no match for this
        /// id and caller gives 10002.
        /// </summary>
        public void DelJournalType()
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
                user = mUserInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out err_msg, out token);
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
            // Only zero is rejected; negative ids go on to the lookup.
            if (flag && request.Id == 0)
            {
                jr.Message = "类别ID不能为空 错误码：" + cw;
                flag = false;
            }

            JournalTypeModel jm = null;
            cw++;
            if (flag)
            {
                // The lookup receives the caller's integer ui_id alongside the id, and a null
                // result is reported as not found.
                jm = mJournalTypeBLL.GetModel(request.Id, Convert.ToInt32(user.ui_id));
                if (jm == null)
                {
                    jr.Message = "类别不存在 错误码：" + cw;
                    flag = false;
                }
            }

            if (flag)
            {
                // Del receives only the id; the lookup above is the only step tying it to the
                // caller.
                int zj = mJournalTypeBLL.Del(request.Id);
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
        /// Renames a category; checks run token, empty name (10001), zero Id (10002) and lookup by
        /// id and caller (10003).
        /// </summary>
        public void ChangeJournalType()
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
                user = mUserInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out err_msg, out token);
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
            if (flag && string.IsNullOrEmpty(request.JournalType))
            {
                jr.Message = "类别不能为空 错误码：" + cw;
                flag = false;
            }

            cw++;
            if (flag && request.Id == 0)
            {
                jr.Message = "类别ID不能为空 错误码：" + cw;
                flag = false;
            }

            // The lookup is skipped after an earlier failure, so user is never dereferenced when
            // token validation returned null.
            JournalTypeModel jm = flag ? mJournalTypeBLL.GetModel(request.Id,Convert.ToInt32(user.ui_id)) : null;
            cw++;
            if(flag && jm == null)
            {
                jr.Message = "类别不存在 错误码：" + cw;
                flag = false;
            }


            if (flag)
            {
                // A fresh model carrying only the new name and the id is sent; the fetched one
                // served only to prove the category exists for this caller.
                jm = new JournalTypeModel();
                jm.jt_name = request.JournalType;
                jm.jt_id = request.Id.ToString();

                // Only a positive Change result counts as success.
                int ji = mJournalTypeBLL.Change(jm);
                if (ji > 0)
                {
                    jr.Status = ApiStatusCode.Status_Success;
                    jr.Message = "success" ;
                }
                else
                {
                    jr.Status = ApiStatusCode.Status_Err;
                    jr.Message = "修改失败" ;
                }
            }

            res = JsonConvert.SerializeObject(jr);
        }
        #endregion


        #region 获取记录列表
        /// <summary>
        /// Lists the caller's categories by integer ui_id; a null result is reported as no data,
        /// while an empty list is returned as success.
        /// </summary>
        public void GetList()
        {
            JsonDataResponse<JournalTypeModel> jr = new JsonDataResponse<JournalTypeModel>();
            jr.Status = ApiStatusCode.Status_Err;
            jr.Message = "参数错误";

            bool flag = true;
            string token = "";
            string err_msg = "";
            UserInfoModel user = null;
            bool isAdmin = true;

            if (flag)
            {
                user = mUserInfoBLL.ValidateToken(-1, BearerToken, out isAdmin, out err_msg, out token);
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

            if (flag)
            {
                List<JournalTypeModel> mjt = mJournalTypeBLL.GetList(Convert.ToInt32(user.ui_id));
                if (mjt != null)
                {
                    jr.Data = mjt;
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
    }
}
