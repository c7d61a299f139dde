/*
 * Exposes one POST endpoint that dispatches on the request's Act. Post stores the body in the
 * request field, calls the matching method, and returns whatever JSON that method serialized into
 * res. Each method builds a response entity, fills in its status and message, and writes the
 * serialized result to res. When Act matches nothing, res keeps its initial empty string and that
 * is what Post returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using ObsaRix.Data;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class SearchController : ControllerBase
    {
        /// <summary>
        /// Set by Post before any handler runs. The handlers read paging and keyword values from
        /// it, so calling them before Post has assigned it leaves it null.
        /// </summary>
        SearchRequest request;
        private readonly IWebHostEnvironment _env;
        RequiredMattersBLL mRequiredMattersBLL;
        DataHelper20251029 mDataHelper;
       /// <summary>
       /// Output buffer shared by the handlers. Each one overwrites it with a serialized response,
       /// and Post returns it unchanged.
       /// </summary>
       string res = "";
        public SearchController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            mRequiredMattersBLL = new RequiredMattersBLL(mDataHelper);
        }
        [HttpPost]
        public string Post([FromBody] SearchRequest req)
        {
            request = req;
            if(req.Act == "Search")
            {
                Search();
             }
            return res;
        }

        #region 全站搜索
        public void Search()
        {
            string kw = request.Kw;
            JsonBaseResponse resEntity = new JsonBaseResponse();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
            res = JsonConvert.SerializeObject(resEntity);
        }
        #endregion


        #region 获取进口食品要求列表
        public void GetImportThings()
        {
            JsonDataResponse<RequiredMattersModel> resEntity = new JsonDataResponse<RequiredMattersModel>();
            resEntity.Status = ApiStatusCode.Status_Err;
            resEntity.Message = "参数错误";
            bool isValidate = true;
           

            if (isValidate)
            {
                int totalcount = 0, totalpage = 0;
                PageInfo pinfo = new PageInfo();
                // Non-positive paging values fall back to defaults. For example, PageSize 0 and
                // PageIndex -3 become 20 and 1.
                pinfo.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
                pinfo.PageIndex = request.PageIndex<= 0 ? 1 : request.PageIndex;
                pinfo.OrderByCode = 0;
                List<RequiredMattersModel> list = mRequiredMattersBLL.GetList(pinfo, "");
               
                // A null list and an empty list both end as Status_NoData, but with different
                // messages. Only a non-empty list is attached to Data and reported as success.
                if (list != null)
                {
                    if(list.Count == 0)
                    {
                        resEntity.Status = ApiStatusCode.Status_NoData;
                        resEntity.Message = "暂无数据";
                    }
                    else
                    {
                        resEntity.Data = list;
                        resEntity.Status = ApiStatusCode.Status_Success;
                        resEntity.Message = "success";
                    }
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
