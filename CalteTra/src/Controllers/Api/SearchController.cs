/*
 * Handles POST requests that carry an Act field. Only "Search" is dispatched, and it always
 * answers with an error status and a "not supported" message. Post stores the body in request and
 * returns RET, and the helper methods write the serialized JSON reply into RET. GetImportThings
 * builds a paged query through RequiredMattersBLL and maps a null, empty or filled list to a
 * status.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Web;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using static System.Net.Mime.MediaTypeNames;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class SearchController : BearerControllerBase
    {
        /// <summary>
        /// Set by Post before any helper runs, because the helpers read the request from this field
        /// rather than from parameters.
        /// </summary>
        private Model.SearchRequest request;

        /// <summary>
        /// Holds the serialized JSON reply; for an Act other than "Search" it keeps its empty
        /// initial value, so Post returns an empty string.
        /// </summary>
        private string RET = string.Empty; //返回值

        private readonly IWebHostEnvironment _env;

        private RequiredMattersBLL rebll;

        private DataHelper20251029 _dataHelper;


        public SearchController(IWebHostEnvironment env,DataHelper20251029 _dataHelper)
        {
            _env = env;
            this._dataHelper = _dataHelper;
            // The business object shares the injected data helper, so its queries use the same
            // data access instance as this controller.
            rebll = new RequiredMattersBLL(this._dataHelper);
        }

        [HttpPost]
        public string Post([FromBody] SearchRequest req)
        {
            request = req;
            if (req.Act == "Search")//搜索
            {
                Search();
            }        
            return RET;
        }

        /// <summary>
        /// Reads the keyword but does not use it; the reply is always Status_Err with the
        /// not-supported message.
        /// </summary>
        public void Search()
        {
            string kw = request.Kw;
            JsonBaseResponse jbr = new JsonBaseResponse();
            jbr.Status = ApiStatusCode.Status_Err;
            jbr.Message = "暂未支持此功能";
            RET = JsonConvert.SerializeObject(jbr);
        }

        public void GetImportThings()
        {
            JsonDataResponse<RequiredMattersModel> jbr = new JsonDataResponse<RequiredMattersModel>();
            jbr.Status = ApiStatusCode.Status_Err;
            jbr.Message = "暂未支持此功能";

            PageInfo pd = new PageInfo();
            // A PageSize of 0 or less falls back to 20, and a PageIndex of 0 or less falls back to
            // 1; for example, PageIndex -3 with PageSize 0 becomes page 1 of size 20.
            pd.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
            pd.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;
            pd.OrderByCode = 0;

            // A null list and an empty list both give Status_NoData, with different messages; only
            // a non-empty list is returned as Data with Status_Success.
            List<RequiredMattersModel> list = rebll.GetList(pd, string.Empty);
            if (list != null)
            {
                if (list.Count == 0)
                {
                    jbr.Status= ApiStatusCode.Status_NoData;
                    jbr.Message = "没有查到相关数据";
                }
                else
                {
                    jbr.Data = list;
                    jbr.Status = ApiStatusCode.Status_Success;
                    jbr.Message = "操作成功";
                }                
            }
            else
            {
                jbr.Status = ApiStatusCode.Status_NoData;
                jbr.Message = "查询数据失败";
            }

            RET = JsonConvert.SerializeObject(jbr);
        }


    }
}
