using System;
using System.IO;
using System.Linq;
using CalteTra.DAL;
using CalteTra.Model;
using Microsoft.Data.Sqlite;
using ObsaRix.Data;
using Xunit;

namespace CalteTra.Tests
{
    public class DalTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "caltetra-dal-" + Guid.NewGuid().ToString("N"));
        private readonly string dbPath;
        private readonly DataHelper20251029 db;

        public DalTests()
        {
            Directory.CreateDirectory(dir);
            dbPath = Path.Combine(dir, "data.db");
            db = new DataHelper20251029(dbPath);
            new DatabaseSchemaDAL(db).ExecuteCreationStatements(SystemData.GetCreateTableSql());
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Schema_RunsOnEncryptedFile_ThatNeedsThePassword()
        {
            new DatabaseSchemaDAL(db).ExecuteCreationStatements(SystemData.GetBrowserBookmarkRuleSql());
            Assert.True(db.QueryRecords(sql: "SELECT * FROM WebsiteDomainCategoryRule").Rows.Count > 0);
            Assert.True(db.ColumnExists("Journal", "j_view_times"));

            SqliteConnection.ClearAllPools();
            byte[] head = File.ReadAllBytes(dbPath).Take(16).ToArray();
            Assert.NotEqual("SQLite format 3\0", System.Text.Encoding.ASCII.GetString(head));
            using var plain = new SqliteConnection("Data Source=" + dbPath);
            Assert.Throws<SqliteException>(() =>
            {
                plain.Open();
                using var cmd = plain.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM sqlite_master";
                cmd.ExecuteScalar();
            });
        }

        [Fact]
        public void JobsDAL_InsertReadUpdateDelete()
        {
            var dal = new JobsDAL(db);
            Assert.Equal(1, dal.Insert(new JobsModel { j_user_id = 1, j_name = "Dev", j_index = dal.GetMaxIndex(1) + 1 }));
            JobsModel job = dal.GetModel("Dev", 1);
            Assert.Equal(1, job.j_index);
            Assert.Equal(1, dal.GetMaxIndex(1));
            Assert.Null(dal.GetModel("Dev", 2));

            Assert.Equal(0, dal.Change(2, "Other", job.j_id));
            Assert.Equal(1, dal.Change(1, "Ops", job.j_id));
            Assert.Equal(1, dal.UpdateSort(1, job.j_id, 7));
            JobsModel listed = Assert.Single(dal.GetList(1));
            Assert.Equal(("Ops", 7), (listed.j_name, listed.j_index));

            Assert.Equal(1, dal.Del(job.j_id));
            Assert.Null(dal.GetModel(job.j_id));
        }

        [Fact]
        public void JournalTypeDAL_InsertReadUpdateDelete()
        {
            var dal = new JournalTypeDAL(db);
            Assert.Equal(1, dal.Insert(new JournalTypeModel { jt_name = "Work", jt_user_id = "3" }));
            JournalTypeModel type = Assert.Single(dal.GetList(3));
            Assert.Equal("0", type.jt_journal_count);
            int id = Convert.ToInt32(type.jt_id);
            new JournalDAL(db).Insert(new JournalModel { j_tt = "t", j_ct = "c", j_jt_id = type.jt_id, j_user_id = 3, j_addtime = "2025-01-02 03:04:05" });
            Assert.Equal("1", dal.GetList(3)[0].jt_journal_count);
            Assert.Null(dal.GetModel(id, 4));

            Assert.Equal(1, dal.Change(new JournalTypeModel { jt_id = type.jt_id, jt_name = "Home" }));
            Assert.Equal("Home", dal.GetModel(id, 3).jt_name);
            Assert.Equal(1, dal.Del(id));
            Assert.Empty(dal.GetList(3));
        }

        [Fact]
        public void JournalDAL_InsertReadUpdateDelete()
        {
            var dal = new JournalDAL(db);
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int id = dal.Insert(new JournalModel { j_tt = "Title", j_ct = "<p>body</p>", j_imgs = "a.png", j_jt_id = "5", j_user_id = 2, j_addtime = now });
            Assert.True(id > 0);
            dal.Insert(new JournalModel { j_tt = "Old", j_ct = "x", j_jt_id = "6", j_user_id = 2, j_addtime = "2001-01-01 00:00:00" });

            JournalModel m = dal.GetModel(id);
            Assert.Equal(("Title", "<p>body</p>", "0", 2), (m.j_tt, m.j_ct, m.j_view_times, m.j_user_id));
            var pi = new PageInfo { mUserInfoModel = new UserInfoModel { ui_id = "2" }, PageIndex = 1, PageSize = 10, TypeId = 5, Kw = "body", OrderByCode = 1 };
            JournalModel listed = Assert.Single(dal.GetList(pi));
            Assert.Null(listed.j_ct);
            pi.TypeId = 0; pi.Kw = ""; pi.StartDate = "2000-12-31"; pi.EndDate = "2001-01-01";
            Assert.Equal("Old", Assert.Single(dal.GetList(pi)).j_tt);
            JournalSumModel sum = dal.GetSumInfo(2);
            Assert.Equal(("2", "1", "1"), (sum.all_num, sum.month_num, sum.day_num));

            Assert.Equal(1, dal.UpdateViewTimes(id));
            m.j_tt = "New";
            Assert.Equal(1, dal.Change(m));
            Assert.Equal(("New", "1"), (dal.GetModel(id).j_tt, dal.GetModel(id).j_view_times));

            Assert.Equal(1, dal.DelForType(5));
            Assert.Null(dal.GetModel(id));
            Assert.Single(dal.GetList(6));
        }
    }
}
