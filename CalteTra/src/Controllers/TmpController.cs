/*
 * Exposes one action that calls UserInfoDAL.ResetPwd through a DAL built over the injected
 * DataHelper20251029, but only in the Development environment.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using System;
using CalteTra.DAL;

namespace CalteTra.Controllers
{
    public class TmpController : Controller
    {

        private readonly IWebHostEnvironment _env;
        private UserInfoDAL mUserInfoDAL;

        private DataHelper20251029 mDataHelper;
        public TmpController(IWebHostEnvironment env, DataHelper20251029 _dataHelper)
        {          
            _env = env; 

            mDataHelper = _dataHelper;

            mUserInfoDAL = new UserInfoDAL(mDataHelper);   
        }
       public string Index()
        {
            // Any other environment gets a 404 status with an empty body, so ResetPwd never runs
            // there and the confirmation text is never returned.
            if (!_env.IsDevelopment())
            {
                Response.StatusCode = 404;
                return string.Empty;
            }
            mUserInfoDAL.ResetPwd();
            return "重置成功";
    }
    }
}
