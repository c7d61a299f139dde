/*
 * Runs a batch of schema or index statements on a fresh connection built from the shared helper's
 * connection string, all inside one transaction, so the statements are committed together or, when
 * one throws, not at all.
 */
using Microsoft.Data.Sqlite;

using System.Collections.Generic;

namespace CalteTra.DAL
{
    /// <summary>
    /// 数据库结构修改
    /// </summary>
    public sealed class DatabaseSchemaDAL
    {
        private readonly DataHelper20251029 _db;

        /// <summary>
        /// 以现有数据库连接配置创建
        /// </summary>
        public DatabaseSchemaDAL(DataHelper20251029 db)
        {
            _db = db;
        }

        /// <summary>
        /// 在一个事务中执行多个结构或索引语句
        /// </summary>
        public void ExecuteCreationStatements(IEnumerable<string> statements)
        {
            using var connection = new SqliteConnection(_db._connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            foreach (var statement in statements)
            {
                command.CommandText = statement;
                command.ExecuteNonQuery();
            }
            // Reached only when every statement succeeded; after an exception the transaction is
            // never committed and disposing it rolls back the earlier statements.
            transaction.Commit();
        }
    }
}
