/*
 * Single POST endpoint for voice features that dispatches on Act. "open" marks a script to run
 * from a spoken keyword. "OpenVoiceWrite", "AppendContent" and "Keep" switch voice writing on or
 * off, append recognized text, and call Keep on a writing session through VoiceWriteQueueBLL. Post
 * stores the request in _req and clears _response. Each handler reads _req and leaves its JSON in
 * _response for Post to return, so handlers rely on Post having set those fields. The three
 * voice-write handlers share one sequence: validate GUID ids and input, validate the bearer token,
 * call the queue, and map exception types to a status and message.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using static CalteTra.Model.ApiStatusCode;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class VoiceScriptsController : BearerControllerBase
    {
        // 服务器环境变量
        private readonly IWebHostEnvironment _hostingEnvironment;

        #region 私有变量
        /// <summary>
        /// Built in the constructor from the injected data helper, not injected themselves.
        /// </summary>
        private UserInfoBLL _userInfoBLL;
        private ScriptsBLL _scriptsBLL;
        private VoiceScriptsDAL _voiceScriptsDAL;
        private DataHelper20251029 _dataHelper;
        /// <summary>
        /// Per-request state shared between Post and the handlers. ASP.NET Core creates a
        /// controller per request, so these fields are not shared across requests.
        /// </summary>
        private VoiceRequest _req;
        private string _response = string.Empty; // 响应数据
        #endregion 私有变量

        public VoiceScriptsController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _hostingEnvironment = env;
            this._dataHelper = _dataHelper;
            _scriptsBLL = new ScriptsBLL(this._dataHelper);
            _voiceScriptsDAL = new VoiceScriptsDAL(this._dataHelper);
            _userInfoBLL = new UserInfoBLL(this._dataHelper);
        }

        #region 公开方法

        /// <summary>
        /// Post
        /// </summary>
        /// <param name="req"> 请求Model </param>
        [HttpPost]
        [RequestSizeLimit(16 * 1024)]
        public string Post([FromBody] VoiceRequest? req)
        {
            // When req is null the next branch returns before any handler reads _req.
            _req = req!;
            _response = string.Empty;


            // Act is compared case-sensitively, so "Open" or a null Act falls through to the final
            // error branch.
            if (req == null)
            {
                JsonBaseResponse errorResponse = new JsonBaseResponse();
                errorResponse.Status = ApiStatusCode.Status_Err;
                errorResponse.Message = "请求身体为空";
                return JsonConvert.SerializeObject(errorResponse);
            }
            else if (req.Act == "open")
            {
                SpeechRecognition();
            }
            else if (req.Act == "OpenVoiceWrite")
            {
                OpenVoiceWrite();
            }
            else if (req.Act == "AppendContent")
            {
                VoiceWriteContent();
            }
            else if (req.Act == "Keep")
            {
                KeepVoiceWrite();
            }
            else
            {
                JsonBaseResponse errorResponse = new JsonBaseResponse();
                errorResponse.Status = ApiStatusCode.Status_Err;
                errorResponse.Message = "请求方法为空";
                _response = JsonConvert.SerializeObject(errorResponse);
            }
            // Returns the JSON that the chosen handler stored in _response.
            return _response;
        }

        /// <summary>
        /// 语音识别
        /// </summary>
        public void SpeechRecognition()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err; // 请求失败
            response.Message = "请求失败"; // 请求失败

            // Stays true only while token validation succeeds, and gates the script-selection
            // step.
            bool tempTokenRes = true; // 存储token验证结果是否正常

            UserInfoModel tempUser;
            bool tempIsAdmin;
            string tempCode;
            string tempMessage = string.Empty;
            int result;
            #region 1.0 验证是否登录后才可操作
            tempUser = null;
            if (tempTokenRes)
            {
                tempIsAdmin = true;
                // Three outcomes: a null user gives a token error; an empty message proceeds and
                // records admin status; any other message returns the validator's own code and
                // text.
                tempUser = _userInfoBLL.ValidateToken(1, BearerToken, out tempIsAdmin, out tempCode, out tempMessage);
                if (tempUser == null)
                {// 重新登录
                    tempTokenRes = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = msgBLL.Msg_request_error;
                }
                else if (tempMessage == string.Empty)
                {
                    // IsAdmin reuses the success and error status codes as a yes/no flag.
                    response.IsAdmin = tempIsAdmin == true ? Status_Success : Status_Err; // 是否为管理员
                }
                else
                {
                    tempTokenRes = false;
                    response.Status = tempCode;
                    response.Message = tempMessage;
                }
            }
            #endregion 1.0 验证是否登录后才可操作

            #region 2.0 保存
            if (tempTokenRes)
            {
                // Refused while any voice write is active; HasActiveVoiceWrite takes no user
                // argument. The early return still stores the serialized response.
                if (_userInfoBLL.HasActiveVoiceWrite())
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "已有语音写入活跃，请先完成或挂起";
                    _response = JsonConvert.SerializeObject(response);
                    return;
                }
                // A positive result is success. -1 means no runnable or default script; any other
                // value, e.g. 0, is reported as a wrong keyword.
                result = _scriptsBLL.SetWaitRunByVoiceKw(_req.voice_content);
                if (result > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "唤起成功，请点击“语音写入”按钮";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = result == -1 ? "请添加运行脚本或设置默认脚本" : "语音关键词错误";
                }
            }
            #endregion 2.0 保存

            // Also reached after a failed token check, so the token error is what gets stored.
            _response = JsonConvert.SerializeObject(response);
        }

        public void OpenVoiceWrite()
        {
            // The default message is replaced at the end by message, which ends up either a
            // validation, token or queue error or the success text.
            JsonDetailResponse<VoiceWriteStateModel> response = new JsonDetailResponse<VoiceWriteStateModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "请求身体为空";
            bool ok = true;
            string message = response.Message;
            var session = _req.voice_write_session ?? string.Empty;
            var mode = _req.voice_write_enabled;
            // The session must be a hyphenated 36-character GUID ("D" format, no braces), and mode
            // only 0 or 1; e.g. 2 is rejected before any token check.
            if (!Guid.TryParseExact(session, "D", out _) || mode is not (0 or 1))
            {
                ok = false;
                message = "请求无效";
            }
            UserInfoModel? user = null;
            if (ok)
            {
                // A null user gives Status_Token_Err, otherwise the validator's status. An empty
                // validator message falls back to Msg_request_error.
                user = _userInfoBLL.ValidateToken(1, BearerToken, out _, out var tokenStatus, out var tokenMessage);
                if (user == null || !string.IsNullOrEmpty(tokenMessage))
                {
                    ok = false;
                    response.Status = user == null ? ApiStatusCode.Status_Token_Err : tokenStatus;
                    message = string.IsNullOrEmpty(tokenMessage) ? msgBLL.Msg_request_error : tokenMessage;
                }
            }
            VoiceWriteStateModel? state = null;
            if (ok)
            {
                try
                {
                    // Convert.ToInt32 throws if ui_id is not numeric, which lands in the generic
                    // catch. mode == 1 becomes the enable flag.
                    state = new VoiceWriteQueueBLL(_dataHelper).SetMode(Convert.ToInt32(user!.ui_id), BearerToken!, session, mode == 1);
                }
                catch (UnauthorizedAccessException)
                {
                    ok = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    message = "请重新登录";
                }
                catch (ArgumentException)
                {
                    ok = false;
                    message = "请求无效";
                }
                catch (InvalidOperationException invalid)
                {
                    ok = false;
                    message = invalid.Message;
                }
                catch (Exception)
                {
                    ok = false;
                    message = "操作执行失败: 未知服务错误";
                }
            }
            if (ok)
            {
                // The state from the queue is returned only on success. The success text is
                // identical in all three voice-write handlers.
                response.obj = state;
                response.Status = ApiStatusCode.Status_Success;
                message = "唤起成功，请点击“语音写入”按钮";
            }
            response.Message = message;
            _response = JsonConvert.SerializeObject(response);
        }

        public void VoiceWriteContent()
        {
            JsonDetailResponse<VoiceWriteStateModel> response = new JsonDetailResponse<VoiceWriteStateModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "请求身体为空";
            bool ok = true;
            string message = response.Message;
            var session = _req.voice_write_session ?? string.Empty;
            var clientMessageId = _req.voice_write_message_id ?? string.Empty;
            var content = _req.voice_content ?? string.Empty;
            // Both ids must be "D"-format GUIDs, and content must be non-blank and at most 2048
            // characters; e.g. 2049 characters is rejected before the token check.
            if (!Guid.TryParseExact(session, "D", out _) || !Guid.TryParseExact(clientMessageId, "D", out _) || string.IsNullOrWhiteSpace(content) || content.Length > 2048)
            {
                ok = false;
                message = "请求无效";
            }
            UserInfoModel? user = null;
            if (ok)
            {
                user = _userInfoBLL.ValidateToken(1, BearerToken, out _, out var status, out var tokenMessage);
                if (user == null || !string.IsNullOrEmpty(tokenMessage))
                {
                    ok = false;
                    response.Status = user == null ? ApiStatusCode.Status_Token_Err : status;
                    message = string.IsNullOrEmpty(tokenMessage) ? msgBLL.Msg_request_error : tokenMessage;
                }
            }
            VoiceWriteStateModel? state = null;
            if (ok)
            {
                try
                {
                    // The client message id is passed to Append alongside the session and content.
                    state = new VoiceWriteQueueBLL(_dataHelper).Append(Convert.ToInt32(user!.ui_id), BearerToken!, session, clientMessageId, content);
                }
                catch (UnauthorizedAccessException)
                {
                    ok = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    message = "请重新登录";
                }
                catch (ArgumentException)
                {
                    ok = false;
                    message = "请求无效";
                }
                catch (InvalidOperationException invalid)
                {
                    ok = false;
                    message = invalid.Message;
                }
                catch (Exception)
                {
                    ok = false;
                    message = "操作执行失败: 未知服务错误";
                }
            }
            if (ok)
            {
                response.obj = state;
                response.Status = ApiStatusCode.Status_Success;
                message = "唤起成功，请点击“语音写入”按钮";
            }
            response.Message = message;
            _response = JsonConvert.SerializeObject(response);
        }

        public void KeepVoiceWrite()
        {
            JsonDetailResponse<VoiceWriteStateModel> response = new JsonDetailResponse<VoiceWriteStateModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "请求身体为空";
            bool ok = true;
            string message = response.Message;
            var session = _req.voice_write_session ?? string.Empty;
            // Keep only needs a valid session GUID; no content or mode is checked.
            if (!Guid.TryParseExact(session, "D", out _))
            {
                ok = false;
                message = "请求无效";
            }
            UserInfoModel? user = null;
            if (ok)
            {
                user = _userInfoBLL.ValidateToken(1, BearerToken, out _, out var status, out var tokenMessage);
                if (user == null || !string.IsNullOrEmpty(tokenMessage))
                {
                    ok = false;
                    response.Status = user == null ? ApiStatusCode.Status_Token_Err : status;
                    message = string.IsNullOrEmpty(tokenMessage) ? msgBLL.Msg_request_error : tokenMessage;
                }
            }
            VoiceWriteStateModel? state = null;
            if (ok)
            {
                try
                {
                    // Failures are mapped the same way as in OpenVoiceWrite and VoiceWriteContent.
                    state = new VoiceWriteQueueBLL(_dataHelper).Keep(Convert.ToInt32(user!.ui_id), BearerToken!, session);
                }
                catch (UnauthorizedAccessException)
                {
                    ok = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    message = "请重新登录";
                }
                catch (ArgumentException)
                {
                    ok = false;
                    message = "请求无效";
                }
                catch (InvalidOperationException invalid)
                {
                    ok = false;
                    message = invalid.Message;
                }
                catch (Exception)
                {
                    ok = false;
                    message = "操作执行失败: 未知服务错误";
                }
            }
            if (ok)
            {
                response.obj = state;
                response.Status = ApiStatusCode.Status_Success;
                message = "唤起成功，请点击“语音写入”按钮";
            }
            response.Message = message;
            _response = JsonConvert.SerializeObject(response);
        }
        #endregion 公开方法
    }
}
