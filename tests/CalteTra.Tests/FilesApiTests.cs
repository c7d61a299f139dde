using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalteTra.DAL;
using CalteTra.Model;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteTra.Tests
{
    /// <summary>
    /// 文件夹、文件、分片上传、文件类型、搜索、视频备忘录、HLS、下载任务和电视访问，经 HTTP 打在真实的 Program 上
    /// （WebServerFactory：临时目录，管理员 admin）。视频用 ffmpeg 现场生成。
    /// </summary>
    public class FilesApiTests : IClassFixture<WebServerFactory>
    {
        private readonly WebServerFactory _factory;
        private readonly HttpClient _client;
        private string Admin => _factory.AdminToken;
        private string Uploads => Path.Combine(_factory.Folder, "wwwroot", "uploads");

        public FilesApiTests(WebServerFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        private Task<JObject> Files(object body, string? token = null) => _client.Api("Api/FilesManage", body, token ?? Admin);
        private Task<JObject> Folders(object body, string? token = null) => _client.Api("Api/FloderList", body, token ?? Admin);

        private async Task<JObject> Upload(string folder, string name, byte[] content, string? token = null)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", name } };
            var request = new HttpRequestMessage(HttpMethod.Post, "Api/FilesManage/UploadFiles/1?type=" + Uri.EscapeDataString(folder)) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? Admin);
            var response = await _client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return JObject.Parse(text.StartsWith('"') ? JToken.Parse(text).ToString() : text);
        }

        private async Task<int> FileId(string folder, string name) =>
            (int)(await Files(new { Act = "GetList", Path = folder }))["Data"]!.First(f => (string)f["files_name"]! == name)["id"]!;

        private async Task<int> FolderId(string parent, string name) =>
            (int)(await Folders(new { Act = "GetList", Path = parent }))["Data"]!.First(f => (string)f["name"]! == name)["id"]!;

        private static byte[] MakeVideo()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
            var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
            foreach (var arg in new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=64x48:rate=10", "-pix_fmt", "yuv420p", path })
                info.ArgumentList.Add(arg);
            using (var process = Process.Start(info)!) process.WaitForExit();
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        private static string Status(JObject reply) => (string)reply["Status"]!;

        [Fact]
        public async Task Folders_EveryAct()
        {
            Assert.Equal("200", Status(await Folders(new { Act = "Add", Path = "/", Name = "fold" })));
            Assert.Equal("200", Status(await Folders(new { Act = "Add", Path = "/fold/", Name = "inner" })));
            int id = await FolderId("/fold/", "inner");
            Assert.Equal("200", Status(await Folders(new { Act = "Rename", Id = id, Name = "inner2" })));
            Assert.True(Directory.Exists(Path.Combine(Uploads, "fold", "inner2")));
            Assert.Equal("200", Status(await Folders(new { Act = "ShowOrHide", Id = id, Show = "0" })));
            Assert.Equal("200", Status(await Folders(new { Act = "SetPermission", Id = id, PermissionIds = new[] { 1, 2 } })));
            Assert.Equal("未做任何修改", (string)(await Folders(new { Act = "SetPermission", Id = id, PermissionIds = new[] { 1, 2 } }))["Message"]!);
            var folder = (await Folders(new { Act = "GetList", Path = "/fold/" }))["Data"]![0]!;
            Assert.Equal(("/fold/inner2/", "0", "[1,2]"), ((string)folder["path"]!, (string)folder["show"]!, (string)folder["permission_ids"]!));
            Assert.Equal("200", Status(await Folders(new { Act = "Del", Id = id })));
            Assert.Equal("2", Status(await Folders(new { Act = "GetList", Path = "/fold/" })));
        }

        [Fact]
        public async Task Files_EveryAct()
        {
            await Folders(new { Act = "Add", Path = "/", Name = "media" });
            await Folders(new { Act = "Add", Path = "/", Name = "moved" });
            await Folders(new { Act = "Add", Path = "/media/", Name = "sub" });
            Assert.Equal("200", Status(await Upload("/media/", "clip.mp4", MakeVideo())));
            await Upload("/media/", "song.mp3", new byte[] { 1, 2, 3 });
            await Upload("/media/sub/", "doc.txt", new byte[] { 4 });
            await Upload("/", "root.txt", new byte[] { 5 });
            int clip = await FileId("/media/", "clip.mp4"), song = await FileId("/media/", "song.mp3"), root = await FileId("/", "root.txt");

            var detail = await Files(new { Act = "GetDetailForPlay", Id = clip });
            Assert.Equal(("200", 1), (Status(detail), detail["list"]!.Count()));
            Assert.Equal("200", Status(await Files(new { Act = "SetAudioLyrics", Id = song, LyricsName = "song.lrc", LyricsText = "[00:01.00]la" })));
            Assert.Equal("[00:01.00]la", (string)(await Files(new { Act = "GetAudioLyrics", Id = song }))["obj"]!);
            Assert.Equal(4.5, (double)(await Files(new { Act = "SetUserRating", Id = clip, Rating = 4.5 }))["obj"]!);
            Assert.Equal("200", Status(await Files(new { Act = "Rename", Id = root, Name = "root2" })));
            Assert.True(File.Exists(Path.Combine(Uploads, "root2.txt")));
            Assert.Equal("200", Status(await Files(new { Act = "ShowOrHide", Id = song, Show = "off" })));
            Assert.Equal("200", Status(await Files(new { Act = "SetPermission", Id = song, PermissionIds = new[] { 1, 2 } })));
            Assert.Equal("200", Status(await Files(new { Act = "ConverToMP4", Id = clip, Convert = 1 })));
            Assert.Equal("0", Status(await Files(new { Act = "ConverToMP4", Id = song, Convert = 1 })));

            var task = (string)(await Files(new { Act = "CreatePackageDownload", Path = "/media/", FileIdArr = new[] { clip } }))["obj"]!["task_id"]!;
            Assert.Equal("200", Status(await Files(new { Act = "GetPackageDownload", TaskId = task })));

            Assert.Equal("0", Status(await Files(new { Act = "GetFromQQ", Id = clip, QQName = "10001" })));
            var scripts = new ScriptsDAL(_factory.Services.GetRequiredService<DataHelper20251029>());
            scripts.Insert(new ScriptsModel { s_name = "auto-1", s_script = "[]" });
            Assert.Equal("200", Status(await Files(new { Act = "GetFromQQ", Id = clip, QQName = "10001" })));
            Assert.Equal("文件正在运行中", (string)(await Files(new { Act = "GetFromQQResult" }))["Message"]!);
            scripts.SetRunResult(Convert.ToInt32(scripts.GetModel("auto-1").s_id), "done");
            Assert.Equal("200", Status(await Files(new { Act = "GetFromQQResult" })));

            int sub = await FolderId("/media/", "sub");
            var plan = await Files(new { Act = "GetMoveFilesInfoAndCreateFolder", SourcePath = "/media/", MovePath = "/moved/", FileIdArr = new[] { clip }, FloderIdArr = new[] { sub } });
            Assert.Equal("200", Status(plan));
            foreach (var file in plan["Data"]!)
                Assert.Equal("200", Status(await Files(new { Act = "MoveFile", Id = (int)file["id"]!, SourceFile = (string)file["route"]! + (string)file["files_rel_name"]!, MovePath = (string)file["DestPath"]! })));
            Assert.Equal("200", Status(await Files(new { Act = "DelFolderListForMoveFinish", FloderIdArr = new[] { sub } })));
            Assert.True(File.Exists(Path.Combine(Uploads, "moved", "sub", "doc.txt")) && File.Exists(Path.Combine(Uploads, "moved", "clip.mp4")));

            Assert.Equal("200", Status(await Files(new { Act = "Delete", Id = song })));
            Assert.Equal("200", Status(await Files(new { Act = "DeleteSomeFiles", FileIdArr = new[] { root }, FloderIdArr = Array.Empty<int>() })));
            Assert.Equal("2", Status(await Files(new { Act = "GetList", Path = "/media/" })));
        }

        [Fact]
        public async Task Files_EmptyRenameAndUnchangedPermissionRefused()
        {
            await Upload("/refuse/", "keep.jpg", new byte[] { 1 });
            int id = await FileId("/refuse/", "keep.jpg");
            Assert.Equal("0", Status(await Files(new { Act = "Rename", Id = id, Name = "" })));
            Assert.True(File.Exists(Path.Combine(Uploads, "refuse", "keep.jpg")));
            Assert.Equal("200", Status(await Files(new { Act = "SetPermission", Id = id, PermissionIds = new[] { 1, 3 } })));
            Assert.Equal("未做任何修改", (string)(await Files(new { Act = "SetPermission", Id = id, PermissionIds = new[] { 1, 3 } }))["Message"]!);
        }

        [Fact]
        public async Task ConvertedMp4_InConvertVideo_KeptByPlayDetail()
        {
            await Upload("/convert/", "movie.avi", MakeVideo());
            int id = await FileId("/convert/", "movie.avi");
            Directory.CreateDirectory(Path.Combine(Uploads, "ConvertVideo"));
            File.WriteAllBytes(Path.Combine(Uploads, "ConvertVideo", "movie_1.mp4"), MakeVideo());
            var files = new FileDAL(_factory.Services.GetRequiredService<DataHelper20251029>());
            files.SetConvertMP4Completed(id, "movie_1.mp4");
            Assert.Equal("movie_1.mp4", (string)(await Files(new { Act = "GetDetailForPlay", Id = id }))["obj"]!["mp4_file"]!);
            Assert.Equal("movie_1.mp4", files.GetModel(id, false).f_mp4_file);
        }

        [Fact]
        public async Task ChunkUpload_SessionChunksCompleteAndCancel()
        {
            var session = await _client.Api("Api/FileUpload/Session", new { Path = "/chunks/", FileName = "c.bin", FileSize = 6, LastModified = 1 }, Admin);
            var id = (string)session["obj"]!["UploadId"]!;
            foreach (var (offset, part) in new[] { (0, "abc"), (3, "def") })
            {
                var chunk = new HttpRequestMessage(HttpMethod.Post, $"Api/FileUpload/Chunk/{id}?offset={offset}") { Content = new ByteArrayContent(System.Text.Encoding.ASCII.GetBytes(part)) };
                chunk.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Admin);
                chunk.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(chunk)).StatusCode);
            }
            var done = JObject.Parse(await (await _client.Send(HttpMethod.Post, $"Api/FileUpload/Complete/{id}", null, Admin)).Content.ReadAsStringAsync());
            Assert.Equal(await FileId("/chunks/", "c.bin"), (int)done["obj"]!["Id"]!);
            Assert.Equal("abcdef", File.ReadAllText(Path.Combine(Uploads, "chunks", "c.bin")));

            var other = (string)(await _client.Api("Api/FileUpload/Session", new { Path = "/chunks/", FileName = "d.bin", FileSize = 6 }, Admin))["obj"]!["UploadId"]!;
            Assert.Equal(HttpStatusCode.OK, (await _client.Send(HttpMethod.Delete, $"Api/FileUpload/Session/{other}", null, Admin)).StatusCode);
            Assert.False(File.Exists(Path.Combine(_factory.Folder, "App_Data", "UploadSessions", other + ".part")));
        }

        [Fact]
        public async Task FileTypes_AndSearch_Answer()
        {
            var types = await _client.Api("Api/FileTypeManage", new { Act = "GetList" });
            Assert.Contains(types["Data"]!, t => (string)t["name"]! == "视频");
            var search = await _client.Api("Api/Search", new { Act = "Search", Kw = "clip" }, Admin);
            Assert.Equal(("0", "暂未支持此功能"), (Status(search), (string)search["Message"]!));
        }

        [Fact]
        public async Task VideoNotes_EveryAct_AndSnapshotNeedsFileSession()
        {
            await Upload("/notes/", "v.mp4", MakeVideo());
            int video = await FileId("/notes/", "v.mp4");
            Task<JObject> Notes(object body) => _client.Api("Api/VideoNotes", body, Admin);
            Assert.True((bool)(await Notes(new { Act = "Permission", FileId = video }))["obj"]!);
            Assert.Equal("200", Status(await Notes(new { Act = "Save", FileId = video, PositionMs = 1000, Text = "note" })));
            var note = (await Notes(new { Act = "Get", FileId = video }))["Data"]![0]!;
            Assert.True((bool)note["HasSnapshot"]!);
            int noteId = (int)note["Id"]!;
            Assert.Equal("200", Status(await Notes(new { Act = "Save", FileId = video, NoteId = noteId, PositionMs = 1000, Text = "edited" })));
            Assert.Equal("200", Status(await Notes(new { Act = "Url", FileId = video, NoteId = noteId })));

            var browser = _factory.CreateClient();
            Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync($"Api/VideoNotes/{video}/{noteId}/snapshot.jpg")).StatusCode);
            await browser.Send(HttpMethod.Post, "Api/FileAccess/Session", null, Admin);
            var png = await browser.GetByteArrayAsync($"Api/VideoNotes/{video}/{noteId}/snapshot.jpg");
            Assert.Equal(0x89, png[0]);

            Assert.Equal("200", Status(await Notes(new { Act = "Delete", FileId = video, NoteId = noteId })));
            Assert.Empty((await Notes(new { Act = "Get", FileId = video }))["Data"]!);
            Assert.Empty(Directory.GetFiles(Path.Combine(_factory.Folder, "App_Data", "VideoNotes")));
        }

        [Fact]
        public async Task Video_HlsTranscodesIntoCache_ParallelRequestsLeaveTheServerAnswering()
        {
            var video = MakeVideo();
            var lists = Enumerable.Range(0, 6).Select(i => $"/hls_cache/hls{i}/index.m3u8").ToList();
            for (int i = 0; i < 6; i++) File.WriteAllBytes(Path.Combine(Uploads, $"hls{i}.mp4"), video);
            var client = _factory.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            var starts = await Task.WhenAll(Enumerable.Range(0, 6).Select(i => client.GetAsync($"api/Video/hls/hls{i}.mp4")));
            Assert.Equal(lists, starts.Select(start => start.Headers.Location!.ToString()));
            // 每个 ffmpeg 结束时关闭它的日志流：服务器（这个测试进程）要活过这些时刻。
            foreach (var list in lists)
                for (int i = 0; i < 100 && !(await client.GetStringAsync(list)).Contains("#EXT-X-ENDLIST"); i++) await Task.Delay(100);
            await Task.Delay(1000);
            Assert.StartsWith("#EXTM3U", await client.GetStringAsync(lists[0]));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/Video/hls/missing.mp4")).StatusCode);
        }

        [Fact]
        public async Task DownloadTasks_EveryAct()
        {
            Task<JObject> Tasks(object body) => _client.Api("Api/DownloadTask", body, Admin);
            var added = await Tasks(new { Act = "AddDownloadTask", Address = "https://example.invalid/a.iso", RequestId = Guid.NewGuid().ToString("N") });
            var taskId = (string)added["obj"]!["TaskId"]!;
            foreach (var (act, desired) in new[] { ("PauseTask", "pause"), ("StartTask", "run"), ("PauseAllDownloadTasks", "pause"), ("DeleteTask", "remove") })
            {
                Assert.Equal("200", Status(await Tasks(new { Act = act, TaskId = taskId })));
                Assert.Equal(desired, (string)(await Tasks(new { Act = "GetDownloadTasks" }))["Data"]!.First(t => (string)t["TaskId"]! == taskId)["DesiredState"]!);
            }
            Assert.Equal("400", Status(await Tasks(new { Act = "AddDownloadTask", Address = "file:///etc/passwd", RequestId = Guid.NewGuid().ToString("N") })));
        }

        [Fact]
        public async Task Tv_OnlyAPrivateCallerOnALocalInterfaceGetsASession()
        {
            async Task<HttpResponseMessage> Tv(string url, object? body, string remote, string host, string? session = null)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"http://{host}/{url}");
                if (body != null) request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                request.Headers.Add("X-Test-Remote", remote);
                if (session != null) request.Headers.Add("X-ObsaRix-TV-Session", session);
                return await _client.SendAsync(request);
            }
            Assert.Equal(HttpStatusCode.Forbidden, (await Tv("Api/TV/Session", null, "127.0.0.1", "127.0.0.1")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Tv("Api/TV/Session", null, "192.168.77.20", "localhost")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Tv("Api/FilesManage", new { Act = "GetInfoForTV" }, "192.168.77.20", "localhost")).StatusCode);
            var outside = await Tv("Api/FloderList", new { Act = "GetListForTV" }, "8.8.8.8", "localhost");
            Assert.Equal((HttpStatusCode.Forbidden, "TvIpDenied"), (outside.StatusCode, (string)JObject.Parse(await outside.Content.ReadAsStringAsync())["code"]!));

            // 本机有私有 IPv4 网卡时，再走通过的一支：同网段调用方拿到会话，凭会话列出文件夹和文件；换一个地址就不认。
            var local = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && a.GetAddressBytes() is var b && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)));
            if (local == null) return;
            var created = JObject.Parse(await (await Tv("Api/TV/Session", null, local.ToString(), local.ToString())).Content.ReadAsStringAsync());
            var session = (string)created["sessionId"]!;
            Assert.Equal(HttpStatusCode.OK, (await Tv("Api/FloderList", new { Act = "GetListForTV" }, local.ToString(), local.ToString(), session)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Tv("Api/FilesManage", new { Act = "GetInfoForTV" }, local.ToString(), local.ToString(), session)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Tv("Api/FilesManage", new { Act = "GetInfoForTV" }, local.ToString(), local.ToString(), "wrong")).StatusCode);
        }

        [Fact]
        public async Task Permission_OnAFolder_OpensItToTheGroup()
        {
            await Folders(new { Act = "Add", Path = "/", Name = "family" });
            await Upload("/family/", "photo.txt", new byte[] { 1 });
            await _client.Api("api/PermissionList", new { Act = "add", name = "kin" }, Admin);
            int group = (int)(await _client.Api("api/PermissionList", new { Act = "getlist" }, Admin))["Data"]!.Last(p => (string)p["name"]! == "kin")["id"]!;
            await _client.Api("Api/UserInfo", new { Act = "Reg", Name = "kid", Pwd = "p123456" });
            int kid = (int)(await _client.Api("Api/UserInfo", new { Act = "GetList" }, Admin))["Data"]!.First(u => (string)u["name"]! == "kid")["id"]!;
            await _client.Api("Api/UserInfo", new { Act = "SetPermission", UserId = kid, PermissionId = group }, Admin);
            var token = await _client.Login("kid", "p123456");
            Assert.DoesNotContain((await Folders(new { Act = "GetList", Path = "/" }, token))["Data"]?.ToList() ?? [], f => (string)f["name"]! == "family");
            Assert.Equal("2", Status(await Files(new { Act = "GetList", Path = "/family/" }, token)));
            Assert.Equal("200", Status(await Folders(new { Act = "SetPermission", Id = await FolderId("/", "family"), PermissionIds = new[] { 1, group } })));
            Assert.Contains((await Folders(new { Act = "GetList", Path = "/" }, token))["Data"]!, f => (string)f["name"]! == "family");
            Assert.Equal("photo.txt", (string)(await Files(new { Act = "GetList", Path = "/family/" }, token))["Data"]![0]!["files_name"]!);
            Assert.Equal("3", Status(await Folders(new { Act = "ShowOrHide", Id = await FolderId("/", "family"), Show = "0" }, token)));
            Assert.Equal("0", Status(await Files(new { Act = "ShowOrHide", Id = await FileId("/family/", "photo.txt"), Show = "off" }, token)));
            await Upload("/family/", "kid.txt", new byte[] { 1 }, token);
            Assert.Equal("200", Status(await Files(new { Act = "GetMoveFilesInfoAndCreateFolder", FileIdArr = new[] { await FileId("/family/", "kid.txt") }, FloderIdArr = Array.Empty<int>(), SourcePath = "/family/", MovePath = "/" }, token)));
        }

        [Fact]
        public async Task Uploads_RefusePathsOutsideTheRoot_ChunksOutOfOrder_AndEmptyNames()
        {
            Assert.Equal("上传目录不正确", (string)(await _client.Api("Api/FileUpload/Session", new { Path = "/../etc/", FileName = "x.txt", FileSize = 1 }, Admin))["Message"]!);
            Assert.Equal(HttpStatusCode.BadRequest, (await _client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "Api/FilesManage/UploadFiles/1?type=/../../")
            {
                Content = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "x.txt" } },
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", Admin) }
            })).StatusCode);
            Assert.False(File.Exists(Path.Combine(_factory.Folder, "wwwroot", "x.txt")));

            Assert.Equal("文件名不正确", (string)(await _client.Api("Api/FileUpload/Session", new { Path = "/", FileName = "", FileSize = 1 }, Admin))["Message"]!);
            var id = (string)(await _client.Api("Api/FileUpload/Session", new { Path = "/", FileName = "o.bin", FileSize = 4 }, Admin))["obj"]!["UploadId"]!;
            var late = new HttpRequestMessage(HttpMethod.Post, $"Api/FileUpload/Chunk/{id}?offset=2") { Content = new ByteArrayContent(new byte[] { 1, 2 }) };
            late.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Admin);
            var reply = await _client.SendAsync(late);
            Assert.Equal(HttpStatusCode.Conflict, reply.StatusCode);
            Assert.Equal("0", (string)JObject.Parse(await reply.Content.ReadAsStringAsync())["obj"]!["UploadedBytes"]!);
        }
    }
}
