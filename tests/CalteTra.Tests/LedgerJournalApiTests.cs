using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteTra.Tests
{
    /// <summary>
    /// TTS 替身（stubs/ObsaRixTTS）在本进程的 https://127.0.0.1 空闲端口上运行（开发证书）。
    /// </summary>
    public sealed class TtsStandInFixture : IAsyncLifetime
    {
        private WebApplication _app;
        public string BaseUrl { get; private set; } = "";

        public async Task InitializeAsync()
        {
            _app = ObsaRixTTS.TtsServer.Build(new[] { "--urls", "https://127.0.0.1:0" });
            await _app.StartAsync();
            BaseUrl = _app.Urls.First() + "/tts";
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// 记账、日志、提醒（带语音）、职业和语音脚本：经 HTTP 调用真实的网站，数据放在临时目录。
    /// </summary>
    public class LedgerJournalApiTests : IClassFixture<WebServerFactory>, IClassFixture<TtsStandInFixture>
    {
        private readonly WebServerFactory _factory;
        private readonly TtsStandInFixture _tts;
        private readonly HttpClient _client;
        private string Admin => _factory.AdminToken;
        private DataHelper20251029 Db => _factory.Services.GetRequiredService<DataHelper20251029>();

        public LedgerJournalApiTests(WebServerFactory factory, TtsStandInFixture tts)
        {
            _factory = factory;
            _tts = tts;
            _client = factory.CreateClient();
        }

        private async Task<JObject> Act(string url, string act, object fields, string? token = null)
        {
            var body = JObject.FromObject(fields);
            body["Act"] = act;
            return await _client.Api(url, body, token ?? Admin);
        }

        private static string Status(JObject reply) => (string)reply["Status"]!;

        [Fact]
        public async Task Ledger_AddListChangeDelete_WithCategoriesAndAccounts()
        {
            const string url = "IncomeAndExpenditureDetails/Post";
            Assert.Equal("200", Status(await Act(url, "AddIncomeAndExpenditureDetails", new { tt = "1", dowhat = "午饭", pur = "吃饭", money = "25.50" })));
            var entry = (await Act(url, "GetList", new { }))["Data"]!.First(e => (string)e["dowhat"]! == "午饭");
            Assert.Equal("25.5", (string)entry["money"]!);
            int id = (int)entry["id"]!;
            Assert.Equal("200", Status(await Act(url, "ChangeIncomeAndExpenditureDetails", new { Id = id, tt = "1", dowhat = "晚饭", pur = "吃饭", money = "30" })));
            Assert.Equal("200", Status(await Act(url, "DelIncomeAndExpenditureDetails", new { Id = id })));
            Assert.DoesNotContain((await Act(url, "GetList", new { }))["Data"]!, e => (int)e["id"]! == id);

            Assert.Equal("200", Status(await Act("Api/IncomeCategory", "Add", new { Name = "理财收益", ParentId = 1 })));
            Assert.Contains((await Act("Api/IncomeCategory", "GetList", new { }))["Data"]!, c => (string)c["name"]! == "理财收益");

            var account = await Act("Api/SettlementAccount", "Create", new { Name = "招商银行" });
            int accountId = (int)account["obj"]!["id"]!;
            Assert.Equal("200", Status(await Act("Api/SettlementAccount", "Update", new { Id = accountId, Name = "工商银行" })));
            Assert.Contains((await Act("Api/SettlementAccount", "Get", new { }))["Data"]!, a => (string)a["name"]! == "工商银行");
            Assert.Equal("200", Status(await Act("Api/SettlementAccount", "Delete", new { Id = accountId })));
        }

        [Fact]
        public async Task Journal_TypesEntriesAndUploadedImage()
        {
            Assert.Equal("200", Status(await Act("Api/JournalType", "AddJournalType", new { JournalType = "工作" })));
            int typeId = (int)(await Act("Api/JournalType", "GetList", new { }))["Data"]!.First(t => (string)t["name"]! == "工作")["id"]!;

            var form = new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC")), "file", "a.png" } };
            var request = new HttpRequestMessage(HttpMethod.Post, "api/Journal/UploadResource") { Content = form };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Admin);
            var upload = JObject.Parse(await (await _client.SendAsync(request)).Content.ReadAsStringAsync());
            Assert.Equal("200", Status(upload));
            string image = (string)upload["obj"]!["original_path"]!;

            Assert.Equal("200", Status(await Act("api/Journal", "JournalAdd", new { CategoryId = typeId, title = "周报", content = $"<p>完成</p><img src=\"{image}\">" })));
            int id = (int)(await Act("api/Journal", "JournalGetList", new { }))["Data"]!.First(j => (string)j["tt"]! == "周报")["id"]!;
            var detail = await Act("api/Journal", "JournalGetDetail", new { Id = id });
            Assert.Equal(image, (string)detail["obj"]!["attachments"]![0]!["original_path"]!);
            Assert.Equal("200", Status(await Act("api/Journal", "JournalChange", new { Id = id, CategoryId = typeId, title = "周报2", content = "<p>改</p>" })));
            Assert.Equal("200", Status(await Act("api/Journal", "JournalGetSumInfo", new { })));
            Assert.Equal("200", Status(await Act("api/Journal", "JournalDel", new { Id = id })));
            Assert.Equal("200", Status(await Act("Api/JournalType", "DelJournalType", new { Id = typeId })));
        }

        [Fact]
        public async Task Reminders_AddWithVoiceFromTheTtsStandIn_ThenDelayFinishDelete()
        {
            // 语音服务的令牌：桌面程序登录云端后写入 SystemInfo（这里直接写入）。
            new SystemInfoBLL(Db).UpdateTokenAndVipInfo("", "desktop-token", "", "", "");
            using var web = _factory.WithWebHostBuilder(b => b.UseSetting("ObsaRixTTS:BaseUrl", _tts.BaseUrl));
            var client = web.CreateClient();
            var add = await client.Api("Api/RequiredMatters", new { Act = "Add", tt = "开会", ct = "明天上午九点开会", type = "单次", notice_date = "2030-01-02", notice_time = "09:00", emotion = "开心" }, Admin);
            Assert.Equal("200", Status(add));

            var item = (await Act("Api/RequiredMatters", "GetList", new { type = "单次" }))["Data"]!.First(r => (string)r["tt"]! == "开会");
            string voice = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot") + (string)item["voice"]!;
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(voice), 0, 4));
            File.Delete(voice);

            int id = (int)item["id"]!;
            Assert.Equal("No", (string)(await Act("Api/RequiredMatters", "GetTitleIsExits", new { tt = "天气播报" }))["Act"]!);
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "Update", new { Id = id, tt = "开会", ct = "明天上午九点开会", type = "每日", notice_time = "10:00", emotion = "开心" })));
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "Delay", new { Id = id })));
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "Finish", new { Id = id })));
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "DeleteAll", new { IdArr = new[] { id } })));
        }

        [Fact]
        public async Task Jobs_AddChangeSortListDelete()
        {
            int a = (int)(await Act("api/Jobs", "Add", new { name = "程序员" }))["obj"]!["id"]!;
            int b = (int)(await Act("api/Jobs", "Add", new { name = "设计师" }))["obj"]!["id"]!;
            Assert.Equal("200", Status(await Act("api/Jobs", "Change", new { Id = a, name = "工程师" })));
            Assert.Equal("200", Status(await Act("api/Jobs", "UpdateSort", new { SortArr = new[] { new { Id = a, Index = 2 }, new { Id = b, Index = 1 } } })));
            var names = (await Act("api/Jobs", "GetList", new { }))["Data"]!.Select(j => (string)j["name"]!).ToList();
            Assert.Equal(new[] { "设计师", "工程师" }, names);
            Assert.Equal("200", Status(await Act("api/Jobs", "Del", new { Id = a })));
            Assert.Equal("200", Status(await Act("api/Jobs", "Del", new { Id = b })));
        }

        [Fact]
        public async Task VoiceScripts_KeywordRunsScript_AndVoiceWriteSession()
        {
            new ScriptsDAL(Db).Insert(new ScriptsModel { s_name = "备份" });
            Assert.Equal("200", Status(await Act("Api/VoiceScripts", "open", new { voice_content = "开始备份" })));
            string session = Guid.NewGuid().ToString();
            Assert.Equal("200", Status(await Act("Api/VoiceScripts", "OpenVoiceWrite", new { voice_write_session = session, voice_write_enabled = 1 })));
            var append = await Act("Api/VoiceScripts", "AppendContent", new { voice_write_session = session, voice_write_message_id = Guid.NewGuid().ToString(), voice_content = "你好" });
            Assert.Equal(1, (int)append["obj"]!["PendingCount"]!);
            Assert.Equal("200", Status(await Act("Api/VoiceScripts", "Keep", new { voice_write_session = session })));
            Assert.Equal("200", Status(await Act("Api/VoiceScripts", "OpenVoiceWrite", new { voice_write_session = session, voice_write_enabled = 0 })));
        }

        [Fact]
        public async Task Reminder_NegativePlayCountRefused()
        {
            var reply = await Act("Api/RequiredMatters", "Add", new { tt = "x", ct = "", type = "每日", notice_time = "08:00", play_count = -1 });
            Assert.Equal("播放次数不能为负数", (string)reply["Message"]!);
        }

        [Fact]
        public async Task Reminder_WeeklyFirstNoticeOnTheChosenWeekday()
        {
            var day = DateTime.Now.AddDays(DateTime.Now.DayOfWeek == DayOfWeek.Saturday ? 3 : 2);
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "Add", new { tt = "倒垃圾", ct = "", type = "每周", notice_week = ((int)day.DayOfWeek).ToString() })));
            var reminder = (await Act("Api/RequiredMatters", "GetList", new { type = "每周" }))["Data"]!.First(r => (string)r["tt"]! == "倒垃圾");
            Assert.Equal(day.ToString("yyyy-MM-dd"), (string)reminder["notice_date"]!);
        }

        [Fact]
        public async Task Reminder_MonthlyDayOutOfRangeRefused()
        {
            var reply = await Act("Api/RequiredMatters", "Add", new { tt = "交房租", ct = "", type = "每月", notice_day = "32" });
            Assert.Equal("必须是1-31之间的数字", (string)reply["Message"]!);
        }

        [Fact]
        public async Task Reminder_WithoutContentSavedAndChanged()
        {
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "Add", new { tt = "无内容", type = "每日", notice_time = "08:00" })));
            int id = (int)(await Act("Api/RequiredMatters", "GetList", new { type = "每日" }))["Data"]!.First(r => (string)r["tt"]! == "无内容")["id"]!;
            Assert.Equal("200", Status(await Act("Api/RequiredMatters", "Update", new { Id = id, tt = "无内容", type = "每日", notice_time = "09:00" })));
        }

        [Fact]
        public async Task Journal_EntryWithoutCategoryRefused()
        {
            Assert.StartsWith("日志分類ID不能为空", (string)(await Act("api/Journal", "JournalAdd", new { title = "无分类", content = "x" }))["Message"]!);
            await Act("api/Journal", "JournalAdd", new { CategoryId = 1, title = "有分类", content = "x" });
            int id = (int)(await Act("api/Journal", "JournalGetList", new { }))["Data"]!.First(j => (string)j["tt"]! == "有分类")["id"]!;
            Assert.StartsWith("日志分類ID不能为空", (string)(await Act("api/Journal", "JournalChange", new { Id = id, title = "无分类", content = "y" }))["Message"]!);
            Assert.DoesNotContain((await Act("api/Journal", "JournalGetList", new { }))["Data"]!, j => (string)j["tt"]! == "无分类");
        }

        [Fact]
        public async Task Journal_AnotherUsersEntryRefused()
        {
            await _client.Api("api/PermissionList", new { Act = "add", name = "journal-other" }, Admin);
            int permission = (int)(await _client.Api("api/PermissionList", new { Act = "getlist" }, Admin))["Data"]!.Last(p => (string)p["name"]! == "journal-other")["id"]!;
            await _client.Api("Api/UserInfo", new { Act = "Add", Name = "other", Pwd = "p123456", PermissionId = permission }, Admin);
            string other = await _client.Login("other", "p123456");
            await Act("api/Journal", "JournalAdd", new { CategoryId = 1, title = "私事", content = "admin" });
            int id = (int)(await Act("api/Journal", "JournalGetList", new { }))["Data"]!.First(j => (string)j["tt"]! == "私事")["id"]!;
            Assert.Equal("0", Status(await Act("api/Journal", "JournalGetDetail", new { Id = id }, other)));
            Assert.Equal("0", Status(await Act("api/Journal", "JournalDel", new { Id = id }, other)));
            Assert.Equal("200", Status(await Act("api/Journal", "JournalGetDetail", new { Id = id })));

            await Act("IncomeAndExpenditureDetails/Post", "AddIncomeAndExpenditureDetails", new { tt = "1", dowhat = "私账", pur = "p", money = "9" });
            int entry = (int)(await Act("IncomeAndExpenditureDetails/Post", "GetList", new { }))["Data"]!.First(e => (string)e["dowhat"]! == "私账")["id"]!;
            Assert.Equal("0", Status(await Act("IncomeAndExpenditureDetails/Post", "DelIncomeAndExpenditureDetails", new { Id = entry }, other)));
            Assert.DoesNotContain((await Act("IncomeAndExpenditureDetails/Post", "GetList", new { }, other))["Data"]!, e => (int)e["id"]! == entry);
            Assert.Equal("1", Status(await _client.Api("IncomeAndExpenditureDetails/Post", new { Act = "GetList" })));
        }

        [Fact]
        public async Task Ledger_MoneyWithThreeDecimalsRefused()
        {
            var reply = await Act("IncomeAndExpenditureDetails/Post", "AddIncomeAndExpenditureDetails", new { tt = "1", dowhat = "x", pur = "y", money = "1.234" });
            Assert.Equal("0", Status(reply));
            Assert.StartsWith("金钱的格式不正确", (string)reply["Message"]!);
        }
    }
}
