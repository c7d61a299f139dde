/*
 * Prepares the local data store and keeps this device registered with the server. CreateTVData
 * builds a video folder tree both on disk under WebsiteUploadsPath and as FloderList rows.
 * initDatabase drives startup in order: it stops the website, decides whether the database must be
 * rebuilt, creates and seeds it through SetupDatabase and AddWebsiteFromJsonData, migrates and
 * upgrades it, saves machine info, then shows the main UI and calls RunProgram.
 * UpdateUserInfoAsync sends the heartbeat and, with ScheduleHeartbeatRetry, shares the fields
 * _heartbeatFailureCount, _nextHeartbeatRetryUtc, _lastHeartbeatMinute and
 * UploadMacAddressSuccess. Progress and status reach the window through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObsaRix.Utils;
using System.Diagnostics;
using ObsaRix.View;
using ObsaRix.Data;
using System.Collections.Generic;
using System.Text;
using CalteTra.Model;
using ObsaRix.Service;
using CalteTra.DAL;
using CalteTra.BLL;
using System.Windows.Threading;
using CalteTra.Utils;
using System.Threading;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using CalteTra.BLL;
using CalteTra.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static CalteTra.DAL.DatabaseSchemaDAL;
using CalteTra.Model;

namespace ObsaRix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Creates a root folder and six category folders, both on disk and as FloderList rows.
        /// Each category row takes the root row's id as fl_preId. Existing directories and existing
        /// rows with the same fl_path are left as they are, so calling it again adds only what is
        /// missing.
        /// </summary>
        public void CreateTVData()
        {

            #region 创建电影,电视剧,视频语境目录


            // Paths are kept with a leading and trailing '/', which is the form stored in fl_path.
            // The disk path swaps '/' for '\' and appends the result to WebsiteUploadsPath, so
            // "/视频/电影/" becomes WebsiteUploadsPath + "\视频\电影\".
            string fl_path = "/视频/";
            string fl_path_dy = "/视频/电影/";
            string fl_path_dsj = "/视频/电视剧/";
            string fl_path_gs = "/视频/MV/";
            string fl_path_jlp = "/视频/记录片/";
            string fl_path_zs = "/视频/知识/";
            string fl_path_zy = "/视频/综艺/";
            // The directory is created only when Path.Exists reports it missing. CreateDirectory
            // also creates any missing parent folders on the way.
            string ZRproject_root_path = WebsiteUploadsPath + fl_path.Replace("/", "\\");
            if (!Path.Exists(ZRproject_root_path))
            {
                Directory.CreateDirectory(ZRproject_root_path);
            }

            // i_r starts at 1 so the root block always runs. After that it holds the result of the
            // most recent Insert. A step whose row already exists does not change it, so only a
            // failed insert (a result of 0 or less) stops the steps that follow.
            int i_r = 1;
            if (i_r > 0)
            {
                string tempPath = fl_path;
                // The root name is the path with every slash removed: "/视频/" gives "视频".
                string tempFolderName = fl_path.Replace("/", "");
                // A parent id of "0" marks the root row, which has no parent.
                string tempPreId = "0";

                // The row is looked up by its stored path. If it exists, its fl_id becomes the
                // parent for all categories. If not, a row is inserted and its new id is read back
                // by path through GetId, because Insert returns only a status count.
                var fl_model = mFloderListBLL.GetModelForPathUpdate(tempPath);
                if (fl_model == null)
                {
                    FloderListModel model = new FloderListModel();
                    model.fl_path = tempPath;
                    model.fl_name = tempFolderName;
                    model.fl_preId = tempPreId;
                    model.fl_userId = 1;
                    i_r = mFloderListBLL.Insert(model);
                    if (i_r > 0)
                    {
                        tempPreId = mFloderListBLL.GetId(tempPath).ToString();
                    }
                }
                else
                {
                    tempPreId = fl_model.fl_id;
                }


                if (i_r > 0)
                {
                    ZRproject_root_path = WebsiteUploadsPath + fl_path_dy.Replace("/", "\\");
                    if (!Path.Exists(ZRproject_root_path))
                    {
                        Directory.CreateDirectory(ZRproject_root_path);
                    }

                    // The name is the second-to-last element because the path ends with '/'.
                    // "/视频/电影/".Split('/') gives ["", "视频", "电影", ""], so Length is 4 and index 2
                    // is "电影".
                    var parts1 = fl_path_dy.Split('/');
                    tempPath = fl_path_dy;
                    tempFolderName = parts1[parts1.Length - 2];
                    // A category row is inserted only when no row with this path exists. Its
                    // parent is the root id found above.
                    var fl_model1 = mFloderListBLL.GetModelForPathUpdate(tempPath);
                    if (fl_model1 == null)
                    {
                        FloderListModel model = new FloderListModel();
                        model.fl_path = tempPath;
                        model.fl_name = tempFolderName;
                        model.fl_preId = tempPreId;
                        model.fl_userId = 1;
                        i_r = mFloderListBLL.Insert(model);
                    }

                }

                // This block and each one below repeat the same pattern for the next category
                // folder. All of them use the same root id as parent, and each runs only while i_r
                // is still positive.
                if (i_r > 0)
                {
                    ZRproject_root_path = WebsiteUploadsPath + fl_path_dsj.Replace("/", "\\");
                    if (!Path.Exists(ZRproject_root_path))
                    {
                        Directory.CreateDirectory(ZRproject_root_path);
                    }

                    var parts2 = fl_path_dsj.Split('/');
                    tempPath = fl_path_dsj;
                    tempFolderName = parts2[parts2.Length - 2];
                    var fl_model1 = mFloderListBLL.GetModelForPathUpdate(tempPath);
                    if (fl_model1 == null)
                    {
                        FloderListModel model = new FloderListModel();
                        model.fl_path = tempPath;
                        model.fl_name = tempFolderName;
                        model.fl_preId = tempPreId;
                        model.fl_userId = 1;
                        i_r = mFloderListBLL.Insert(model);
                    }

                }

                if (i_r > 0)
                {
                    ZRproject_root_path = WebsiteUploadsPath + fl_path_gs.Replace("/", "\\");
                    if (!Path.Exists(ZRproject_root_path))
                    {
                        Directory.CreateDirectory(ZRproject_root_path);
                    }

                    var parts4 = fl_path_gs.Split('/');
                    tempPath = fl_path_gs;
                    tempFolderName = parts4[parts4.Length - 2];
                    var fl_model1 = mFloderListBLL.GetModelForPathUpdate(tempPath);
                    if (fl_model1 == null)
                    {
                        FloderListModel model = new FloderListModel();
                        model.fl_path = tempPath;
                        model.fl_name = tempFolderName;
                        model.fl_preId = tempPreId;
                        model.fl_userId = 1;
                        i_r = mFloderListBLL.Insert(model);
                    }

                }

                if (i_r > 0)
                {
                    ZRproject_root_path = WebsiteUploadsPath + fl_path_jlp.Replace("/", "\\");
                    if (!Path.Exists(ZRproject_root_path))
                    {
                        Directory.CreateDirectory(ZRproject_root_path);
                    }

                    var parts5 = fl_path_jlp.Split('/');
                    tempPath = fl_path_jlp;
                    tempFolderName = parts5[parts5.Length - 2];
                    var fl_model1 = mFloderListBLL.GetModelForPathUpdate(tempPath);
                    if (fl_model1 == null)
                    {
                        FloderListModel model = new FloderListModel();
                        model.fl_path = tempPath;
                        model.fl_name = tempFolderName;
                        model.fl_preId = tempPreId;
                        model.fl_userId = 1;
                        i_r = mFloderListBLL.Insert(model);
                    }

                }

                if (i_r > 0)
                {
                    ZRproject_root_path = WebsiteUploadsPath + fl_path_zs.Replace("/", "\\");
                    if (!Path.Exists(ZRproject_root_path))
                    {
                        Directory.CreateDirectory(ZRproject_root_path);
                    }

                    var parts6 = fl_path_zs.Split('/');
                    tempPath = fl_path_zs;
                    tempFolderName = parts6[parts6.Length - 2];
                    var fl_model1 = mFloderListBLL.GetModelForPathUpdate(tempPath);
                    if (fl_model1 == null)
                    {
                        FloderListModel model = new FloderListModel();
                        model.fl_path = tempPath;
                        model.fl_name = tempFolderName;
                        model.fl_preId = tempPreId;
                        model.fl_userId = 1;
                        i_r = mFloderListBLL.Insert(model);
                    }

                }

                if (i_r > 0)
                {
                    ZRproject_root_path = WebsiteUploadsPath + fl_path_zy.Replace("/", "\\");
                    if (!Path.Exists(ZRproject_root_path))
                    {
                        Directory.CreateDirectory(ZRproject_root_path);
                    }

                    var parts7 = fl_path_zy.Split('/');
                    tempPath = fl_path_zy;
                    tempFolderName = parts7[parts7.Length - 2];
                    var fl_model1 = mFloderListBLL.GetModelForPathUpdate(tempPath);
                    if (fl_model1 == null)
                    {
                        FloderListModel model = new FloderListModel();
                        model.fl_path = tempPath;
                        model.fl_name = tempFolderName;
                        model.fl_preId = tempPreId;
                        model.fl_userId = 1;
                        i_r = mFloderListBLL.Insert(model);
                    }

                }
            }

            #endregion 创建电影,电视剧,视频语境目录
        }






        /// <summary>
        /// Sends a heartbeat to the "RegComputer" endpoint with this machine's info, then applies
        /// the reply on the UI thread. Normally one heartbeat goes out per ten-minute cycle, at the
        /// minute whose remainder by 10 equals _randomOffset. While UploadMacAddressSuccess is
        /// false, every call may send, limited only by the retry backoff.
        /// </summary>
        public async Task UpdateUserInfoAsync()
        {
            // The login-state version is captured before any await. Results that come back after a
            // logout or re-login see a different version and are thrown away.
            int loginStateVersion = Volatile.Read(ref _loginStateVersion);
            if (_isLoggingOut || _mBooleanApplicationExiting)
            {
                return;
            }

            DateTime now = DateTime.Now;
            var currentTime = now.Minute;
            // With _randomOffset 3, the send minutes are 3, 13, 23 and so on, and a second call in
            // minute 13 sees _lastHeartbeatMinute == 13. Off-slot or repeated calls return early
            // only when the last upload succeeded. Otherwise they fall through as catch-up sends.
            if (currentTime % 10 != _randomOffset || currentTime == _lastHeartbeatMinute)
            {
                if (UploadMacAddressSuccess)
                {
                    return;
                }
            }

            // The backoff gate applies to both scheduled and catch-up sends. A success resets it
            // to DateTime.MinValue, so after that it never blocks.
            if (DateTime.UtcNow < _nextHeartbeatRetryUtc)
            {
                return;
            }

            try
            {
                // With no stored record or no token there is nothing to authenticate with. The
                // method returns without scheduling a retry or changing the success flag.
                SystemInfoModel model = mSystemInfoBLL.GetTop1Model();
                if (model == null || string.IsNullOrEmpty(model.si_ui_token))
                {
                    return;
                }

                // 尚未上传成功时立即发送一次（不等分钟对齐）
                DateTime sendCheckTime = DateTime.Now;
                var sendCurrentTime = sendCheckTime.Minute;
                var currentsecondTime = sendCheckTime.Second;
                // The slot test is repeated with a fresh clock reading. _lastHeartbeatMinute is
                // recorded before sending, so another call in the same minute is skipped, as long
                // as the success flag stays true.
                if ((sendCurrentTime % 10 == _randomOffset && sendCurrentTime != _lastHeartbeatMinute) || UploadMacAddressSuccess == false)
                {
                    _lastHeartbeatMinute = sendCurrentTime;
                    LogUtils.LogInfo("心跳事件", LogType.HeartBeat);

                    if (!string.IsNullOrEmpty(model.si_ui_token))
                    {
                        string WindowsVersion = "";
                        string MemoryInfo = "";
                        string CpuInfo = "";
                        string MacAddr = "";
                        try
                        {
                            // The four values are read one after another. If one throws, the
                            // failure is logged and that value and the ones after it stay empty,
                            // but the request is still sent.
                            WindowsVersion = "开始时间：" + model.si_stime + "结束时间：" + model.si_etime + "\r\n" + SystemInfoUtil.GetOsInfo();
                            MemoryInfo = SystemInfoUtil.GetMemoryInfo().ToString();
                            CpuInfo = SystemInfoUtil.GetCpuInfo();
                            MacAddr = SystemInfoUtil.GetMacAddress();
                        }
                        catch (Exception ex)
                        {
                            LogUtils.LogInfo("11 获取系统消息失败，原因：" + ex.Message, LogType.UpdateInfo);
                        }

                        // A new SystemInfoModel is created here only to read its Version property
                        // for wpf_version.
                        SystemInfoModel model_1 = new SystemInfoModel();

                        RegComputerRequest regComputerRequest = new RegComputerRequest();
                        regComputerRequest.Act = "GetMacAddrInfo";
                        regComputerRequest.Token = model.si_ui_token;
                        regComputerRequest.windows_version = WindowsVersion;
                        regComputerRequest.wpf_version = model_1.Version;
                        regComputerRequest.cpu = CpuInfo;
                        regComputerRequest.memory = MemoryInfo;
                        regComputerRequest.mac_addr = MacAddr;
                        if (string.IsNullOrEmpty(regComputerRequest.mac_addr))
                        {
                            // 获取不到网卡地址时以手机号代替
                            regComputerRequest.mac_addr = model.si_phone;
                        }

                        // Serialization and the request happen outside the UI thread's critical
                        // section. Any exception from here on, including the two null checks, ends
                        // in the outer catch, which schedules a backoff retry.
                        string mstrPostData = JsonConvert.SerializeObject(regComputerRequest);
                        // The reply is decoded twice. PostStringAsync returns a JSON string
                        // literal whose text is itself the JSON of a JsonDetailResponse. A null
                        // result at either stage is turned into an exception.
                        string responseString = JsonConvert.DeserializeObject<string>(await mApiHelper.PostStringAsync("RegComputer", mstrPostData))
                            ?? throw new InvalidOperationException("设备心跳接口返回内容为空");
                        var resultRegComputerResponse = JsonConvert.DeserializeObject<JsonDetailResponse<RegComputerModel>>(responseString)
                            ?? throw new InvalidOperationException("设备心跳接口返回内容无法解析");


                        LogUtils.LogInfo("心跳事件,服务器返回内容：\r\n" + JsonConvert.SerializeObject(resultRegComputerResponse), LogType.HeartBeat);

                        // All reply handling and writes to the shared state run on the UI thread.
                        // The logout, exit and version checks are repeated there, because they may
                        // have changed while the request was in flight.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (_isLoggingOut || _mBooleanApplicationExiting || loginStateVersion != _loginStateVersion)
                            {
                                return;
                            }

                            // SysDate must match exactly 17 digits in the form yyyyMMddHHmmssfff.
                            // It is stored as "yyyy-MM-dd HH:mm:ss", dropping the milliseconds. If
                            // parsing fails, server_time keeps its previous value, and that value
                            // is what UpdateTokenAndVipInfo saves below.
                            if (!string.IsNullOrEmpty(resultRegComputerResponse.SysDate))
                            {
                                // 时间格式精确到毫秒（必须含 fff）
                                var format = "yyyyMMddHHmmssfff";
                                DateTime parsedTime;

                                bool flag = DateTime.TryParseExact(
                                    resultRegComputerResponse.SysDate,
                                    format,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None,
                                    out parsedTime);

                                if (flag)
                                {
                                    // 转换为标准格式字符串保存到 server_time
                                    server_time = parsedTime.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }

                            // A success needs both the success status and a non-null obj. It
                            // clears the failure count and the retry time, saves the start and end
                            // times from the reply with server_time, and records the cloud account
                            // for this login version.
                            if (resultRegComputerResponse.Status == ApiStatusCode.Status_Success && resultRegComputerResponse.obj != null)
                            {
                                UploadMacAddressSuccess = true;
                                _heartbeatFailureCount = 0;
                                _nextHeartbeatRetryUtc = DateTime.MinValue;
                                mSystemInfoBLL.UpdateTokenAndVipInfo(
                                    model.si_phone,
                                    model.si_ui_token,
                                    resultRegComputerResponse.obj.rc_start_time,
                                    resultRegComputerResponse.obj.rc_end_time,
                                    server_time);
                                // 保存云端账户信息
                                RememberRemoteDeviceCloudAccount(resultRegComputerResponse.obj.rc_user_id, model.si_ui_token, loginStateVersion, resultRegComputerResponse.obj.rc_id);
                            }
                            else if (resultRegComputerResponse.Status == ApiStatusCode.Status_Token_Err)
                            {
                                UploadMacAddressSuccess = false;
                                ShowLoginWindow();
                            }
                            else
                            {
                                // Any other status counts as a failure and moves the backoff
                                // forward by one step.
                                UploadMacAddressSuccess = false;
                                ScheduleHeartbeatRetry();
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors that arrive after logout, exit or a change of login state are dropped
                // without touching any shared state.
                if (_isLoggingOut || _mBooleanApplicationExiting || loginStateVersion != Volatile.Read(ref _loginStateVersion))
                {
                    return;
                }

                // The inner-exception chain is searched for the first HttpRequestException that
                // carries a status code. If none has one, as with a timeout or a parse error, 0 is
                // stored. Volatile.Write publishes the value to readers on other threads.
                int httpStatusCode = 0;
                Exception? current = ex;
                while (current != null)
                {
                    if (current is HttpRequestException requestEx && requestEx.StatusCode is { } hsc)
                    {
                        httpStatusCode = (int)hsc;
                        break;
                    }

                    current = current.InnerException;
                }

                Volatile.Write(ref _mInt32RemoteDeviceAccountHttpStatus, httpStatusCode);
                UploadMacAddressSuccess = false;
                ScheduleHeartbeatRetry();
                LogUtils.LogInfo(ex.ToString(), LogType.LoginErr);
            }
        }

        /// <summary>
        /// 心跳失败后按退避策略安排下一次重试（5s → 15s → 30s → 60s → 300s）。
        /// </summary>
        private void ScheduleHeartbeatRetry()
        {
            // The delay is chosen from the count before it is incremented. The first failure
            // (count 0) waits 5 s and leaves the count at 1. The fifth and every later failure
            // wait 300 s, until a success resets the count to 0.
            int retryDelaySeconds = _heartbeatFailureCount switch
            {
                0 => 5,
                1 => 15,
                2 => 30,
                3 => 60,
                _ => 300
            };

            _heartbeatFailureCount++;
            _nextHeartbeatRetryUtc = DateTime.UtcNow.AddSeconds(retryDelaySeconds);
        }

        /// <summary>
        /// Runs synchronously and returns a completed Task. When the stored si_shutdown flag is
        /// "1", it logs, resets the flag to 0 and then calls ShutDown, so a later check does not
        /// run the shutdown again.
        /// </summary>
        public Task GetSystemInfo()
        {
            SystemInfoModel? SystemInfoModel = mSystemInfoBLL.GetTop1Model();

            if (SystemInfoModel == null)
            {
                return Task.CompletedTask;
            }

            if (SystemInfoModel.si_shutdown == "1")
            {
                LogUtils.LogInfo("调用关机命令", LogType.ShutDown);
                mSystemInfoBLL.SetShutDown(0);
                ShutDown();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Imports the built-in website list in two passes. The first pass counts every URL to size
        /// the progress bar. The second inserts categories and links: categories without a job use
        /// job_id "0", and grouped ones are attached to a newly inserted job. Results are collected
        /// in a StringBuilder and written to the log once at the end.
        /// </summary>
        private void AddWebsiteFromJsonData(string WebSiteRecordJsonStr)
        {
            StringBuilder mStringBuilder = new StringBuilder();
            // 遍历 JSON 数组
            WebSiteRecordJson mWebSiteRecordJson = JsonConvert.DeserializeObject<WebSiteRecordJson>(WebSiteRecordJsonStr);
            // The JSON holds two independent lists: categories with no job, and jobs that each
            // carry their own categories. Either list may be null and is then skipped.
            List<WebSiteTypeJson> mListWebSiteTypeJson = mWebSiteRecordJson.TypeDataArr;
            List<JobTypeDataJson> mListJobTypeDataJson = mWebSiteRecordJson.JobTypeDataArr;

            // Every row created by the import is owned by user id "1".
            string user_id = "1";
            
            Dispatcher.Invoke(() =>
            { 
                pbUnzipProgress.Value = 0; labProgressPersent.Content = "正在导入数据，请不要关闭...";
            });


            // LinkNum counts the URLs in both lists, including those whose category insert later
            // fails and are never inserted. The last UI update sets 100 regardless.
            int LinkNum = 0;
            int insertedLinkNum = 0;
            if (mListWebSiteTypeJson != null)
            {
                foreach (WebSiteTypeJson mWebSiteTypeJson in mListWebSiteTypeJson)
                {
                    if (mWebSiteTypeJson.UrlArr != null)
                    {
                        foreach (WebsiteJson mWebsiteJson in mWebSiteTypeJson.UrlArr)
                        {
                            LinkNum++;
                        }
                    }
                }
            }
            if (mListJobTypeDataJson != null)
            {
                foreach (JobTypeDataJson mJobTypeDataJson in mListJobTypeDataJson)
                {
                    if (mJobTypeDataJson.TypeDataArr != null)
                    {
                        foreach (WebSiteTypeJson mWebSiteTypeJson in mJobTypeDataJson.TypeDataArr)
                        {
                            // Categories with a null UrlArr add nothing to the total, matching the
                            // null check in the insert pass.
                            if (mWebSiteTypeJson.UrlArr == null)
                            {
                                continue;
                            }

                            foreach (WebsiteJson mWebsiteJson in mWebSiteTypeJson.UrlArr)
                            {
                                LinkNum++;
                            }
                        }
                    }
                }
            }


            if (mListWebSiteTypeJson != null)
            {
                // 插入不与职业绑定的数据
                mStringBuilder.Append("1 插入无职业关联的网站,数据如下\r\n"
                    + JsonConvert.SerializeObject(mListWebSiteTypeJson));
                mStringBuilder.Append("\r\n======================");

                // Each job-less category is inserted first. Only when that insert succeeds are its
                // URLs written under the new wc_id.
                foreach (WebSiteTypeJson mWebSiteTypeJson in mListWebSiteTypeJson)
                {
                    WebsiteCategoriesRequest mWebsiteCategoriesRequest = new WebsiteCategoriesRequest();
                    mWebsiteCategoriesRequest.job_id = "0";
                    mWebsiteCategoriesRequest.user_id = user_id;
                    mWebsiteCategoriesRequest.title = mWebSiteTypeJson.Title;
                    mWebsiteCategoriesRequest.is_top_menu = mWebSiteTypeJson.TopMenu ? "1" : "0";
                    mWebsiteCategoriesRequest.sub_title = "";
                    // The second argument 1 is passed to Insert exactly as the link and job
                    // inserts below pass it.
                    JsonDetailResponse<WebsiteCategoriesModel> mJsonDetailResponse = mWebsiteCategoriesBLL.Insert(mWebsiteCategoriesRequest, 1);

                    mStringBuilder.Append("\r\n1.1 写入类别信息,执行结果如下 \r\n"
                        + JsonConvert.SerializeObject(mWebsiteCategoriesRequest));
                    mStringBuilder.Append("\r\n"
                        + JsonConvert.SerializeObject(mJsonDetailResponse));

                    mStringBuilder.Append("\r\n======================");
                    if (mJsonDetailResponse.Status == ApiStatusCode.Status_Success)
                    {
                        // 插入当前的类别中的网址
                        mStringBuilder.Append("1.2 开始写入关联的网页数据 \r\n");

                        if (mWebSiteTypeJson.UrlArr != null)
                        {
                            // 遍历 UrlArr
                            mStringBuilder.Append("1.21 有网址需要添加 \r\n" + JsonConvert.SerializeObject(mWebSiteTypeJson.UrlArr));
                            foreach (WebsiteJson mWebsiteJson in mWebSiteTypeJson.UrlArr)
                            {
                                WebsiteLinksRequest mWebsiteLinksRequest = new WebsiteLinksRequest();
                                // The new category id comes from the insert response's obj,
                                // converted to int for category_id.
                                mWebsiteLinksRequest.category_id = Convert.ToInt32(mJsonDetailResponse.obj.wc_id);
                                mWebsiteLinksRequest.user_id = user_id;
                                mWebsiteLinksRequest.name = mWebsiteJson.Name;
                                mWebsiteLinksRequest.url = mWebsiteJson.Url;
                                mWebsiteLinksRequest.icon = "";
                                mWebsiteLinksRequest.descr = "";
                                JsonDetailResponse<WebsiteLinksModel> mJsonDetailResponse_2 = mWebsiteLinksBLL.Insert(mWebsiteLinksRequest, 1);
                                mStringBuilder.Append("网址导入结果 \r\n" + JsonConvert.SerializeObject(mJsonDetailResponse_2));
                                // The counter goes up for each attempted link, whatever its insert
                                // result. For example, 3 of 40 links gives 7.50% on the label.
                                insertedLinkNum++;
                                Dispatcher.Invoke(() =>
                                {
                                    // The LinkNum > 0 guard avoids dividing by zero when the data
                                    // has no URLs.
                                    if (LinkNum > 0)
                                    {
                                        double percent = (double)insertedLinkNum / LinkNum * 100;
                                        pbUnzipProgress.Value = percent;
                                        labProgressPersent.Content = $"正在导入数据 {percent:F2}%";
                                    }
                                });
                            }
                            mStringBuilder.Append("\r\n======================");
                        }
                        else
                        {
                            mStringBuilder.Append("1.22 无网址需要添加 \r\n");
                        }

                    }
                }
            }
            // Job-bound data is imported after the job-less categories. A job's categories are
            // inserted only when the job insert succeeds and its TypeDataArr is not null.
            if (mListJobTypeDataJson != null)
            {
                // 然后插入与职业有关的数据
                mStringBuilder.Append("\r\n2 插入有职业关联的网站,数据如下\r\n" + JsonConvert.SerializeObject(mListJobTypeDataJson));

                mStringBuilder.Append("\r\n======================");
                foreach (JobTypeDataJson mJobTypeDataJson in mListJobTypeDataJson)
                {
                    JobsRequest mJobsRequest = new JobsRequest();
                    mJobsRequest.name = mJobTypeDataJson.Job;
                    var mJsonDetailResponse = mJobsBLL.Insert(mJobsRequest, 1);
                    mStringBuilder.Append("\r\n2.1 写入职业信息结果如下 \r\n"
                        + JsonConvert.SerializeObject(mJsonDetailResponse));
                    if (mJsonDetailResponse.Status == ApiStatusCode.Status_Success && mJobTypeDataJson.TypeDataArr != null)
                    {
                        // 判断职业信息下的网站是否为空
                        mStringBuilder.Append("\r\n2.2 职业下有网站 \r\n"
                            + JsonConvert.SerializeObject(mListWebSiteTypeJson));

                        foreach (WebSiteTypeJson mWebSiteTypeJson in mJobTypeDataJson.TypeDataArr)
                        {
                            WebsiteCategoriesRequest mWebsiteCategoriesRequest = new WebsiteCategoriesRequest();
                            // The category is linked to the job through the j_id returned by the
                            // job insert.
                            mWebsiteCategoriesRequest.job_id = mJsonDetailResponse.obj.j_id.ToString();
                            mWebsiteCategoriesRequest.user_id = user_id;
                            mWebsiteCategoriesRequest.title = mWebSiteTypeJson.Title;
                            mWebsiteCategoriesRequest.is_top_menu = mWebSiteTypeJson.TopMenu ? "1" : "0";
                            mWebsiteCategoriesRequest.sub_title = "";
                            var mJsonDetailResponse_1 = mWebsiteCategoriesBLL.Insert(mWebsiteCategoriesRequest, 1);
                            if (mJsonDetailResponse_1.Status == ApiStatusCode.Status_Success)
                            {
                                // For job categories, the id is read back by title, job id and
                                // user 1 instead of taken from the insert response.
                                WebsiteCategoriesModel mWebsiteCategoriesModel = mWebsiteCategoriesBLL.GetModel(mWebsiteCategoriesRequest.title, Convert.ToInt32(mWebsiteCategoriesRequest.job_id), 1);

                                if (mWebSiteTypeJson.UrlArr != null)
                                {
                                    // 遍历 UrlArr
                                    foreach (WebsiteJson mWebsiteJson in mWebSiteTypeJson.UrlArr)
                                    {

                                        WebsiteLinksRequest mWebsiteLinksRequest = new WebsiteLinksRequest();
                                        mWebsiteLinksRequest.category_id = Convert.ToInt32(mWebsiteCategoriesModel.wc_id);
                                        mWebsiteLinksRequest.user_id = user_id;
                                        mWebsiteLinksRequest.name = mWebsiteJson.Name;
                                        mWebsiteLinksRequest.url = mWebsiteJson.Url;
                                        mWebsiteLinksRequest.icon = "";
                                        mWebsiteLinksRequest.descr = "";
                                        // The link insert result here is neither checked nor
                                        // logged. Progress still advances for each link.
                                        mWebsiteLinksBLL.Insert(mWebsiteLinksRequest, 1);

                                        insertedLinkNum++;
                                        Dispatcher.Invoke(() =>
                                        {
                                            if (LinkNum > 0)
                                            {
                                                double percent = (double)insertedLinkNum / LinkNum * 100;
                                                pbUnzipProgress.Value = percent;
                                                labProgressPersent.Content = $"正在导入数据 {percent:F2}%";
                                            }
                                        });
                                    }
                                }
                            }
                        }
                    }

                }
            }

            // After both passes the bar is forced to 100 and the label shows completion, even if
            // some inserts failed.
            Dispatcher.Invoke(() =>
            {
                pbUnzipProgress.Value = 100;
                labProgressPersent.Content = "导入成功";
            });

            // 输出结果到日志
            LogUtils.LogInfo(mStringBuilder.ToString(), LogType.Debug);

        }

        /// <summary>
        /// 更新转换状态 UI
        /// </summary>
        private void UpdateConvertUI(double progress, string message)
        {
            // Updates the video conversion bar and status label synchronously on the UI thread.
            // Each control is touched only when its field is not null, so calls made before the
            // controls exist do nothing.
            this.Dispatcher.Invoke(() =>
            {
                if (_progressBarConvertVideo != null)
                {
                    // For a progress above 0, the brush is parsed from ColorManager.ColorBasic.
                    // For 0 or less it is gray.
                    _progressBarConvertVideo.Value = progress;
                    // 开始转换时变色，未开始时为灰色
                    _progressBarConvertVideo.Foreground = progress > 0
                        ? (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic)
                        : Brushes.Gray;
                }

                if (_labConvertVideoStatus != null)
                {
                    _labConvertVideoStatus.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    _labConvertVideoStatus.ToolTip = message;
                    // An existing TextBlock is reused so only its text changes. Otherwise one is
                    // created once with centered text and character trimming.
                    if (_labConvertVideoStatus.Content is TextBlock statusText)
                    {
                        statusText.Text = message;
                    }
                    else
                    {
                        _labConvertVideoStatus.Content = new TextBlock
                        {
                            Text = message,
                            TextAlignment = TextAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        };
                    }
                }
            });
        }

        /// <summary>
        /// The startup sequence for the database. It is async void, so every failure is caught
        /// below and shown in a dialog instead of reaching the caller. The main UI is shown and
        /// RunProgram called only when every step succeeds.
        /// </summary>
        private async void initDatabase()
        {
            try
            {
                //获取系统基本参数
                string WindowsVersion  = "";
                string MemoryInfo  = "";
                string CpuInfo  = "";
                string MacAddr  = "";

                // Failures reading system info are logged and leave the remaining values empty.
                // Startup continues.
                try
                {

                    WindowsVersion = SystemInfoUtil.GetOsInfo();
                    MemoryInfo = SystemInfoUtil.GetMemoryInfo().ToString();
                    CpuInfo = SystemInfoUtil.GetCpuInfo();
                    MacAddr = SystemInfoUtil.GetMacAddress();
                }
                catch (Exception ex)
                {
                    LogUtils.LogInfo("11 获取系统消息失败，原因：" + ex.Message, LogType.UpdateInfo);
                }

                // This snapshot of the app version and machine details is written with
                // mSystemInfoBLL.Update only after migration and the schema upgrade have finished.
                SystemInfoModel mSystemInfoModel = new SystemInfoModel();
                mSystemInfoModel.si_version = AppVersion.ToString();
                mSystemInfoModel.si_windows_version = WindowsVersion;
                mSystemInfoModel.si_windows_memory = MemoryInfo;
                mSystemInfoModel.si_windows_cpu_info = CpuInfo;
                mSystemInfoModel.si_mac_address = MacAddr;
                mSystemInfoModel.si_start_time = DateTime.Now.ToString();

                // The value 1.1 survives only when a new database was just created while the old
                // database file exists. Migration then starts from 1.1. In every other path it is
                // replaced below.
                double UserNowVersion = 1.1; //默认从当前版本升级

                // 版本升级前先停掉老网站
                mWebsiteProcessManager.StopWebsite();
                SetWebSiteControlBtn(false);

                // 检测是否需要数据迁移：如果存在旧数据库但没有迁移完成标记
                if (File.Exists(OldDbPath))
                {
                    LogUtils.LogInfo("12 存在旧数据库 " + OldDbPath, LogType.UpdateInfo);
                    if (!File.Exists(MyHomeBackupCompeletePath))
                    {
                        LogUtils.LogInfo("13 未进行数据迁移 ", LogType.UpdateInfo);
                        if (File.Exists(DbPath))
                        {
                            LogUtils.LogInfo("14 更新中途退出过，需重新做数据 ", LogType.UpdateInfo);
                            File.Delete(DbPath);
                        }
                    }
                }

                // This helper is used for both WAL setup and migration. SetupDatabase opens its
                // own helper on the same DbPath.
                DataHelper20251029 mDataHelper = new DataHelper20251029(DbPath);

                // 初始化数据库
                if (!File.Exists(DbPath))
                {
                    LogUtils.LogInfo("15 创建并安装数据库 \u00A0", LogType.UpdateInfo);
                    SetupDatabase();
                    // WAL mode is turned on after the tables exist.
                    mDataHelper.OpenWAL();
                    // 旧数据库不存在时，以当前版本作为用户版本
                    if (!File.Exists(OldDbPath))
                    {
                        // With no old database, the install is treated as already at AppVersion.
                        UserNowVersion = AppVersion;
                        LogUtils.LogInfo("16 用户当前版本号 \u00A0" + UserNowVersion.ToString(), LogType.UpdateInfo);
                    }
                }
                else
                {
                    mDataHelper.OpenWAL();
                    // 检查是否存在旧的数据库
                    SystemInfoModel the_old_version = mSystemInfoBLL.GetVersion();
                    // An existing database with no stored version is treated as version 1.2.
                    if (the_old_version == null || string.IsNullOrEmpty(the_old_version.si_version))
                    {
                        UserNowVersion = 1.2;
                    }
                    else
                    {
                        // A version string that cannot be parsed as a number throws here and ends
                        // in the outer catch.
                        UserNowVersion = double.Parse(the_old_version.si_version);
                    }

                    LogUtils.LogInfo("16 用户当前版本号 \u00A0" + UserNowVersion.ToString(), LogType.UpdateInfo);
                }


                // 旧版本数据升级
                LogUtils.LogInfo("17 数据迁移... \u00A0", LogType.UpdateInfo);
                // Migration reports progress through the callback, which is passed to the UI
                // thread. It returns the version it reached, and the schema upgrade below starts
                // from that version.
                double sq = await DatabaseMigrationService.MigrateDataAsync(mDataHelper, UserNowVersion, (progress, message) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        pbUnzipProgress.Value = progress;
                        labProgressPersent.Content = message;
                    });
                });
                UserNowVersion = sq;



                //迁移数据完成后，最后再去更新数据库结构:以便防止数据库被破坏后，重装软件，却报错的现象
                await Task.Run(() =>
                {
                    UpdateDatabaseByVersion(UserNowVersion);
                });
                await Task.Run(() =>
                {
                    mSystemInfoBLL.MergeNasMacAddresses(SystemInfoUtil.GetNasMacAddresses());
                });
                await Task.Run(() =>
                {
                    // A state of -1 means no image-recognition setting is stored. A detected
                    // default is saved and read back. If the value is still -1, startup stops with
                    // an error.
                    if (mSystemInfoBLL.GetImageRecognitionState() == -1)
                    {
                        mSystemInfoBLL.InitializeImageRecognitionDefault(ImageRecognitionDefaults.DetectDefault());
                        if (mSystemInfoBLL.GetImageRecognitionState() == -1)
                        {
                            throw new InvalidOperationException("AI识图默认设置保存失败，请重启后重试。");
                        }
                    }
                });
                // A result of 0 or less from Update is treated as a failed save and aborts
                // startup.
                if (mSystemInfoBLL.Update(mSystemInfoModel) <= 0)
                {
                    throw new InvalidOperationException("数据库结构已升级，但系统版本信息保存失败，请重启后重试。");
                }
                LogUtils.LogInfo("23 数据库升级成功，更新用户系统版本信息：" +
                                 JsonConvert.SerializeObject(mSystemInfoModel), LogType.UpdateInfo);
                // The update panel is hidden and the main panel shown.
                Dispatcher.Invoke(() =>
                {
                    { LogUtils.LogInfo("隐藏更新UI 显示主程序UI", LogType.UpdateInfo); }
                    this.updateGrid.Visibility = System.Windows.Visibility.Hidden; //隐藏更新UI
                    this.controllersGrid.Visibility = System.Windows.Visibility.Visible; //显示主程序UI
                });

                PageHadLoaded = true;
                LogUtils.LogInfo(("页面加载完成"), LogType.UpdateInfo);

                RunProgram();
            }
            catch (Exception ex)
            {
                { LogUtils.LogInfo("initDatabase 发生致命异常：" + ex.ToString(), LogType.LogErr); }
                // The full exception is logged, and only its message is shown. The update panel
                // stays visible and RunProgram is not called.
                this.Dispatcher.Invoke(() =>
                {
                    DarkMessageBox.Show("初始化数据库时发生错误: " + ex.Message, "系统错误", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Builds a new database: it creates every table from SystemData's SQL, imports the
        /// built-in websites, then inserts one system-info row with empty fields. The values are
        /// filled in by the Update call at the end of initDatabase.
        /// </summary>
        private void SetupDatabase()
        {
            // 创建数据库表并写入初始数据
            {
                // count is fixed at 1, so the seeding block always runs after the tables are
                // created.
                var count = 1;
                // Schema creation runs through a separate DataHelper20251029 opened on the same
                // DbPath.
                var dbHelper = new DataHelper20251029(DbPath);
                var databaseSchemaService = new DatabaseSchemaDAL(dbHelper);
                databaseSchemaService.ExecuteCreationStatements(SystemData.GetCreateTableSql());
                if (count > 0)
                {
                    // 从初始数据中读取网站并插入数据库
                    var WebSiteRecordJsonStr = SystemData.WebInitData;
                    AddWebsiteFromJsonData(WebSiteRecordJsonStr);
                    // 更新系统更新信息
                    SystemInfoModel model = new SystemInfoModel();
                    model.si_version = "";
                    model.si_windows_version = "";
                    model.si_windows_memory = "";
                    model.si_windows_cpu_info = "";
                    model.si_mac_address = "";
                    model.si_start_time = "";
                    mSystemInfoBLL.Insert(model);
                }
            }
        }
    }
}
