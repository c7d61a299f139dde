/*
 * Receives download-task commands as a JSON POST and sends back a JSON reply for the user named by
 * the Bearer token. Post picks a handler from the request's Act value. Each handler checks its
 * inputs, validates the token with UserInfoBLL.ValidateToken, then calls DownloadTaskBLL using
 * that user's id. The handler builds a response object and serializes it into _JsonContent, which
 * Post returns. Post must set _req before it dispatches, and the handlers share _sMessage as the
 * reply message. The result filter then writes the returned string as the body without changing
 * it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using CalteTra.BLL;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 下载管理 API（需登录 Bearer Token）。
    /// Act：GetDownloadTasks / AddDownloadTask / StartTask / PauseTask / DeleteTask / PauseAllDownloadTasks。
    /// 资源按用户隔离，仅操作当前用户自己的任务。
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class DownloadTaskController : BearerControllerBase, IResultFilter
    {
        /// <summary>
        /// Every task read or write goes through this BLL, and each call carries the caller's ui_id
        /// converted to int, so one user's calls never name another user's id.
        /// </summary>
        private readonly DownloadTaskBLL _DownloadTaskBLL;
        private readonly UserInfoBLL _UserInfoBLL;

        /// <summary>
        /// Handlers read Address, RequestId and TaskId from this field, not from a parameter, so it
        /// has to be assigned before any handler runs.
        /// </summary>
        private DownloadTaskRequest _req = new DownloadTaskRequest();
        /// <summary>
        /// Each handler writes this as its final step, and Post returns it.
        /// </summary>
        private string _JsonContent = string.Empty;
        /// <summary>
        /// Each handler resets this at its start, overwrites it at every failure or success point,
        /// and copies it into Message just before serializing.
        /// </summary>
        private string _sMessage = string.Empty;

        public DownloadTaskController(CalteTra.DAL.DataHelper20251029 mDataHelper20251029)
        {
            // Both BLLs share the one injected data helper.
            _DownloadTaskBLL = new DownloadTaskBLL(mDataHelper20251029);
            _UserInfoBLL = new UserInfoBLL(mDataHelper20251029);
        }

        #region 统一内容类型过滤器

        /// <summary>
        /// Post returns JSON it has already serialized. Left alone, Produces("application/json")
        /// would send that string through the JSON formatter, which would quote and escape it a
        /// second time. Swapping in a StringOutputFormatter limited to application/json writes the
        /// body exactly as built.
        /// </summary>
        public void OnResultExecuting(ResultExecutingContext context)
        {
            // Only ObjectResults carrying a string are changed. Any other result keeps the default
            // formatters.
            if (context.Result is ObjectResult objectResult)
            {
                if (objectResult.Value is string)
                {
                    var stringOutputFormatter = new StringOutputFormatter();
                    // The default media types are cleared so that the formatter claims only
                    // application/json, the type that Produces allows.
                    stringOutputFormatter.SupportedMediaTypes.Clear();
                    stringOutputFormatter.SupportedMediaTypes.Add("application/json");

                    // Clearing the list first leaves the string formatter as the only one left to
                    // choose.
                    objectResult.Formatters.Clear();
                    objectResult.Formatters.Add(stringOutputFormatter);
                }
            }
        }

        /// <summary>
        /// IResultFilter requires this method, and nothing needs to happen after the result is
        /// written.
        /// </summary>
        public void OnResultExecuted(ResultExecutedContext context) { }

        #endregion

        #region 主入口

        /// <summary>
        /// A body larger than 16 × 1024 = 16384 bytes is rejected before this action runs.
        /// </summary>
        [HttpPost]
        [RequestSizeLimit(16 * 1024)] // 16KB 上限
        [Produces("application/json")]
        public string Post([FromBody] DownloadTaskRequest req)
        {
            // Each handler leaves its serialized reply in _JsonContent. These instance fields hold
            // state for a single request.
            _req = req;
            _JsonContent = string.Empty;

            // Act is matched exactly and is case-sensitive. An unknown or missing Act falls
            // through to the Status_Bad reply.
            if (req.Act == "GetDownloadTasks")
            {
                GetDownloadTasks();
            }
            else if (req.Act == "AddDownloadTask")
            {
                AddDownloadTask();
            }
            else if (req.Act == "StartTask")
            {
                // Start, pause and delete share one handler and differ only in the state word
                // passed on: "run", "pause" or "remove".
                SetDesiredTask("run");
            }
            else if (req.Act == "PauseTask")
            {
                SetDesiredTask("pause");
            }
            else if (req.Act == "DeleteTask")
            {
                SetDesiredTask("remove");
            }
            else if (req.Act == "PauseAllDownloadTasks")
            {
                PauseAllDownloadTasks();
            }
            else
            {
                // This reply carries only Status and Message, with no task data.
                JsonBaseResponse objResult = new JsonBaseResponse();
                objResult.Status = ApiStatusCode.Status_Bad;
                objResult.Message = "请求参数异常，已被系统拒绝";
                _JsonContent = JsonConvert.SerializeObject(objResult);
            }

            return _JsonContent;
        }

        #endregion

        #region Act 处理函数

        /// <summary>
        /// 读取当前用户的下载任务列表。
        /// </summary>
        private void GetDownloadTasks()
        {
            JsonDataResponse<DownloadTaskModel> objResult = new JsonDataResponse<DownloadTaskModel>();
            // Status starts as Status_Bad, so any path that does not reach the success block
            // reports failure.
            objResult.Status = ApiStatusCode.Status_Bad;

            _sMessage = "请求异常";

            bool bOut = true;
            // objUser stays null until validation succeeds. The `!` uses below depend on bOut
            // being true only when objUser is non-null.
            UserInfoModel? objUser;
            string sMessage;
            string sErr;
            string sToken = BearerToken;

            objUser = null;

            try
            {
                // Each step runs only while bOut is true. The first failure keeps its own Status
                // and message, and every later step is skipped.
                if (bOut)
                {
                    // Validation fails if there is no user or if sMessage is not empty, even when
                    // a user comes back. A non-empty sMessage is used as the Status, otherwise
                    // Status_Token_Err is used. sErr becomes the Message, or "无效操作" if it is
                    // empty.
                    objUser = _UserInfoBLL.ValidateToken(-1, sToken, out bool bIsNarroWindow, out sMessage, out sErr);

                    if (objUser == null || !string.IsNullOrEmpty(sMessage))
                    {
                        bOut = false;
                        objResult.Status = (string.IsNullOrEmpty(sMessage) ? ApiStatusCode.Status_Token_Err : sMessage);
                        _sMessage = (string.IsNullOrEmpty(sErr) ? "无效操作" : sErr);
                    }
                }

                // If validation failed, this empty list is never attached, and Data keeps its
                // default.
                List<DownloadTaskModel> lstData = new List<DownloadTaskModel>();

                // 用户隔离：只读当前用户的任务
                if (bOut)
                {
                    // If Convert.ToInt32 or GetForUser throws, the catch turns the reply into
                    // Status_Bad with "操作异常".
                    lstData = _DownloadTaskBLL.GetForUser(Convert.ToInt32(objUser!.ui_id));
                }

                if (bOut)
                {
                    // Data is exactly what GetForUser returned for this user.
                    objResult.Data = lstData;
                    objResult.Status = ApiStatusCode.Status_Success;
                    _sMessage = "操作成功";
                }
            }
            catch (Exception)
            {
                // This overrides any Status set earlier, such as a token error, and no exception
                // detail goes into the reply.
                objResult.Status = ApiStatusCode.Status_Bad;
                _sMessage = "操作异常";
            }

            // Message is written only here, so the last value stored in _sMessage is the one that
            // is sent.
            objResult.Message = _sMessage;

            _JsonContent = JsonConvert.SerializeObject(objResult);
        }

        /// <summary>
        /// 用户提交下载任务：校验站点地址与请求号后创建任务。
        /// </summary>
        private void AddDownloadTask()
        {
            JsonDetailResponse<DownloadTaskModel> objResult = new JsonDetailResponse<DownloadTaskModel>();
            objResult.Status = ApiStatusCode.Status_Bad;

            _sMessage = "请求异常";

            bool bOut = true;
            // The trimmed address is the value that gets validated, stored and compared below.
            // Leading and trailing spaces never reach CreateTask.
            string sAddress = (_req.Address ?? string.Empty).Trim();
            // RequestId is not trimmed, so surrounding spaces make it fail the GUID check below.
            string sRequestId = _req.RequestId ?? string.Empty;

            // 入口校验：站点地址合法，且 requestId 须为 GUID
            if (!DownloadTaskBLL.IsValidAddress(sAddress) || !Guid.TryParseExact(sRequestId, "N", out _))
            {
                bOut = false;
                _sMessage = "请求参数异常";
            }

            string sMessage;
            string sErr;
            UserInfoModel? objUser;
            string sToken = BearerToken;

            objUser = null;

            try
            {
                if (bOut)
                {
                    // The same rule as in GetDownloadTasks applies: a null user or a non-empty
                    // sMessage stops every later step.
                    objUser = _UserInfoBLL.ValidateToken(-1, sToken, out bool bIsNarroWindow, out sMessage, out sErr);

                    if (objUser == null || !string.IsNullOrEmpty(sMessage))
                    {
                        bOut = false;
                        objResult.Status = (string.IsNullOrEmpty(sMessage) ? ApiStatusCode.Status_Token_Err : sMessage);
                        _sMessage = (string.IsNullOrEmpty(sErr) ? "无效操作" : sErr);
                    }
                }

                DownloadTaskModel? objTask = null;

                if (bOut)
                {
                    // The user id, the permission id, the trimmed address and the request id
                    // exactly as sent are all passed to CreateTask.
                    objTask = _DownloadTaskBLL.CreateTask(
                        Convert.ToInt32(objUser!.ui_id),
                        objUser.ui_permission_id,
                        sAddress,
                        sRequestId);

                    // On either failure below, Status stays Status_Bad and obj is left unset.
                    if (objTask == null)
                    {
                        bOut = false;
                        _sMessage = "创建下载任务失败";
                    }
                    // 落表的站点地址须与请求一致
                    else if (!string.Equals(objTask.SourceAddress, sAddress, StringComparison.Ordinal))
                    {
                        bOut = false;
                        _sMessage = "站点地址与请求不一致";
                    }
                }

                if (bOut)
                {
                    // Only on success does the reply carry the created task in obj.
                    objResult.obj = objTask;
                    objResult.Status = ApiStatusCode.Status_Success;
                    _sMessage = "操作成功";
                }
            }
            catch (Exception)
            {
                objResult.Status = ApiStatusCode.Status_Bad;
                _sMessage = "操作异常";
            }

            objResult.Message = _sMessage;

            _JsonContent = JsonConvert.SerializeObject(objResult);
        }

        /// <summary>
        /// 开始/暂停/删除任务的公共处理：仅操作当前用户自己的任务，写入期望状态。
        /// </summary>
        private void SetDesiredTask(string sDesiredState)
        {
            bool bOut;

            JsonBaseResponse objResult = new JsonBaseResponse();
            objResult.Status = ApiStatusCode.Status_Bad;

            _sMessage = "请求异常";
            bOut = true;

            // 入口校验：task_id 必须是 GUID
            string sTaskId = _req.TaskId ?? string.Empty;
            // The task id must use the same 32-hex-digit "N" form as RequestId. Any other form
            // stops the request before the token is checked.
            if (!Guid.TryParseExact(sTaskId, "N", out _))
            {
                bOut = false;
                _sMessage = "请求参数异常";
            }

            string sMessage;
            string sErr;
            UserInfoModel? objUser;
            string sToken = BearerToken;

            objUser = null;

            try
            {
                if (bOut)
                {
                    objUser = _UserInfoBLL.ValidateToken(-1, sToken, out bool bIsNarroWindow, out sMessage, out sErr);

                    if (objUser == null || !string.IsNullOrEmpty(sMessage))
                    {
                        bOut = false;
                        objResult.Status = (string.IsNullOrEmpty(sMessage) ? ApiStatusCode.Status_Token_Err : sMessage);
                        _sMessage = (string.IsNullOrEmpty(sErr) ? "无效操作" : sErr);
                    }
                }

                if (bOut)
                {
                    // 任务属主校验：确认任务属于当前用户
                    DownloadTaskModel? objTask = _DownloadTaskBLL.GetForUser(sTaskId, Convert.ToInt32(objUser!.ui_id));
                    if (objTask == null)
                    {
                        bOut = false;
                        objResult.Status = ApiStatusCode.Status_NoPermission;
                        _sMessage = "任务不存在或无权限操作";
                    }
                }

                if (bOut)
                {
                    // The user id is passed again here, so the write is also scoped to this user.
                    // A false result gives Status_Bad with "写操作失败".
                    bool bOK = _DownloadTaskBLL.SetDesiredState(
                        sTaskId,
                        Convert.ToInt32(objUser!.ui_id),
                        sDesiredState);

                    if (!bOK)
                    {
                        bOut = false;
                        _sMessage = "写操作失败";
                    }
                }

                if (bOut)
                {
                    // Success is reached only after the format check, token validation, the
                    // ownership lookup and the write have all passed.
                    objResult.Status = ApiStatusCode.Status_Success;
                    _sMessage = "操作成功";
                }
            }
            catch (Exception)
            {
                objResult.Status = ApiStatusCode.Status_Bad;
                _sMessage = "操作异常";
            }

            objResult.Message = _sMessage;

            _JsonContent = JsonConvert.SerializeObject(objResult);
        }

        /// <summary>
        /// 一键全部暂停当前用户的全部任务。
        /// </summary>
        private void PauseAllDownloadTasks()
        {
            // Pausing everything needs no request fields, only a valid token.
            JsonBaseResponse objResult = new JsonBaseResponse();
            objResult.Status = ApiStatusCode.Status_Bad;

            _sMessage = "请求异常";

            bool bOut = true;
            string sMessage;
            string sErr;
            UserInfoModel? objUser;
            string sToken = BearerToken;

            objUser = null;

            try
            {
                if (bOut)
                {
                    objUser = _UserInfoBLL.ValidateToken(-1, sToken, out bool bIsNarroWindow, out sMessage, out sErr);

                    if (objUser == null || !string.IsNullOrEmpty(sMessage))
                    {
                        bOut = false;
                        objResult.Status = (string.IsNullOrEmpty(sMessage) ? ApiStatusCode.Status_Token_Err : sMessage);
                        _sMessage = (string.IsNullOrEmpty(sErr) ? "无效操作" : sErr);
                    }
                }

                if (bOut)
                {
                    // Success depends only on PauseAll not throwing. Its result is not checked.
                    _DownloadTaskBLL.PauseAll(Convert.ToInt32(objUser!.ui_id));
                }

                if (bOut)
                {
                    objResult.Status = ApiStatusCode.Status_Success;
                    _sMessage = "操作成功";
                }
            }
            catch (Exception)
            {
                // If the token check or PauseAll throws, the reply becomes Status_Bad with "操作异常".
                objResult.Status = ApiStatusCode.Status_Bad;
                _sMessage = "操作异常";
            }

            objResult.Message = _sMessage;

            // The reply carries only Status and Message. The tasks that were paused are not
            // listed.
            _JsonContent = JsonConvert.SerializeObject(objResult);
        }

        #endregion
    }
}
