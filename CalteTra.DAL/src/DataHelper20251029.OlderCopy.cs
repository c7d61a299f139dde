/*
 * Wraps one SQLite database file in helpers that build SQL from strings. The constructor fixes one
 * connection string. Each instance method except ExecuteReader opens its own short-lived
 * connection from it, runs one statement and disposes it, so calls share no connection or
 * transaction. Table names, column names and WHERE text are spliced into the SQL as given, while
 * values travel as named parameters named "@" plus the dictionary key. Most query, insert, update
 * and delete methods first register a case-insensitive REGEXP function on their connection, but
 * ExecuteNonQuery and the methods built on it do not. ExecuteReader hands its open connection to
 * the reader it returns.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using CalteTra.Model;
using System.Data.Common;
using System.Reflection.PortableExecutable;

namespace CalteTra.DAL
{
    public class DataHelper20251029
    {
        /// <summary>
        /// Built once in the constructor and reused by every instance method, so all of them reach
        /// the same file with the same mode, timeout and password.
        /// </summary>
        public readonly string _connectionString;
        /// <summary>
        /// Static so that the static BackupDatabase can open both of its connections with the same
        /// password the instance connection string uses.
        /// </summary>
        private static string password { get; } = "CHANGE_ME_DB_PASSWORD";
        public DataHelper20251029(string databasePath)        
        {
            // ReadWriteCreate creates the file on first open if it is missing. DefaultTimeout is
            // the command timeout in seconds for commands created on these connections.
            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                DefaultTimeout = 60,
                Password= password
            };
            _connectionString = connectionStringBuilder.ToString();
            
        }
        /// <summary>
        /// Switches the database to write-ahead logging. SQLite stores this journal mode in the
        /// file itself, so one call also affects later connections, not just this one.
        /// </summary>
        public void OpenWAL()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL;"; // 启用 WAL 模式
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Copies the whole source database into backupDbPath with SQLite's online backup and
        /// reports the outcome as a string: empty on success, otherwise the exception message.
        /// Errors while opening or copying are caught. The directory step runs before the try
        /// block, so errors creating the folder reach the caller instead.
        /// </summary>
        public static string BackupDatabase(string sourceDbPath, string backupDbPath)
        {
            string res = "";

            // The target folder is created first because opening the backup connection creates the
            // backup file, and that file needs its directory to exist.
            var backupDirpath = Path.GetDirectoryName(backupDbPath);
            if (!Directory.Exists(backupDirpath))
            {                
                Directory.CreateDirectory(backupDirpath);
            }                

            // 创建源数据库和备份数据库的连接
            var sourceConnectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = sourceDbPath,
                Password = password
            };
            var backupConnectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = backupDbPath,
                Password = password
            };

            try
            {
                using (var sourceConnection = new SqliteConnection(sourceConnectionStringBuilder.ToString()))
                using (var backupConnection = new SqliteConnection(backupConnectionStringBuilder.ToString()))
                {
                    // 打开源数据库和备份数据库的连接
                    sourceConnection.Open();
                    // Both connections must be open before BackupDatabase runs. The backup
                    // replaces the target's contents with the source's pages.
                    backupConnection.Open();

                    // 使用 BackupDatabase 方法进行备份
                    sourceConnection.BackupDatabase(backupConnection);
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Builds CREATE TABLE IF NOT EXISTS from raw text, so an existing table of that name is
        /// left unchanged even if columnsDefinition differs. For example, ("t", "id INTEGER PRIMARY
        /// KEY, name TEXT") gives CREATE TABLE IF NOT EXISTS t (id INTEGER PRIMARY KEY, name TEXT);
        /// </summary>
        public void CreateTable(string tableName, string columnsDefinition)
        {
            
            var sql = $"CREATE TABLE IF NOT EXISTS {tableName} ({columnsDefinition});";
            ExecuteNonQuery(sql);
        }
        public int InsertRecord(string tableName, Dictionary<string, object> values)
        {
            int res = 0;    
            var columns = string.Join(", ", values.Keys);
            var parameters = string.Join(", ", values.Keys.Select(key => "@" + key));

            var query = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters});";

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                // Case-insensitive regex match used when SQL contains X REGEXP Y. SQLite passes Y
                // as the pattern and X as the input, and a NULL input yields false without
                // reaching Regex.IsMatch.
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(query, connection))
                {
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }
                    res = command.ExecuteNonQuery(); // 返回影响的行数 
                    return res;     
                }
            }   

        }

        /// <summary>
        /// Returns one page of rows as a DataTable. pageNumber is 1-based: offset = (pageNumber -
        /// 1) * pageSize, so page 3 of size 20 skips 40 rows and reads rows 41 to 60. An orderBy of
        /// 0 sorts ascending and any other value sorts descending. whereClause may refer to
        /// @-parameters whose values come from paras.
        /// </summary>
        public DataTable QueryRecordsWithPagination(
        string tableName,
        string OrderByFld,
        bool OrderByFldIsName,
        int pageNumber,
        int pageSize,
        string whereClause = "", int orderBy = 0, Dictionary<string, object> paras = null)
        {
            // 计算偏移量
            int offset = (pageNumber - 1) * pageSize;

            // 构建基础 SQL 查询
            var query = $"SELECT * FROM {tableName}";

            // 添加 WHERE 条件（如果提供）
            if (!string.IsNullOrEmpty(whereClause))
            {
                query += $" WHERE {whereClause}";
            }

            if (orderBy == 0)
            {
                // Name ordering sorts first by the number before the first space, then by the full
                // text. Appending ' ' makes INSTR find a space even when the value has none, so
                // '42' gives SUBSTR(...,1,2) = '42', which casts to 42, and '12 b' gives 12. As a
                // result '3 x' comes before '12 y' ascending, where a plain text comparison would
                // put '12 y' first. Text with no leading digits casts to 0.
                if (OrderByFldIsName)
                {
                    query += $" ORDER BY CAST(SUBSTR({OrderByFld}, 1, INSTR({OrderByFld} || ' ', ' ') - 1) AS INTEGER) ASC, {OrderByFld} ASC";
                }
                else
                {
                    query += " order by " + OrderByFld + "  asc";
                }
            }
            else
            {
                if (OrderByFldIsName)
                {
                    query += $" ORDER BY CAST(SUBSTR({OrderByFld}, 1, INSTR({OrderByFld} || ' ', ' ') - 1) AS INTEGER) DESC, {OrderByFld} DESC";

                }
                else
                {
                    query += " order by " + OrderByFld + "  desc";
                }
            }
            // 添加分页参数
            query += $" LIMIT {pageSize} OFFSET {offset};";

            // 创建结果表
            var resultTable = new DataTable();

            // 执行查询
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(query, connection))
                {
                    //添加参数
                    if (paras != null)
                    {
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        // Load reads every row while the connection is still open, so the returned
                        // table stays usable after the connection is disposed.
                        resultTable.Load(reader);
                    }
                }
            }

            return resultTable;
        }
        /// <summary>
        /// Returns at most one row matching whereClause. With no ORDER BY, which row comes back
        /// when several match is not fixed. When nothing matches the table has no rows, and callers
        /// check Rows.Count.
        /// </summary>
        public DataTable QueryTop1Record(
        string tableName, string whereClause = "", Dictionary<string, object> paras = null)
        {
            // 构建基础 SQL 查询
            var query = $"SELECT   * FROM {tableName}";

            // 添加 WHERE 条件（如果提供）
            if (!string.IsNullOrEmpty(whereClause))
            {
                query += $" WHERE {whereClause}";
            }

            query += $" LIMIT 1";

            // 创建结果表
            var resultTable = new DataTable();

            // 执行查询
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(query, connection))
                {
                    if (paras != null)
                    {
                        //添加参数
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        resultTable.Load(reader);
                    }
                }
            }

            return resultTable;
        }
        /// <summary>
        /// Returns every matching row with no paging or ordering. An empty whereClause returns the
        /// whole table.
        /// </summary>
        public DataTable QueryRecords(
        string tableName,
        string whereClause = "", Dictionary<string, object> paras = null)
        {
            // 构建基础 SQL 查询
            var query = $"SELECT * FROM {tableName}";

            // 添加 WHERE 条件（如果提供）
            if (!string.IsNullOrEmpty(whereClause))
            {
                query += $" WHERE {whereClause}";
            }           

            // 创建结果表
            var resultTable = new DataTable();

            // 执行查询
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(query, connection))
                {
                    if (paras != null)
                    {
                        //添加参数
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        resultTable.Load(reader);
                    }
                }
            }

            return resultTable;
        }

        /// <summary>
        /// Runs the caller's SQL unchanged, adding only the parameter binding and the REGEXP
        /// registration.
        /// </summary>
        public DataTable QueryRecords(string sql, Dictionary<string, object> paras = null)
        {          
            // 创建结果表
            var resultTable = new DataTable();

            // 执行查询
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {
                        //添加参数
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        resultTable.Load(reader);
                    }
                }
            }

            return resultTable;
        }

        /// <summary>
        /// Always appends WHERE, so whereClause must be non-empty. This overload binds no
        /// parameters, so any values must already be written into the text. Returns the deleted row
        /// count from ExecuteNonQuery.
        /// </summary>
        public int DeleteRecords(string tableName, string whereClause)
        {
            // 构建 SQL 查询
            var query = $"DELETE FROM {tableName} WHERE {whereClause};";
            return ExecuteNonQuery(query);
        }
        /// <summary>
        /// Unlike the two-argument overload, an empty whereClause here produces a bare DELETE FROM
        /// table, which removes every row.
        /// </summary>
        public int DeleteRecords(string tableName, string whereClause, Dictionary<string, object> wherevalues)
        {
            int res = 0;
            // 构建 SQL 查询
            var query = "delete from " + tableName;
            if (!string.IsNullOrEmpty(whereClause))
            {
                query += $" WHERE {whereClause};";
            }
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(query, connection))
                {
                    if (wherevalues != null)
                    {                        
                        //添加参数
                        foreach (var item in wherevalues)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }
                    res = command.ExecuteNonQuery();// 返回受影响的行数
                    return res;   
                }
            }   
           
        }

        public int UpdateRecords(string tableName, Dictionary<string, object> values, Dictionary<string, object> wherevalues, string whereClause)
        {
            int res = 0;
            var updates = string.Join(", ", values.Select(item => $"{item.Key}=@{item.Key}"));
            var query = "UPDATE " + tableName + " SET " + updates;
            if (!string.IsNullOrEmpty(whereClause))
            {
                query += $" WHERE {whereClause};";
            }
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                //REGEXP
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(query, connection))
                {
                    //添加参数
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }

                    if (wherevalues != null)
                    {
                        //添加参数
                        foreach (var item in wherevalues)
                        {
                            command.Parameters.AddWithValue("@" + item.Key, item.Value);
                        }
                    }
                    res = command.ExecuteNonQuery();// 返回受影响的行数
                    return res;

                }
            }         
            
        }
        public int UpdateRecords(Dictionary<string, object> values, string updateSQL)
        {
            int res = 0;           
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                //REGEXP
                connection.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                using (var command = new SqliteCommand(updateSQL, connection))
                {
                    //添加参数
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }
                    res = command.ExecuteNonQuery();// 返回受影响的行数
                    return res;

                }
            }
        }

        /// <summary>
        /// Executes raw text with no parameters and no REGEXP registration, writes "ok" to the
        /// console after each successful run, and returns the affected row count. CreateTable, the
        /// two-argument DeleteRecords and DeleteTable all go through it.
        /// </summary>
        public int ExecuteNonQuery(string query)
        {
            int res = 0;
            
            using (var connection = new SqliteConnection(_connectionString))
            {                
                connection.Open();             
                using (var command = new SqliteCommand(query, connection))
                {
                    res = command.ExecuteNonQuery();
                    Console.WriteLine("ok");
                    return res; 
                }
            }                   
           
        }

        public int AddColumn(string tableName, string columnName, string columnType, string default_val)
        {

            int res = 0;
            var found =false;
            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                // 查询列信息
                using (var cmd = new SqliteCommand("PRAGMA table_info('" + tableName + "')", conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {                         
                            // The "name" field of each table_info row holds a column name, and the
                            // loop stops at the first match.
                            if (reader["name"].ToString() == columnName)
                            {
                                found= true;
                                break;
                            }
                        }
                    }
                }
                if(!found)
                {
                    // 如果列不存在 执行 ALTER TABLE 添加列
                    var query = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType}";
                    if (!string.IsNullOrEmpty(default_val))
                    {
                        query += " NOT NULL DEFAULT " + default_val;
                    }
                    using (var cmd = new SqliteCommand(query, conn))
                    {
                        res = cmd.ExecuteNonQuery();
                        return res; 
                    }
                }                       
               
            }
            return res; 
        }

        /// <summary>
        /// Drops the table if it is present, so a missing table is not an error.
        /// </summary>
        public void DeleteTable(string tableName)
        {
            var query = "DROP TABLE IF EXISTS " + tableName + ";";
            ExecuteNonQuery(query);
        }



        private enum SqlConnectionOwnership
        {
            Internal,
            External
        }



        /// <summary>
        /// Returns an open reader that owns its connection: with CloseConnection, disposing the
        /// reader closes the connection, so callers must dispose it. Parameters from every
        /// dictionary in the list are bound into one flat set. If preparing or executing throws,
        /// the connection is closed and the exception is rethrown.
        /// </summary>
        public SqliteDataReader ExecuteReader( CommandType commandType, string commandText, List<Dictionary<string, object>> commandParameters)
        {
            SqliteConnection cn =new SqliteConnection(_connectionString);
            try
            {
                cn.Open();
                cn.CreateFunction("REGEXP",
                (string pattern, string input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                });
                var cmd = new SqliteCommand();
                PrepareCommand(cmd, cn, commandType, commandText, commandParameters);

                // Create a reader
                SqliteDataReader dr;                
                dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);                
                // Detach the SqlParameters from the command object, so they can be used again.
                cmd.Parameters.Clear();
                return dr;
            }
            catch
            {
                cn.Close();                
                throw;
            }
        }



        private static void PrepareCommand(SqliteCommand command, SqliteConnection connection,  CommandType commandType, string commandText, List<Dictionary<string, object>> commandParameters)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (commandText == null || commandText.Length == 0)
            {
                throw new ArgumentNullException("commandText");
            }

            // Open the connection
            connection.Open();                

            // Associate the connection with the command
            command.Connection = connection;

            // Set the command text (stored procedure name or SQL statement)
            command.CommandText = commandText;            
            // Set the command type
            command.CommandType = commandType;

            if (commandParameters != null)
            {
                //添加参数
                foreach (var paras in commandParameters)
                {
                    foreach (var item in paras)
                    {
                        command.Parameters.AddWithValue("@" + item.Key, item.Value);
                    }
                }
            }

        }

    }
}
