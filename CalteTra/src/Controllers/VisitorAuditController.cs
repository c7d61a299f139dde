/*
 * Serves the visitor audit view without reading data or checking anything itself.
 */
using Microsoft.AspNetCore.Mvc;
using CalteTra.Services;

namespace CalteTra.Controllers
{
    public sealed class VisitorAuditController : Controller
    {
        public IActionResult Index() => View();
    }
}
