using System;
using System.IO;
using CalteTra.DAL;
using Microsoft.Data.Sqlite;
using ObsaRix.Data;

namespace CalteTra.Tests
{
    /// <summary>
    /// A temporary folder holding a schema-built database (ObsaRix.Data.SystemData through DatabaseSchemaDAL); removed on Dispose.
    /// </summary>
    public sealed class TestDb : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "caltetra-" + Guid.NewGuid().ToString("N"));
        public readonly DataHelper20251029 Db;

        public TestDb()
        {
            Directory.CreateDirectory(Dir);
            Db = new DataHelper20251029(Path.Combine(Dir, "data.db"));
            new DatabaseSchemaDAL(Db).ExecuteCreationStatements(SystemData.GetCreateTableSql());
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(Dir, true);
        }
    }
}
