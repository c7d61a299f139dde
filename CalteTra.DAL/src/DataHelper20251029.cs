/*
 * Wraps SQLite access behind one connection string: the constructor builds it with a fixed
 * password, and every instance method opens its own connection, runs one command and disposes the
 * connection, so calls share no state apart from that string. Callers supply table names, WHERE
 * fragments and SQL text as strings. Values travel in dictionaries whose keys are bound as @key
 * parameters, with null mapped to DBNull. Query methods register a case-insensitive REGEXP
 * function on their connection, then copy the reader into a DataTable through ReadQueryResult.
 * ExecuteReader is the one method that hands an open connection back to the caller, inside the
 * returned reader.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;


namespace CalteTra.DAL
{
    public class DataHelper20251029
    {

        /// <summary>
        /// Built once by the constructor; every instance method opens a new SqliteConnection from
        /// it, so an instance holds no open connection between calls.
        /// </summary>
        public readonly string _connectionString;

        /// <summary>
        /// Shared by the constructor and the static BackupDatabase, so the live database and every
        /// backup file are opened with the same password.
        /// </summary>
        static string password { get; } = "<DB_PASSWORD>";


        public DataHelper20251029(string databasePath)
        {

            // Runs inside the constructor, so it has been called before this instance opens any
            // connection.
            SqliteProviderInitializer.Initialize();

            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,  // 添加自动创建数据库文件
                DefaultTimeout = 60,  // 默认命令超时时间（秒）
                Password = password
            };

            // The builder's string form is what every later SqliteConnection receives; changing a
            // setting afterwards means constructing a new instance.
            _connectionString = connectionStringBuilder.ToString();
        }

        /// <summary>
        /// SQLite stores WAL journal mode in the database file itself, so one call switches the
        /// mode for every later connection, not just this short-lived one.
        /// </summary>
        public void OpenWAL()
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA journal_mode=WAL;";
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies the whole source database into backupDbPath with SQLite's online backup. Returns
        /// an empty string on success, or the exception message on failure instead of throwing.
        /// </summary>
        public static string BackupDatabase(string sourceDbPath, string backupDbPath)
        {
            string messge = "";
            string dir = System.IO.Path.GetDirectoryName(backupDbPath);
            // The backup connection opens in the default ReadWriteCreate mode, which creates the
            // file but not its folder, so the folder is created first.
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            var sourceConnectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = sourceDbPath,
                Password= password
            };

  
            var backupConnectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = backupDbPath,  // 指定备份数据库文件路径
                Password = password
            };

            // Only failures inside this block become the returned message; directory creation
            // above still throws to the caller.
            try
            {
                
                using (var sourceConnection = new SqliteConnection(sourceConnectionStringBuilder.ToString()))
                {
                    using (var backupConnection = new SqliteConnection(backupConnectionStringBuilder.ToString()))
                    {
                        // 打开源数据库连接
                        sourceConnection.Open();
                        // 打开备份数据库连接
                        backupConnection.Open();
                        // 执行备份操作
                        sourceConnection.BackupDatabase(backupConnection);
                    }
                }
            }catch(Exception ex)
            {
                messge = ex.Message;
            }
            return messge;
            
        }

        /// <summary>
        /// IF NOT EXISTS makes a repeat call succeed on an existing table and leave its columns
        /// unchanged, even when columnsDefinition differs.
        /// </summary>
        public void CreateTable(string tableName, string columnsDefinition)
        {
            var query = $"CREATE TABLE IF NOT EXISTS {tableName} ({columnsDefinition});";
            ExecuteNonQuery(query);
        }

        public int InsertRecord(string tableName, Dictionary<string, object> values)
        {
            int n = 0;
            string columns = string.Join(", ", values.Keys);
            string parameters = string.Join(", ", values.Keys.Select(key => $"@{key}"));
            var query = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters});";

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    // SQLite turns X REGEXP Y into a call REGEXP(Y, X), so the first argument is
                    // the pattern and the second is the column value. A NULL value never matches,
                    // and matching ignores case. The function lives only on this connection, so
                    // each method that may run caller-supplied SQL registers it again.
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(query, connection))
                {
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                    }

                    n = command.ExecuteNonQuery();
                }
            }
            return n;   
        }
        /// <summary>
        /// Appends SELECT last_insert_rowid() to the INSERT in the same command. The INSERT yields
        /// no rows, so ExecuteScalar returns the rowid, and because the connection is new, that
        /// rowid can only come from this insert.
        /// </summary>
        public int InsertRecordAndGetId(string tableName, Dictionary<string, object> values)
        {
            string columns = string.Join(", ", values.Keys);
            string parameters = string.Join(", ", values.Keys.Select(key => $"@{key}"));
            var query = $"INSERT INTO " + tableName + " (" + columns + ") VALUES (" + parameters + "); SELECT last_insert_rowid();";

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqliteCommand(query, connection))
                {
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                    }

                    object result = command.ExecuteScalar();
                    // A null result gives 0; Convert.ToInt32 throws OverflowException if the rowid
                    // exceeds int.MaxValue.
                    return result == null ? 0 : Convert.ToInt32(result);
                }
            }
        }

        /// <summary>
        /// pageNumber is 1-based: page 3 with pageSize 20 gives LIMIT 20 OFFSET 40, i.e. rows 41 to
        /// 60 in the chosen order. orderBy 0 sorts ascending and any other value sorts descending.
        /// Each paras key is bound with an @ prefix for placeholders in whereClause.
        /// </summary>
        public DataTable QueryRecordsWithPagination(string tableName, string OrderByFld, bool OrderByFldIsName, int pageNumber, int pageSize, string whereClause = "",int orderBy= 0, Dictionary < string, object> paras=null)
        {
            int offset = (pageNumber - 1) * pageSize;

            string sql = "SELECT * FROM " + tableName;
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += " WHERE " + whereClause;
            }
            if (orderBy == 0)
            {
                //小到大
                if (OrderByFldIsName)
                {
                    // Name-style ordering sorts first by the integer value of the text before the
                    // first space, then by the full value. "2 pears" (2) comes before "10 apples"
                    // (10), where plain text order would put "10 apples" first. Appending ' '
                    // keeps INSTR nonzero when there is no space, so the whole value is cast; text
                    // without a leading number casts to 0.
                    sql += $" ORDER BY CAST(SUBSTR({OrderByFld}, 1, INSTR({OrderByFld} || ' ', ' ') - 1) AS INTEGER) ASC, {OrderByFld} ASC";
                }
                else
                {
                    // Plain ordering uses the column's own SQLite comparison, with no
                    // numeric-prefix handling.
                    sql += " order by " + OrderByFld + "  asc";
                }
                
            }
            else
            {
                //大到小
                if (OrderByFldIsName)
                {
                    // Same two sort keys as the ascending case, both reversed.
                    sql += $" ORDER BY CAST(SUBSTR({OrderByFld}, 1, INSTR({OrderByFld} || ' ', ' ') - 1) AS INTEGER) DESC, {OrderByFld} DESC";
                }
                else
                {
                    sql += " order by " + OrderByFld + "  desc";
                }
                

            }

            // LIMIT and OFFSET follow ORDER BY, so paging applies to the sorted result.
            sql += $" LIMIT {pageSize} OFFSET {offset};";

            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras!=null)
                    {
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        dataTable = ReadQueryResult(reader);

                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Returns at most one row; with no ORDER BY, SQLite decides which row comes back when
        /// several match.
        /// </summary>
        public DataTable QueryTop1Record(string tableName, string whereClause = "", Dictionary<string, object> paras = null)
        {
            string sql = "SELECT   * FROM " + tableName;
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += " WHERE " + whereClause;
            }

            sql += " LIMIT 1";


            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                        }
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        dataTable = ReadQueryResult(reader);

                    }
                }
            }

            return dataTable;
        }


        /// <summary>
        /// Like QueryRecordsWithPagination without ordering or paging: every matching row, in the
        /// order SQLite returns them.
        /// </summary>
        public DataTable QueryRecords(string tableName, string whereClause = "", Dictionary<string, object> paras = null)
        {
            string sql = "SELECT * FROM " + tableName;
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += " WHERE " + whereClause;
            }


            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                        }
                    }
                    
                    using (var reader = command.ExecuteReader())
                    {
                        dataTable = ReadQueryResult(reader);
                 
                    }
                }
            }

            return dataTable;
        }


        public DataTable QueryRecords(string sql, Dictionary<string, object> paras = null)
        {
           

            DataTable dataTable = new DataTable();

            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(sql, connection))
                {
                    if (paras != null)
                    {
                        foreach (var item in paras)
                        {
                            command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        dataTable = ReadQueryResult(reader);

                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Copies reader rows into a DataTable whose columns are all typed object, so each value
        /// keeps the .NET type the provider returns and NULL stays DBNull. Column names are made
        /// unique without regard to case, because DataTable rejects duplicate names.
        /// </summary>
        private static DataTable ReadQueryResult(SqliteDataReader reader)
        {
            DataTable dataTable = new DataTable();

            string[] sourceColumnNames = new string[reader.FieldCount];
            // Holds every non-empty source name, so a generated name cannot take a name that a
            // later column already uses.
            HashSet<string> existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dataTableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < sourceColumnNames.Length; i++)
            {
                sourceColumnNames[i] = reader.GetName(i);
                if (!string.IsNullOrEmpty(sourceColumnNames[i]))
                {
                    existingColumns.Add(sourceColumnNames[i]);
                }
            }

            for (int i = 0; i < sourceColumnNames.Length; i++)
            {
                string columnName = sourceColumnNames[i];
                // Empty names and repeats get a numbered name: source columns id, name, id, id1
                // become id, name, id2, id1, because id1 is taken by the fourth column. Unnamed
                // columns become Column1, Column2 and so on.
                if (string.IsNullOrEmpty(columnName) || dataTableColumns.Contains(columnName))
                {
                    string baseName = string.IsNullOrEmpty(columnName) ? "Column" : columnName;
                    int suffix = 1;
                    do
                    {
                        columnName = baseName + suffix++;
                    } while (existingColumns.Contains(columnName) || dataTableColumns.Contains(columnName));
                }

                dataTableColumns.Add(columnName);
                dataTable.Columns.Add(columnName, typeof(object));
            }

            // BeginLoadData suspends notifications and constraint checks while rows are added; the
            // finally restores them even if reading fails.
            dataTable.BeginLoadData();
            try
            {
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    // GetValues fills the array in column order, matching the order in which the
                    // columns were created above.
                    reader.GetValues(values);
                    dataTable.Rows.Add(values);
                }
            }
            finally
            {
                dataTable.EndLoadData();
            }

            // AcceptChanges marks the loaded rows Unchanged, so change tracking starts from this
            // data instead of treating every row as Added.
            dataTable.AcceptChanges();
            return dataTable;
        }


        /// <summary>
        /// Runs DELETE with whereClause inserted as text and no parameters; returns the number of
        /// rows removed.
        /// </summary>
        public int DeleteRecords(string tableName, string whereClause)
        {
            var query = $"DELETE FROM {tableName} WHERE {whereClause};";
           return  ExecuteNonQuery(query);
        }
        public int DeleteRecords(string tableName, string whereClause, Dictionary<string, object> wherevalues)
        {
            int n = 0;
            string sql = "delete from "+ tableName;
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql+= " WHERE " + whereClause + ";";
            }


            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(sql, connection))
                {
                    if (wherevalues != null)
                    {
                        foreach (var item in wherevalues)
                        {
                            command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                        }
                    }
                   
                    n=command.ExecuteNonQuery();
                }
            }
            return n;
        }

        public int UpdateRecords(string tableName, Dictionary<string, object> values, Dictionary<string, object> wherevalues, string whereClause = "")
        {
            int n = 0;
            // The SET clause binds its own prefixed parameters, so a key that also appears in
            // wherevalues does not change the values written by SET.
            var setClause = string.Join(", ", values.Select(item => $"{item.Key}=@__set_{item.Key}"));
            string sql = "UPDATE " + tableName  + " SET " + setClause;
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += " WHERE " + whereClause + ";";
            }


            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(sql, connection))
                {
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue($"@__set_{item.Key}", item.Value ?? DBNull.Value);
                        command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                    }
                    if (wherevalues != null)
                    {
                        foreach (var item in wherevalues)
                        {
                            command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                        }
                    }
                        

                    n= command.ExecuteNonQuery();
                }
            }

            return n;
        }

        public int UpdateRecords(Dictionary<string, object> values, string updateSQL)
        {
            int n = 0;
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                // 注册 REGEXP 函数
                connection.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                {
                    return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                }), isDeterministic: false);

                using (var command = new SqliteCommand(updateSQL, connection))
                {
                    foreach (var item in values)
                    {
                        command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                    }

                    n = command.ExecuteNonQuery();
                }
            }
            return n;
        }

        /// <summary>
        /// Runs one statement without parameters on its own connection and prints ok to the console
        /// once it succeeds. Returns the affected row count. CreateTable, the two-argument
        /// DeleteRecords and DeleteTable all run through here.
        /// </summary>
        public int ExecuteNonQuery(string query)
        {
            int n = 0;
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqliteCommand(query, connection))
                {
                    n=command.ExecuteNonQuery();
                    Console.WriteLine("ok");
                }
            }
            return n;
        }

        // 增加字段方法，支持在现有表中新增字段
        public int AddColumn(string tableName, string columnName, string columnType, string default_val)
        {
            // Stays 0 when the column already exists; otherwise it holds whatever ExecuteNonQuery
            // returns for the ALTER TABLE.
            int n = 0;
            bool fldExist = false;
            // 检查该列是否已存在
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var checkCommand = new SqliteCommand("PRAGMA table_info('" + tableName + "')", connection))
                {
                    using (var reader = checkCommand.ExecuteReader())
                    {
                        
                        while (reader.Read())
                        {
                            if (reader["name"].ToString() == columnName)
                            {
                                fldExist = true;
                                break;
                            }
                        }
                    }
                }


                // The same open connection runs the ALTER, after the reader has been disposed.
                if (!fldExist)
                {
                    // 没有指定的列，进行添加操作
                    var query = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType}";
                    // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is
                    // given, so NOT NULL is added only together with default_val. default_val is
                    // inserted as SQL text, so a string default needs its own quotes, e.g. 'abc'.
                    if (!string.IsNullOrEmpty(default_val))
                    {
                        query += " NOT NULL DEFAULT " + default_val;
                    }
                    using (var command = new SqliteCommand(query, connection))
                    {
                        n=command.ExecuteNonQuery();
                    }
                }
                return n;

            }
        }
        public bool ColumnExists(string tableName, string columnName)
        {
            // The table name sits inside a quoted SQL string, so each ' is doubled: a'b becomes
            // a''b.
            string safeTableName = tableName.Replace("'", "''");
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var checkCommand = new SqliteCommand("PRAGMA table_info('" + safeTableName + "')", connection))
                {
                    using (var reader = checkCommand.ExecuteReader())
                    {
                        int nameOrdinal = reader.GetOrdinal("name");
                        while (reader.Read())
                        {
                            // A NULL name compares as an empty string instead of throwing from
                            // GetString.
                            string currentName = reader.IsDBNull(nameOrdinal) ? "" : reader.GetString(nameOrdinal);
                            if (string.Equals(currentName, columnName, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// IF EXISTS turns dropping an absent table into a no-op instead of an error.
        /// </summary>
        public void DeleteTable(string tableName)
        {
            var query = "DROP TABLE IF EXISTS "+ tableName + ";";
            ExecuteNonQuery(query);
        }


        public SqliteDataReader ExecuteReader(CommandType commandType, string commandText, List<Dictionary<string, object>> commandParameters)
        {
            SqliteConnection conn = new SqliteConnection(this._connectionString);
            
                try
                {
                    conn.Open();

                    // 注册 REGEXP 函数
                    conn.CreateFunction("REGEXP", (Func<string, string, bool>)((pattern, input) =>
                    {
                        return input != null && Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
                    }), isDeterministic: false);

                    SqliteCommand cmd = new SqliteCommand();
                    PrepareCommand(cmd, conn, commandType, commandText, commandParameters);
                    SqliteDataReader dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();
                    return dataReader;

            }
                catch
                {
                    // On any failure before the reader is returned, no reader exists to close the
                    // connection, so it is closed here and the exception is rethrown unchanged.
                    conn.Close();
                    throw;
                }

            

        }


        private static void PrepareCommand(SqliteCommand command, SqliteConnection connection, CommandType commandType, string commandText, List<Dictionary<string, object>> commandParameters)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            // An empty commandText is rejected the same way as a null one.
            if (commandText == null || commandText.Length == 0)
            {
                throw new ArgumentNullException("commandText");
            }
            connection.Open();
            command.Connection = connection;
            command.CommandText = commandText;
            command.CommandType = commandType;
            if (commandParameters != null)
            {
                foreach (var paras in commandParameters)
                {
                    foreach (var item in paras)
                    {
                        command.Parameters.AddWithValue($"@{item.Key}", item.Value ?? DBNull.Value);
                    }
                }
            }
        }

        private enum SqlConnectionOwnership
        {
            Internal,
            External
        }
    }

}
