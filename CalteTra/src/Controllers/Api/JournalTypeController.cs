/*
 * Handles one POST endpoint that reads an action code from the request body and sends it to one of
 * four journal-type operations: list, add, change or delete. Post stores the request in a field,
 * calls the matching handler, and returns whatever that handler left in the response field. Each
 * handler follows the same steps: start from an error response, validate the bearer token through
 * the user-info layer, run field checks in order while a flag stays true, call the journal-type
 * business layer, then serialize the result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using CalteTra.BLL;
using CalteTra.Utils;
using CalteTra.Model;
using CalteTra.DAL;
using Newtonsoft.Json;
using System.Text;
using System;
using System.Collections.Generic;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class JournalTypeController : BearerControllerBase
    {

        /// <summary>
        /// Request being processed. Post assigns it before dispatch, and the handlers read it
        /// instead of taking parameters, so they only work after Post has set it.
        /// </summary>
        JournalTypeRequest req;
        JournalTypeBLL bll;
        UserInfoBLL bllUserInfo;

        /// <summary>
        /// Serialized JSON returned by Post. Each handler overwrites it at its end, and it stays
        /// empty when the action code matches none of the four branches.
        /// </summary>
        string response = string.Empty;
        private readonly IWebHostEnvironment _env;
        DataHelper20251029 _dataHelper;

        /// <summary>
        /// Both business-layer objects share the injected data helper, so journal-type and
        /// user-info calls go through the same instance.
        /// </summary>
        public JournalTypeController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;

            this._dataHelper = _dataHelper;
            bll = new JournalTypeBLL(_dataHelper);
            bllUserInfo = new UserInfoBLL(_dataHelper);
        }

        [HttpPost]
        public string Post([FromBody] JournalTypeRequest req)
        {
            this.req = req;
            // Action codes are compared with exact string equality in an else-if chain, so at most
            // one handler runs, and an unknown Act runs none.
            if (req.Act == ResourceLookup.GetString(968290590))
            {
                GetList();
            }
            else if (req.Act == ResourceLookup.GetString(968290204))
            {
                AddJournalType();
            }
            else if (req.Act == ResourceLookup.GetString(968290161))
            {
                ChangeJournalType();
            }
            else if (req.Act == ResourceLookup.GetString(968290121))
            {
                DelJournalType();
            }

            return response;
        }


        /// <summary>
        /// Creates a journal type named req.JournalType, owned by the token's user. The name check
        /// runs before token validation here, so an empty name is reported with code 10001 even
        /// when the token is bad.
        /// </summary>
        public void AddJournalType()
        {
            JsonBaseResponse jsonResponse = new JsonBaseResponse();
            jsonResponse.Status = ApiStatusCode.Status_Err;

            // Code 10000 goes with the generic failure message. Each later check increments
            // errIndex first, so whichever check fails reports its own number.
            int errIndex = 10000;

            jsonResponse.Message = ResourceLookup.GetString(968288875) + errIndex.ToString();
            bool flag = true;

            errIndex++;
            if (flag && string.IsNullOrEmpty(req.JournalType))
            {
                jsonResponse.Message = ResourceLookup.GetString(968288498) + errIndex.ToString();
                flag = false;
            }
            string uiType = string.Empty;
            string tempStatus = string.Empty;
            UserInfoModel userItem = null;
            bool isAdmin = true;
            if (flag)
            {
                // ValidateToken has three outcomes: null means the token failed; a user with an
                // empty uiType means success; a user with a non-empty uiType means rejection, with
                // uiType used as the message and tempStatus as the status.
                userItem = bllUserInfo.ValidateToken(-1, this.BearerToken, out isAdmin, out tempStatus, out uiType);
                if (userItem == null)
                {
                    // Token 验证失败
                    flag = false;
                    jsonResponse.Status = ApiStatusCode.Status_Token_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290368);
                }
                else
                {
                    // 验证成功
                    if (uiType == string.Empty)
                    {
                        jsonResponse.IsAdmin = isAdmin ? ResourceLookup.GetString(968132536) : ResourceLookup.GetString(968132528);
                    }
                    else
                    {
                        flag = false;
                        jsonResponse.Status = tempStatus;
                        jsonResponse.Message = uiType;
                    }
                }
            }
            if (flag)
            {
                JournalTypeModel journalTypeItem = new JournalTypeModel();
                journalTypeItem.jt_name = req.JournalType;
                // The owner comes from the validated user, not from the request body.
                journalTypeItem.jt_user_id = userItem.ui_id;
                // Insert reports a row count; any value above zero counts as success, and anything
                // else counts as failure.
                int count = bll.Insert(journalTypeItem);
                if (count > 0)
                {
                    jsonResponse.Status = ApiStatusCode.Status_Success;
                    jsonResponse.Message = ResourceLookup.GetString(968290540);
                }
                else
                {
                    jsonResponse.Status = ApiStatusCode.Status_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290434);
                }

            }
            // Serialization runs on every path, so a failed check still produces a response
            // carrying the last status and message that were set.
            response = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);

        }

        /// <summary>
        /// Deletes journal type req.Id after confirming that GetModel returns it for the calling
        /// user. Here token validation comes first, so with a valid token an id of 0 yields code
        /// 10001 and a missing row yields 10002.
        /// </summary>
        public void DelJournalType()
        {
            JsonBaseResponse jsonResponse = new JsonBaseResponse();
            jsonResponse.Status = ApiStatusCode.Status_Err;

            int errIndex = 10000;

            jsonResponse.Message = ResourceLookup.GetString(968288875) + errIndex.ToString();
            bool flag = true;

            UserInfoModel userItem = null;
            string uiType = string.Empty;
            string tempStatus = string.Empty;

            bool isAdmin = true;
            if (flag)
            {
                userItem = bllUserInfo.ValidateToken(-1, this.BearerToken, out isAdmin, out tempStatus, out uiType);
                if (userItem == null)
                {
                    // Token 验证失败
                    flag = false;
                    jsonResponse.Status = ApiStatusCode.Status_Token_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290368);
                }
                else
                {
                    // 验证成功
                    if (uiType == string.Empty)
                    {
                        jsonResponse.IsAdmin = isAdmin ? ResourceLookup.GetString(968132536) : ResourceLookup.GetString(968132528);
                    }
                    else
                    {
                        flag = false;
                        jsonResponse.Status = tempStatus;
                        jsonResponse.Message = uiType;
                    }
                }
            }

            errIndex++;
            if (flag && req.Id == 0)
            {
                jsonResponse.Message = ResourceLookup.GetString(968288348) + errIndex.ToString();
                flag = false;
            }

            JournalTypeModel itemInfo = null;
            // errIndex is incremented even after an earlier check has failed. The false flag stops
            // any later message from replacing the first one.
            errIndex++;
            if (flag)
            {
                itemInfo = bll.GetModel(req.Id, Convert.ToInt32(userItem.ui_id));
                if (itemInfo == null)
                {
                    jsonResponse.Message = ResourceLookup.GetString(968290142) + errIndex.ToString();
                    flag = false;
                }
            }

            if (flag)
            {
                // Del receives only the id, so the GetModel lookup above is the step that ties the
                // delete to a row returned for the calling user.
                int count = bll.Del(req.Id);
                if (count > 0)
                {
                    jsonResponse.Status = ApiStatusCode.Status_Success;
                    jsonResponse.Message = ResourceLookup.GetString(968290540);
                }
                else
                {
                    jsonResponse.Status = ApiStatusCode.Status_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290105);
                }
            }
            response = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
        }

        /// <summary>
        /// Renames journal type req.Id to req.JournalType. Checks run in the order token, name, id,
        /// lookup, giving code 10001 for an empty name, 10002 for id 0 and 10003 when the row is
        /// not found for the user.
        /// </summary>
        public void ChangeJournalType()
        {
            JsonBaseResponse jsonResponse = new JsonBaseResponse();
            jsonResponse.Status = ApiStatusCode.Status_Err;

            int errIndex = 10000;

            jsonResponse.Message = ResourceLookup.GetString(968288875) + errIndex.ToString();
            bool flag = true;

            UserInfoModel userItem = null;
            string uiType = string.Empty;
            string tempStatus = string.Empty;

            bool isAdmin = true;
            if (flag)
            {
                userItem = bllUserInfo.ValidateToken(-1, this.BearerToken, out isAdmin, out tempStatus, out uiType);
                if (userItem == null)
                {
                    // Token 验证失败
                    flag = false;
                    jsonResponse.Status = ApiStatusCode.Status_Token_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290368);
                }
                else
                {
                    // 验证成功
                    if (uiType == string.Empty)
                    {
                        jsonResponse.IsAdmin = isAdmin ? ResourceLookup.GetString(968132536) : ResourceLookup.GetString(968132528);
                    }
                    else
                    {
                        flag = false;
                        jsonResponse.Status = tempStatus;
                        jsonResponse.Message = uiType;
                    }
                }
            }

            errIndex++;
            if (flag && string.IsNullOrEmpty(req.JournalType))
            {
                jsonResponse.Message = ResourceLookup.GetString(968288498) + errIndex.ToString();
                flag = false;
            }

            errIndex++;
            if (flag && req.Id == 0)
            {
                jsonResponse.Message = ResourceLookup.GetString(968288348) + errIndex.ToString();
                flag = false;
            }

            // The lookup runs only while flag is true, which also ensures userItem is non-null
            // before ui_id is read.
            JournalTypeModel itemInfo = flag ? bll.GetModel(req.Id, Convert.ToInt32(userItem.ui_id)) : null;

            errIndex++;
            if (flag && itemInfo == null)
            {
                jsonResponse.Message = ResourceLookup.GetString(968290142) + errIndex.ToString();
                flag = false;
            }

            if (flag)
            {
                // The update model is built fresh rather than from itemInfo and carries only the
                // name and the id, converted to the string form that jt_id uses.
                JournalTypeModel journalTypeItem = new JournalTypeModel();
                journalTypeItem.jt_name = req.JournalType;
                journalTypeItem.jt_id = req.Id.ToString();
                
                int count = bll.Change(journalTypeItem);
                if (count > 0)
                {
                    jsonResponse.Status = ApiStatusCode.Status_Success;
                    jsonResponse.Message = ResourceLookup.GetString(968290540);
                }
                else
                {
                    jsonResponse.Status = ApiStatusCode.Status_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290056);
                }

            }
            response = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
        }

        /// <summary>
        /// Returns the journal types belonging to the calling user. Unlike the other handlers it
        /// has no field checks, and its initial message has no error-code suffix.
        /// </summary>
        public void GetList()
        {
            JsonDataResponse<JournalTypeModel> jsonResponse = new JsonDataResponse<JournalTypeModel>();
            jsonResponse.Status = ApiStatusCode.Status_Err;
            jsonResponse.Message = ResourceLookup.GetString(968290526);

            bool flag = true;

            UserInfoModel userItem = null;
            string uiType = string.Empty;
            string tempStatus = string.Empty;

            bool isAdmin = true;
            if (flag)
            {
                userItem = bllUserInfo.ValidateToken(-1, this.BearerToken, out isAdmin, out tempStatus, out uiType);
                if (userItem == null)
                {
                    // Token 验证失败
                    flag = false;
                    jsonResponse.Status = ApiStatusCode.Status_Token_Err;
                    jsonResponse.Message = ResourceLookup.GetString(968290368);
                }
                else
                {
                    // 验证成功
                    if (uiType == string.Empty)
                    {
                        jsonResponse.IsAdmin = isAdmin ? ResourceLookup.GetString(968132536) : ResourceLookup.GetString(968132528);
                    }
                    else
                    {
                        flag = false;
                        jsonResponse.Status = tempStatus;
                        jsonResponse.Message = uiType;
                    }
                }
            }


            if (flag)
            {
                List<JournalTypeModel> list = bll.GetList(Convert.ToInt32(userItem.ui_id));
                // Only a null list maps to the no-data status. An empty list is still returned as
                // success, with Data serialized as an empty array.
                if (list != null)
                {
                    jsonResponse.Data = list;
                    jsonResponse.Status = ApiStatusCode.Status_Success;
                    jsonResponse.Message = ResourceLookup.GetString(968290540);
                }
                else
                {
                    jsonResponse.Status = ApiStatusCode.Status_NoData;
                    jsonResponse.Message = ResourceLookup.GetString(968291866);
                }
            }
            response = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
        }
    }

    
}
