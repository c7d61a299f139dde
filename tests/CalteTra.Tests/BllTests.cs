using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using Newtonsoft.Json;
using Xunit;

namespace CalteTra.Tests
{
    public class BllTests : IDisposable
    {
        private readonly TestDb t = new TestDb();
        private string Uploads => Path.Combine(t.Dir, "uploads");

        public void Dispose() => t.Dispose();

        private UserInfoModel AddUser(string token, int permissionId)
        {
            var dal = new UserInfoDAL(t.Db);
            dal.Add(new UserInfoModel { ui_name = token, ui_pwd = "p", ui_token = token, ui_permission_id = permissionId });
            return dal.GetModel(token);
        }

        // A file on disk under the uploads folder and its record, owned by userId.
        private int AddFile(string route, string name, int userId)
        {
            string dir = Path.Combine(Uploads, route.Trim('/'));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), "data");
            return new FileDAL(t.Db).InsertAndGetId(new FileModel { f_user_id = userId, f_files_name = name, f_files_rel_name = name, f_file_extensions = Path.GetExtension(name), f_files_size = 4, f_type = "视频", f_route = route, f_permission_ids = ",{1},", f_files_img = "" });
        }

        [Fact]
        public void ValidateToken_Branches()
        {
            AddUser("admin", 1); AddUser("guest", 2); AddUser("staff", 3); AddUser("second", 1);
            var bll = new UserInfoBLL(t.Db);

            Assert.Null(bll.ValidateToken(1, "nobody", out bool isAdmin, out string status, out string message));
            Assert.Equal(ApiStatusCode.Status_Token_Err, status);
            // Permission 2 is refused even where no permission is asked for.
            Assert.NotNull(bll.ValidateToken(-1, "guest", out isAdmin, out status, out message));
            Assert.Equal(ApiStatusCode.Status_NoPermission, status);
            bll.ValidateToken(1, "staff", out isAdmin, out status, out message);
            Assert.Equal(ApiStatusCode.Status_NoPermission, status);
            bll.ValidateToken(-1, "staff", out isAdmin, out status, out message);
            Assert.Equal(("", false), (message, isAdmin));
            // Admin is user 1 alone, not every holder of permission 1.
            bll.ValidateToken(1, "admin", out isAdmin, out status, out message);
            Assert.Equal(("", true), (message, isAdmin));
            bll.ValidateToken(1, "second", out isAdmin, out status, out message);
            Assert.Equal(("", false), (message, isAdmin));
        }

        [Fact]
        public void MoveFile_MovesFileAndRecord_AndMovesTheFileBackWhenTheRecordUpdateFails()
        {
            var user = AddUser("u", 3);
            int userId = Convert.ToInt32(user.ui_id);
            var folders = new FloderListDAL(t.Db);
            folders.EnsureUploadFolderPath("/a/", userId, false);
            folders.EnsureUploadFolderPath("/b/", userId, false);
            int id = AddFile("/a/", "x.mp4", userId);
            var bll = new FileBLL(t.Db);

            Assert.Equal(1, bll.MoveFile(Uploads, id, "/a/x.mp4", "/b/x.mp4", out string message, user));
            Assert.True(File.Exists(Path.Combine(Uploads, "b", "x.mp4")));
            Assert.Equal("/b/", bll.GetModel(id).f_route);

            t.Db.UpdateRecords(new Dictionary<string, object>(), "CREATE TRIGGER FileLocked BEFORE UPDATE ON File BEGIN SELECT RAISE(ABORT, 'locked'); END");
            Assert.Equal(0, bll.MoveFile(Uploads, id, "/b/x.mp4", "/a/x.mp4", out message, user));
            Assert.Contains("已恢复原文件位置", message);
            Assert.True(File.Exists(Path.Combine(Uploads, "b", "x.mp4")));
            Assert.False(File.Exists(Path.Combine(Uploads, "a", "x.mp4")));
        }

        [Fact]
        public void DeletedFile_IsRestoredFromTheRecycleBin()
        {
            int userId = Convert.ToInt32(AddUser("u", 3).ui_id);
            new FloderListDAL(t.Db).EnsureUploadFolderPath("/a/", userId, false);
            int id = AddFile("/a/", "x.mp4", userId);
            var files = new FileBLL(t.Db);

            Assert.Equal(ApiStatusCode.Status_Success, files.Delete(Uploads, new FilesManageReqeust { Id = id, BearerToken = "u" }).Status);
            Assert.Null(files.GetModel(id));
            Assert.Single(Directory.GetFiles(Path.Combine(Uploads, "a"), "z_*.mp4"));

            int recordId = new DeleteRecordDAL(t.Db).GetAllIds(userId, false).Single();
            AddUser("v", 3);
            Assert.Equal(ApiStatusCode.Status_Err, JsonConvert.DeserializeObject<JsonBaseResponse>(new DeleteRecordBLL(t.Db, Uploads).Restore(new DeleteRecordRequest { Id = recordId, BearerToken = "v" }))!.Status);
            string json = new DeleteRecordBLL(t.Db, Uploads).Restore(new DeleteRecordRequest { Id = recordId, BearerToken = "u" });
            Assert.Equal(ApiStatusCode.Status_Success, JsonConvert.DeserializeObject<JsonBaseResponse>(json)!.Status);
            Assert.Equal("x.mp4", files.GetModel(id).f_files_rel_name);
            Assert.Equal(new[] { Path.Combine(Uploads, "a", "x.mp4") }, Directory.GetFiles(Path.Combine(Uploads, "a")));
            Assert.Empty(new DeleteRecordDAL(t.Db).GetAllIds(userId, false));
        }

        [Fact]
        public void FolderDelete_StopsAtAFileItCannotMark()
        {
            int userId = Convert.ToInt32(AddUser("u", 3).ui_id);
            int otherId = Convert.ToInt32(AddUser("v", 3).ui_id);
            new FloderListDAL(t.Db).EnsureUploadFolderPath("/a/", userId, false);
            AddFile("/a/", "other.mp4", otherId);
            AddFile("/a/", "mine.mp4", userId);
            int folderId = Convert.ToInt32(new FloderListDAL(t.Db).GetModelForPath("/a/").fl_id);

            Assert.Equal(ApiStatusCode.Status_Err, new FloderListBLL(t.Db).Delete(Uploads, new FloderListRequest { Id = folderId, BearerToken = "u" }).Status);
            Assert.True(File.Exists(Path.Combine(Uploads, "a", "other.mp4")));
        }

        [Fact]
        public void WebsiteLink_FirstLettersFollowItsName()
        {
            int userId = Convert.ToInt32(AddUser("u", 3).ui_id);
            var links = new WebsiteLinksBLL(t.Db);
            var added = links.Insert(new WebsiteLinksRequest { category_id = 5, name = "百度 Map", url = "https://a.example/", descr = "" }, userId);
            int linkId = Convert.ToInt32(added.obj.wl_id);
            string Letters() => t.Db.QueryRecords(sql: "SELECT wl_first_letters FROM WebsiteLinks WHERE wl_id=@id", new Dictionary<string, object> { ["id"] = linkId }).Rows[0][0].ToString()!;
            Assert.Equal("BDMAP", Letters());

            Assert.Equal(ApiStatusCode.Status_Success, links.Change(new WebsiteLinksRequest { Id = linkId, category_id = 5, name = "谷歌", url = "https://g.example/" }, userId).Status);
            Assert.Equal("GG", Letters());
        }

        [Fact]
        public void DeletingACategoryOrAJob_HidesOnlyTheirLinks()
        {
            int userId = Convert.ToInt32(AddUser("u", 3).ui_id);
            var job = new JobsBLL(t.Db).Insert(new JobsRequest { name = "Dev" }, userId).obj;
            var categories = new WebsiteCategoriesBLL(t.Db);
            int tools = Convert.ToInt32(categories.Insert(new WebsiteCategoriesRequest { job_id = job.j_id.ToString(), title = "Tools" }, userId).obj.wc_id);
            int docs = Convert.ToInt32(categories.Insert(new WebsiteCategoriesRequest { job_id = job.j_id.ToString(), title = "Docs" }, userId).obj.wc_id);
            var links = new WebsiteLinksBLL(t.Db);
            // The first link's id equals the first category's id, so a delete by the wrong key shows.
            links.Insert(new WebsiteLinksRequest { category_id = docs, name = "Manual", url = "https://m.example/", descr = "" }, userId);
            links.Insert(new WebsiteLinksRequest { category_id = tools, name = "Editor", url = "https://e.example/", descr = "" }, userId);

            Assert.Equal(ApiStatusCode.Status_Success, categories.Del(new WebsiteCategoriesRequest { Id = tools }, userId).Status);
            Assert.Equal(new[] { "Manual" }, links.GetList(userId).Select(l => l.wl_name));

            int otherId = Convert.ToInt32(AddUser("v", 3).ui_id);
            Assert.Equal(ApiStatusCode.Status_Err, new JobsBLL(t.Db).Del(new JobsRequest { Id = job.j_id }, otherId).Status);
            Assert.Equal(ApiStatusCode.Status_Success, new JobsBLL(t.Db).Del(new JobsRequest { Id = job.j_id }, userId).Status);
            Assert.Empty(links.GetList(userId));
        }

        [Fact]
        public void Script_WithoutVoiceBindings_IsDeleted()
        {
            new ScriptsDAL(t.Db).Insert(new ScriptsModel { s_name = "备份", s_script = "[]" });
            int id = Convert.ToInt32(new ScriptsDAL(t.Db).GetList().Single().s_id);
            Assert.Equal(ApiStatusCode.Status_Success, new ScriptsBLL(t.Db).Del(id).Status);
            Assert.Empty(new ScriptsDAL(t.Db).GetList());
        }
    }
}
