/*
 * Serves tracking records through one POST endpoint. Post stores the body in QData and dispatches
 * on Act to list (gl), search (s) or delete (Del), and the chosen method writes serialized JSON
 * into responseJsonString, which Post returns. Search builds one URL per website for the record
 * type by putting the keyword into each site's URL template, translating the keyword first for
 * sites marked as English. Validation messages carry a code that starts at 10000 and is
 * incremented before each check, so its suffix shows which check failed. AddTrackingRecord is not
 * called from Post.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.Controllers.Api
{
    //追剧记录
    [Route("Api/[controller]")]
    [ApiController]
    public class TrackingRecordController : BearerControllerBase
    {
        //前端数据 封装类
        private TrackingRecordRequest QData = null;
        //bll
        private CalteTra.BLL.TrackingRecordBLL trackingRecordBLL;
        private CalteTra.BLL.SystemInfoBLL systemInfoBLL;
        private readonly IWebHostEnvironment env;
        private DataHelper20251029 dataHelper = null;
        private string responseJsonString = string.Empty;
        /// <summary>
        /// Both BLL objects are built over the same injected data helper.
        /// </summary>
        public TrackingRecordController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            this.env = env;
            this.dataHelper = _dataHelper;
            this.trackingRecordBLL = new CalteTra.BLL.TrackingRecordBLL(this.dataHelper);
            this.systemInfoBLL = new CalteTra.BLL.SystemInfoBLL(this.dataHelper);
        }
        [HttpPost]
        public string Post([FromBody] TrackingRecordRequest req)
        {
            QData = req;
            // Act is compared case-sensitively, and an Act that matches no branch returns an empty
            // string.
            if (req.Act == "gl")
            {
                GetList();
            }
            else if (req.Act == "s")
            {
                Search();
            }
            else if (req.Act == "Del")
            {
                DelTrackingRecord();
            }
            return responseJsonString;
        }

        /// <summary>
        /// Inserts a new record from Kw and type, with count and status "0" and both times set to
        /// now. A missing kw reports code 10001, and a missing type reports 10002, because the
        /// counter is incremented once before each check.
        /// </summary>
        public void AddTrackingRecord()
        {
            var status = 10000;
            var result = new JsonBaseResponse
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误" + status
            };
            bool isSuccess = true;
            //状态+1
            status++;
            //一些必要的验证。
            if (isSuccess && string.IsNullOrEmpty(QData.Kw))
            {
                result.Message = "缺少必要参数：kw" + status;
                isSuccess = false;
            }
            //状态+1
            status++;
            if (isSuccess && string.IsNullOrEmpty(QData.type))
            {
                result.Message = "缺少必要参数：type" + status;
                isSuccess = false;
            }
            if (isSuccess)
            {
                TrackingRecordModel trackingRecordModel = new TrackingRecordModel();
                trackingRecordModel.tr_kw = QData.Kw;
                trackingRecordModel.tr_type = QData.type;
                trackingRecordModel.tr_count = "0";
                trackingRecordModel.tr_status = "0";
                // DateTime.Now.ToString() uses the current culture, so the stored time text
                // follows the server's culture settings.
                trackingRecordModel.tr_checktime = System.DateTime.Now.ToString();
                trackingRecordModel.tr_addtime = System.DateTime.Now.ToString();
                int rows = trackingRecordBLL.Insert(trackingRecordModel);
                if (rows > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "成功";
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "添加记录失败";
                }
            }
            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Returns one URL per tracked website for the record type, each made by replacing
        /// TrackingWebSiteConsts.CompareKw in the site URL with the keyword. The record model built
        /// here is not saved; it carries Kw and type into the loop and the log.
        /// </summary>
        public void Search()
        {
            TrackingRecordModel trackingRecordModel;
            JsonDataResponse<string> result = new JsonDataResponse<string>();
            var status = 10000;
            result.Status = ApiStatusCode.Status_Err;
            result.Message = "参数错误" + status;
            bool isSuccess = true;
            //状态+1
            status++;
            //一些必要的验证。
            if (isSuccess && string.IsNullOrEmpty(QData.Kw))
            {
                result.Message = "缺少必要参数：kw" + status;
                isSuccess = false;
            }
            //状态+1
            status++;
            if (isSuccess && string.IsNullOrEmpty(QData.type))
            {
                result.Message = "缺少必要参数：type" + status;
                isSuccess = false;
            }
            if (isSuccess)
            {
                SystemInfoModel systenInfoModel = systemInfoBLL.GetTop1Model();
                List<string> dataValue = new List<string>();
                trackingRecordModel = new TrackingRecordModel();
                trackingRecordModel.tr_kw = QData.Kw;
                trackingRecordModel.tr_type = QData.type;
                trackingRecordModel.tr_count = "0";
                trackingRecordModel.tr_status = "0";
                trackingRecordModel.tr_checktime = System.DateTime.Now.ToString();
                trackingRecordModel.tr_addtime = System.DateTime.Now.ToString();
                TrackingType trackingType = new TrackingType();
                //根节和榜单分类
                List<TrackerWebsite> list = trackingType.GetWebsiteList(trackingRecordModel.tr_type);
                string frenchTran = "fra";
                string chinaTran = "zh";
                int rowCount = list.Count;
                StringManage stringManage = new StringManage();
                // The URL list is forced empty when si_stime does not parse, or when si_etime is
                // exactly 14 days after si_stime. For example, a start at midnight on day 1 and an
                // end at midnight on day 15 gives no URLs, while an end one second later keeps
                // them.
                var isOk = System.DateTime.TryParse(systenInfoModel.si_stime, out var writeDate);
                if (!isOk)
                {
                    rowCount = 0;
                }
                else
                {
                    var sTime = System.Convert.ToDateTime(systenInfoModel.si_stime);
                    var eTime = System.Convert.ToDateTime(systenInfoModel.si_etime);
                    if (sTime.AddDays(14) == eTime)
                    {
                        rowCount = 0;
                    }
                }


                if (rowCount > 0)
                {
                    for (int i = 0; i < rowCount; i++)
                    {
                        TrackerWebsite model = list[i];
                        // For sites flagged as English, the keyword is passed to
                        // BaiduTranslateHelper.Translate with two "auto" arguments and the fra and
                        // zh codes, and the returned text is substituted; other sites get the raw
                        // keyword.
                        if (model.is_en_website)
                        {
                            string name = trackingRecordModel.tr_kw;
                            var traValue = BaiduTranslateHelper.Translate(name, "auto", "auto", frenchTran, chinaTran);
                            var traModel = model.website_url.Replace(TrackingWebSiteConsts.CompareKw, traValue);
                            dataValue.Add(traModel);
                        }
                        else
                        {
                            var traModel = model.website_url.Replace(TrackingWebSiteConsts.CompareKw, trackingRecordModel.tr_kw);
                            dataValue.Add(traModel);
                        }
                    }
                }
                // Logs the type, the effective row count, the number of URLs built and the URL
                // list under the tracking log type.
                LogUtils.LogInfo(trackingRecordModel.tr_type + ":" + rowCount + ":" + dataValue.Count + ":" + JsonConvert.SerializeObject(dataValue), LogType.Traking);
                // Success is reported even when rowCount was forced to zero, in which case Data is
                // an empty list.
                result.Data = dataValue;
                result.Status = ApiStatusCode.Status_Success;
                result.Message = "成功";
            }

            responseJsonString = JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Deletes by Id only after confirming the record exists. Id 0 reports code 10001, and a
        /// missing record reports 10002. GetModel runs before isSuccess is consulted, so it is
        /// called even when Id is 0.
        /// </summary>
        public void DelTrackingRecord()
        {
            var status = 10000;
            var result = new JsonBaseResponse
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误" + status
            };
            bool isSuccess = true;
            //状态+1
            status++;
            //一些必要的验证。
            if (isSuccess && QData.Id == 0)
            {
                result.Message = "缺少必要参数：id" + status;
                isSuccess = false;
            }
            TrackingRecordModel dataModel = trackingRecordBLL.GetModel(QData.Id);
            //状态+1
            status++;
            if (isSuccess && dataModel == null)
            {
                result.Message = "远程数据库未添加当前订阅" + status;
                isSuccess = false;
            }

            if (isSuccess)
            {
                int rows = trackingRecordBLL.Del(QData.Id);
                if (rows > 0)
                {
                    result.Status = ApiStatusCode.Status_Success;
                    result.Message = "成功";
                }
                else
                {
                    result.Status = ApiStatusCode.Status_Err;
                    result.Message = "删除失败";
                }
            }
            responseJsonString = JsonConvert.SerializeObject(result);
        }

        public void GetList()
        {
            var result = new JsonDataResponse<TrackingRecordModel>
            {
                Status = ApiStatusCode.Status_Err,
                Message = "参数错误"
            };
            //新建分页基础对象
            PageInfo pageInfo = new PageInfo();
            // A page size of zero or less becomes 20, and a page index of zero or less becomes 1,
            // so PageSize -5 with PageIndex 0 requests page 1 of 20 rows. The ordering code is
            // fixed at 0, and Kw is passed through unchanged.
            pageInfo.PageSize = QData.PageSize <= 0 ? 20 : QData.PageSize;
            pageInfo.PageIndex = QData.PageIndex <= 0 ? 1 : QData.PageIndex;
            pageInfo.OrderByCode = 0;
            pageInfo.Kw = QData.Kw;
            List<TrackingRecordModel> data = trackingRecordBLL.GetList(pageInfo);
            // Only a null list maps to Status_NoData; an empty non-null list still counts as
            // success.
            if (data != null)
            {
                result.Data = data;
                result.Status = ApiStatusCode.Status_Success;
                result.Message = "成功";
            }
            else
            {
                result.Status = ApiStatusCode.Status_NoData;
                result.Message = "暂无数据";
            }
            responseJsonString = JsonConvert.SerializeObject(result);
        }
    }
}
