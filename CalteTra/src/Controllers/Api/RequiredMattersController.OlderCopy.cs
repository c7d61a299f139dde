/*
 * Handles reminder records through a single POST endpoint. Post copies the body into the request
 * field, creates the reminder business object, and picks a handler by Act. Each handler validates
 * the caller's token through the user business object, calls the reminder business object, and
 * writes a serialized status and message reply into the res field, which Post returns. Add and
 * Update first work out the next notice date and time from the reminder type. They may then call a
 * text-to-speech service through GetVoiceInfo and CreateVoice, which save an MP3 under wwwroot and
 * store its relative path on the model. The handlers share request, res and the reminder business
 * object as instance fields, so Post must set these before any handler runs.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    /// <summary>
    /// 提醒控制器
    /// </summary>
    [Route("Api/[controller]")]
    [ApiController]
    public class RequiredMattersController : ControllerBase
    {
        /// <summary>
        /// One static client is shared by every request to this controller. It is built once by
        /// CreateConfiguredHttpClient, so its default headers go out on every call CreateVoice
        /// makes.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateConfiguredHttpClient();
        /// <summary>
        /// 火山引擎大模型API地址
        /// </summary>
        private const string ApiUrl = "https://openspeech.bytedance.com/api/v1/tts";

        /// <summary>
        /// 火山引擎大模型语音模型接入AppID
        /// </summary>
        private const string AppId = "YOUR_APP_ID";

        /// <summary>
        /// 火山引擎大模型语音模型接入Token
        /// </summary>
        private const string Token = "YOUR_ACCESS_TOKEN";

        /// <summary>
        /// 火山引擎大模型语音模型接入Cluster
        /// </summary>
        private const string Cluster = "volcano_tts";

        /// <summary>
        /// 请求视图实体
        /// </summary>
        RequiredMattersReqeust request;

        /// <summary>
        /// 提醒业务逻辑层
        /// </summary>
        RequiredMattersBLL mRequiredMattersBLL;

        /// <summary>
        /// 创建配置好的HTTP客户端
        /// </summary>
        private static HttpClient CreateConfiguredHttpClient()
        {
            HttpClient client = new HttpClient();
            // TryAddWithoutValidation stores the header text exactly as concatenated and skips the
            // format checks that Add would apply. The same Token is also sent inside the JSON body
            // built by CreateVoice.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer;" + Token);
            return client;
        }

        /// <summary>
        /// 数据操作类
        /// </summary>
        DataHelper20251029 mDataHelper;

        /// <summary>
        /// 用户信息业务逻辑层
        /// </summary>
        UserInfoBLL mUserInfoBLL;

        /// <summary>
        /// 返回JSON字符串
        /// </summary>
        string res = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_dataHelper">数据操作类</param>
        public RequiredMattersController(DataHelper20251029 _dataHelper)
        {
            // Only the user business object is built here. The reminder business object is created
            // on each call in Post, so every handler depends on Post having run first.
            mDataHelper = _dataHelper;
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }

        /// <summary>
        /// GET请求方法
        /// </summary>
        /// <returns>字符串</returns>
        [HttpGet]
        public string GET()
        {
            // Returns fixed text, with no token check and no data access.
            return "语音秘书";
        }


        /// <summary>
        /// POST提交
        /// </summary>
        /// <param name="req">请求视图实体</param>
        /// <returns>字符串</returns>
        [HttpPost]
        public async Task<string> Post([FromBody] RequiredMattersReqeust req)
        {
            // Handlers take no parameters and read every input from this field, so it must be
            // assigned before the dispatch below.
            request = req;
            // Created here rather than in the constructor; any handler called without going
            // through Post would find this field null.
            mRequiredMattersBLL = new RequiredMattersBLL(mDataHelper);
            // Act is matched by exact, case-sensitive comparison. An Act that matches no branch
            // leaves res at its initial empty string, so the caller gets an empty body rather than
            // an error reply.
            if (req.Act == "GetList") //根据类型读取提醒信息列表
            {
                GetList();
            }
            else if (req.Act == "GetImportThings") //传司机的重要提醒信息
            {
                GetImportThings();
            }
            else if (req.Act == "Add") //新增提醒信息
            {
                // Add and Update are awaited because they may wait on the speech service; the
                // other handlers run synchronously.
                await Add();
            }
            else if (req.Act == "Delete") //删除提醒信息
            {
                Delete();
            }
            else if (req.Act == "Delay") //延迟提醒信息
            {
                Delay();
            }
            else if (req.Act == "Finish") //完成提醒信息
            {
                Finish();
            }
            else if (req.Act == "Update") //修改提醒
            {
                await Update();
            }
            // Returns the JSON text serialized by the handler that ran, or the empty default when
            // none did.
            return res;
        }

        /// <summary>
        /// 删除提醒信息
        /// </summary>
        private void Delete()
        {
            int Id = request.Id;
            JsonBaseResponse response = new JsonBaseResponse();
            // The reply starts as a generic parameter error, so any path that fails without
            // setting its own status still serializes a failure.
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            string userToken = request.Token;
            string ErrMsg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            if (flag)
            {
                // The token check has three outcomes. A null user gives Status_Token_Err with the
                // validator's message. A user with a non-empty message stops with whatever status
                // the validator returned. A user with an empty message passes, and IsAdmin is
                // echoed as "1" or "0". Delay, Finish, Update, GetImportThings, GetList and Add
                // repeat this same block.
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out ErrMsg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = ErrMsg;
                }
                else
                {
                    if (ErrMsg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = ErrMsg;
                    }
                }
            }
            if (flag) //开始删除
            {
                // Success is judged only by the affected row count. Zero rows, as for an Id with
                // no record, gives Status_Err_Status with the Id in the message.
                int rows = mRequiredMattersBLL.Delete(Id);
                if (rows > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = "删除ID：" + Id.ToString() + "失败";
                }
            }
            // Runs on every path, so a failed token check is also written into res.
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// 延迟提醒信息
        /// </summary>
        private void Delay()
        {
            int Id = request.Id;
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            string userToken = request.Token;
            string ErrMsg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            if (flag)
            {
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out ErrMsg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = ErrMsg;
                }
                else
                {
                    if (ErrMsg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = ErrMsg;
                    }
                }
            }
            RequiredMattersModel model = null;
            if (flag)
            {
                // Loads the record first, so a missing Id is reported as not found with Status_Err
                // rather than as a failed delay.
                model = mRequiredMattersBLL.GetModel(Id);
                if (model == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "提醒事项不存在";
                }
            }
            if (flag) //开始延迟
            {
                // Delay receives the loaded model rather than the Id, so the business layer works
                // from stored values, not from fields in the request.
                int rows = mRequiredMattersBLL.Delay(model);
                if (rows > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = "设置延迟失败";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// 完成提醒信息
        /// </summary>
        private void Finish()
        {
            int Id = request.Id;
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            string userToken = request.Token;
            string ErrMsg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            if (flag)
            {
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out ErrMsg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = ErrMsg;
                }
                else
                {
                    if (ErrMsg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = ErrMsg;
                    }
                }
            }
            RequiredMattersModel model = null;
            if (flag)
            {
                // The loaded model is used only to confirm the record exists.
                model = mRequiredMattersBLL.GetModel(Id);
                if (model == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "提醒事项不存在";
                }
            }
            if (flag) //开始完成
            {
                // Unlike Delay, Finish is given just the Id; zero affected rows gives
                // Status_Err_Status.
                int rows = mRequiredMattersBLL.Finish(Id);
                if (rows > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = "设置完成失败";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// 全部删除
        /// </summary>
        private void DeleteAll()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            if (flag)
            {
                // A null IdArr and an empty one are both rejected with the same message, before
                // the token is checked.
                if (request.IdArr == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = "请选择要删除的提醒事项";
                }
                else
                {
                    if (request.IdArr.Length == 0)
                    {
                        flag = false;
                        response.Status = ApiStatusCode.Status_Err;
                        response.Message = "请选择要删除的提醒事项";
                    }
                }
            }
            string msg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = false;
            if (flag)
            {
                // Here the token passes whenever the message comes back empty; this block has no
                // separate null-user branch.
                UserInfo = mUserInfoBLL.ValidateToken(1, request.Token, out IsAdmin, out Status, out msg);
                if (msg == "")
                {
                    response.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    response.Status = Status;
                    response.Message = msg;
                }
            }
            if (flag) //开始删除
            {
                msg = "";
                // Passes the caller's ui_id, converted with Convert.ToInt32, together with the Id
                // list. When no rows change, the message filled in by the business layer becomes
                // the reply text.
                int rows = mRequiredMattersBLL.DeleteAll(Convert.ToInt32(UserInfo.ui_id), request.IdArr, out msg);
                if (rows > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err;
                    response.Message = msg;
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// 修改提醒
        /// </summary>
        private async Task Update()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            StringManage strHelper = new StringManage();
            #region token验证
            string userToken = request.Token;
            
            string msg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            if (flag)
            {
                // Same three-way token check as in Delete; the later checks each test flag, so
                // they add no further messages after a token failure.
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out msg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = msg;
                }
                else
                {
                    if (msg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = msg;
                    }
                }
            }
            #endregion 
            //数据验证
            if (request.Id <= 0)
            {
                // An Id of zero or less stops the update, because the model saved below takes its
                // rm_id from this Id. Status is left as it was.
                flag = false;
                response.Message = "缺少主键Id";
            }
            // Types are compared with fixed Chinese strings. A type that matches none of these
            // blocks is saved with the notice date and time exactly as sent. For the one-off type,
            // the sent date must be present and pass IsDates, and a time must be present.
            if (request.type == "单次")
            {
                //提醒日期
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_date))
                    {
                        flag = false;
                        response.Message = "请选择日期";
                    }
                }
                if (flag)
                {
                    if (!strHelper.IsDates(request.notice_date))
                    {
                        flag = false;
                        response.Message = "日期格式不正确";
                    }
                }
                //提醒时间
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_time))
                    {
                        flag = false;
                        response.Message = "请选择具体时间";
                    }
                }
            }

            if (request.type == "重复")
            {
                // This block does not test flag first. Its date arithmetic runs whatever the
                // earlier checks found, and flag alone decides whether anything is saved.
                if (!strHelper.IsNumber(request.repeat_time, false))
                {
                    flag = false;
                    response.Message = "分钟数必须是数字";
                }
                else
                {
                    // Example: repeat_time "30" at 10:45 gives today's date and 11:15. At 23:50 it
                    // gives the next date and 00:20, because AddMinutes carries over into the
                    // date.
                    DateTime time = DateTime.Now;
                    var currentNoticeTime = time.AddMinutes(Convert.ToInt32(request.repeat_time));
                    request.notice_date = currentNoticeTime.ToString("yyyy-MM-dd");
                    request.notice_time = currentNoticeTime.ToString("HH:mm");
                }

            }
            if (request.type == "每日")
            {
                //提醒时间
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_time))
                    {
                        flag = false;
                        response.Message = "请选择具体时间";
                    }
                }
                if (flag)
                {
                    // The daily type always points at tomorrow, even if the chosen time is still
                    // ahead today; only notice_time comes from the caller.
                    request.notice_date = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
                }

            }

            if (request.type == "每周")
            {
                //提醒时间
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_week))
                    {
                        flag = false;
                        response.Message = "请选择 星期几";
                    }
                }
                if (flag)
                {
                    // 计算下一个所选的星期几的日期（1-7 为周一至周日，不是数字时按周一）
                    DateTime today = DateTime.Now;
                    // DayOfWeek中，周日为0，周一到周六为1-6
                    int dayOfWeek = (int)today.DayOfWeek;
                    // Example: "7" gives 7 % 7 = 0, which is Sunday in DayOfWeek terms. "1" to "6"
                    // map unchanged to Monday to Saturday, and "8" wraps to 1, Monday.
                    int noticeWeekDay = int.TryParse(request.notice_week, out int week) ? week % 7 : 1;
                    // 计算从今天到所选星期几的天数（确保总是在未来）
                    int daysUntilWeekDay = (7 + noticeWeekDay - dayOfWeek) % 7;
                    // 如果计算结果为0（今天就是所选的星期几），则加上7天指向下周
                    if (daysUntilWeekDay == 0)
                    {
                        // Example: on a Wednesday (3) with notice_week "1", (7 + 1 - 3) % 7 = 5
                        // days, which lands on the next Monday. With notice_week "3" the result is
                        // 0, which becomes 7, the Wednesday a week later.
                        daysUntilWeekDay = 7;
                    }
                    // 计算所选星期几的完整日期
                    DateTime noticeDay = today.AddDays(daysUntilWeekDay);

                    request.notice_date = noticeDay.ToString("yyyy-MM-dd");

                    // Weekly, monthly and quarterly reminders ignore any time the caller sent and
                    // use a fixed 09:00.
                    request.notice_time = "09:00";
                }
            }
            if (request.type == "每月")
            {
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_day))
                    {
                        flag = false;
                        response.Message = "请选择 每月几号";
                    }
                }
                if (flag)
                {
                    if (!strHelper.IsNumber(request.notice_day, false))
                    {
                        flag = false;
                        response.Message = "必须是数字";
                    }
                    else
                    {
                        // Reached only after IsNumber has accepted the text. The 1 to 31 range is
                        // checked before any date is built, so the constructors below never see 0
                        // or 32.
                        int month_day = Convert.ToInt32(request.notice_day);
                        if (!(month_day >= 1 && month_day <= 31))
                        {
                            flag = false;
                            response.Message = "必须是1-31之间的数字";
                        }
                    }
                }
                if (flag)
                {
                    DateTime today = DateTime.Now;
                    DateTime resultDate;

                    // 情况一：请求的日期比当前月份的日期更大 → 当前月的指定日期
                    if (Convert.ToInt32(request.notice_day) > today.Day)
                    {
                        // A day later than today stays in this month, clamped to the month's
                        // length: on 10 February with notice_day "30" the result is the last day
                        // of February. A day equal to today is not later, so it moves to the
                        // following month.
                        resultDate = new DateTime(today.Year, today.Month, Math.Min(Convert.ToInt32(request.notice_day), DateTime.DaysInMonth(today.Year, today.Month)));
                    }
                    // 情况二：当前是12月 → 下一年1月的指定日期
                    else if (today.Month == 12)
                    {
                        // December rolls over to January of the next year. January has 31 days, so
                        // any day from 1 to 31 fits without clamping.
                        resultDate = new DateTime(today.Year + 1, 1, Convert.ToInt32(request.notice_day));
                    }
                    // 情况三：其他情况 → 下一个月的指定日期
                    else
                    {
                        // Example: on 31 January with notice_day "31", the day is not later than
                        // today, so February is used and Min clamps 31 to 28 or 29.
                        resultDate = new DateTime(today.Year, today.Month + 1, Math.Min(Convert.ToInt32(request.notice_day), DateTime.DaysInMonth(today.Year, today.Month + 1)));
                    }
                    request.notice_date = resultDate.ToString("yyyy-MM-dd");
                    request.notice_time = "09:00";
                }
            }
            if (request.type == "每季")
            {
                // The quarterly type reads no request fields and does not test flag; it always
                // computes the first day of the next quarter.
                DateTime today = DateTime.Now;

                // 计算当前季度：1-3月→1季，4-6月→2季，7-9月→3季，10-12月→4季
                int currentQuarter = (today.Month - 1) / 3 + 1;

                DateTime nextQuarterDate;
                // 非第四季度：返回下一个季度的首月1日
                if (currentQuarter < 4)
                {
                    // Example: in May, (5 - 1) / 3 + 1 = 2, so the next quarter starts in month 2
                    // * 3 + 1 = 7, giving 1 July.
                    int nextQuarterMonth = currentQuarter * 3 + 1;
                    nextQuarterDate = new DateTime(today.Year, nextQuarterMonth, 1);
                }
                // 第四季度：返回下一年1月1日
                else
                {
                    // From October to December the quarter is 4, and month 13 does not exist, so 1
                    // January of the next year is used instead.
                    nextQuarterDate = new DateTime(today.Year + 1, 1, 1);
                }
                request.notice_date = nextQuarterDate.ToString("yyyy-MM-dd");
                request.notice_time = "09:00";
            }
            if (request.type == "每年")
            {
                //提醒日期
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_date))
                    {
                        flag = false;
                        response.Message = "请选择日期";
                    }
                }
                if (flag)
                {
                    if (!strHelper.IsDates(request.notice_date))
                    {
                        flag = false;
                        response.Message = "日期格式不正确";
                    }
                }
                // The yearly type keeps the caller's validated date and always uses 07:00. This
                // time is assigned whether or not the date checks passed.
                request.notice_time = "07:00";
            }
            if (flag) 
            {
                RequiredMattersModel model = new RequiredMattersModel();
                // Unlike Add, the model carries the request Id, which picks the record to replace.
                // notice_day and notice_week are copied only when non-empty; otherwise the model
                // keeps its defaults.
                model.rm_id = request.Id.ToString();
                model.rm_tt = request.tt;
                model.rm_ct = request.ct;
                model.rm_type = request.type;
                model.rm_repeat_time = request.repeat_time;
                model.rm_notice_date = request.notice_date;
                model.rm_notice_time = request.notice_time;
                if (!string.IsNullOrEmpty(request.notice_day))
                {
                    model.rm_notice_day = request.notice_day;
                }
                if (!string.IsNullOrEmpty(request.notice_week))
                {
                    model.rm_notice_week = request.notice_week;
                }
                // Speech generation runs before the save. GetVoiceInfo catches any failure from
                // the service, so the update still goes ahead without a new rm_voice.
                await GetVoiceInfo(request, model);
                // Zero affected rows is reported as a likely missing record with
                // Status_Err_Status.
                int rows = mRequiredMattersBLL.Update(model);
                if (rows > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "修改成功";
                }
                else
                {
                    response.Status = ApiStatusCode.Status_Err_Status;
                    response.Message = "修改失败，记录可能不存在";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        
        /// <summary>
        /// 获取司机端重要提醒事项
        /// </summary>
        private void GetImportThings()
        {
            JsonDataResponse<RequiredMattersModel> response = new JsonDataResponse<RequiredMattersModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            string userToken = request.Token;
            string msg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            #region token验证
            if (flag)
            {
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out msg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = msg;
                }
                else
                {
                    if (msg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = msg;
                    }
                }
            }
            #endregion 
            //读取数据
            if (flag)
            {
                // GetNoticeList takes no arguments; the validated user is not passed on.
                var resList = mRequiredMattersBLL.GetNoticeList();
                if (resList != null)
                {
                    // A null list and an empty list both give Status_NoData and differ only in
                    // their message text.
                    if (resList.Count == 0)
                    {
                        response.Status = ApiStatusCode.Status_NoData;
                        response.Message = "暂无数据";
                    }
                    else
                    {
                        response.Data = resList;
                        response.Status = ApiStatusCode.Status_Success;
                        response.Message = "success";
                    }
                }
                else
                {
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "no data";
                }
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// 获取提醒事项信息列表
        /// </summary>
        private void GetList()
        {
            string type = request.type;
            JsonDataResponse<RequiredMattersModel> response = new JsonDataResponse<RequiredMattersModel>();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            string userToken = request.Token;
            string msg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            #region token验证
            if (flag)
            {
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out msg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = msg;
                }
                else
                {
                    if (msg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" : "0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = msg;
                    }
                }
            }
            #endregion 
            try
            {
                if (flag)
                {
                    PageInfo pageInfo = new PageInfo();
                    pageInfo.PageSize = 1000;
                    // The page size is fixed at 1000, and a page index of zero or less becomes 1.
                    // OrderByCode 0 is passed through unchanged.
                    pageInfo.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
                    pageInfo.OrderByCode = 0;
                    // The raw request type is passed as the list filter, with no check against the
                    // known type strings.
                    var resList = mRequiredMattersBLL.GetList(pageInfo, type);
                    if (resList != null)
                    {
                        if (resList.Count == 0)
                        {
                            response.Status = ApiStatusCode.Status_NoData;
                            response.Message = "暂无数据";
                        }
                        else
                        {
                            response.Data = resList;
                            response.Status = ApiStatusCode.Status_Success;
                            response.Message = "success";
                        }
                    }
                    else
                    {
                        response.Status = ApiStatusCode.Status_NoData;
                        response.Message = "no data";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ApiStatusCode.Status_Err;
                // Any exception from the read becomes a Status_Err reply whose message is the full
                // exception text, including the stack trace.
                response.Message = ex.ToString();
            }
            res = JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// 创建语音合成
        /// </summary>
        private async Task<string> CreateVoice(string text, string voiceType, string emotion)
        {
            // Null or empty text returns an empty path without calling the service, and
            // GetVoiceInfo stores that empty string as rm_voice.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // Serializes to nested app, user, audio and request sections. The uid is "uid_" plus
            // the first 8 of the 32 hex digits of a new Guid, and reqid is a fresh Guid on every
            // call.
            var requestData = new
            {
                app = new { appid = AppId, token = Token, cluster = Cluster },
                user = new { uid = "uid_" + Guid.NewGuid().ToString("N").Substring(0, 8) },
                audio = new
                {
                    voice_type = voiceType,
                    encoding = "mp3",
                    emotion = emotion,
                    rate = 1.0,
                    volume = 1.0,
                    speed = 1.0
                },
                request = new
                {
                    reqid = Guid.NewGuid().ToString(),
                    text = text,
                    text_type = "plain",
                    operation = "query"
                }
            };
            var content = new StringContent(
                JsonConvert.SerializeObject(requestData),
                Encoding.UTF8,
                "application/json");
            var response = await _httpClient.PostAsync(ApiUrl, content);
            // A non-success HTTP status throws HttpRequestException here, before the body is read;
            // GetVoiceInfo catches it.
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            string res = responseContent;
            // JObject.Parse throws if the body is not a JSON object; this also ends up in
            // GetVoiceInfo's catch.
            var jsonResponse = JObject.Parse(res);
            // Only a code of 3000 counts as success. Any other value, or a missing code, goes to
            // the exception branch.
            if (jsonResponse["code"] != null && jsonResponse["code"].Value<int>() == 3000)
            {
                string base64Audio = jsonResponse["data"].Value<string>();
                // The data field is read as base64 audio; text that is not valid base64 makes
                // FromBase64String throw a FormatException.
                byte[] audioBytes = Convert.FromBase64String(base64Audio);
                #region 获取上传目录绝对路径
                //获取当前工作目录
                string baseDir = Directory.GetCurrentDirectory();
                // 构建上传目录完整路径
                string uploadFolder = Path.Combine(baseDir, "wwwroot");
                #endregion
                // The folder is resolved from the process's current working directory, not from
                // the hosting web-root setting, and is created on first use.
                string savePath = Path.Combine(uploadFolder, "Uploads", "语音秘书");
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string fileName = System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp3";
                string fullPath = Path.Combine(savePath, fileName);
                await System.IO.File.WriteAllBytesAsync(fullPath, audioBytes);
                // The returned path uses forward slashes and mirrors the folder under wwwroot, so
                // it can be served as a static file URL.
                string relativePath = "/Uploads/语音秘书/" + fileName;
                return relativePath;
            }
            else
            {
                // The thrown message carries the service's code and its message, or the default
                // text when the message is absent.
                string errorMsg = jsonResponse["message"]?.Value<string>() ?? "未知错误";
                throw new Exception($"TTS接口响应异常 [{jsonResponse["code"]}]：{errorMsg}");
            }
        }
        /// <summary>
        /// 获取语音信息
        /// </summary>
        /// <param name="request">请求视图实体</param>
        /// <param name="mRequiredMattersModel">实体</param>
        private async Task GetVoiceInfo(RequiredMattersReqeust request, RequiredMattersModel mRequiredMattersModel)
        {
            // An empty emotion skips speech entirely and leaves rm_voice as it was.
            if (!string.IsNullOrEmpty(request.emotion))
            {
                List<VoiceNameModel> res = DoubaoVoiceData.GetVoiceList();
                if (res == null || res.Count == 0)
                {
                    return;
                }
                // Only the first voice entry is used, for its voice_type and its paired Chinese
                // and English emotion lists.
                var first = res[0];
                List<string> emotion_ch = first.emotion_ch;
                List<string> emotion_en = first.emotion_en;
                string EmotionName = "neutral";
                // The two emotion lists are read as parallel arrays: the index of the matching
                // Chinese name selects the English name at the same index. An unmatched name keeps
                // "neutral".
                for (int i = 0; i < emotion_ch.Count; i++)
                {
                    if (emotion_ch[i] == request.emotion)
                    {
                        EmotionName = emotion_en[i];
                        break;
                    }
                }
                // The content text is spoken when present; otherwise the title text is used.
                string TTSContent = string.IsNullOrEmpty(request.ct) ? request.tt : request.ct;
                string voice_type = first.voice_type;
                try
                {
                    string voiceUrl = await CreateVoice(TTSContent, voice_type, EmotionName);
                    mRequiredMattersModel.rm_voice = voiceUrl;
                }
                catch (Exception ex)
                {
                    // The exception is written to the console and not rethrown, so the caller's
                    // insert or update goes ahead without audio.
                    Console.WriteLine($"语音生成失败: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// 添加提醒信息
        /// </summary>
        private async Task Add()
        {
            JsonBaseResponse response = new JsonBaseResponse();
            response.Status = ApiStatusCode.Status_Err;
            response.Message = "参数错误";
            bool flag = true;
            #region token验证
            string userToken = request.Token;
            
            string msg = "";
            string Status = "";
            UserInfoModel UserInfo = null;
            bool IsAdmin = true;
            if (flag)
            {
                UserInfo = mUserInfoBLL.ValidateToken(1, userToken, out IsAdmin, out Status, out msg);
                if (UserInfo == null)
                {
                    flag = false;
                    response.Status = ApiStatusCode.Status_Token_Err;
                    response.Message = msg;
                }
                else
                {
                    if (msg == "")
                    {
                        response.IsAdmin = IsAdmin ? "1" :"0";
                    }
                    else
                    {
                        flag = false;
                        response.Status = Status;
                        response.Message = msg;
                    }
                }
            }
            #endregion 
            // The type blocks below derive dates by the same rules as in Update, block by block.
            // The two copies must change together, or new and edited reminders will be scheduled
            // differently.
            StringManage strHelper = new StringManage();
            //数据验证
            if (request.type == "单次")
            {
                //提醒日期
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_date))
                    {
                        flag = false;
                        response.Message = "请选择日期";
                    }
                }
                if (flag)
                {
                    if (!strHelper.IsDates(request.notice_date))
                    {
                        flag = false;
                        response.Message = "日期格式不正确";
                    } 
                }
                //提醒时间
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_time))
                    {
                        flag = false;
                        response.Message = "请选择具体时间";
                    }
                }
            }

            if (request.type == "重复")
            {
               
                // As in Update, this block runs without testing flag.
                if (!strHelper.IsNumber(request.repeat_time,false))
                {
                    flag = false;
                    response.Message = "分钟数必须是数字";
                }
                else
                {
                    DateTime time = DateTime.Now;
                    var currentNoticeTime= time.AddMinutes(Convert.ToInt32(request.repeat_time));
                    request.notice_date = currentNoticeTime.ToString("yyyy-MM-dd");
                    request.notice_time = currentNoticeTime.ToString("HH:mm");
                }

            }
            if (request.type == "每日")
            {
                //提醒时间
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_time))
                    {
                        flag = false;
                        response.Message = "请选择具体时间";
                    }
                }
                if (flag)
                {

                    // Always tomorrow's date; only the time comes from the request.
                    request.notice_date = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
                }
                
            }

            if (request.type == "每周")
            {
                //提醒时间
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_week))
                    {
                        flag = false;
                        response.Message = "请选择 星期几";
                    }
                }
                if (flag)
                {
                    // 计算下一个所选的星期几的日期（1-7 为周一至周日，不是数字时按周一）
                    DateTime today = DateTime.Now;
                    // DayOfWeek中，周日为0，周一到周六为1-6
                    int dayOfWeek = (int)today.DayOfWeek;
                    // Same mapping as in Update: a numeric week is reduced mod 7 to DayOfWeek
                    // numbering, and a result of 0 days is pushed to 7.
                    int noticeWeekDay = int.TryParse(request.notice_week, out int week) ? week % 7 : 1;
                    // 计算从今天到所选星期几的天数（确保总是在未来）
                    int daysUntilWeekDay = (7 + noticeWeekDay - dayOfWeek) % 7;
                    // 如果计算结果为0（今天就是所选的星期几），则加上7天指向下周
                    if (daysUntilWeekDay == 0)
                    {
                        daysUntilWeekDay = 7;
                    }
                    // 计算所选星期几的完整日期
                    DateTime noticeDay = today.AddDays(daysUntilWeekDay);

                    request.notice_date = noticeDay.ToString("yyyy-MM-dd");
                    
                    request.notice_time = "09:00";
                }
            }
            if (request.type == "每月")
            {
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_day))
                    {
                        flag = false;
                        response.Message = "请选择 每月几号";
                    }
                }
                if (flag)
                {
                    if (!strHelper.IsNumber(request.notice_day, false))
                    {
                        flag = false;
                        response.Message = "必须是数字";
                    }
                    else
                    {
                        int month_day = Convert.ToInt32(request.notice_day);
                        if (!(month_day >= 1 && month_day <= 31)) 
                        {
                            flag = false;
                            response.Message = "必须是1-31之间的数字";
                        }
                    }
                }
                if (flag)
                {
                    DateTime today = DateTime.Now;
                    DateTime resultDate;

                    // 情况一：请求的日期比当前月份的日期更大 → 当前月的指定日期
                    if (Convert.ToInt32(request.notice_day) > today.Day)
                    {
                        // Same three cases as in Update: later this month, clamped; January of
                        // next year in December; otherwise next month, clamped.
                        resultDate = new DateTime(today.Year, today.Month, Math.Min(Convert.ToInt32(request.notice_day), DateTime.DaysInMonth(today.Year, today.Month)));
                    }
                    // 情况二：当前是12月 → 下一年1月的指定日期
                    else if (today.Month == 12)
                    {
                        resultDate = new DateTime(today.Year + 1, 1, Convert.ToInt32(request.notice_day)); 
                    }
                    // 情况三：其他情况 → 下一个月的指定日期
                    else
                    {
                        resultDate = new DateTime(today.Year, today.Month + 1, Math.Min(Convert.ToInt32(request.notice_day), DateTime.DaysInMonth(today.Year, today.Month + 1))); 
                    }
                    request.notice_date = resultDate.ToString("yyyy-MM-dd");
                    request.notice_time = "09:00";
                }
            }
            if (request.type == "每季")
            {
                DateTime today = DateTime.Now;

                // 计算当前季度：1-3月→1季，4-6月→2季，7-9月→3季，10-12月→4季
                int currentQuarter = (today.Month - 1) / 3 + 1;

                DateTime nextQuarterDate;
                // 非第四季度：返回下一个季度的首月1日
                if (currentQuarter < 4)
                {
                    // Example: in August, quarter (8 - 1) / 3 + 1 = 3, so the next month is 10,
                    // giving 1 October.
                    int nextQuarterMonth = currentQuarter * 3 + 1;
                    nextQuarterDate = new DateTime(today.Year, nextQuarterMonth, 1);
                }
                // 第四季度：返回下一年1月1日
                else
                {
                    nextQuarterDate = new DateTime(today.Year + 1, 1, 1);
                }
                request.notice_date = nextQuarterDate.ToString("yyyy-MM-dd"); 
                request.notice_time = "09:00";
            }
            if (request.type == "每年")
            {
                //提醒日期
                if (flag)
                {
                    if (string.IsNullOrEmpty(request.notice_date))
                    {
                        flag = false;
                        response.Message = "请选择日期";
                    }
                }
                if (flag)
                {
                    if (!strHelper.IsDates(request.notice_date))
                    {
                        flag = false;
                        response.Message = "日期格式不正确";
                    }
                }
                // As in Update, the yearly time is fixed at 07:00, and the caller's date is kept
                // once validated.
                request.notice_time = "07:00";
            }
            if (flag) //添加
            {
                // No rm_id is set here, unlike in Update.
                RequiredMattersModel model = new RequiredMattersModel();
                model.rm_tt = request.tt;
                model.rm_ct = request.ct;
                model.rm_type = request.type;
                model.rm_repeat_time = request.repeat_time;
                model.rm_notice_date = request.notice_date;
                model.rm_notice_time = request.notice_time;
                if (!string.IsNullOrEmpty(request.notice_day))
                {
                    model.rm_notice_day = request.notice_day;
                }
                if (!string.IsNullOrEmpty(request.notice_week))
                {
                    model.rm_notice_week = request.notice_week;
                }
                // As in Update, voice generation runs before Insert, and a failure there does not
                // stop the insert.
                await GetVoiceInfo(request, model);
                int rows = mRequiredMattersBLL.Insert(model);
                if (rows > 0)
                {
                    response.Status = ApiStatusCode.Status_Success;
                    response.Message = "success";
                }
                else
                {
                    // A failed insert is reported as Status_NoData, not as the Status_Err_Status
                    // that Update uses.
                    response.Status = ApiStatusCode.Status_NoData;
                    response.Message = "no data";
                }
            }
            // Runs on every path, so validation failures reach the caller through res as well.
            res = JsonConvert.SerializeObject(response);
        }
    }
}
