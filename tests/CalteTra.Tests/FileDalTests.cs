using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CalteTra.Tests
{
    public class FileDalTests : IDisposable
    {
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "fdal_" + Guid.NewGuid().ToString("N") + ".db");
        private readonly DataHelper20251029 _db;
        private readonly FileDAL _files;
        private readonly FloderListDAL _folders;

        public FileDalTests()
        {
            _db = new DataHelper20251029(_dbPath);
            new DatabaseSchemaDAL(_db).ExecuteCreationStatements(ObsaRix.Data.SystemData.GetCreateTableSql());
            _files = new FileDAL(_db);
            _folders = new FloderListDAL(_db);
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            File.Delete(_dbPath);
        }

        private int AddFile(string route, string name, int userId, string permissionIds)
        {
            return _files.InsertAndGetId(new FileModel { f_user_id = userId, f_files_name = name, f_files_rel_name = name, f_file_extensions = ".mp4", f_files_size = 2048, f_type = "视频", f_route = route, f_permission_ids = permissionIds, f_files_img = "" });
        }

        [Fact]
        public void Folders_Files_Permission_Rename_Show()
        {
            Assert.Equal(1, _folders.Insert(new FloderListModel { fl_path = "/a/", fl_name = "a", fl_preId = "0", fl_userId = 2 }));
            Assert.Equal(",{1},", _folders.EnsureUploadFolderPath("/a/b/", 2, false));
            Assert.Equal(2, _folders.SetFolderPermission("/a/", new List<int> { 1, 3 }));
            // A new folder takes its parent's permissions, and so does the uploaded file.
            string ids = _folders.EnsureUploadFolderPath("/a/b/c/", 2, false);
            Assert.Equal(",{1},{3},", ids);
            var c = _folders.GetModelForPath("/a/b/c/");
            Assert.Equal(_folders.GetModelForPath("/a/b/").fl_id, c.fl_preId);
            Assert.Equal("[1,3]", c.fl_permission_ids);

            int id = AddFile("/a/b/", "x.mp4", 2, ids);
            Assert.True(id > 0);
            Assert.Equal(1, _files.Rename(id, "y.mp4"));
            var file = _files.GetModelByName("y.mp4", "/a/b/");
            Assert.Equal("[1,3]", file.f_permission_ids);
            Assert.Equal("2.00 KB", file.f_files_size_str);
            Assert.Equal(1, _files.SetFilePermission(id, new List<int> { 1 }));

            // A user with permission 3 who does not own the file no longer sees it; permission 1 does.
            var user = new UserInfoModel { ui_id = "5", ui_permission_id = 3 };
            var page = new PageInfo { PageIndex = 1, PageSize = 20, mUserInfoModel = user };
            Assert.Empty(_files.GetList(page, "", "/a/b/", "", false));
            Assert.Single(_files.GetListForPlay(1, "/a/b/", "视频", new FilesManageReqeust()));
            Assert.Equal(1, _files.SetPermissionWithRoute("/a/", new List<int> { 1, 3 }));
            Assert.Single(_files.GetList(page, "", "/a/b/", "", false));
            Assert.Equal(1, _files.SetShowOrHide(id, "off"));
            Assert.Empty(_files.GetList(page, "", "/a/b/", "", false));
            Assert.Single(_files.GetList(page, "", "/a/b/", "", true));

            // Only direct children are listed.
            Assert.Equal(new[] { "b" }, _folders.GetSubFolderList("/a/", "", 5, 3, false, true).Select(f => f.fl_name));
            Assert.Equal(3, _folders.GetSubFolderList("/a/").Count);
        }

        [Fact]
        public void Recycle_Restore_Delete()
        {
            _folders.EnsureUploadFolderPath("/a/b/", 2, false);
            int id = AddFile("/a/b/", "x.mp4", 2, ",{1},");
            AddFile("/ab/", "other.mp4", 2, ",{1},");
            var file = _files.GetModel(id, false);
            var folders = _folders.GetSubFolderList("/a/");
            string time = "2026-01-02 03:04:05";
            file.f_md5_name = "z_1.mp4";

            using (var connection = new SqliteConnection(_db._connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    // "/ab/" is not below "/a/".
                    Assert.Equal(1, _files.CountActiveRecycleFiles("/a/", connection, transaction, 30));
                    Assert.Equal(2, _folders.CountActiveRecycleFolders("/a", connection, transaction, 30));
                    Assert.Equal(0, _files.MarkRecycled(file, 9, 2, time, connection, transaction, 30));
                    Assert.Equal(1, _files.MarkRecycled(file, 2, 2, time, connection, transaction, 30));
                    Assert.Equal(1, _folders.MarkRecycled(folders[0], 9, 1, connection, transaction, 30));
                    Assert.Equal(1, _folders.MarkRecycled(folders[1], 2, 2, connection, transaction, 30));
                    transaction.Commit();
                }
            }

            Assert.Null(_files.GetModel(id, false));
            Assert.Contains("/a/b/z_1.mp4", _files.GetRecycledFilePathsForScan());
            Assert.Contains("/a/b/", _folders.GetRecycledFolderPathsForScan());
            Assert.Equal("1", _folders.GetModelForPath("/a/").fl_deleted);
            Assert.Single(_files.GetListWithFolderPath("/a/", true, time, ""));
            Assert.Throws<InvalidOperationException>(() => _folders.EnsureUploadFolderPath("/a/b/", 2, false));

            Assert.Throws<InvalidOperationException>(() => _folders.RestoreSubFolder("/a/,/x/", "/a/"));
            Assert.Equal(2, _folders.RestoreSubFolder("/a/,/a/b/", "/a/"));
            Assert.Equal(1, _files.Restore(Convert.ToInt32(_files.GetDeletedFiles(time)[0].f_id), "x.mp4"));
            Assert.Equal("0", _files.GetModel(id, false).f_deleted);

            // Recycle again through the single-file path, then remove for good.
            Assert.Equal(0, _files.Delete(id, "x.mp4", "z_2.mp4", time, 9, 2));
            Assert.Equal(1, _files.Delete(id, "x.mp4", "z_2.mp4", time, 2, 2));
            Assert.Equal(2, _folders.DeleteSubFolder("/a/", 2, 2, false));
            Assert.Equal(1, _files.DeleteWidthRoute("/a/", true, true, time));
            Assert.Equal(2, _folders.DeleteSubFolder("/a/", 2, 2, true));
            Assert.Null(_files.GetModel(id, true));
            Assert.Null(_folders.GetModelForPath("/a/b/"));
        }

        [Fact]
        public void Move_KeepsManualEpisode_AndMapsDestPath()
        {
            _folders.EnsureUploadFolderPath("/视频/电视剧/剧/第一季/", 2, false);
            int id = AddFile("/视频/电视剧/剧/第一季/", "第3集.mp4", 2, ",{1},");
            Assert.Equal(1, _files.RefreshAllEpisodeMetadata());
            var file = _files.GetModel(id, false);
            Assert.Equal(3, file.f_episode_number);

            var moved = _files.GetListWithFolderPath("/视频/电视剧/剧/", false, "", "/备份/");
            Assert.Equal("/备份/剧/第一季/第3集.mp4", moved.Single().DestPath);

            var metadata = EpisodeNumberParser.Parse("/视频/电视剧/剧/", "第5集.mp4", "视频");
            Assert.Equal(0, _files.UpdateMoveLocation(file, "/视频/电视剧/剧/", "第5集.mp4", "第5集.mp4", 9, 2, metadata));
            Assert.Equal(1, _files.UpdateMoveLocation(file, "/视频/电视剧/剧/", "第5集.mp4", "第5集.mp4", 9, 1, metadata));
            Assert.Equal(5, _files.GetModel(id, false).f_episode_number);
            // The row must still be where it was read, so a second save of the same move fails.
            Assert.Equal(0, _files.UpdateMoveLocation(file, "/x/", "a.mp4", "a.mp4", 2, 2, metadata));

            // Numbers set by hand are never overwritten automatically.
            _db.UpdateRecords(new Dictionary<string, object> { ["id"] = id }, "UPDATE File SET f_episode_source='manual' WHERE f_id=@id");
            Assert.Equal(0, _files.UpdateEpisodeMetadata(id, 1, 7, "auto"));
            Assert.Equal(5, _files.GetModel(id, false).f_episode_number);
        }
    }
}
