/*
 * Answers a POST with a JSON description of the Android client build that the server offers. Post
 * dispatches on the request's Act value, and only "GetVersionInfo" runs GetNowVersion. That method
 * builds the response from configuration and leaves the serialized JSON in ReturnValue, which Post
 * then returns. Any other Act returns an empty string.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Filters;
using CalteTra.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using CalteTra.BLL;
namespace CalteTra.Controllers.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class CheckAndroidVersionController : BearerControllerBase
    {
        private AndroidVersionReqeust Req;
        /// <summary>
        /// ReturnValue starts empty, so an unrecognized Act yields "" rather than JSON.
        /// </summary>
        string ReturnValue = string.Empty;
        private readonly IWebHostEnvironment _environment;
        private readonly IConfiguration Configuration;
        RequiredMattersBLL bll;
        DataHelper20251029 dataHelper;
        public CheckAndroidVersionController(IWebHostEnvironment env, IConfiguration configuration, DataHelper20251029 _dataHelper)
        {
            _environment = env;
            Configuration = configuration;
            dataHelper = _dataHelper;
            bll = new RequiredMattersBLL(dataHelper);
        }

        /// <summary>
        /// 获取Android版本信息
        /// </summary>
        [HttpPost]
        public string Post([FromBody] AndroidVersionReqeust req)
        {
            Req = req;
            // The comparison is ordinal and case-sensitive, so "getversioninfo" does not match.
            if (req.Act == "GetVersionInfo")
            {
                GetNowVersion();
            }

            return ReturnValue;
        }

        /// <summary>
        /// 获取当前服务端Android版本信息
        /// </summary>
        public void GetNowVersion()
        {
            var result = new JsonDetailResponse<AndroidAppVersion>();
            result.Status = ApiStatusCode.Status_Err;
            result.Message = "IniVersion File Not Exists";

            // The configured value is parsed as a double and then formatted back, so "2.0" becomes
            // 2 and the download path ends in ClientSetup_2.apk.
            double version = Convert.ToDouble(Configuration["AndroidAPKVersion"].ToString());
            string url = "/Files/Android/ClientSetup_" + version.ToString()+".apk";
            // Release notes are always sent empty.
            string ReleaseNotes = string.Empty;

            var AndroidAppResult = new AndroidAppVersion();
            AndroidAppResult.Version = version;
            AndroidAppResult.Url = url;
            AndroidAppResult.ReleaseNotes = ReleaseNotes;
            result.obj = AndroidAppResult;
            result.Status = ApiStatusCode.Status_Success;
            result.Message = "get data succ";
            ReturnValue = JsonConvert.SerializeObject(result);
        }
    }
}
