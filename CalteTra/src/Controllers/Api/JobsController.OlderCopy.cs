/*
 * Serves job actions (add, change, delete, reorder) posted as one JSON body whose Act field
 * selects the operation. Post stores the body in the request field, runs one helper, and returns
 * the JSON string that helper left in res. Each implemented helper validates the token through
 * UserInfoBLL first. It then hands the whole request and the caller's user id to JobsBLL and
 * serializes whatever response the BLL returns. Token failures return the status and message from
 * validation without calling the BLL.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System;
using CalteTra.Model;
using Newtonsoft.Json;
using CalteTra.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using System.Dynamic;
using ObsaRix.Data;
namespace CalteTra.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")]
    public class JobsController : ControllerBase
    {
        /// <summary>
        /// Filled by Post before dispatch; the helpers read it instead of taking parameters.
        /// </summary>
        JobsRequest request;

        JobsBLL mJobsBLL;
        UserInfoBLL mUserInfoBLL;

        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Serialized reply returned by Post; it stays empty when no action matched or the helper
        /// writes nothing.
        /// </summary>
        string res = "";
        public JobsController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {
            _env = env;
            mJobsBLL = new JobsBLL(_dataHelper);
            mUserInfoBLL = new UserInfoBLL(_dataHelper);
        }

        /// <summary>
        /// Act is compared exactly and case-sensitively; an unmatched Act returns an empty string.
        /// </summary>
        [HttpPost]
        public string Post([FromBody] JobsRequest req)
        {
            request = req;

            if (req.Act == "GetList")
            {
                GetList();
            }
            else if (req.Act == "Add")
            {
                Add();
            }
            else if (req.Act == "Change")
            {
                Change();
            }
            else if (req.Act == "Del")
            {
                Del();
            }
            else if (req.Act == "UpdateSort")
            {
                UpdateSort();
            }

            return res;
        }


        /// <summary>
        /// Before validation, ge has no status or message set by this method, so only a failed
        /// token fills them here.
        /// </summary>
        public void Add()
        {
            JsonDetailResponse<JobsModel> ge = new JsonDetailResponse<JobsModel>();

            bool bNext = true;

            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (bNext)
            {
                // Success is judged by an empty strErr, which also guarantees userInfo is used
                // below only after validation passed.
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin? "1":"0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }

            }

            if (bNext)
            {
                // The BLL response replaces ge entirely, so the IsAdmin value set above is not
                // kept by this method.
                ge = mJobsBLL.Insert(request, Convert.ToInt32(userInfo.ui_id));
            }



            res = JsonConvert.SerializeObject(ge);
        }

        /// <summary>
        /// Deletes through the BLL with the caller's user id once the token validates; the BLL
        /// result is the whole reply.
        /// </summary>
        public void Del()
        {
            JsonBaseResponse ge = new JsonBaseResponse();
            bool bNext = true;

            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (bNext)
            {
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }

            }

            if (bNext)
            {
                ge = mJobsBLL.Del(request, Convert.ToInt32(userInfo.ui_id));
            }

            res = JsonConvert.SerializeObject(ge);
        }

        /// <summary>
        /// Passes the request to the BLL's sort update with the caller's user id; as in the other
        /// actions, the BLL response replaces the one built here.
        /// </summary>
        public void UpdateSort()
        {
            JsonBaseResponse ge = new JsonBaseResponse(); 
            bool bNext = true;

            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (bNext)
            {
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }

            }

            if (bNext)
            {
                ge = mJobsBLL.UpdateSort(request, Convert.ToInt32(userInfo.ui_id));
            }

            res = JsonConvert.SerializeObject(ge);
        }

        /// <summary>
        /// Sends the edited job in the request to the BLL with the caller's user id and returns the
        /// BLL's response unchanged.
        /// </summary>
        public void Change()
        {
            JsonBaseResponse ge = new JsonBaseResponse();

            bool bNext = true;

            string strErr = "";
            string status = "";
            UserInfoModel userInfo = null;
            bool IsAdmin = false;
            if (bNext)
            {
                userInfo = mUserInfoBLL.ValidateToken(-1, request.Token, out IsAdmin, out status, out strErr);
                if (strErr == "")
                {
                    ge.IsAdmin = IsAdmin ? "1" : "0";
                }
                else
                {
                    bNext = false;
                    ge.Status = status;
                    ge.Message = strErr;
                }

            }

            if (bNext)
            {
                ge = mJobsBLL.Change(request, Convert.ToInt32(userInfo.ui_id));
            }

            res = JsonConvert.SerializeObject(ge);
        }





        public void GetList()
        { 
        }
    }
}
