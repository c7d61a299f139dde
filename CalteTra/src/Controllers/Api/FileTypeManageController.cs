/*
 * Answers the single "GetList" action by fetching the file type list from the data layer and
 * returning it as a serialized JSON string. Post copies the body into the request field, calls the
 * matching helper, and returns whatever that helper wrote into res; any other Act leaves res
 * empty.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using HtmlAgilityPack;
using CalteTra.Model;
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.BLL;
namespace CalteTra.Controllers.Api
{
    [ApiController]
    [Route("Api/[controller]")]
    public class FileTypeManageController : ControllerBase
    {
        /// <summary>
        /// Holds the serialized reply that Post returns, so it stays empty when no action matched.
        /// </summary>
        string res = "";
        BaseRequest request;

        [HttpPost]
        public string Post([FromBody] BaseRequest req)
        {
            request = req;

            if (req.Act == "GetList")
            {
                GetList();
            }
            return res;
        }

        public void GetList()
        {
            JsonDataResponse<FileTypeModel> ge = new JsonDataResponse<FileTypeModel>();
            ge.Status = ApiStatusCode.Status_Err;
            ge.Message = "参数错误";
            bool bNext = true;

            if (bNext)
            {
                // A null list is reported as NoData, while any non-null list, even an empty one,
                // becomes Success with the list as Data.
                List<FileTypeModel> m = FileType.GetFileTypeList();
                if (m != null)
                {
                    ge.Data = m;
                    ge.Status = ApiStatusCode.Status_Success;
                    ge.Message = "success";
                }
                else
                {
                    ge.Status = ApiStatusCode.Status_NoData;
                    ge.Message = "no data";
                }
            }

            res = JsonConvert.SerializeObject(ge);
        }
    }
}
