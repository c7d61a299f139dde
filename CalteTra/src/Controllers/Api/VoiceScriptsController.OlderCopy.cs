/*
 * Turns a recognized voice phrase into a request to run a script. Post stores the body and calls
 * SpeechRecognition only when Act is "SpeechRecognition"; any other Act returns the empty res. The
 * handler validates the token through UserInfoBLL, then passes voice_content to
 * ScriptsBLL.SetWaitRunByVoiceKw and reports success when that call returns a count above zero.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using Newtonsoft.Json;
using CalteTra.Utils;
using Microsoft.AspNetCore.Hosting;
namespace CalteTra.Controllers.Api
{
    [Route("Api/[controller]")]
    [ApiController]
    public class VoiceScriptsController : ControllerBase
    {

        private readonly IWebHostEnvironment _env;

        UserInfoBLL mUserInfoBLL;
        ScriptsBLL mScriptsBLL;
        VoiceScriptsDAL mVoiceScriptsDAL;
        DataHelper20251029 mDataHelper;
        VoiceRequest request;
        string res = "";
        public VoiceScriptsController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mDataHelper = _dataHelper;
            mScriptsBLL = new ScriptsBLL(mDataHelper);
            mVoiceScriptsDAL = new VoiceScriptsDAL(mDataHelper);
            mUserInfoBLL = new UserInfoBLL(mDataHelper);
        }

        [HttpPost]
        public string Post([FromBody] VoiceRequest req)
        {
            request = req;

            if (req.Act == "SpeechRecognition")
            {
                SpeechRecognition();
            }
            return res;
        }
        public void SpeechRecognition()
        {
            #region 接口集
            //请求：{"act":"SpeechRecognition","token":"","voice_content"："查看系统监控"}
            //回复1：{"Status":"0","Message":"success"}
            //回复2：{"Status":"401/403/（错误码）","Message":"错误信息"}
            #endregion
            JsonBaseResponse resObj = new JsonBaseResponse();
            resObj.Status = ApiStatusCode.Status_Err;
            resObj.Message = "参数错误";
            bool flag = true;
            string message = "";
            string status = "";
            UserInfoModel userInfoModel = null;
            bool IsAdmin = true;
            if (flag)
            {
                // A null user and a non-empty validation message both stop processing. IsAdmin is
                // written into the reply only for a fully valid token, and admin rights are not
                // required to continue.
                userInfoModel = mUserInfoBLL.ValidateToken(1, request.Token, out IsAdmin, out status, out message);
                if (userInfoModel == null)
                {
                    flag = false;
                    resObj.Status = ApiStatusCode.Status_Token_Err;
                    resObj.Message = "账号或密码错误";
                }
                else if (message == "")
                {
                    resObj.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    flag = false;
                    resObj.Status = status;
                    resObj.Message = message;
                }
            }
            //查询语音库匹配语音内容
            if (flag)
            {
                // A count of zero or less from SetWaitRunByVoiceKw is reported as no matching
                // script found.
                int n = mScriptsBLL.SetWaitRunByVoiceKw(request.voice_content);
                if (n > 0)
                {
                    resObj.Status = ApiStatusCode.Status_Success;
                    resObj.Message = "success";
                }
                else
                {
                    resObj.Status = ApiStatusCode.Status_Err;
                    resObj.Message = "未找到匹配的脚本";
                }
            }
            res = JsonConvert.SerializeObject(resObj);
        }
    }
    
}
