using System.Net;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteTra.Tests
{
    /// <summary>
    /// 网站（WebServerFactory 的临时目录）加上两个替身：数据源云（stubs/WebsiteDatasourceCloud）和会员服务（stubs/MembershipService），
    /// 都在 127.0.0.1 的随机端口上，地址由设置 WebsiteDatasource:CloudUrl、MembershipService:Url 交给网站。
    /// </summary>
    public sealed class WebsiteSystemFixture : IAsyncLifetime
    {
        private readonly WebServerFactory _web = new();
        private WebApplication _cloud = null!, _membership = null!;
        public WebApplicationFactory<Program> Factory { get; private set; } = null!;
        public HttpClient Client { get; private set; } = null!;
        public string Admin { get; private set; } = "";
        public WebServerFactory Plain => _web;
        public DataHelper20251029 Db => new(Path.Combine(_web.Folder, "data", "ObsaRix.db"));

        public async Task InitializeAsync()
        {
            _cloud = WebsiteDatasourceCloud.CloudApp.Create(["--urls", "http://127.0.0.1:0"]);
            _membership = MembershipService.MembershipApp.Create(["--urls", "http://127.0.0.1:0"]);
            await _cloud.StartAsync();
            await _membership.StartAsync();
            Factory = _web.WithWebHostBuilder(b => b
                .UseSetting("WebsiteDatasource:CloudUrl", _cloud.Urls.First() + "/api/WebsiteDatasource")
                .UseSetting("MembershipService:Url", _membership.Urls.First() + "/Api/BuyWPFVip")
                .UseSetting("AndroidAPKVersion", "2.5"));
            Client = Factory.CreateClient();
            await Client.Api("Api/UserInfo", new { Act = "Reg", Name = "admin", Pwd = "a123456" });
            Admin = await Client.Login("admin", "a123456");
        }

        public async Task DisposeAsync()
        {
            Factory.Dispose();
            await _cloud.StopAsync();
            await _membership.StopAsync();
            await ((IAsyncLifetime)_web).DisposeAsync();
        }
    }

    public class WebsiteSystemApiTests : IClassFixture<WebsiteSystemFixture>
    {
        private readonly WebsiteSystemFixture _f;
        private HttpClient Client => _f.Client;
        private string Admin => _f.Admin;

        public WebsiteSystemApiTests(WebsiteSystemFixture fixture) => _f = fixture;

        private async Task<JObject> Call(string url, object body, string? token = null) => await Client.Api(url, body, token ?? Admin);

        private async Task<int> NewCategory(string title, int job = 0) =>
            (int)(await Call("api/WebsiteCategories", new { Act = "Add", job_id = job.ToString(), title }))["obj"]!["id"]!;

        private async Task<int> NewLink(int category, string name) =>
            (int)(await Call("api/WebsiteLinks", new { Act = "Add", category_id = category, name, url = "https://example.com/" + category + name }))["obj"]!["id"]!;

        [Fact]
        public async Task WebsiteCategoriesAndLinks_ListAddChangeDelete()
        {
            int first = await NewCategory("常用"), second = await NewCategory("工具");
            Assert.Equal("200", (string)(await Call("api/WebsiteCategories", new { Act = "Change", Id = second, title = "工具箱", is_top_menu = "1" }))["Status"]!);
            int a = await NewLink(first, "甲站"), b = await NewLink(first, "乙站");
            Assert.Equal("200", (string)(await Call("api/WebsiteLinks", new { Act = "Change", Id = a, category_id = first, name = "甲站2", url = "https://a.example/" }))["Status"]!);
            var links = await Call("api/WebsiteLinks", new { Act = "GetList" });
            Assert.Contains(links["Data"]!, l => (string)l["name"]! == "甲站2");
            Assert.Equal("200", (string)(await Call("api/WebsiteLinks", new { Act = "Del", Id = b }))["Status"]!);
            Assert.Equal("200", (string)(await Call("api/WebsiteCategories", new { Act = "Del", Id = second }))["Status"]!);
            var categories = await Call("api/WebsiteCategories", new { Act = "GetList" });
            Assert.DoesNotContain(categories["Data"]!, c => (int)c["id"]! == second);
            Assert.Equal("1", (string)(await Client.Api("api/WebsiteCategories", new { Act = "GetList" }))["Status"]!);
        }

        [Fact]
        public async Task UpdateSort_SetsTheListOrder()
        {
            int x = await NewCategory("排序一", 77), y = await NewCategory("排序二", 77);
            int l1 = await NewLink(x, "一"), l2 = await NewLink(x, "二");
            await Call("api/WebsiteCategories", new { Act = "UpdateSort", SortArr = new[] { new { Id = x, Index = 90 }, new { Id = y, Index = 80 } } });
            await Call("api/WebsiteLinks", new { Act = "UpdateSort", SortArr = new[] { new { Id = l1, Index = 90 }, new { Id = l2, Index = 80 } } });
            var categories = (await Call("api/WebsiteCategories", new { Act = "GetList" }))["Data"]!.Select(c => (int)c["id"]!).ToList();
            var links = (await Call("api/WebsiteLinks", new { Act = "GetList" }))["Data"]!.Select(l => (int)l["id"]!).ToList();
            Assert.True(categories.IndexOf(y) < categories.IndexOf(x));
            Assert.True(links.IndexOf(l2) < links.IndexOf(l1));
        }

        [Fact]
        public void MoveLink_ToAnotherCategoryOfTheUser_GoesToItsEnd()
        {
            var bll = new WebsiteLinksBLL(_f.Db);
            var categories = new WebsiteCategoriesBLL(_f.Db);
            int from = Convert.ToInt32(categories.Insert(new WebsiteCategoriesRequest { job_id = "5", title = "源" }, 1).obj.wc_id);
            int to = Convert.ToInt32(categories.Insert(new WebsiteCategoriesRequest { job_id = "5", title = "目标" }, 1).obj.wc_id);
            bll.Insert(new WebsiteLinksRequest { category_id = to, name = "已有", url = "https://old.example/", descr = "" }, 1);
            int link = Convert.ToInt32(bll.Insert(new WebsiteLinksRequest { category_id = from, name = "移动", url = "https://m.example/", descr = "" }, 1).obj.wl_id);
            Assert.Equal("200", bll.Move(new WebsiteLinksRequest { Id = link, category_id = to }, 1).Status);
            Assert.Equal(new[] { "已有", "移动" }, bll.GetList(1, to).Select(l => l.wl_name));
            Assert.Equal("0", bll.Move(new WebsiteLinksRequest { Id = link, category_id = to }, 1).Status);
        }

        [Fact]
        public async Task WebsiteManage_ImportGetDataSave()
        {
            string json = "{\"TypeDataArr\":[{\"Title\":\"导入分类\",\"UrlArr\":[{\"Name\":\"导入站\",\"Url\":\"https://i.example/\"}]}],"
                        + "\"JobTypeDataArr\":[{\"Job\":\"导入职业\",\"TypeDataArr\":[{\"Title\":\"职业分类\",\"UrlArr\":[]}]}]}";
            Assert.Equal("200", (string)(await Call("api/WebsiteManage", new { Act = "ImportData", JsonStr = json }))["Status"]!);
            var data = (await Call("api/WebsiteManage", new { Act = "GetData" }))["obj"]!;
            Assert.Contains(data["TypeDataArr"]!, t => (string)t["Title"]! == "导入分类" && (string)t["UrlArr"]![0]!["Name"]! == "导入站");
            Assert.Contains(data["JobTypeDataArr"]!, j => (string)j["Job"]! == "导入职业" && (string)j["TypeDataArr"]![0]!["Title"]! == "职业分类");
            var saved = await Call("api/WebsiteManage", new { Act = "Save", Id = 0 });
            Assert.True((bool)saved["obj"]!["IsPartial"]!);
            var dynamicData = await Call("api/WebsiteManage", new { Act = "ImportData", JsonStr = "{\"TypeDataArr\":[{\"Title\":\"t\",\"Tag\":\"AmountInputCalculator\"}],\"JobTypeDataArr\":[]}" });
            Assert.Equal("0", (string)dynamicData["Status"]!);
            var dynamicJobData = await Call("api/WebsiteManage", new { Act = "ImportData", JsonStr = "{\"TypeDataArr\":[],\"JobTypeDataArr\":[{\"Job\":\"计算职业\",\"TypeDataArr\":[{\"Title\":\"t\",\"Tag\":\"AmountInputCalculator\"}]}]}" });
            Assert.Equal("0", (string)dynamicJobData["Status"]!);
        }

        [Fact]
        public async Task WebsiteRecord_AddGetDataUpdateData()
        {
            Assert.Equal("200", (string)(await Call("Api/WebsiteRecord", new { Act = "Add", JsonStr = "{\"v\":1}" }))["Status"]!);
            Assert.Equal("200", (string)(await Call("Api/WebsiteRecord", new { Act = "UpdateData", JsonStr = "{\"v\":2}" }))["Status"]!);
            Assert.Equal("{\"v\":2}", (string)(await Call("Api/WebsiteRecord", new { Act = "GetData" }))["obj"]!["json"]!);
            Assert.Equal("1", (string)(await Client.Api("Api/WebsiteRecord", new { Act = "Add", JsonStr = "{\"v\":3}" }, null))["Status"]!);
        }

        [Fact]
        public async Task WebsiteDatasource_ReadsAndImportsFromTheCloud()
        {
            new SystemInfoBLL(_f.Db).UpdateTokenAndVipInfo("13800000000", "cloud-token", "", "", "");
            var available = await Call("Api/WebsiteDatasource", new { Act = "WebSite_DataSource_Available" });
            Assert.Equal(new[] { "程序开发", "设计" }, available["obj"]!["Industries"]!.Select(i => (string)i["Name"]!));
            var imported = await Call("Api/WebsiteDatasource", new { Act = "WebSite_DataSource_Import", JobId = 2 });
            Assert.Equal(1, (int)imported["obj"]!["ImportedWebsiteCount"]!);
            var links = await Call("api/WebsiteLinks", new { Act = "GetList" });
            Assert.Contains(links["Data"]!, l => (string)l["name"]! == "Pixabay");
        }

        [Fact]
        public async Task TrackingRecord_ListSearchDelete()
        {
            new TrackingRecordBLL(_f.Db).Insert(new TrackingRecordModel { tr_kw = "猫", tr_type = "图片", tr_count = "0", tr_status = "0", tr_checktime = "", tr_addtime = "" });
            var list = await Call("Api/TrackingRecord", new { Act = "gl" });
            int id = (int)list["Data"]!.First(t => (string)t["kw"]! == "猫")["id"]!;
            new SystemInfoBLL(_f.Db).UpdateTokenAndVipInfo("13800000000", "cloud-token", "2026-01-01 00:00:00", "2027-01-01 00:00:00", "");
            var search = await Call("Api/TrackingRecord", new { Act = "s", Kw = "猫", type = "图片" });
            Assert.Contains("https://pixabay.com/zh/photos/search/猫", search["Data"]!.Select(u => (string)u!));
            Assert.Equal("200", (string)(await Call("Api/TrackingRecord", new { Act = "Del", Id = id }))["Status"]!);
        }

        [Fact]
        public async Task SystemInfo_Acts()
        {
            foreach (var act in new[] { "GI", "NML", "TN", "FR", "S" })
                Assert.Equal("200", (string)(await Call("Api/SystemInfo", new { Act = act }))["Status"]!);
            Assert.Equal("200", (string)(await Call("Api/SystemInfo", new { Act = "IR", Kw = "1" }))["Status"]!);
            Assert.Equal("200", (string)(await Call("Api/SystemInfo", new { Act = "ICD", Kw = "1" }))["Status"]!);
            Assert.Equal("2", (string)(await Call("Api/SystemInfo", new { Act = "RDI" }))["Status"]!);
            new SystemInfoBLL(_f.Db).UpdateTokenAndVipInfo("13800000000", "cloud-token", "", "", "");
            Assert.Equal("admin", (string)(await Call("Api/SystemInfo", new { Act = "CST", ServiceToken = "cloud-token" }))["obj"]!["name"]!);
            var vip = await Call("Api/SystemInfo/CheckPaidMembership", new { Act = "VIP" });
            Assert.Equal("尚未确认有效会员，请确认付款成功后重试。", (string)vip["Message"]!);
        }

        [Fact]
        public async Task CheckAndroidVersion_ReadsTheSetting_AndFailsWhenItIsUnset()
        {
            var reply = await Client.Api("api/CheckAndroidVersion", new { Act = "GetVersionInfo" });
            Assert.Equal("/Files/Android/ClientSetup_2.5.apk", (string)reply["obj"]!["Url"]!);
            var unset = await _f.Plain.CreateClient().Send(HttpMethod.Post, "api/CheckAndroidVersion", new { Act = "GetVersionInfo" });
            Assert.Equal(HttpStatusCode.InternalServerError, unset.StatusCode);
        }

        [Fact]
        public async Task NonAdmin_CannotCallAdminActs()
        {
            await Client.Api("Api/UserInfo", new { Act = "Reg", Name = "member", Pwd = "m123456" });
            await Call("api/PermissionList", new { Act = "add", name = "members" });
            int permission = (int)(await Call("api/PermissionList", new { Act = "getlist" }))["Data"]!.Last(p => (string)p["name"]! == "members")["id"]!;
            int user = (int)(await Call("Api/UserInfo", new { Act = "GetList" }))["Data"]!.First(u => (string)u["name"]! == "member")["id"]!;
            await Call("Api/UserInfo", new { Act = "SetPermission", UserId = user, PermissionId = permission });
            var token = await Client.Login("member", "m123456");
            Assert.Equal("3", (string)(await Call("Api/SystemInfo", new { Act = "S" }, token))["Status"]!);
            Assert.Equal("3", (string)(await Call("Api/SystemInfo", new { Act = "IR", Kw = "1" }, token))["Status"]!);
        }
    }
}
