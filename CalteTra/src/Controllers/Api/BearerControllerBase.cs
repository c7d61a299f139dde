/*
 * Gives API controllers a BearerToken property that reads the bearer token from the current
 * request through BearerTokenReader.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Filters;
using CalteTra.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
namespace CalteTra.Controllers.Api
{
    public abstract class BearerControllerBase : ControllerBase
    {
        protected string BearerToken => BearerTokenReader.GetToken(Request);
    }
}
