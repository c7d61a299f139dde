using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CalteTra.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteTra.Tests
{
    /// <summary>
    /// 网站（CalteTra 的 Program）跑在临时目录上：DataFolder 放数据库，运行目录放 wwwroot 和 App_Data。
    /// 请求默认来自 127.0.0.1，头 X-Test-Remote 可以换成其他地址。启动后先注册第一个用户 admin（管理员）。
    /// </summary>
    public sealed class WebServerFactory : WebApplicationFactory<Program>, IAsyncLifetime
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("caltetra-web-").FullName;
        public string AdminToken { get; private set; } = "";

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(Folder);
            builder.UseSetting("DataFolder", Path.Combine(Folder, "data"));
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, RemoteAddressFilter>());
        }

        public async Task InitializeAsync()
        {
            var client = CreateClient();
            await client.Api("Api/UserInfo", new { Act = "Reg", Name = "admin", Pwd = "a123456" });
            AdminToken = await client.Login("admin", "a123456");
        }

        Task IAsyncLifetime.DisposeAsync()
        {
            Dispose();
            Directory.Delete(Folder, true);
            return Task.CompletedTask;
        }

        private sealed class RemoteAddressFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.Use((context, nextMiddleware) =>
                {
                    var remote = context.Request.Headers["X-Test-Remote"].ToString();
                    context.Connection.RemoteIpAddress = remote.Length > 0 ? IPAddress.Parse(remote) : IPAddress.Loopback;
                    return nextMiddleware(context);
                });
                next(app);
            };
        }
    }

    internal static class WebClientExtensions
    {
        public static async Task<HttpResponseMessage> Send(this HttpClient client, HttpMethod method, string url, object? body = null, string? token = null, string? remote = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (remote != null) request.Headers.Add("X-Test-Remote", remote);
            return await client.SendAsync(request);
        }

        /// <summary>
        /// POST 一个 JSON 请求，返回 JSON 回复。
        /// </summary>
        public static async Task<JObject> Api(this HttpClient client, string url, object body, string? token = null)
        {
            var response = await client.Send(HttpMethod.Post, url, body, token);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public static async Task<JObject> Get(this HttpClient client, string url, string? token = null)
        {
            var response = await client.Send(HttpMethod.Get, url, null, token);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public static async Task<string> Login(this HttpClient client, string name, string pwd)
        {
            var reply = await client.Api("Api/UserInfo", new { Act = "Login", Name = name, Pwd = pwd });
            return (string)reply["obj"]!["token"]!;
        }
    }

    public class WebServerTests : IClassFixture<WebServerFactory>
    {
        private readonly WebServerFactory _factory;
        private readonly HttpClient _client;
        private string Admin => _factory.AdminToken;

        public WebServerTests(WebServerFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        private async Task<string> Status(string act, object fields, string? token)
        {
            var body = JObject.FromObject(fields);
            body["Act"] = act;
            return (string)(await _client.Api("Api/UserInfo", body, token))["Status"]!;
        }

        private async Task<int> UserId(string name)
        {
            var list = await _client.Api("Api/UserInfo", new { Act = "GetList" }, Admin);
            return (int)list["Data"]!.First(u => (string)u["name"]! == name)["id"]!;
        }

        private async Task<int> NewPermission(string name)
        {
            await _client.Api("api/PermissionList", new { Act = "add", name }, Admin);
            var list = await _client.Api("api/PermissionList", new { Act = "getlist" }, Admin);
            return (int)list["Data"]!.Last(p => (string)p["name"]! == name)["id"]!;
        }

        [Fact]
        public async Task Accounts_EveryAct()
        {
            Assert.Equal("200", await Status("Reg", new { Name = "acc1", Pwd = "p123456" }, null));
            Assert.Equal("200", await Status("Add", new { Name = "acc2", Pwd = "p123456", PermissionId = 2 }, Admin));
            int acc1 = await UserId("acc1"), acc2 = await UserId("acc2"), permission = await NewPermission("accounts");
            Assert.Equal("200", await Status("SetPermission", new { UserId = acc1, PermissionId = permission }, Admin));
            var token = await _client.Login("acc1", "p123456");
            Assert.Equal("200", await Status("GetUserInfo", new { }, token));
            Assert.Equal("200", await Status("ChangePwd", new { Name = "acc1", OldPwd = "p123456", NewPwd = "q123456" }, token));
            token = await _client.Login("acc1", "q123456");
            Assert.Equal("200", await Status("ResetPwd", new { UserId = acc1 }, Admin));
            token = await _client.Login("acc1", "a123456");
            Assert.Equal("200", await Status("ResetBg", new { }, Admin));
            Assert.Equal("200", await Status("Delete", new { UserId = acc2 }, Admin));
            Assert.Equal("200", await Status("LoginOut", new { }, token));
            Assert.Equal("1", await Status("GetUserInfo", new { }, token));
            Assert.NotEqual(token, await _client.Login("acc1", "a123456"));
        }

        [Fact]
        public async Task Accounts_FirstUserIsAdmin_LaterUsersHaveNoAccess()
        {
            var admin = await _client.Api("Api/UserInfo", new { Act = "GetUserInfo" }, Admin);
            Assert.Equal("1", (string)admin["IsAdmin"]!);
            await Status("Reg", new { Name = "later", Pwd = "p123456" }, null);
            var token = await _client.Login("later", "p123456");
            Assert.Equal("3", await Status("GetUserInfo", new { }, token));
            Assert.Equal("3", await Status("GetList", new { }, token));
            Assert.Equal("3", await Status("Add", new { Name = "made", Pwd = "p123456", PermissionId = 2 }, token));
            Assert.Equal("1", await Status("Add", new { Name = "made", Pwd = "p123456", PermissionId = 2 }, null));
        }

        [Fact]
        public async Task Accounts_RejectEmptyNameWrongPasswordAndBadToken()
        {
            Assert.Equal("-2", await Status("Reg", new { Name = "", Pwd = "p123456" }, null));
            Assert.Equal("0", await Status("Login", new { Name = "admin", Pwd = "wrong1" }, null));
            Assert.Equal("1", await Status("GetUserInfo", new { }, "NOT-A-TOKEN"));
            Assert.Equal("1", await Status("GetUserInfo", new { }, null));
            var events = await _client.Get("Api/VisitorAudit/Events?eventType=1002", Admin);
            Assert.Contains(events["data"]!, e => (string)e["sal_resource_name"]! == "admin");
        }

        [Fact]
        public async Task Permissions_AddEditDelete()
        {
            int id = await NewPermission("family");
            Assert.Equal("200", (string)(await _client.Api("api/PermissionList", new { Act = "edit", Id = id, name = "family2" }, Admin))["Status"]!);
            Assert.Equal("200", (string)(await _client.Api("api/PermissionList", new { Act = "del", Id = id }, Admin))["Status"]!);
            Assert.Equal("1", (string)(await _client.Api("api/PermissionList", new { Act = "add", name = "x" }, "NOT-A-TOKEN"))["Status"]!);
        }

        [Fact]
        public async Task FileAccessSession_OpensAndClosesUploads_InBothSpellings()
        {
            File.WriteAllText(Path.Combine(_factory.Folder, "wwwroot", "uploads", "f.txt"), "hello");
            var client = _factory.CreateClient();
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Uploads/f.txt")).StatusCode);
            var session = await client.Send(HttpMethod.Post, "Api/FileAccess/Session", null, Admin);
            Assert.Equal(HttpStatusCode.OK, session.StatusCode);
            Assert.Equal("hello", await client.GetStringAsync("/Uploads/f.txt"));
            Assert.Equal("hello", await client.GetStringAsync("/uploads/f.txt"));
            Assert.Equal(HttpStatusCode.OK, (await client.Send(HttpMethod.Delete, "Api/FileAccess/Session", null, Admin)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.Send(HttpMethod.Post, "Api/FileAccess/Session")).StatusCode);
        }

        [Fact]
        public async Task DesktopLogin_TicketExchangesOnceForTheToken()
        {
            var ticket = (string)(await _client.Api("Api/DesktopLogin/Ticket", new { }, Admin))["ticket"]!;
            Assert.Equal(Admin, (string)(await _client.Api("Api/DesktopLogin/Exchange", new { Ticket = ticket }))["token"]!);
            Assert.Equal("401", (string)(await _client.Api("Api/DesktopLogin/Exchange", new { Ticket = ticket }))["status"]!);
            var remote = await _client.Send(HttpMethod.Post, "Api/DesktopLogin/Ticket", new { }, Admin, "192.168.1.20");
            Assert.Equal(HttpStatusCode.Forbidden, remote.StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/DesktopLogin")).StatusCode);
        }

        [Fact]
        public async Task VisitorAudit_RecordsVisitsForAdminsOnly()
        {
            foreach (var name in new[] { "Summary", "Sessions", "Events", "PageVisits", "VerifyChain" })
            {
                Assert.Equal("200", (string)(await _client.Get("Api/VisitorAudit/" + name, Admin))["status"]!);
            }
            Assert.True((int)(await _client.Get("Api/VisitorAudit/Summary", Admin))["data"]!["visits"]! > 0);
            Assert.True((bool)(await _client.Get("Api/VisitorAudit/VerifyChain", Admin))["data"]!["valid"]!);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("Api/VisitorAudit/Summary")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/VisitorAudit")).StatusCode);
        }

        [Fact]
        public async Task SecurityAudit_RecordsPermissionListFolderAndRegistrationWrites()
        {
            int id = await NewPermission("audited");
            await _client.Api("api/PermissionList", new { Act = "edit", Id = id, name = "audited2" }, Admin);
            await _client.Api("api/PermissionList", new { Act = "del", Id = id }, Admin);
            await _client.Api("Api/FloderList", new { Act = "Add", Path = "/", Name = "audited" }, Admin);
            var folder = (await _client.Api("Api/FloderList", new { Act = "GetList", Path = "/" }, Admin))["Data"]!.First(f => (string)f["name"]! == "audited");
            await _client.Api("Api/FloderList", new { Act = "Del", Id = (int)folder["id"]! }, Admin);
            await _client.Api("Api/SystemInfo", new { Act = "FR" }, Admin);
            await _client.Api("Api/SystemInfo", new { Act = "FR" }, Admin);
            foreach (var (type, action) in new[] { (AuditEventType.UserPermissionChanged, "PermissionCreated"), (AuditEventType.UserPermissionChanged, "PermissionEdited"),
                (AuditEventType.UserPermissionChanged, "PermissionDeleted"), (AuditEventType.FolderCreated, "Create"), (AuditEventType.FolderDeleted, "Delete"), (AuditEventType.RegistrationForbidden, "ForbiddenReg") })
                Assert.Contains((await _client.Get($"Api/VisitorAudit/Events?eventType={(int)type}", Admin))["data"]!, e => (string)e["sal_action"]! == action);
        }

        [Fact]
        public async Task SecurityAudit_RecordsWrites_AndIpv6GuardRefusesPublicCallers()
        {
            await _client.Api("Api/DesktopLogin/Exchange", new { Ticket = "none" });
            var events = await _client.Get("Api/VisitorAudit/Events?eventType=1006", Admin);
            Assert.Contains(events["data"]!, e => (int)e["sal_result"]! == 3 && (int)e["sal_http_status"]! == 401);
            var outside = await _client.Send(HttpMethod.Post, "Api/UserInfo", new { Act = "GetUserInfo" }, Admin, "2001:db8::1");
            Assert.Equal(HttpStatusCode.Forbidden, outside.StatusCode);
            var probe = await _client.Send(HttpMethod.Get, "/api/ipv6/probe?v=0123456789abcdef0123456789abcdef", remote: "2001:db8::1");
            Assert.Equal(HttpStatusCode.OK, probe.StatusCode);
        }
    }
}
