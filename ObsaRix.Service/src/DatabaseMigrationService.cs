using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    /// <summary>
    /// 旧版数据迁移：网站目录下的旧数据库（MyHome.db）存在而迁移完成标记不存在时，把旧库中与新库
    /// 同名的表逐表复制到新库（只复制两边都有的列，主键相同的行保留新库的），完成后写下标记文件，
    /// 以后启动不再迁移。数据库结构随后由桌面端按当前建表语句补齐。
    /// </summary>
    public static class DatabaseMigrationService
    {
        private const string OldDatabaseFileName = "MyHome.db";
        private const string CompletedMarkerFileName = "MyHomeBackupCompelete.txt";
        // 旧版 DataHelper 打开 MyHome.db 时不带密码
        private const string OldDatabaseKey = "";

        public static string OldDatabasePath(string webSitePath) => Path.Combine(webSitePath, OldDatabaseFileName);

        public static string CompletedMarkerPath(string webSitePath) => Path.Combine(webSitePath, CompletedMarkerFileName);

        /// <summary>
        /// 迁移旧数据（需要时），progress 收到 0–100 的进度与说明。返回数据此后所处的版本：迁移只搬数据、
        /// 不改版本，所以总是传入的 version。
        /// </summary>
        public static Task<double> MigrateDataAsync(DataHelper20251029 dataHelper, double version, Action<double, string> progress)
        {
            return Task.Run(() =>
            {
                using var connection = new SqliteConnection(dataHelper._connectionString);
                string webSitePath = Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(dataHelper._connectionString).DataSource));
                string oldDbPath = OldDatabasePath(webSitePath);
                string markerPath = CompletedMarkerPath(webSitePath);
                if (!File.Exists(oldDbPath) || File.Exists(markerPath))
                {
                    progress?.Invoke(100, "数据已是最新");
                    return version;
                }

                LogUtils.LogInfo("迁移旧数据库：" + oldDbPath + "，数据版本：" + version, LogType.UpdateInfo);
                connection.Open();
                using (var attach = connection.CreateCommand())
                {
                    // 不写 KEY 时 SQLite3 Multiple Ciphers 会用新库的密钥去读旧库
                    attach.CommandText = "ATTACH DATABASE @path AS old KEY @key";
                    attach.Parameters.AddWithValue("@path", oldDbPath);
                    attach.Parameters.AddWithValue("@key", OldDatabaseKey);
                    attach.ExecuteNonQuery();
                }
                try
                {
                    List<string> tables = ReadNames(connection, "SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'")
                        .Intersect(ReadNames(connection, "SELECT name FROM old.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"), StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    for (int i = 0; i < tables.Count; i++)
                    {
                        string table = tables[i];
                        progress?.Invoke(i * 100.0 / tables.Count, "正在迁移数据：" + table);
                        // 表名、列名来自两个库自己的结构表，不是外部输入
                        List<string> columns = ReadNames(connection, $"SELECT name FROM pragma_table_info('{table}', 'main')")
                            .Intersect(ReadNames(connection, $"SELECT name FROM pragma_table_info('{table}', 'old')"), StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        if (columns.Count == 0)
                        {
                            continue;
                        }
                        string columnList = string.Join(", ", columns.Select(column => "\"" + column + "\""));
                        using var copy = connection.CreateCommand();
                        copy.CommandText = $"INSERT OR IGNORE INTO main.\"{table}\" ({columnList}) SELECT {columnList} FROM old.\"{table}\"";
                        int rows = copy.ExecuteNonQuery();
                        LogUtils.LogInfo($"迁移表 {table}：{rows} 行", LogType.UpdateInfo);
                    }
                }
                finally
                {
                    using var detach = connection.CreateCommand();
                    detach.CommandText = "DETACH DATABASE old";
                    detach.ExecuteNonQuery();
                }
                File.WriteAllText(markerPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                progress?.Invoke(100, "数据迁移完成");
                return version;
            });
        }

        private static List<string> ReadNames(SqliteConnection connection, string sql)
        {
            var names = new List<string>();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
            return names;
        }
    }
}
