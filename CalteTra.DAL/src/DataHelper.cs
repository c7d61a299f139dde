/*
 * Wraps SQLite access through Microsoft.Data.Sqlite in helpers keyed by table name and
 * dictionaries, covering backup, schema changes, inserts, updates, deletes and queries. Except for
 * BackupDatabase, each method opens a fresh connection from the stored connection string, runs its
 * command and disposes the connection before returning, so no connection or transaction carries
 * over between calls. Table names, column names, WHERE text and ORDER BY fields are spliced into
 * the SQL text as given. Values are bound as parameters named by dictionary keys with "@"
 * prepended. Schema and delete helpers build a statement and pass it to ExecuteNonQuery, while
 * query helpers load the whole result set into a DataTable.
 */
using System.Data;
using System.Data.SqlTypes;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using CalteTra.Model;
using static System.Collections.Specialized.BitVector32;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace CalteTra.DAL
{
    /// <summary>
    /// Holds no open connection, only the connection string, so an instance can be reused across
    /// calls, and every call pays the cost of opening a connection.
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// Built once in the constructor and read by every method except BackupDatabase, which
        /// builds its own connection strings from the paths it receives.
        /// </summary>
        private readonly string _connectionString;
     
        public DataHelper(string databasePath)
        {
            
            // Cache=Shared puts connections opened in this process on SQLite's shared cache, so
            // the short-lived connections each method opens share one cache for the same file.
            _connectionString = $"Data Source={databasePath};Cache=Shared;";
           
        }

        /// <summary>
        /// 备份数据库
        /// </summary>
        /// <param name="sourceDbPath">源数据库文件路径</param>
        /// <param name="backupDbPath">备份数据库文件路径</param>
        /// <returns></returns>
        public bool BackupDatabase(string sourceDbPath, string backupDbPath)
        {
            // These checks run before the try block, so a missing source file or a failure to
            // create the directory surfaces as an exception, while failures inside the try only
            // return false.
            if (!File.Exists(sourceDbPath))
            {
                throw new FileNotFoundException("源数据库不存在", sourceDbPath);
            }

            // 确保目标目录存在
            var directory = Path.GetDirectoryName(backupDbPath);
            // GetDirectoryName gives the folder part of the backup path, for example "backups" for
            // "backups/a.db", and the folder is created before SQLite tries to create the file
            // inside it.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Both connections use the default open mode, which creates the backup file if it does
            // not exist yet.
            try
            {
                // 使用SQLite原生备份API
                using (var sourceConn = new SqliteConnection($"Data Source={sourceDbPath}"))
                using (var backupConn = new SqliteConnection($"Data Source={backupDbPath}"))
                {
                    sourceConn.Open();
                    // Both connections must be open before the backup call, which copies every
                    // page of the source database into the backup connection's database and
                    // replaces what was there.
                    backupConn.Open();

                    // 使用SQLite的原生备份机制
                    sourceConn.BackupDatabase(backupConn);

                    return true;

                }
            }
            catch (Exception ex)
            {
                // Any error during open or copy is written to the console and reported only
                // through the false return value, so callers cannot see the exception itself.
                Console.WriteLine($"备份失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 建表
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnsDefinition"></param>
        public void CreateTable(string tableName, string columnsDefinition)
        {
            // IF NOT EXISTS makes repeated calls harmless: an existing table is left as is even if
            // columnsDefinition differs from its current columns.
            string sql = $"CREATE TABLE IF NOT EXISTS {tableName} ({columnsDefinition});";
            ExecuteNonQuery(sql);
        }

     
        /// <summary>
        /// 新增记录
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public int InsertRecord(string tableName, Dictionary<string, object> values)
        {
            int RETNUM = 0;
            // Each key is used twice, once as a column name here and once as a parameter name, so
            // keys must be valid SQLite identifiers. For {Name:"A", Age:3} the query becomes
            // "INSERT INTO t (Name, Age) VALUES (@Name, @Age);".
            string columns = string.Join(", ", values.Keys);

         
           

            // Join keeps the dictionary's enumeration order, and the same order is used for
            // binding below, so each placeholder sits under its column. An empty dictionary gives
            // empty column and value lists, which SQLite rejects with an exception.
            string valuesPlaceholder = string.Join(", ", values.Keys.Select(key => "@" + key));

            string query = $"INSERT INTO {tableName} ({columns}) VALUES ({valuesPlaceholder});";

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(query, connection))
                {
                    
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }
                    // Returns the affected row count, 1 for a successful single-row insert.
                    RETNUM= command.ExecuteNonQuery();
                }
            }
            return RETNUM;
        }


        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public DataTable QueryRecordsWithPagination(string tableName,string OrderByFld, int pageNumber, int pageSize, string whereClause = "",int orderBy=0, Dictionary<string, object> paras = null)
        {
            // pageNumber is 1-based: page 3 with pageSize 20 gives offset 40, returning rows 41 to
            // 60 of the ordered result. A pageNumber of 0 or less yields a negative offset, which
            // SQLite treats as 0.
            int offset = (pageNumber - 1) * pageSize;
            string sql = $"SELECT * FROM {tableName}";

            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += $" WHERE {whereClause}";
            }


            // Any orderBy value other than 0 sorts descending. OrderByFld is placed into the SQL
            // unchanged, so it may name an expression or several comma-separated columns.
            if (orderBy == 0)
            {
                sql += $" order by {OrderByFld}  asc";
            }
            else
            {
                sql += $" order by {OrderByFld}  desc";
            }
            // LIMIT and OFFSET are appended after ORDER BY, so paging follows the chosen sort. A
            // pageSize of 0 returns no rows, and a negative pageSize removes the upper bound.
            sql += $" LIMIT {pageSize} OFFSET {offset};";

            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // REGEXP is registered on this connection only, because each call opens a new one.
                // It lets whereClause use "column REGEXP @p", which SQLite turns into REGEXP(@p,
                // column), so the pattern arrives first and the column value second.
                connection.CreateFunction<string, string, bool>("REGEXP",
              (pattern, input) =>
              {
                  // A NULL or empty column value never matches. An invalid or NULL pattern throws
                  // inside Regex.IsMatch, and the catch turns that into a non-match instead of
                  // failing the whole query.
                  if (string.IsNullOrEmpty(input))
                      return false;

                  try
                  {
                      return Regex.IsMatch(input, pattern);
                  }
                  catch
                  {
                      return false;
                  }
              },
                isDeterministic: false);




                using (var command = new SqliteCommand(sql, connection))
                {
                    // paras is optional. Its keys must match the @-names used in whereClause,
                    // without the "@" that is added here.
                    if (paras != null)
                    {

                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        dataTable.Load(reader);
                    }
                }
            }

            return dataTable;
        }



        /// <summary>
        /// 条件查询
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public DataTable QueryTop1Record(string tableName, string whereClause = "", Dictionary<string, object> paras = null)
        {
            // No ORDER BY is added, so when several rows match, the query does not fix which one
            // LIMIT 1 returns. An empty table or no match yields a DataTable with columns and zero
            // rows.
            string sql = $"SELECT   * FROM {tableName}";

            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += $" WHERE {whereClause}";
            }
            sql += $" LIMIT 1";

            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {

                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        dataTable.Load(reader);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public DataTable QueryRecords(string tableName, string whereClause = "", Dictionary<string, object> paras = null)
        {
            // Same as QueryTop1Record but without LIMIT, so every matching row is loaded into
            // memory; an empty whereClause returns the whole table.
            string sql = $"SELECT   * FROM {tableName}";

            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += $" WHERE {whereClause}";
            }

            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {

                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        dataTable.Load(reader);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Runs caller-written SQL as is. Unlike the paged query, it does not register REGEXP, so
        /// SQL using REGEXP fails on this path.
        /// </summary>
        public DataTable QueryRecords(string sql, Dictionary<string, object> paras = null)
        {
            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {

                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        dataTable.Load(reader);
                    }
                }
            }
            return dataTable;
        }


      

        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public int DeleteRecords(string tableName, string whereClause)
        {
            // whereClause is required and is not parameterized. An empty string leaves "WHERE ;",
            // which SQLite rejects, so a delete with no condition cannot happen through this
            // method.
            string sql = $"DELETE FROM {tableName} WHERE {whereClause};";
            return ExecuteNonQuery(sql);
        }

     


        /// <summary>
        /// 更新记录-条件更新
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="values"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public int UpdateRecords(string tableName, Dictionary<string, object> values, Dictionary<string, object> wherevalues, string whereClause)
        {
            int RETNUM = 0;
            // The SET clause binds its own prefixed parameters, so a key that also appears in
            // wherevalues does not change the values written by SET.
            string setClause = string.Join(", ", values.Select(item => $"{item.Key} = @__set_{item.Key}"));
            // For values {Name:"A"} and whereClause "Id = @Id" the statement becomes "UPDATE t SET
            // Name = @__set_Name WHERE Id = @Id;". An empty whereClause updates every row in the
            // table.
            string sql = $"UPDATE {tableName} SET {setClause}";

            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += $" WHERE {whereClause};";
            }

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue("@__set_" + item.Key, item.Value);
                        // Each value is also bound under its plain key, so whereClause may refer
                        // to a SET value by @key.
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }


                    if (wherevalues != null)
                        foreach (var item in wherevalues)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    // Returns how many rows the UPDATE changed, 0 when nothing matched the
                    // condition.
                    RETNUM= command.ExecuteNonQuery();
                }
            }
            return RETNUM;
        }



        /// <summary>
        /// 更新记录-脚本SQL参数更新
        /// </summary>
        /// <param name="values"></param>
        /// <param name="updateSQL"></param>
        /// <returns></returns>
        public int UpdateRecords( Dictionary<string, object> values,  string updateSQL)
        {
            int RETNUM = 0;
            

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(updateSQL, connection))
                {
                    // Keys are bound with "@" prepended, so updateSQL must use @key placeholders
                    // for every entry. A null values dictionary throws before the statement runs.
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }



                    RETNUM = command.ExecuteNonQuery();
                }
            }
            return RETNUM;
        }

        /// <summary>
        /// 执行非查询SQL语句
        /// </summary>
        /// <param name="query"></param>
        public int ExecuteNonQuery(string query)
        {
            int RETNUM = 0;          
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(query, connection))
                {
                   
                    // Returns the count reported by SQLite for the statement. "ok" is written to
                    // the console only after a successful execution, because an exception skips
                    // it.
                    RETNUM= command.ExecuteNonQuery();
                    System.Console.WriteLine("ok");
                }
            }
            return RETNUM;
        }



        /// <summary>
        /// 添加列（列不存在时）
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <param name="columnType"></param>
        public int AddColumn(string tableName, string columnName,string columnType,string default_val)
        {
            int RETNUM = 0;
            bool COLUMN_EXIT_FALG= false;
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                using var command = new SqliteCommand($"PRAGMA table_info('{tableName?.Replace("'", "''")}')", connection);
                using var reader = command.ExecuteReader();

               

                while (reader.Read())
                {
                    var 字段名 = reader["name"].ToString();
                    var 类型 = reader["type"].ToString();
                    var 默认值 = reader["dflt_value"];

                   
                    
                    string 默认值字符串 = 默认值 is DBNull ? null : 默认值.ToString();


                    // The comparison is ordinal and case-sensitive, so a column whose name differs
                    // from columnName only in case is not treated as existing.
                    if (字段名 == columnName)
                    {
                        COLUMN_EXIT_FALG = true;

                        break;
                    }


                    // Prints the default value of each column read before a match; a null default
                    // prints an empty line.
                    Console.WriteLine(默认值字符串);
                }

            }

            // Returns 0 without altering the table when the column already exists.
            if (COLUMN_EXIT_FALG == false)
            {
                // default_val is inserted as raw SQL, so text defaults must carry their own
                // quotes. For ("t","Age","INTEGER","0") this builds "ALTER TABLE  t ADD COLUMN Age
                // INTEGER NOT NULL DEFAULT 0".
                string sql = "ALTER TABLE  " + tableName + " ADD COLUMN " + columnName +" "+columnType;
                // SQLite allows adding a NOT NULL column only with a non-null default, so NOT NULL
                // is paired with DEFAULT here. A null default_val is not equal to "", so it also
                // enters this branch, leaving nothing after DEFAULT.
                if (default_val != "")
                    sql=sql+" NOT NULL DEFAULT " + default_val;
                RETNUM = ExecuteNonQuery(sql);
            }


            return RETNUM;
        }



        public void DeleteTable(string tableName)
        {
                // IF EXISTS means dropping a table that is not there completes without error.
                string sql = "DROP TABLE IF EXISTS " + tableName +";";
                ExecuteNonQuery(sql);
           
        }


        /// <summary>
        /// 实现正则匹配
        /// </summary>
        [SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class RegexpFunction : SQLiteFunction
        {
            /// <summary>
            /// Takes the pattern as the first argument and the tested text as the second, matching
            /// how SQLite passes operands for "x REGEXP y". This class is built on
            /// System.Data.SQLite's SQLiteFunction rather than on the Microsoft.Data.Sqlite
            /// connections the other methods open. Unlike the lambda registered in the paged query,
            /// it lets an invalid pattern throw.
            /// </summary>
            public override object Invoke(object[] args)
            {
                var pattern = args[0].ToString();
                var input = args[1].ToString();
                return Regex.IsMatch(input, pattern);
            }
        }

        /// <summary>
        /// Two named states with explicit values, 0 for Internal and 1 for External.
        /// </summary>
        private enum SqlConnectionOwnership
        {
            Internal = 0,
            External = 1,
        }
    }
}
