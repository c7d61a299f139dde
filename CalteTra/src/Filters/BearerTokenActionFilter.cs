using CalteTra.Model;
using Microsoft.AspNetCore.Mvc.Filters;

namespace CalteTra.Filters
{
    /// <summary>
    /// BLL 从 request.BearerToken 读取登录 Token，两种 JSON 序列化都不读它：每个请求模型在这里由请求头填入。
    /// </summary>
    public class BearerTokenActionFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            foreach (var argument in context.ActionArguments.Values)
            {
                if (argument is BaseRequest request) request.BearerToken = BearerTokenReader.GetToken(context.HttpContext.Request);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
