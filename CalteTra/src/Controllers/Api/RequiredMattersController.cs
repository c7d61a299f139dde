/*
 * Serves a token-protected JSON endpoint for reminder items, called "required matters". A single
 * POST action reads the request's Act field and sends it to one handler. Handlers list, check,
 * add, update, delay, finish and delete items. Add and update first work out the next notice date
 * from the reminder type, then may turn the item text into an MP3 by calling an external speech
 * service. Each handler writes its serialized reply into the shared _responseMsg field, which Post
 * returns. Voice generation reports failure to its caller through the _voiceGenerationWarning
 * field, so the handler can stop before the item is saved.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using static CalteTra.Controllers.RequiredMattersConfig;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 重要事项控制器
    /// 提供重要事项的增删改查和提醒功能
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class RequiredMattersController : BearerControllerBase
    {
        // 声明私有变量存储OpenSpeech服务地址和默认音色
        private readonly string openSpeechUrl;
        /// <summary>
        /// Read from the ApiKey configuration entries, but used only as the voice name passed to
        /// DoubaoVoiceData.GetVoice when a request leaves man null. It is never sent as a
        /// credential; the speech service token comes from the system info record.
        /// </summary>
        private readonly string defaultVoiceName;
        private readonly ILogger<RequiredMattersController> _logger;

        //声明子类变量
        //请求对象
        private RequiredMattersReqeust _request = null;
        //权限对象
        private RequiredMattersBLL _requiredMattersBLL = null;
        /// <summary>
        /// Injected once per controller instance and shared with every BLL object this controller
        /// builds, so all database work for a request goes through the same helper.
        /// </summary>
        private DataHelper20251029 _dataHelper = null;
        /// <summary>
        /// Supplies ValidateToken, which every handler except GET calls before touching data.
        /// </summary>
        private UserInfoBLL _userInfoBLL = null;
        /// <summary>
        /// Used only by AudioMathAsync to read the bearer token for the speech service from the
        /// first system info record.
        /// </summary>
        private SystemInfoBLL _systemInfoBLL = null;
        //多出参数
        private string _responseMsg = string.Empty;
        /// <summary>
        /// Cleared at the start of each PrepareVoiceAsync call and set to the exception message
        /// when generation fails. Add and Update read it right after that call to decide whether to
        /// abort without saving.
        /// </summary>
        private string _voiceGenerationWarning = string.Empty;
        /// <summary>
        /// Static, so one client and its connection pool serve every request in the process. Both
        /// the task-creation POST and the MP3 download use it, and each of those calls gets the
        /// 120-second timeout.
        /// </summary>
        private static readonly HttpClient _downloadHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };
        /// <summary>
        /// Static with a count of one, so it serializes work across all controller instances. Post
        /// takes it only for adds whose title is reserved; that makes the existence check and the
        /// insert for such titles run one request at a time.
        /// </summary>
        private static readonly SemaphoreSlim _ttsOperationLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 构造函数，注入数据访问层和配置服务
        /// </summary>
        /// <param name="_dataHelper">数据访问助手</param>
        /// <param name="configuration">配置服务</param>
        public RequiredMattersController(DataHelper20251029 _dataHelper, IConfiguration configuration, ILogger<RequiredMattersController> logger)
        {
            // The BLL objects built here reuse this helper. Only the required-matters BLL is built
            // later, in Post, once per request.
            this._dataHelper = _dataHelper;  // 设置数据访问
            _logger = logger;

            //用户权限对象
            _userInfoBLL = new UserInfoBLL(this._dataHelper);
            _systemInfoBLL = new SystemInfoBLL(this._dataHelper);

            // 从配置文件中读取OpenSpeech服务相关配置
            openSpeechUrl = ReadTtsSetting(
                configuration,
                "ObsaRixTTS:BaseUrl",
                "ObsaRixServices:TTS:BaseUrl");
            // Both settings follow the same rule: the first key if it holds non-blank text,
            // otherwise the second key. Either value may end up null when neither key is set.
            defaultVoiceName = ReadTtsSetting(
                configuration,
                "ObsaRixTTS:ApiKey",
                "ObsaRixServices:TTS:ApiKey");
        }

        /// <summary>
        /// 获取配置值，如果不存在则返回默认值
        /// </summary>
        /// <returns>配置值或默认值</returns>
        static String ReadTtsSetting(
            IConfiguration configuration,
            string primaryKey,
            string defaultValue)
        {
            // Trimming happens before the blank check, so a value of only spaces counts as missing
            // and the fallback key is tried.
            var primaryValue = configuration[primaryKey]?.Trim();
            if (!string.IsNullOrWhiteSpace(primaryValue))
            {
                return primaryValue;
            }

            // The parameter named defaultValue is used as a second configuration key, not as a
            // literal default. The result is that key's trimmed value, or null when it is absent.
            return configuration[defaultValue]?.Trim();
        }

        /// <summary>
        /// 处理GET请求
        /// </summary>
        /// <returns>JSON格式的字符串</returns>
        [HttpGet]
        public string GET()
        {
            // Works as a liveness probe. It returns a success status with no token check and no
            // data.
            return JsonConvert.SerializeObject(new JsonBaseResponse() { Status = ApiStatusCode.Status_Success });
        }

        /// <summary>
        /// 以JSON格式输出指定状态码的响应
        /// </summary>
        private async Task WriteJsonAsync(int statusCode, string status, string message)
        {
            var result = new JsonBaseResponse();
            result.Status = status;
            result.Message = message;
            // Writes the reply straight to the HTTP response instead of returning a string, so a
            // status code other than 200 can be set.
            Response.StatusCode = statusCode;
            Response.ContentType = "application/json; charset=utf-8";
            // Clearing ContentLength means no fixed length is announced before the body is
            // written. Writing stops if the client aborts the request.
            Response.ContentLength = null;
            await Response.WriteAsync(JsonConvert.SerializeObject(result), HttpContext.RequestAborted);
        }

        /// <summary>
        /// 处理POST请求，根据act参数执行不同操作
        /// </summary>
        /// <param name="req">请求对象，包含操作类型和参数</param>
        /// <returns>JSON格式的响应字符串</returns>
        [HttpPost]
        public async Task<String> Post([FromBody] RequiredMattersReqeust req)
        {
            // 播放次数为负数的请求属于非法请求
            if ((req.Act == Msg_AddReqeust || req.Act == Msg_UpdateReqeust) &&
                req.play_count != null && req.play_count < 0)
            {
                // This guard runs before _request is set and before any handler. A negative play
                // count on add or update is rejected without a token check, while null passes and
                // is filled in later.
                return JsonConvert.SerializeObject(new JsonBaseResponse
                {
                    Status = ApiStatusCode.Status_Err,
                    Message = Msg_Err_PlayCount
                });
            }

            // 设置请求对象
            _request = req;
            // 初始化重要事项业务逻辑层
            _requiredMattersBLL = new RequiredMattersBLL(_dataHelper);

            // 根据请求类型执行相应操作
            if (_request.Act == Msg_GetList_UserOfAdmin)
            {
                // The handlers return nothing. Each one stores its serialized reply in
                // _responseMsg, and that field is what Post returns. An Act value that matches no
                // branch leaves the field at its initial empty string.
                Do_Post_Requiredmatters_GetList_UserOfAdmin();  // 获取提醒列表
            }
            else if (_request.Act == Msg_GetList_Scripts)
            {
                Do_Post_Requiredmatters_GetList_Scripts();  // 获取脚本列表
            }
            else if (_request.Act == Msg_GetList)
            {
                Do_Post_Requiredmatters_GetList();  // 获取资料项列表
            }
            else if (_request.Act == Msg_GetTitleIsExits)
            {
                Do_Post_Requiredmatters_GetTitleIsExits();  // 检查资料项标题是否存在
            }
            else if (_request.Act == Msg_AddReqeust)
            {
                // 特定标题的新增串行执行，避免并发时重复创建
                if (IsReservedTitle(req.tt))
                {
                    // WaitAsync runs outside the try block, so Release in finally runs only after
                    // the lock was actually taken. If an add throws, the lock is still released.
                    await _ttsOperationLock.WaitAsync();
                    try
                    {
                        await Do_Post_Requiredmatters_Add();
                    }
                    finally
                    {
                        _ttsOperationLock.Release();
                    }
                }
                else
                {
                    // Adds with any other title run with no lock at all, so several of them can
                    // run at the same time.
                    await Do_Post_Requiredmatters_Add();
                }
            }
            else if (_request.Act == Msg_UpdateReqeust)
            {
                await Do_Post_Requiredmatters_Update();  // 修改资料项
            }
            else if (_request.Act == Msg_DeleteReqeust)
            {
                Do_Post_Requiredmatters_Delete();  // 删除资料项
            }
            else if (_request.Act == Msg_DelayReqeust)
            {
                Do_Post_Requiredmatters_Delay();  // 延迟资料项提醒
            }
            else if (_request.Act == Msg_FinishReqeust)
            {
                Do_Post_Requiredmatters_Finish();  // 完成资料项
            }
            else if (_request.Act == Msg_DeleteAllReqeust)
            {
                Do_Post_Requiredmatters_DeleteAll();  // 批量删除资料项
            }

            // The reply always travels as a JSON string in the body. Every error is reported
            // through the Status field, not through the HTTP status code.
            return _responseMsg;  // 返回响应数据
        }

        /// <summary>
        /// 判断标题是否为需要唯一处理的特定标题
        /// </summary>
        private static bool IsReservedTitle(string? title)
        {
            // A null title becomes an empty string, and surrounding spaces are removed before the
            // ordinal comparison. So the result is true only for one of the two fixed titles
            // exactly, with matching case and characters.
            var normalizedTitle = title?.Trim() ?? string.Empty;
            return string.Equals(normalizedTitle, "天气播报", StringComparison.Ordinal)
                || string.Equals(normalizedTitle, "天气预报", StringComparison.Ordinal);
        }

        /// <summary>
        ///  检查标题是否存在
        /// 此方法验证用户权限，检查指定标题的资料项是否已经存在
        /// </summary>
        private void Do_Post_Requiredmatters_GetTitleIsExits()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            //标题
            string title = _request.tt?.Trim() ?? string.Empty;
            // Non-reserved titles get the default error reply, with the token-error message
            // already set above. Neither the token nor the database is checked for them.
            if (!IsReservedTitle(title))
            {
                _responseMsg = JsonConvert.SerializeObject(result);
                return;
            }

            string token = string.Empty;
            string responseMsg = string.Empty;
            bool isAdmin;

            //验证access_token
            UserInfoModel user = _userInfoBLL.ValidateToken(1, BearerToken, out isAdmin, out token, out responseMsg);
            // The token counts as valid only when a user comes back and no message is returned. On
            // failure, a returned status code is kept if there is one; otherwise the generic
            // token-error status is used.
            if (user == null || !string.IsNullOrEmpty(responseMsg))
            {
                result.Status = string.IsNullOrEmpty(token) ? ApiStatusCode.Status_Token_Err : token;
                result.Message = string.IsNullOrEmpty(responseMsg) ? "Token无效。" : responseMsg;
                _responseMsg = JsonConvert.SerializeObject(result);
                return;
            }

            //查询数据
            result.Status = ApiStatusCode.Status_Success;
            result.Message = Msg_Success;
            // The yes/no answer travels in the Act field of the reply, not in Status. Status is
            // success whenever the lookup itself ran.
            result.Act = _requiredMattersBLL.ExistsByTitle(title) ? Msg_GetTitleIsExits_Yes : Msg_GetTitleIsExits_No;
            result.IsAdmin = isAdmin ? Msg_True : Msg_False;

            //序列化
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 删除重要事项的具体实现
        /// 验证用户权限，然后从数据库中删除指定ID的重要事项记录
        /// </summary>
        private void Do_Post_Requiredmatters_Delete()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            var status = true;

            //标题
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //Id
            int id = _request.Id;

            //验证TOKEN
            if (status)
            {
                bearerToken = BearerToken;
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                // The same three-way check appears in most handlers. With no user, the status is
                // the token error. With a user and an empty message, the token is accepted and the
                // admin flag is echoed. With a user and a message, ValidateToken's own status code
                // is returned.
                if (user == null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }

            //删除数据
            if (status)
            {
                // Success depends only on the affected-row count from the BLL. An id that matches
                // nothing, including the 0 from a missing Id, gives the Status_Err_Status reply,
                // whose message is built from the id.
                int sql = _requiredMattersBLL.Delete(id);
                //执行成功
                if (sql > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = Msg_Success;
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = Msg_Upd_ID + id + Msg_Upd_Err;
                }
            }

            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 延迟重要事项提醒的具体实现
        /// 验证用户权限，获取事项模型，执行延迟操作（延长提醒时间）
        /// </summary>
        private void Do_Post_Requiredmatters_Delay()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            var status = true;

            //标题
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //Id
            int id = _request.Id;

            //验证TOKEN
            if (status)
            {
                bearerToken = BearerToken;
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                if (user == null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }

            //读取数据
            RequiredMattersModel _model = null;
            if (status)
            {
                // The record is loaded first so a missing id gets a no-data reply. Delay then
                // receives the whole model, not just the id.
                _model = _requiredMattersBLL.GetModel(id);
                if (_model is null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = Msg_NoData_Json;
                }
            }

            if (status)
            {
                // Any affected-row count above zero counts as success. Zero gives the
                // delay-specific error message.
                int sql = _requiredMattersBLL.Delay(_model);
                //执行成功
                if (sql > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = Msg_Success;
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = Msg_Opt_DelayOe;
                }
            }

            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 完成重要事项的具体实现
        /// 验证用户权限，获取事项模型，执行完成操作（标记为已完成）
        /// </summary>
        private void Do_Post_Requiredmatters_Finish()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            var status = true;

            //标题
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //Id
            int id = _request.Id;

            //验证TOKEN
            if (status)
            {
                bearerToken = BearerToken;
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                if (user == null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }

            //读取数据
            RequiredMattersModel _model = null;
            if (status)
            {
                _model = _requiredMattersBLL.GetModel(id);
                if (_model is null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = Msg_NoData_Json;
                }
            }

            if (status)
            {
                // Unlike Delay, the existence check here only gates the call. Finish receives the
                // id, and the loaded model itself is not used.
                int sql = _requiredMattersBLL.Finish(id);
                //执行成功
                if (sql > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = Msg_Success;
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = Msg_Opt_FinishOe;
                }
            }

            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 批量删除重要事项的具体实现
        /// 验证用户权限，检查参数，执行批量删除操作（同时会删除语音文件）
        /// </summary>
        private void Do_Post_Requiredmatters_DeleteAll()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            var status = true;

            //验证参数
            if (status)
            {
                // Parameters are checked before the token here, so a null or empty id array is
                // rejected even when the token is bad.
                if (_request.IdArr is null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = Msg_Err_Para;
                }
                else if (_request.IdArr.Length == 0)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = Msg_Err_Para;
                }
            }

            //验证TOKEN
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            string token = string.Empty;
            bool isAdmin = false;
            if (status)
            {
                // Only the message is checked here, not the user. The delete below reads
                // user.ui_id, which relies on ValidateToken returning a user whenever its message
                // is empty.
                user = _userInfoBLL.ValidateToken(1, BearerToken, out isAdmin, out token, out responseMsg);
                if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }

            }

            //删除操作
            if (status)
            {
                //去掉错误信息
                responseMsg = string.Empty;
                // responseMsg is cleared first so that, on failure, the message sent back is
                // whatever DeleteAll wrote into it, not a leftover token message.
                int sql = _requiredMattersBLL.DeleteAll(Convert.ToInt32(user.ui_id), _request.IdArr, out responseMsg);
                //执行成功
                if (sql > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = Msg_Success;
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = responseMsg;
                }


            }


            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 修改重要事项的具体实现
        /// 验证用户权限，检查参数，根据需要重新生成语音文件，然后更新数据库记录
        /// </summary>
        private async Task Do_Post_Requiredmatters_Update()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            var status = true;

            //验证参数
            var stringManage = new StringManage();

            //标题
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //验证TOKEN
            if (status)
            {
                bearerToken = BearerToken;
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                if (user == null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }

            //验证ID
            if (_request.Id <= 0)
            {
                // A missing or non-positive id only sets the message. The token-check status stays
                // as it was, so the reply status depends on the token result.
                status = false;
                result.Message = Msg_Err_Agr_Id;
            }

            //如果是A001:特定日期
            if (_request.type == Msg_Type_A001)
            {
                //验证日期
                if (status && String.IsNullOrEmpty(_request.notice_date))
                {
                    // The three A001 checks stop at the first failure. Because each check also
                    // tests status, an earlier token or id failure keeps its own message.
                    status = false;
                    result.Message = Msg_Err_Agr_notice_date;
                }
                //验证日期
                if (status && !stringManage.IsDates(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_dayFormat;
                }
                //验证时间
                if (status && String.IsNullOrEmpty(_request.notice_time))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_time;
                }

            }

            //如果是A002：倒计时
            if (_request.type == Msg_Type_A002)
            {
                //验证间隔
                if (!stringManage.IsNumber(_request.repeat_time, false))
                {
                    // IsNumber is called with false; non-numeric input fails here. This check and
                    // the date refresh below do not look at status.
                    status = false;
                    result.Message = Msg_Err_Agr_notice_repeattime;
                }
                else
                {
                    // The notice moment is now plus repeat_time minutes. For example, "30" at
                    // 10:00 gives today's date and 10:30, and both the date and time fields are
                    // overwritten.
                    var noticeTime = DateTime.Now;
                    var eventTime = noticeTime.AddMinutes(Convert.ToInt32(_request.repeat_time));
                    //刷新日期
                    _request.notice_date = eventTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    _request.notice_time = eventTime.ToString(RequiredMattersConfig.TIME_FORMAT);
                }
            }

            //如果是A003：每天
            if (_request.type == Msg_Type_A003)
            {
                //验证时间
                if (status && String.IsNullOrEmpty(_request.notice_time))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_time;
                }
                //刷新日期
                if (status)
                {
                    // Daily reminders always get tomorrow's date. The caller's notice_time is
                    // kept.
                    var noticeTime = DateTime.Now;
                    var eventTime = noticeTime.AddDays(1);
                    _request.notice_date = eventTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    // 时间部分保持用户输入的时间，不需要刷新
                }
            }

            //如果是A004：每周
            if (_request.type == Msg_Type_A004)
            {
                //验证星期
                if (status && String.IsNullOrEmpty(_request.notice_week))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_week;
                }
                //刷新日期
                if (status)
                {
                    var eventTime = DateTime.Now;
                    // 计算到下一个所选的星期几（1-7 为周一至周日，不是数字时按周一）
                    var noticeWeekDay = int.TryParse(_request.notice_week, out int week) ? week % 7 : (int)DayOfWeek.Monday;
                    // The chosen weekday is mapped onto DayOfWeek, where Sunday is 0: "3" gives 3
                    // (Wednesday) and "7" gives 0 (Sunday). On a Friday (5), a Wednesday target
                    // gives (3 - 5 + 7) % 7 = 5 days ahead.
                    var daysUntilWeekDay = (noticeWeekDay - (int)eventTime.DayOfWeek + 7) % 7;
                    // A result of 0 means today is already the chosen day. The reminder moves a
                    // full week ahead instead of firing today.
                    if (daysUntilWeekDay == 0) daysUntilWeekDay = 7; // 如果今天就是所选的星期几，则跳到下周
                    eventTime = eventTime.AddDays(daysUntilWeekDay);

                    _request.notice_date = eventTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    _request.notice_time = Msg_Default_Notice_eventTime;
                }
            }

            //如果是A005：每月
            if (_request.type == Msg_Type_A005)
            {
                //验证日期
                if (status && String.IsNullOrEmpty(_request.notice_day))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_day;
                }
                //验证日期
                if (status)
                {
                    if (!stringManage.IsNumber(_request.notice_day, false))
                    {
                        status = false;
                        result.Message = Msg_Err_Agr_notice_dayNumber;
                    }
                    else
                    {
                        // The 1–31 range is checked here. A shorter month is handled later by
                        // clamping to that month's last day, not by rejecting the input.
                        var dayValue = Convert.ToInt32(_request.notice_day);
                        if (dayValue < 1 || dayValue > 31)
                        {
                            status = false;
                            result.Message = Msg_Err_Agr_notice_dayRange;
                        }
                    }
                }
                //刷新日期
                if (status)
                {
                    var eventTime = DateTime.Now;
                    DateTime nextMonthTime;

                    // 如果今天的日期小于设定的日期，则事项在本月
                    if (Convert.ToInt32(_request.notice_day) > eventTime.Day)
                    {
                        // The day is clamped to the month's length. For example, day 31 entered on
                        // the 10th of a 30-day month becomes the 30th of this month.
                        nextMonthTime = new DateTime(eventTime.Year, eventTime.Month, Math.Min(Convert.ToInt32(_request.notice_day), DateTime.DaysInMonth(eventTime.Year, eventTime.Month)));
                    }
                    // 如果今天的日期大于等于设定的日期，则事项在下个月
                    else
                    {
                        // 如果当前是12月，则下个月是下一年的1月
                        if (eventTime.Month == 12)
                        {
                            // When the day has already passed in December, the reminder rolls into
                            // January of the next year, so the month number never goes past 12.
                            nextMonthTime = new DateTime(eventTime.Year + 1, 1, Math.Min(Convert.ToInt32(_request.notice_day), DateTime.DaysInMonth(eventTime.Year + 1, 1)));
                        }
                        else
                        {
                            // Otherwise the next month is used, clamped to its length. Day 31
                            // entered on the 31st of January gives the last day of February, which
                            // is 28 or 29.
                            nextMonthTime = new DateTime(eventTime.Year, eventTime.Month + 1, Math.Min(Convert.ToInt32(_request.notice_day), DateTime.DaysInMonth(eventTime.Year, eventTime.Month + 1)));
                        }
                    }

                    _request.notice_date = nextMonthTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    _request.notice_time = Msg_Default_Notice_eventTime;
                }
            }

            //如果是A006：三个月
            if (_request.type == Msg_Type_A006)
            {
                //刷新日期
                var eventTime = DateTime.Now;

                // 计算下一个季度的开始时间
                var currentMonth = eventTime.Month;
                // Despite its name, this is the current quarter (1–4). For month 5: (5 - 1) / 3 +
                // 1 = 2.
                var nextQuarter = ((currentMonth - 1) / 3) + 1; // 1,2,3,4
                DateTime nextQuarterTime;

                // Quarters 1 to 3 move to the first day of the following quarter's first month.
                // Quarter 2 gives month 2 * 3 + 1 = 7, so the 1st of July.
                if (nextQuarter < 4)
                {
                    // 下一季度是当年的下一个季度
                    var nextQuarterMonth = nextQuarter * 3 + 1; // 4,7,10
                    // No status or input check applies to A006. The date is always the first day
                    // of the next quarter, and the time is the default notice time.
                    nextQuarterTime = new DateTime(eventTime.Year, nextQuarterMonth, 1);
                }
                else
                {
                    // 下一季度是明年的第一季度
                    nextQuarterTime = new DateTime(eventTime.Year + 1, 1, 1);
                }

                _request.notice_date = nextQuarterTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                _request.notice_time = Msg_Default_Notice_eventTime;
            }

            //如果是A007：特定时间
            if (_request.type == Msg_Type_A007)
            {
                //验证日期
                if (status && String.IsNullOrEmpty(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_date;
                }
                //验证日期
                if (status && !stringManage.IsDates(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_dayFormat;
                }
                // This default time is assigned even when the date checks above failed. That is
                // harmless, because a failed status skips the save.
                _request.notice_time = Msg_Default_Notice_eventTime;
            }


            if (status)
            {
                // The current record is loaded before building the new model. It is needed for the
                // existence check and for fields a request may leave out, such as play count,
                // voice and script run key.
                var oldModel = _requiredMattersBLL.GetModel(_request.Id);
                if (oldModel is null)
                {
                    result.Status = ApiStatusCode.Status_NoData;
                    result.Message = Msg_NoData_Json;
                    _responseMsg = JsonConvert.SerializeObject(result);
                    return;
                }

                var _model = new RequiredMattersModel();
                _model.rm_id = _request.Id.ToString();
                // A null play count keeps the stored value. Zero is accepted, and negatives were
                // already rejected in Post.
                _model.rm_play_count = _request.play_count ?? oldModel.rm_play_count;
                _model.rm_tt = _request.tt;
                _model.rm_ct = _request.ct;
                _model.rm_type = _request.type;
                _model.rm_repeat_time = _request.repeat_time;
                _model.rm_notice_date = _request.notice_date;
                _model.rm_notice_time = _request.notice_time;
                _model.rm_man = _request.man ?? string.Empty;
                _model.rm_emotion = _request.emotion ?? string.Empty;
                // A blank voice in the request keeps the stored file path. Any non-blank value
                // replaces it after trimming.
                _model.rm_voice = string.IsNullOrWhiteSpace(_request.voice) ? oldModel.rm_voice : _request.voice.Trim();

                // 播报文本、音色或情感变化时，需要重新生成已生成的语音文件
                var oldText = string.IsNullOrEmpty(oldModel.rm_ct) ? oldModel.rm_tt : oldModel.rm_ct;
                // The spoken text is ct, falling back to tt when ct is empty. The same fallback is
                // applied to the stored record so the two are compared on the same terms.
                var newText = string.IsNullOrEmpty(_request.ct) ? _request.tt : _request.ct;
                // The input counts as changed when the emotion, the voice person (man) or the
                // spoken text differs from what is stored.
                var voiceInputChanged = oldModel.rm_emotion != _model.rm_emotion ||
                                        oldModel.rm_man != _model.rm_man ||
                                        oldText != newText;
                // A new recording is made only for a changed input whose stored voice path
                // contains "/RequiredMatters/", the folder AudioMathAsync writes to. Backslashes
                // are turned into forward slashes before that test. The request must also not have
                // supplied a different voice.
                var regenerateVoice = voiceInputChanged &&
                                      !string.IsNullOrWhiteSpace(oldModel.rm_voice) &&
                                      oldModel.rm_voice.Replace('\\', '/').Contains("/RequiredMatters/", StringComparison.OrdinalIgnoreCase) &&
                                      _model.rm_voice == oldModel.rm_voice;
                if (regenerateVoice)
                {
                    // Blanking the voice is what makes PrepareVoiceAsync produce a new file. That
                    // method returns early whenever rm_voice is non-blank.
                    _model.rm_voice = string.Empty;
                }
                // A null script id is stored as "0". The text form is compared with the old record
                // on the next line.
                _model.rm_script_id = (_request.script_id ?? 0).ToString();
                // The last-run key is kept only while the script id stays the same. Switching
                // scripts clears it.
                _model.rm_script_last_run_key = oldModel.rm_script_id == _model.rm_script_id ? oldModel.rm_script_last_run_key : string.Empty;
                if (!string.IsNullOrEmpty(_request.notice_day))
                {
                    _model.rm_notice_day = _request.notice_day;
                }
                if (!string.IsNullOrEmpty(_request.notice_week))
                {
                    _model.rm_notice_week = _request.notice_week;
                }

                // This may call the speech service, which can wait on the network for up to the
                // client timeout. Its outcome is reported through rm_voice and
                // _voiceGenerationWarning.
                await PrepareVoiceAsync(_request, _model);

                // If generation threw, the update is abandoned and the service's message is put
                // after the failure prefix. The record keeps its old values.
                if (!string.IsNullOrWhiteSpace(_voiceGenerationWarning))
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = "语音生成失败：" + _voiceGenerationWarning;
                    _responseMsg = JsonConvert.SerializeObject(result);
                    return;
                }

                // This catches the case where regeneration was needed but PrepareVoiceAsync
                // returned early, for example because the request had no emotion. Saving then
                // would write an empty voice path over a working file.
                if (regenerateVoice && string.IsNullOrWhiteSpace(_model.rm_voice))
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = "语音重新生成失败，请稍后重试。";
                    _responseMsg = JsonConvert.SerializeObject(result);
                    return;
                }

                // The update affects nothing when the row count is zero. The reply then uses the
                // generic update-error message.
                var updateSQL = _requiredMattersBLL.Update(_model);  // 更新资料项
                if (updateSQL > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = Msg_Upd_Success;
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = Msg_Upd_Err;
                }

                _model = null;
            }

            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 获取脚本列表
        /// 此方法验证用户权限，然后返回提醒系统中的所有脚本数据供前端显示
        /// </summary>
        private void Do_Post_Requiredmatters_GetList_Scripts()
        {
            var result = new JsonDataResponse<ScriptsModel>();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            //标题
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //验证TOKEN
            user = _userInfoBLL.ValidateToken(1, BearerToken, out isAdmin, out token, out responseMsg);
            if (user == null || !string.IsNullOrEmpty(responseMsg))
            {
                result.Status = user == null ? ApiStatusCode.Status_Token_Err : token;
                result.Message = responseMsg;
            }
            else
            {
                // Scripts are read through the DAL class directly, not a BLL, using the same data
                // helper.
                var scriptsBLL = new ScriptsDAL(_dataHelper);
                List<ScriptsModel> _modelList = scriptsBLL.GetList();  // 获取所有脚本列表

                // 遍历脚本列表，清理不必要的数据
                foreach (var script in _modelList)
                {
                    // Clearing these two fields keeps the script source and its last result out of
                    // the JSON. Newtonsoft writes them as nulls under default settings.
                    script.s_script = null; // 将脚本内容设为null
                    script.s_result = null; // 将执行结果设为null
                }

                result.Data = _modelList;  // 将脚本列表赋值给响应数据
                // An empty list still comes back in Data, marked with the no-data status instead
                // of success.
                result.Status = _modelList.Count > 0 ? ApiStatusCode.Status_Success : ApiStatusCode.Status_NoData;
                result.Message = _modelList.Count > 0 ? Msg_Success : Msg_NoData;
            }

            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);  // 序列化为JSON字符串
        }

        /// <summary>
        /// 获取提醒列表
        /// 此方法验证用户权限，然后返回提醒系统中到期的重要事项数据供前端显示
        /// </summary>
        private void Do_Post_Requiredmatters_GetList_UserOfAdmin()
        {
            var result = new JsonDataResponse<RequiredMattersModel>();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;//假定为access_token异常

            var status = true;

            //标题
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //验证access_token
            if (status)
            {
                bearerToken = BearerToken;
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                // Same token rule as the other handlers. This reply type also carries the item
                // list in Data.
                if (user is null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }
            //查询数据
            if (status)
            {
                // A null list and an empty list both give the no-data status but with different
                // messages: Msg_NoData for null and Msg_Err_NoMatter for empty.
                var _modelList = _requiredMattersBLL.GetNoticeList();  // 从BLL层获取数据
                if (_modelList is not null)
                {
                    if (_modelList.Count == 0)
                    {
                        result.Status = ApiStatusCode.Status_NoData;
                        result.Message = Msg_Err_NoMatter;
                    }
                    else
                    {
                        result.Data = _modelList;  // 将数据赋值给响应对象
                        result.Status = ApiStatusCode.Status_Success;
                        result.Message = Msg_Success;

                    }
                }
                else
                {
                    result.Status = ApiStatusCode.Status_NoData;
                    result.Message = Msg_NoData;
                }

            }

            //序列化
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 获取资料项列表
        /// 此方法验证用户权限，根据type参数返回今日或所有重要事项数据
        /// </summary>
        private void Do_Post_Requiredmatters_GetList()
        {
            var result = new JsonDataResponse<RequiredMattersModel>();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;//假定为access_token异常

            var status = true;

            //标题
            string type = _request.type;
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //验证access_token
            if (status)
            {
                bearerToken = BearerToken;
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                if (user == null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }

            //异常信息
            try
            {
                //查询数据
                if (status)
                {

                    // The page size is fixed at 1000. A page index of zero or less becomes page 1,
                    // and OrderByCode 0 is handed to the BLL unchanged.
                    PageInfo _pageInfo = new PageInfo();
                    _pageInfo.PageSize = 1000;
                    _pageInfo.PageIndex = _request.PageIndex <= 0 ? 1 : _request.PageIndex;
                    _pageInfo.OrderByCode = 0;

                    // type is passed straight through to the BLL, which chooses the result set
                    // from it.
                    var _modelList = _requiredMattersBLL.GetList(_pageInfo, type);
                    if (_modelList is not null)
                    {
                        if (_modelList.Count == 0)
                        {
                            result.Status = ApiStatusCode.Status_NoData;
                            result.Message = Msg_Err_NoMatter;
                        }
                        else
                        {
                            result.Data = _modelList;//赋值
                            result.Status = ApiStatusCode.Status_Success;
                            result.Message = Msg_Success;
                        }
                    }
                    else
                    {
                        result.Status = ApiStatusCode.Status_NoData;
                        result.Message = Msg_NoData;
                    }

                }

            }
            catch (Exception ex)
            {
                // Any exception from the query is turned into an error reply. The full exception
                // text, including its stack trace, goes into the message instead of being
                // rethrown.
                result.Status = ApiStatusCode.Status_Err;
                result.Message = ex.ToString();
            }


            //序列化
            _responseMsg = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 调用Open Speech服务将文本转换为语音并生成MP3文件
        /// 此方法实现了异步的HTTP请求，处理了音频生成的完整流程
        /// </summary>
        /// <param name="text">合并后的文本</param>
        /// <param name="emotion">情感</param>
        /// <param name="voiceName">音色名称</param>
        /// <returns>生成的MP3文件的URL路径</returns>
        /// <exception cref="Exception">调用Open Speech服务失败时抛出</exception>
        private async Task<String> AudioMathAsync(string text, string emotion, string voiceName)
        {
            // 文本为空时不生成语音
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank text makes the method return an empty path without throwing. Callers
                // therefore see no voice and no warning.
                _logger.LogWarning("ObsaRixPlus TTS 跳过生成, 语音文本为空");
                return string.Empty;
            }

            // 从系统信息中读取语音服务令牌
            var systemInfo = _systemInfoBLL.GetTop1Model();
            // The token comes from the first system info record and is trimmed. A missing record
            // or a blank token throws, and PrepareVoiceAsync turns that into a generation warning.
            var apiToken = systemInfo?.si_ui_token?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(apiToken))
            {
                _logger.LogError("ObsaRixPlus TTS 配置错误, 系统信息中的令牌为空");
                throw new InvalidOperationException("ObsaRixPlus TTS配置缺失：请配置系统令牌。");
            }

            // 生成唯一的请求 ID
            var speechId = Guid.NewGuid().ToString();
            // The name passed in is mapped again through DoubaoVoiceData.GetVoice. Only its
            // voice_type goes into the request body.
            var voiceType = DoubaoVoiceData.GetVoice(voiceName).voice_type;
            // A blank emotion is sent as "neutral" so the service always receives a value.
            var normalizedEmotion = string.IsNullOrWhiteSpace(emotion) ? "neutral" : emotion.Trim();
            // The UTF-8 byte count of the trimmed text is measured only for logging. The text
            // itself is never logged.
            int inputTextBytes = Encoding.UTF8.GetByteCount(text.Trim());
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // This step label is reassigned before each stage, so the catch at the end can log
            // which stage was running when something failed.
            var failurePhase = "准备请求";
            // Only the scheme, host and path are logged, because GetLeftPart drops any query
            // string. An unparseable setting is logged as "(invalid)".
            var baseUrl = Uri.TryCreate(openSpeechUrl, UriKind.Absolute, out var baseUri)
                ? baseUri.GetLeftPart(UriPartial.Path)
                : "(invalid)";

            _logger.LogInformation(
                "ObsaRixPlus TTS 开始生成, SpeechId:{SpeechId}, BaseUrl:{BaseUrl}, Voice:{Voice}, Emotion:{Emotion}, InputBytes:{InputBytes}",
                speechId,
                baseUrl,
                voiceType,
                normalizedEmotion,
                inputTextBytes);
            try
            {
                // speech_id is a fresh GUID. It is also the key used in every log line for this
                // call, so one generation can be traced across its log entries.
                var body = new JObject
                {
                    ["speech_id"] = speechId,
                    ["input_text"] = text.Trim(),
                    ["voice"] = voiceType,
                    ["emotion"] = normalizedEmotion
                };
                failurePhase = "提交 TTS 任务";

                // 创建用于发送HTTP请求的请求对象
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, openSpeechUrl);
                // The bearer token from the system info record is added to this single request,
                // not to the shared client's default headers.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                using HttpResponseMessage response = await _downloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                // The body is read in full even though the send returned as soon as the headers
                // arrived, because the reply is parsed as a single JSON object.
                var responseBody = await response.Content.ReadAsStringAsync();
                failurePhase = "读取创建响应";
                _logger.LogInformation(
                    "ObsaRixPlus TTS 创建响应, SpeechId:{SpeechId}, HttpStatus:{HttpStatus}, ContentType:{ContentType}, ResponseBytes:{ResponseBytes}, ElapsedMs:{ElapsedMs}",
                    speechId,
                    (int)response.StatusCode,
                    response.Content.Headers.ContentType?.MediaType ?? "(empty)",
                    Encoding.UTF8.GetByteCount(responseBody),
                    stopwatch.ElapsedMilliseconds);
                failurePhase = "解析创建响应";
                JObject responseJson;
                try
                {
                    // A non-JSON body, such as an HTML error page, is logged with its size only
                    // and rethrown with the HTTP status code. The inner exception is kept.
                    responseJson = JObject.Parse(responseBody);
                }
                catch (JsonReaderException ex)
                {
                    _logger.LogError(ex, "ObsaRixPlus TTS 创建响应.响应解析失败, SpeechId:{SpeechId}, HttpStatus:{HttpStatus}, ResponseBytes:{ResponseBytes}",
                        speechId,
                        (int)response.StatusCode,
                        Encoding.UTF8.GetByteCount(responseBody));
                    throw new Exception($"创建语音任务响应解析失败(HTTP {(int)response.StatusCode})。", ex);
                }
                failurePhase = "校验创建状态";
                // The keys are matched case-insensitively, so the second key adds nothing beyond
                // the first. The first non-null value is returned, trimmed.
                string responseMsg = GetJsonString(responseJson, "Msg", "msg");
                string responseStatus = GetJsonString(responseJson, "Status", "status");
                // A missing status counts as success. Failure requires a non-blank status that
                // differs from Status_Success.
                bool responseSucceeded = string.IsNullOrWhiteSpace(responseStatus) ||
                                         responseStatus == ApiStatusCode.Status_Success;

                // The call fails if either the HTTP code or the JSON status says it failed, so a
                // 200 reply with an error status still throws.
                if (!response.IsSuccessStatusCode || !responseSucceeded)
                {
                    _logger.LogError(
                        "ObsaRixPlus TTS 创建失败, SpeechId:{SpeechId}, HttpStatus:{HttpStatus}, Status:{Status}, Msg:{Msg}",
                        speechId,
                        (int)response.StatusCode,
                        string.IsNullOrWhiteSpace(responseStatus) ? "(empty)" : responseStatus,
                        string.IsNullOrWhiteSpace(responseMsg) ? "(empty)" : responseMsg);

                    // The service's own message is preferred as the exception text. The fallback
                    // includes the HTTP code and the raw status.
                    throw new Exception(!string.IsNullOrWhiteSpace(responseMsg) ?
                        responseMsg :
                        $"语音服务响应失败(HTTP {(int)response.StatusCode}，状态码：{responseStatus})。");
                }

                failurePhase = "提取任务详情";
                // The task details are looked up case-insensitively under Data. If that value is
                // not a JSON object, detail becomes null and every field read from it comes back
                // empty.
                var detailToken = responseJson.GetValue("Data", StringComparison.OrdinalIgnoreCase)
                    ?? responseJson.GetValue("data", StringComparison.OrdinalIgnoreCase);
                var detail = detailToken as JObject;
                // These three fields drive the download and its checks: the result URL, an
                // optional SHA-256 hex string and an optional byte size.
                var downloadUrl = GetJsonString(detail, "result_url", "ResultUrl");
                var expectedSha256 = GetJsonString(detail, "sha256");
                // A missing or non-numeric size becomes 0, which turns off the length check in
                // DownloadTtsResultAsync.
                var expectedBytes = long.TryParse(
                    GetJsonString(detail, "size"),
                    out var parsedExpectedBytes)
                    ? parsedExpectedBytes
                    : 0L;

                // Only absolute https URLs are accepted. A relative path, plain http or an empty
                // value throws before any file is created.
                if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) ||
                    !string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError(
                        "ObsaRixPlus TTS 响应缺少可信HTTPS download_url, SpeechId:{SpeechId}, Status:{Status}, DetailIsObject:{DetailIsObject}, HasDownloadUrl:{HasDownloadUrl}",
                        speechId,
                        responseStatus,
                        detail != null,
                        !string.IsNullOrWhiteSpace(downloadUrl));
                    throw new Exception("语音任务已提交，但响应缺少任务ID或HTTPS下载地址。");
                }

                failurePhase = "准备MP3缓存目录";
                // The target folder is under wwwroot in the process's current working directory,
                // which may differ from the folder the binaries are in. It is created if missing.
                string thisExePath = Directory.GetCurrentDirectory();
                string folderPath = Path.Combine(thisExePath, "wwwroot");
                string RequiredMattersFilePath = Path.Combine(folderPath, "RequiredMatters");
                Directory.CreateDirectory(RequiredMattersFilePath);

                // The file name is the local date as yyyyMMdd, an underscore and the first six hex
                // digits of a new GUID, then ".mp3". Two files on the same day collide only if
                // those six digits match.
                string today = DateTime.Now.ToString("yyyyMMdd");
                string guid = Guid.NewGuid().ToString("N");
                string datePart = today + "_" + guid.Substring(0, 6);
                string fileName = datePart + ".mp3";
                string filePath = Path.Combine(RequiredMattersFilePath, fileName);
                // The download goes to a ".downloading" file first, so the final .mp3 name appears
                // only after the size and hash checks pass.
                string tempFilePath = filePath + ".downloading";

                try
                {
                    failurePhase = "下载语音文件";
                    // Size and hash are checked inside this call. If any check fails, an exception
                    // reaches the cleanup below.
                    FileInfo downloadedInfo = await DownloadTtsResultAsync(
                        downloadUri,
                        tempFilePath,
                        expectedBytes,
                        expectedSha256,
                        speechId);
                    // The move overwrites any file already at the final name, because the
                    // overwrite flag is true.
                    System.IO.File.Move(tempFilePath, filePath, true);
                    _logger.LogInformation(
                        "ObsaRixPlus TTS 下载完成, SpeechId:{SpeechId}, DownloadedBytes:{DownloadedBytes}, HasContentHash:{HasContentHash}, ElapsedMs:{ElapsedMs}",
                        speechId,
                        downloadedInfo.Length,
                        !string.IsNullOrWhiteSpace(expectedSha256),
                        stopwatch.ElapsedMilliseconds);
                }
                catch
                {
                    // On any failure both files are removed, best-effort, before rethrowing, so no
                    // partial or unchecked audio remains in the folder.
                    DeleteIfExists(tempFilePath);
                    DeleteIfExists(filePath);
                    throw;
                }

                // The method returns the web-relative path, not the disk path. Update later tests
                // for this "/RequiredMatters/" prefix to decide whether a voice can be
                // regenerated.
                string ttsPath = "/RequiredMatters/" + fileName;

                return ttsPath;
            }
            catch (Exception ex)
            {
                // Every failure is logged once here, with its stage label and elapsed time, and
                // then rethrown unchanged. PrepareVoiceAsync catches it and keeps only its
                // message.
                _logger.LogError(
                    ex,
                    "ObsaRixPlus TTS 生成失败, SpeechId:{SpeechId}, Phase:{Phase}, Voice:{Voice}, Emotion:{Emotion}, InputBytes:{InputBytes}, ElapsedMs:{ElapsedMs}",
                    speechId,
                    failurePhase,
                    voiceType,
                    normalizedEmotion,
                    inputTextBytes,
                    stopwatch.ElapsedMilliseconds);
                throw;
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Streams the finished audio to the given path, then checks it: the file must not be
        /// empty, its length must match when a length above zero is expected, and its hash must
        /// match when one is given. Any failure throws, and the file is left for the caller to
        /// delete.
        /// </summary>
        private async Task<FileInfo> DownloadTtsResultAsync(
            Uri uri,
            string destinationPath,
            long expectedLength,
            string? expectedSha256,
            string requestId)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is copied as
            // a stream instead of being loaded into memory.
            using var response = await _downloadHttpClient.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead);

            _logger.LogInformation(
                "ObsaRixPlus TTS 下载响应, SpeechId:{SpeechId}, Method:{Method}, Host:{Host}, HttpStatus:{HttpStatus}, ExpectedBytes:{ExpectedBytes}",
                requestId,
                "GET",
                uri.Host,
                (int)response.StatusCode,
                expectedLength);

            // A non-success HTTP code throws before the destination file is opened.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"下载语音文件失败(HTTP {(int)response.StatusCode})。");
            }

            // FileMode.Create truncates any leftover file with this name. FileShare.None blocks
            // other access while it is being written, and the stream uses an 81920-byte buffer
            // with async I/O.
            await using (var responseStream = await response.Content.ReadAsStreamAsync())
            await using (var outputStream = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                true))
            {
                await responseStream.CopyToAsync(outputStream);
            }

            // The length is read only after both streams are closed, so it shows the fully flushed
            // file.
            var downloadedInfo = new FileInfo(destinationPath);
            if (downloadedInfo.Length <= 0)
            {
                throw new Exception("下载到的语音文件为空。");
            }

            // With an expected length of 0 (unknown), only the non-empty check applies. Otherwise
            // the byte counts must match exactly.
            if (expectedLength > 0 && downloadedInfo.Length != expectedLength)
            {
                throw new Exception("下载到的语音文件大小与生成结果不一致。");
            }

            // The file is hashed again from disk after it was written, so the checked bytes are
            // the ones that were saved.
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                await using var downloadedStream = System.IO.File.OpenRead(destinationPath);
                byte[] actualHash = await SHA256.HashDataAsync(downloadedStream);
                // ToHexString gives uppercase hex. The comparison ignores case, so a lowercase
                // hash from the service still matches.
                var actualSha256 = Convert.ToHexString(actualHash);
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("下载到的语音文件校验失败。");
                }
            }

            return downloadedInfo;
        }

        /// <summary>
        /// Removes a file if it is there and swallows any error from the check or the delete. It is
        /// used only in failure paths, where the first exception is the one that matters.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
                // Best-effort cleanup only; keep the original failure available to the caller.
            }
        }

        /// <summary>
        /// 按顺序读取第一个非空的JSON字段值
        /// </summary>
        private static string GetJsonString(JObject? json, params string[] keys)
        {
            // A null object, for example task details that are not a JSON object, gives an empty
            // string, so callers never get null.
            if (json is null)
            {
                return string.Empty;
            }

            foreach (var key in keys)
            {
                // A key whose value is JSON null is skipped and the next key is tried. An empty
                // string value is returned as it is, which stops the search.
                var token = json.GetValue(key, StringComparison.OrdinalIgnoreCase);
                if (token != null && token.Type != JTokenType.Null)
                {
                    return token.ToString().Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 在资料项未绑定语音文件时，根据音色和情感生成语音
        /// </summary>
        /// <param name="request">请求对象</param>
        /// <param name="model">重要事项模型</param>
        private async Task PrepareVoiceAsync(RequiredMattersReqeust request, RequiredMattersModel model)
        {
            // The warning is reset on every call, so a message from an earlier call cannot carry
            // over to this one.
            _voiceGenerationWarning = string.Empty;
            // A model that already has a voice path keeps it, and no service call is made. Update
            // clears this field when it wants a new recording.
            if (!string.IsNullOrWhiteSpace(model.rm_voice))
            {
                return;
            }

            //判断情感是否存在
            if (string.IsNullOrEmpty(request.emotion))
            {
                // With no emotion in the request, no audio is produced and no warning is set, so
                // the item is saved without a voice.
                return;
            }

            // An empty voice list also skips generation silently.
            var voiceModel = DoubaoVoiceData.GetVoiceList();
            if (voiceModel == null || voiceModel.Count == 0)
            {
                return;
            }

            // The voice comes from the request's man field. When man is null (not merely empty),
            // defaultVoiceName is used instead.
            var voiceModel_1 = DoubaoVoiceData.GetVoice(request.man ?? defaultVoiceName);
            var emotionCh = voiceModel_1.emotion_ch;
            var emotionEn = voiceModel_1.emotion_en;
            // The Chinese emotion label is matched by position against emotion_ch, and the English
            // label at the same index is used. For example, a match at index 2 picks
            // emotion_en[2]. With no match, "neutral" is used.
            var emotion_1 = "neutral";
            for (var i = 0; i < emotionCh.Count; i++)
            {
                if (emotionCh[i] == request.emotion)
                {
                    emotion_1 = emotionEn[i];
                    break;
                }
            }
            // The spoken text is ct, or tt when ct is empty. Update applies the same choice when
            // it checks whether the text changed.
            var combinedText = string.IsNullOrEmpty(request.ct) ? request.tt : request.ct;

            try
            {
                // The voice_type of the chosen voice is passed along as the voice name. On success
                // the returned web path becomes the model's voice; a blank text leaves it empty.
                model.rm_voice = await AudioMathAsync(combinedText, emotion_1, voiceModel_1.voice_type);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. Its message is stored for the calling handler,
                // which reports it and skips the database write.
                _voiceGenerationWarning = ex.Message;
                _logger.LogWarning("语音生成步骤失败: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// 添加重要事项的具体实现
        /// 验证用户权限，检查参数，根据参数生成语音文件，然后保存到数据库
        /// </summary>
        private async Task Do_Post_Requiredmatters_Add()
        {
            var result = new JsonBaseResponse();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = Msg_ErrToken;

            var status = true;

            //标题
            string bearerToken = string.Empty;
            string token = string.Empty;
            string responseMsg = string.Empty;
            UserInfoModel user = null;
            bool isAdmin = true;

            //验证TOKEN
            if (status)
            {
                bearerToken = BearerToken;
                // Token validation comes first. Its failure status is kept, because each later
                // check tests status before changing the message.
                user = _userInfoBLL.ValidateToken(1, bearerToken, out isAdmin, out token, out responseMsg);
                if (user == null)
                {
                    status = false;
                    result.Status = ApiStatusCode.Status_Token_Err;
                    result.Message = responseMsg;
                }
                else if (responseMsg == String.Empty)
                {
                    result.IsAdmin = isAdmin ? Msg_True : Msg_False;
                }
                else
                {
                    status = false;
                    result.Status = token;
                    result.Message = responseMsg;
                }
            }
            //验证是否已经存在标题相同的资料项
            if (status && IsReservedTitle(_request.tt) && _requiredMattersBLL.ExistsByTitle(_request.tt.Trim()))
            {
                // The duplicate check applies only to the two reserved titles and compares against
                // the trimmed title. Post holds the static lock around this whole method for those
                // titles, so two such adds cannot both pass this check before either one inserts.
                status = false;
                result.Status = ApiStatusCode.Status_Err_Status;
                result.Message = Msg_ErrNotice_Tt;
            }

            //验证参数
            var stringManage = new StringManage();
            //如果是A001:特定日期
            if (_request.type == Msg_Type_A001)
            {
                //验证日期
                if (status && String.IsNullOrEmpty(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_date;
                }
                //验证日期
                if (status && !stringManage.IsDates(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_dayFormat;
                }
                //验证时间
                if (status && String.IsNullOrEmpty(_request.notice_time))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_time;
                }
            }
            //如果是A002：倒计时
            if (_request.type == Msg_Type_A002)
            {
                //验证间隔
                if (!stringManage.IsNumber(_request.repeat_time, false))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_repeattime;
                }
                else
                {
                    // As in Update, a countdown sets both date and time to now plus repeat_time
                    // minutes. This check runs even when status is already false.
                    var noticeTime = DateTime.Now;
                    var eventTime = noticeTime.AddMinutes(Convert.ToInt32(_request.repeat_time));
                    //刷新日期
                    _request.notice_date = eventTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    _request.notice_time = eventTime.ToString(RequiredMattersConfig.TIME_FORMAT);
                }
            }

            //如果是A003：每天
            if (_request.type == Msg_Type_A003)
            {
                //验证时间
                if (status && String.IsNullOrEmpty(_request.notice_time))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_time;
                }
                //刷新日期
                if (status)
                {
                    var noticeTime = DateTime.Now;
                    var eventTime = noticeTime.AddDays(1);
                    // Daily items get tomorrow's date and keep the time the caller sent.
                    _request.notice_date = eventTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    // 时间部分保持用户输入的时间，不需要刷新
                }
            }

            //如果是A004：每周
            if (_request.type == Msg_Type_A004)
            {
                //验证星期
                if (status && String.IsNullOrEmpty(_request.notice_week))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_week;
                }
                //刷新日期
                if (status)
                {
                    var eventTime = DateTime.Now;
                    // Same weekday mapping as in Update: 1–6 are Monday to Saturday, 7 is Sunday,
                    // and a non-numeric value means Monday. A result equal to today is pushed one
                    // week ahead on the next line.
                    var noticeWeekDay = int.TryParse(_request.notice_week, out int week) ? week % 7 : (int)DayOfWeek.Monday;
                    var daysUntilWeekDay = (noticeWeekDay - (int)eventTime.DayOfWeek + 7) % 7;
                    if (daysUntilWeekDay == 0) daysUntilWeekDay = 7;
                    eventTime = eventTime.AddDays(daysUntilWeekDay);
                    _request.notice_date = eventTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    _request.notice_time = Msg_Default_Notice_eventTime;
                }
            }

            //如果是A005：每月
            if (_request.type == Msg_Type_A005)
            {
                //验证日期
                if (status && String.IsNullOrEmpty(_request.notice_day))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_day;
                }
                //验证日期
                if (status)
                {
                    if (!stringManage.IsNumber(_request.notice_day, false))
                    {
                        status = false;
                        result.Message = Msg_Err_Agr_notice_dayNumber;
                    }
                    else
                    {
                        // A day outside 1–31 is rejected here. Shorter months are clamped below,
                        // so 31 becomes the last day of a 30-day month.
                        var dayValue = Convert.ToInt32(_request.notice_day);
                        if (dayValue < 1 || dayValue > 31)
                        {
                            status = false;
                            result.Message = Msg_Err_Agr_notice_dayRange;
                        }
                    }
                }
                //刷新日期
                if (status)
                {
                    var eventTime = DateTime.Now;
                    DateTime nextMonthTime;

                    // Strictly greater means a day equal to today rolls into next month instead of
                    // firing today.
                    if (Convert.ToInt32(_request.notice_day) > eventTime.Day)
                    {
                        nextMonthTime = new DateTime(eventTime.Year, eventTime.Month, Math.Min(Convert.ToInt32(_request.notice_day), DateTime.DaysInMonth(eventTime.Year, eventTime.Month)));
                    }
                    else
                    {
                        if (eventTime.Month == 12)
                        {
                            nextMonthTime = new DateTime(eventTime.Year + 1, 1, Math.Min(Convert.ToInt32(_request.notice_day), DateTime.DaysInMonth(eventTime.Year + 1, 1)));
                        }
                        else
                        {
                            nextMonthTime = new DateTime(eventTime.Year, eventTime.Month + 1, Math.Min(Convert.ToInt32(_request.notice_day), DateTime.DaysInMonth(eventTime.Year, eventTime.Month + 1)));
                        }
                    }

                    _request.notice_date = nextMonthTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                    _request.notice_time = Msg_Default_Notice_eventTime;
                }
            }

            //如果是A006：三个月
            if (_request.type == Msg_Type_A006)
            {
                //刷新日期
                var eventTime = DateTime.Now;

                var currentMonth = eventTime.Month;
                // This is the current quarter. The next quarter's first month is quarter * 3 + 1,
                // and the fourth quarter wraps to January 1 of the next year.
                var nextQuarter = ((currentMonth - 1) / 3) + 1;
                DateTime nextQuarterTime;

                if (nextQuarter < 4)
                {
                    var nextQuarterMonth = nextQuarter * 3 + 1;
                    nextQuarterTime = new DateTime(eventTime.Year, nextQuarterMonth, 1);
                }
                else
                {
                    nextQuarterTime = new DateTime(eventTime.Year + 1, 1, 1);
                }

                _request.notice_date = nextQuarterTime.ToString(RequiredMattersConfig.DATE_FORMAT);
                _request.notice_time = Msg_Default_Notice_eventTime;
            }

            //如果是A007：特定时间
            if (_request.type == Msg_Type_A007)
            {
                //验证日期
                if (status && String.IsNullOrEmpty(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_date;
                }
                //验证日期
                if (status && !stringManage.IsDates(_request.notice_date))
                {
                    status = false;
                    result.Message = Msg_Err_Agr_notice_dayFormat;
                }
                // The default time is set for A007 items even when the date was invalid. A failed
                // status still blocks the insert.
                _request.notice_time = Msg_Default_Notice_eventTime;
            }



            // Only requests that passed every check reach here. The reserved-title lock, if taken,
            // is still held.
            if (status)
            {
                var _model = new RequiredMattersModel();
                _model.rm_tt = _request.tt;
                _model.rm_ct = _request.ct;
                _model.rm_type = _request.type;
                _model.rm_repeat_time = _request.repeat_time;
                _model.rm_notice_date = _request.notice_date;
                _model.rm_notice_time = _request.notice_time;
                _model.rm_man = _request.man ?? string.Empty;
                _model.rm_emotion = _request.emotion ?? string.Empty;
                // A voice supplied by the caller is trimmed and kept as it is. PrepareVoiceAsync
                // then skips generation because the path is non-blank.
                _model.rm_voice = _request.voice?.Trim() ?? string.Empty;
                // A new item plays once when the count is omitted. Zero is accepted, and negatives
                // were rejected in Post.
                _model.rm_play_count = _request.play_count ?? 1;
                _model.rm_script_id = (_request.script_id ?? 0).ToString();
                // A new item starts with an empty last-run key, matching what Update does when the
                // script changes.
                _model.rm_script_last_run_key = string.Empty;
                if (!string.IsNullOrEmpty(_request.notice_day))
                {
                    _model.rm_notice_day = _request.notice_day;
                }
                if (!string.IsNullOrEmpty(_request.notice_week))
                {
                    _model.rm_notice_week = _request.notice_week;
                }

                // 保存前生成语音，失败时不保存资料项
                await PrepareVoiceAsync(_request, _model);

                // A failed generation stops the insert, so no item is saved without the audio it
                // asked for. The service's message is returned to the caller.
                if (!string.IsNullOrWhiteSpace(_voiceGenerationWarning))
                {
                    result.Status = ApiStatusCode.Status_Err_Status;
                    result.Message = "语音生成失败：" + _voiceGenerationWarning;
                    _responseMsg = JsonConvert.SerializeObject(result);
                    return;
                }

                // The insert result is a row count. Zero or less gives the no-data status instead
                // of an error status.
                var recordsAffected = _requiredMattersBLL.Insert(_model);  // 插入新的资料项

                if (recordsAffected > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = Msg_Success;
                }
                else
                {
                    result.Status = ApiStatusCode.Status_NoData;
                    result.Message = Msg_NoData;
                }
                _model = null;
            }

            // 将响应结果序列化为JSON字符串并设置给控制器的响应属性
            _responseMsg = JsonConvert.SerializeObject(result);
        }
    }
}
