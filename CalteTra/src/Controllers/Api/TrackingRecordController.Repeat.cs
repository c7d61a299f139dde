/*
 * Handles keyword tracking through one POST endpoint that routes on Act to listing records,
 * building search URLs, or deleting a record. Post assigns the body to the request field, and the
 * chosen handler validates it in order and serializes its response into res. Post then returns
 * that string, which is empty for an unrecognised Act. Validation failures carry numbered codes
 * from a counter that starts at 10000 and increases before each check, so the code shows which
 * check failed. URL building combines the tracking type's website list with the time window stored
 * in the system settings row and, for English sites, a translated keyword.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class TrackingRecordController : ControllerBase
    {
        /// <summary>
        /// Assigned by Post before dispatch. The handlers read Kw, type, Id and the paging values
        /// from it.
        /// </summary>
        TrackingRecordRequest request;
        TrackingRecordBLL mTrackingRecordBLL;
        SystemInfoBLL mSystemInfoBLL;
        private readonly IWebHostEnvironment _env;
        DataHelper20251029 mDataHelper;
        string res = "";
        public TrackingRecordController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            mTrackingRecordBLL = new TrackingRecordBLL(mDataHelper);
            mSystemInfoBLL = new SystemInfoBLL(mDataHelper);
        }
        [HttpPost]
        public string Post([FromBody] TrackingRecordRequest req)
        {
            request = req;
            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "Search")
            {
                Search();
            }
            else if(req.Act == "DelTrackingRecord")
            {
                DelTrackingRecord();
            }
            return res;
        }

        #region 添加追踪记录
        public void AddTrackingRecord()
        {
            // Counter behind the numbered messages. It moves to 10001 before the keyword check and
            // to 10002 before the type check, so an empty type reports 10002.
            int ecode = 10000;
            JsonBaseResponse resEntity = new JsonBaseResponse();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误 错误码：" + ecode.ToString();
            bool isValidate = true;ecode++;
            if (isValidate && string.IsNullOrEmpty(request.Kw))
            {
                resEntity.Message = "追踪关键字不能为空 错误码：" + ecode.ToString();
                isValidate = false;
            }
            ecode++;
            if (isValidate && string.IsNullOrEmpty(request.type))
            {
                resEntity.Message = "追踪类别不能为空 错误码：" + ecode.ToString();
                isValidate = false;
            }
            if(isValidate)
            {
                TrackingRecordModel modelTr = new TrackingRecordModel();
                modelTr.tr_kw = request.Kw;
                modelTr.tr_type = request.type;
                // A new record starts with count and status "0" and with both times set to the
                // current local time as text.
                modelTr.tr_count = "0";
                modelTr.tr_status = "0";
                modelTr.tr_checktime = DateTime.Now.ToString();
                modelTr.tr_addtime = DateTime.Now.ToString();
                 int r = mTrackingRecordBLL.Insert(modelTr);
               
                // A positive insert count means success; anything else reports "添加失败".
                if (r > 0)
                {
                    resEntity.Status = ApiStatusCode.Status_Success;
                    resEntity.Message = "success";
                }
                else
                {
                    resEntity.Status = ApiStatusCode.Status_Err;
                    resEntity.Message = "添加失败";
                }
            
           }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion

        #region 开始追踪
        public void Search()
        {
            int ecode = 10000;
            JsonDataResponse<string> resEntity = new JsonDataResponse<string>();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误 错误码：" + ecode.ToString();
            // Same numbering as in AddTrackingRecord: an empty Kw gives 10001 and an empty type
            // gives 10002. The first failure stops the later checks through isValidate.
            bool isValidate = true; ecode++;
            if (isValidate && string.IsNullOrEmpty(request.Kw))
            {
                resEntity.Message = "追踪关键字不能为空 错误码：" + ecode.ToString();
                isValidate = false;
            }
            ecode++;
            if (isValidate && string.IsNullOrEmpty(request.type))
            {
                resEntity.Message = "追踪类别不能为空 错误码：" + ecode.ToString();
                isValidate = false;
            }
            if (isValidate)
            {
                // The settings row supplies the time window checked below. It must be present,
                // since si_stime is read from it directly.
                SystemInfoModel sysModel = mSystemInfoBLL.GetTop1Model();
                List<string> urls = new List<string>();
                TrackingRecordModel modelTr = new TrackingRecordModel();
                modelTr.tr_kw = request.Kw;
                modelTr.tr_type = request.type;
                modelTr.tr_count = "0";
                modelTr.tr_status = "0";
                modelTr.tr_checktime = DateTime.Now.ToString();
                modelTr.tr_addtime = DateTime.Now.ToString();
                TrackingType trackingTypes = new TrackingType();
               // Websites for this tracking type. Each website_url contains the placeholder
               // SearchKeywords, which is replaced with the keyword.
               List<CalteTra.Model.TrackerWebsite> webItems =  trackingTypes.GetWebsiteList(modelTr.tr_type);
                // 百度翻译API配置 - 请在此处填写您的API密钥
                string secretkey = "YOUR_BAIDU_TRANSLATE_APPID"; // 百度翻译API的AppID（官方术语），非"应用密钥"
                string accesskey = "YOUR_BAIDU_TRANSLATE_SECRET";
                int webcount = webItems.Count;
                StringManage str = new StringManage();
                // webcount is forced to 0, so no URLs are built, when si_stime is not a valid date
                // or when si_etime lies exactly 14 days after si_stime. For example, a start and
                // end 14 days apart yield an empty list, while 13 or 15 days keep every site.
                if (!DateTime.TryParse(sysModel.si_stime, out DateTime tstarttime))
                {
                    webcount = 0;
                }
                else
                {
                    // si_etime is not pre-checked the way si_stime is, so Convert.ToDateTime
                    // throws if it cannot be parsed.
                    DateTime dtStart = Convert.ToDateTime(sysModel.si_stime);
                    DateTime dtEnd = Convert.ToDateTime(sysModel.si_etime);
                    if (dtStart.AddDays(14) == dtEnd)
                    {
                        webcount = 0;
                    }

                }
                if (webcount > 0)
                {
                    for (int i = 0; i < webcount; i++)
                    {
                        CalteTra.Model.TrackerWebsite item = webItems[i];
                        // English-language sites get the keyword translated from zh to en first,
                        // with one translation call per such site. Other sites get the original
                        // keyword.
                        if (item.is_en_website)
                        {
                            string tKeyword = modelTr.tr_kw;
                             string tEnkeyword = BaiduTranslateHelper.Translate(tKeyword, "zh", "en", secretkey, accesskey);
                            string queryUrl = item.website_url.Replace("SearchKeywords", tEnkeyword);
                            urls.Add(queryUrl);
                        }
                        else
                        {
                            string queryUrl = item.website_url.Replace("SearchKeywords", modelTr.tr_kw);
                            urls.Add(queryUrl);
                        }

                    }
                }
                // Logs the type, the site count actually used, the number of URLs built and the
                // URLs as JSON, each on its own line.
                LogUtils.LogInfo(modelTr.tr_type + "\r\n" + webcount.ToString() + "\r\n" + urls.Count.ToString() + "\r\n" + JsonConvert.SerializeObject(urls), LogType.Traking);

                // Reports success even when webcount was 0, in which case Data is an empty list.
                resEntity.Data = urls;
                resEntity.Status = ApiStatusCode.Status_Success;
                resEntity.Message = "success";
            }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion


        #region 删除追踪类别
        public void DelTrackingRecord()
        {
            int ecode = 10000;
            JsonBaseResponse resEntity = new JsonBaseResponse();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误 错误码：" + ecode.ToString();
            bool isValidate = true; ecode++;
            // Id 0 fails with code 10001.
            if (isValidate && request.Id==0)
            {
                resEntity.Message = "类别ID不能为空 错误码：" + ecode.ToString();
                isValidate = false;
            }
            // The lookup runs even when the Id check has already failed, but its result only
            // matters while isValidate is still true. A missing record then fails with 10002.
            TrackingRecordModel modelTr = mTrackingRecordBLL.GetModel(request.Id);
            ecode++;
            if (isValidate && modelTr == null)
            {
                resEntity.Message = "类别不存在 错误码：" + ecode.ToString();
                isValidate = false;
            }
            if (isValidate)
            {
              
                // Deletes by Id. A positive count means success; otherwise the response reports
                // "删除失败".
                int r = mTrackingRecordBLL.Del(request.Id);

                if (r > 0)
                {
                    resEntity.Status = ApiStatusCode.Status_Success;
                    resEntity.Message = "success";
                }
                else
                {
                    resEntity.Status = ApiStatusCode.Status_Err;
                    resEntity.Message = "删除失败";
                }

            }
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion

        #region 获取追踪类别列表
        public void GetList()
        {
            JsonDataResponse<TrackingRecordModel> resEntity = new JsonDataResponse<TrackingRecordModel>();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
       
            if (isValidate)
            {
                int totalcount = 0, totalpage = 0;
                PageInfo pinfo = new PageInfo();
                // Non-positive paging falls back to page size 20 and page 1. Kw is passed through
                // as the filter and may be null or empty.
                pinfo.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
                pinfo.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
                pinfo.OrderByCode = 0;
                pinfo.Kw = request.Kw;
                List<TrackingRecordModel> list = mTrackingRecordBLL.GetList(pinfo);
                // Unlike the null case, an empty list still counts as success and is returned as
                // an empty Data.
                if (list != null)
                {
                    resEntity.Data = list;
                    resEntity.Status = ApiStatusCode.Status_Success;
                    resEntity.Message = "success";
                }
                else
                {
                    resEntity.Status = ApiStatusCode.Status_NoData;
                    resEntity.Message = "no data";
                }

            }
            res = JsonConvert.SerializeObject(resEntity);
             
        }
        #endregion 
    }
}
