/*
 * Keeps a hash-chained security audit log in SQLite, in which each row stores the previous row's
 * hash and a SHA-256 hash of its own fields. InsertChained adds a linked row under a process-wide
 * lock and inside one transaction: it reads the last row hash, hashes the model, then inserts.
 * VerifyChain replays all rows in id order and recomputes each hash with the same ComputeHash. The
 * plain insert and the paging, counting and delete methods go through the shared data helper,
 * while the chained, verify and summary paths open raw connections from the helper's connection
 * string. Both chain paths depend on the field order fixed in ComputeHash.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public sealed class SecurityAuditLogDAL
    {
        /// <summary>
        /// Static, so every instance in the process shares it and two InsertChained calls cannot
        /// both read the same last hash and write rows that claim the same predecessor. A C# lock
        /// has no effect on other processes writing the same database file.
        /// </summary>
        private static readonly object ChainGate = new object();
        /// <summary>
        /// Supplies the connection string for the raw SQLite paths and the generic insert, query,
        /// paging and delete helpers for the rest.
        /// </summary>
        private readonly DataHelper20251029 dataHelper;

        public SecurityAuditLogDAL(DataHelper20251029 dataHelper)
        {
            this.dataHelper = dataHelper;
        }

        /// <summary>
        /// Writes the model's fields as given, keyed by column name, through the shared helper, and
        /// sends a null user id as DBNull. Nothing here computes the hashes, so the prev and row
        /// hashes are stored exactly as the caller set them. A row added this way passes
        /// VerifyChain only if those values already match its predecessor and ComputeHash.
        /// </summary>
        public int Insert(SecurityAuditLogModel model)
        {
            var values = new Dictionary<string, object>
            {
                ["sal_event_id"] = model.sal_event_id,
                ["sal_visit_id"] = model.sal_visit_id,
                ["sal_user_id"] = model.sal_user_id.HasValue ? (object)model.sal_user_id.Value : DBNull.Value,
                ["sal_user_name"] = model.sal_user_name,
                ["sal_ip"] = model.sal_ip,
                ["sal_access_type"] = model.sal_access_type,
                ["sal_client_type"] = model.sal_client_type,
                ["sal_auth_type"] = model.sal_auth_type,
                ["sal_event_type"] = model.sal_event_type,
                ["sal_action"] = model.sal_action,
                ["sal_resource_type"] = model.sal_resource_type,
                ["sal_resource_id"] = model.sal_resource_id,
                ["sal_resource_name"] = model.sal_resource_name,
                ["sal_result"] = model.sal_result,
                ["sal_reason_code"] = model.sal_reason_code,
                ["sal_http_status"] = model.sal_http_status,
                ["sal_risk_level"] = model.sal_risk_level,
                ["sal_request_id"] = model.sal_request_id,
                ["sal_detail_json"] = model.sal_detail_json,
                ["sal_event_time_utc"] = model.sal_event_time_utc,
                ["sal_prev_hash"] = model.sal_prev_hash,
                ["sal_row_hash"] = model.sal_row_hash
            };
            return dataHelper.InsertRecord("SecurityAuditLog", values);
        }

        public int InsertChained(SecurityAuditLogModel model)
        {
            lock (ChainGate)
            {
                using var connection = new SqliteConnection(dataHelper._connectionString);
                connection.Open();
                // The read of the last hash and the insert share this transaction, so the new row
                // commits together with the predecessor hash it was built on. If anything throws
                // before Commit, disposing the transaction rolls it back.
                using var transaction = connection.BeginTransaction();

                using (var previousCommand = connection.CreateCommand())
                {
                    previousCommand.Transaction = transaction;
                    // The highest sal_id is the chain tail, which matches the ascending sal_id
                    // order that VerifyChain walks.
                    previousCommand.CommandText = "SELECT sal_row_hash FROM SecurityAuditLog ORDER BY sal_id DESC LIMIT 1";
                    // On an empty table ExecuteScalar returns null, so the first row gets an empty
                    // previous hash. VerifyChain does not check the previous hash of the first
                    // row.
                    model.sal_prev_hash = previousCommand.ExecuteScalar()?.ToString() ?? "";
                }

                // Must run after sal_prev_hash is set, because the hash covers it; this is what
                // ties the new row to its predecessor.
                model.sal_row_hash = ComputeHash(model);

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = @"
INSERT INTO SecurityAuditLog
(sal_event_id,sal_visit_id,sal_user_id,sal_user_name,sal_ip,sal_access_type,sal_client_type,sal_auth_type,
 sal_event_type,sal_action,sal_resource_type,sal_resource_id,sal_resource_name,sal_result,sal_reason_code,
 sal_http_status,sal_risk_level,sal_request_id,sal_detail_json,sal_event_time_utc,sal_prev_hash,sal_row_hash)
VALUES
(@event_id,@visit_id,@user_id,@user_name,@ip,@access_type,@client_type,@auth_type,
 @event_type,@action,@resource_type,@resource_id,@resource_name,@result,@reason_code,
 @http_status,@risk_level,@request_id,@detail_json,@event_time,@prev_hash,@row_hash);";
                // The parameter names bound here must match the placeholders in the INSERT above
                // one for one.
                AddParameters(command, model);
                // The affected row count, normally 1, is returned only after Commit succeeds.
                var rows = command.ExecuteNonQuery();
                transaction.Commit();
                return rows;
            }
        }

        /// <summary>
        /// Walks every row in ascending sal_id order. Each row after the first must name the
        /// previous row's stored hash, and each stored hash must equal a fresh ComputeHash of that
        /// row's fields. It returns at the first mismatch with the count so far, including the
        /// failing row, and that row's id; an empty table yields (true, 0, null). Example: with ids
        /// 1 to 3 and row 2's action edited, row 1 passes, row 2's recomputed hash differs, and the
        /// result is (false, 2, 2).
        /// </summary>
        public (bool Valid, long Checked, long? BrokenId) VerifyChain()
        {
            using var connection = new SqliteConnection(dataHelper._connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM SecurityAuditLog ORDER BY sal_id";
            using var reader = command.ExecuteReader();
            string previousHash = "";
            long checkedCount = 0;
            var first = true;
            while (reader.Read())
            {
                // Uses the reader overload of Map, which throws if any column other than
                // sal_user_id is NULL.
                var row = Map(reader);
                checkedCount++;
                // The link to the previous hash is compared exactly, but the row hash comparison
                // ignores case. Upper-case hex stored by another writer therefore still matches
                // the lower-case value that ComputeHash returns.
                if ((!first && !string.Equals(row.sal_prev_hash, previousHash, StringComparison.Ordinal))
                    || !string.Equals(row.sal_row_hash, ComputeHash(row), StringComparison.OrdinalIgnoreCase))
                {
                    return (false, checkedCount, row.sal_id);
                }
                first = false;
                // The stored hash becomes the expected link for the next row; at this point it
                // equals the recomputed one.
                previousHash = row.sal_row_hash;
            }
            return (true, checkedCount, null);
        }

        public long Count()
        {
            var table = dataHelper.QueryRecords(sql: "SELECT COUNT(1) AS Total FROM SecurityAuditLog");
            // COUNT returns one row; the guard returns 0 only if the helper hands back an empty
            // table.
            return table.Rows.Count == 0 ? 0 : Convert.ToInt64(table.Rows[0]["Total"]);
        }

        /// <summary>
        /// Each filter that is given adds an equality condition and a matching parameter, and the
        /// conditions are joined with AND, so the filters narrow the result together. A blank or
        /// whitespace visit id is ignored, and a non-blank one is trimmed before matching. With no
        /// filters the where text is empty and null is passed in place of the parameter dictionary.
        /// The event-time column and the remaining sort flags are passed unchanged to the helper's
        /// paginated query.
        /// </summary>
        public List<SecurityAuditLogModel> GetPage(int pageNumber, int pageSize, string? visitId = null,
            int? userId = null, int? eventType = null, int? riskLevel = null)
        {
            var conditions = new List<string>();
            var parameters = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(visitId))
            {
                conditions.Add("sal_visit_id=@sal_visit_id");
                parameters["sal_visit_id"] = visitId.Trim();
            }

            if (userId != null)
            {
                conditions.Add("sal_user_id=@sal_user_id");
                parameters["sal_user_id"] = userId.Value;
            }

            if (eventType != null)
            {
                conditions.Add("sal_event_type=@sal_event_type");
                parameters["sal_event_type"] = eventType.Value;
            }

            if (riskLevel != null)
            {
                conditions.Add("sal_risk_level=@sal_risk_level");
                parameters["sal_risk_level"] = riskLevel.Value;
            }

            var table = dataHelper.QueryRecordsWithPagination(
                "SecurityAuditLog",
                "sal_event_time_utc",
                false,
                pageNumber,
                pageSize,
                string.Join(" AND ", conditions),
                orderBy: 1,
                paras: parameters.Count == 0 ? null : parameters);

            // Uses the DataRow overload of Map, which turns NULL text columns into empty strings.
            return table.Rows.Cast<DataRow>().Select(Map).ToList();
        }

        /// <summary>
        /// Groups page-view events by user, IP and resource id and returns, for each group, the
        /// visit count and the first and last event time, with the newest last visit first. Names,
        /// access type and client type come from MAX over the group, so when they differ within a
        /// group the largest value is shown.
        /// </summary>
        public List<PageVisitSummaryModel> GetPageVisitSummary(int pageNumber, int pageSize, string? ip = null)
        {
            using var connection = new SqliteConnection(dataHelper._connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT
    sal_user_id,
    MAX(sal_user_name) AS user_name,
    sal_ip AS ip,
    MAX(sal_access_type) AS access_type,
    MAX(sal_client_type) AS client_type,
    sal_resource_id AS page_path,
    MAX(sal_resource_name) AS page_name,
    COUNT(1) AS visit_count,
    MIN(sal_event_time_utc) AS first_visit_utc,
    MAX(sal_event_time_utc) AS last_visit_utc
FROM SecurityAuditLog
WHERE sal_event_type = @page_viewed
  AND (@ip = '' OR sal_ip LIKE @ip_like)
GROUP BY sal_user_id, sal_ip, sal_resource_id
ORDER BY last_visit_utc DESC
LIMIT @page_size OFFSET @offset;";
            // Only rows with this event type code are summarised.
            command.Parameters.AddWithValue("@page_viewed", 1101);
            command.Parameters.AddWithValue("@ip", ip?.Trim() ?? "");
            command.Parameters.AddWithValue("@ip_like", $"%{ip?.Trim()}%");
            command.Parameters.AddWithValue("@page_size", pageSize);
            // Pages are 1-based: page 3 with size 20 skips 40 groups, and page 1 skips none.
            command.Parameters.AddWithValue("@offset", (pageNumber - 1) * pageSize);
            using var reader = command.ExecuteReader();
            int Ordinal(string name) => reader.GetOrdinal(name);

            var items = new List<PageVisitSummaryModel>();
            while (reader.Read())
            {
                // Only the user id is null-checked; a NULL in any other selected column makes its
                // GetString or GetInt32 call throw.
                items.Add(new PageVisitSummaryModel
                {
                    user_id = reader.IsDBNull(Ordinal("sal_user_id")) ? null : reader.GetInt32(Ordinal("sal_user_id")),
                    user_name = reader.GetString(Ordinal("user_name")),
                    ip = reader.GetString(Ordinal("ip")),
                    access_type = reader.GetInt32(Ordinal("access_type")),
                    client_type = reader.GetInt32(Ordinal("client_type")),
                    page_path = reader.GetString(Ordinal("page_path")),
                    page_name = reader.GetString(Ordinal("page_name")),
                    visit_count = reader.GetInt64(Ordinal("visit_count")),
                    first_visit_utc = reader.GetString(Ordinal("first_visit_utc")),
                    last_visit_utc = reader.GetString(Ordinal("last_visit_utc"))
                });
            }

            return items;
        }

        /// <summary>
        /// Deletes rows whose event time text sorts before cutoffUtc and returns the helper's
        /// result. The comparison is on stored text, so it follows time order only when the cutoff
        /// and the stored values share one fixed-width, sortable format. VerifyChain skips the
        /// previous-hash check on the first row, so removing a leading run of rows in sal_id order
        /// leaves the rest verifiable.
        /// </summary>
        public int DeleteOlderThan(string cutoffUtc)
        {
            var parameters = new Dictionary<string, object> { ["cutoff_utc"] = cutoffUtc };
            return dataHelper.DeleteRecords("SecurityAuditLog", "sal_event_time_utc<@cutoff_utc", parameters);
        }

        /// <summary>
        /// Maps helper query results. DBNull.ToString() yields an empty string, so NULL text
        /// columns come back empty and only sal_user_id maps to null. Numeric columns go through
        /// Convert, which throws on DBNull.
        /// </summary>
        private static SecurityAuditLogModel Map(DataRow row)
        {
            return new SecurityAuditLogModel
            {
                sal_id = Convert.ToInt64(row["sal_id"]),
                sal_event_id = row["sal_event_id"].ToString() ?? "",
                sal_visit_id = row["sal_visit_id"].ToString() ?? "",
                sal_user_id = row.IsNull("sal_user_id") ? null : Convert.ToInt32(row["sal_user_id"]),
                sal_user_name = row["sal_user_name"].ToString() ?? "",
                sal_ip = row["sal_ip"].ToString() ?? "",
                sal_access_type = Convert.ToInt32(row["sal_access_type"]),
                sal_client_type = Convert.ToInt32(row["sal_client_type"]),
                sal_auth_type = Convert.ToInt32(row["sal_auth_type"]),
                sal_event_type = Convert.ToInt32(row["sal_event_type"]),
                sal_action = row["sal_action"].ToString() ?? "",
                sal_resource_type = Convert.ToInt32(row["sal_resource_type"]),
                sal_resource_id = row["sal_resource_id"].ToString() ?? "",
                sal_resource_name = row["sal_resource_name"].ToString() ?? "",
                sal_result = Convert.ToInt32(row["sal_result"]),
                sal_reason_code = row["sal_reason_code"].ToString() ?? "",
                sal_http_status = Convert.ToInt32(row["sal_http_status"]),
                sal_risk_level = Convert.ToInt32(row["sal_risk_level"]),
                sal_request_id = row["sal_request_id"].ToString() ?? "",
                sal_detail_json = row["sal_detail_json"].ToString() ?? "{}",
                sal_event_time_utc = row["sal_event_time_utc"].ToString() ?? "",
                sal_prev_hash = row["sal_prev_hash"].ToString() ?? "",
                sal_row_hash = row["sal_row_hash"].ToString() ?? ""
            };
        }

        /// <summary>
        /// Reads each column by name, so the column order returned by SELECT * does not matter.
        /// GetString and GetInt32 throw on NULL, so only sal_user_id tolerates it.
        /// </summary>
        private static SecurityAuditLogModel Map(SqliteDataReader row)
        {
            int Ordinal(string name) => row.GetOrdinal(name);
            return new SecurityAuditLogModel
            {
                sal_id = row.GetInt64(Ordinal("sal_id")),
                sal_event_id = row.GetString(Ordinal("sal_event_id")),
                sal_visit_id = row.GetString(Ordinal("sal_visit_id")),
                sal_user_id = row.IsDBNull(Ordinal("sal_user_id")) ? null : row.GetInt32(Ordinal("sal_user_id")),
                sal_user_name = row.GetString(Ordinal("sal_user_name")),
                sal_ip = row.GetString(Ordinal("sal_ip")),
                sal_access_type = row.GetInt32(Ordinal("sal_access_type")),
                sal_client_type = row.GetInt32(Ordinal("sal_client_type")),
                sal_auth_type = row.GetInt32(Ordinal("sal_auth_type")),
                sal_event_type = row.GetInt32(Ordinal("sal_event_type")),
                sal_action = row.GetString(Ordinal("sal_action")),
                sal_resource_type = row.GetInt32(Ordinal("sal_resource_type")),
                sal_resource_id = row.GetString(Ordinal("sal_resource_id")),
                sal_resource_name = row.GetString(Ordinal("sal_resource_name")),
                sal_result = row.GetInt32(Ordinal("sal_result")),
                sal_reason_code = row.GetString(Ordinal("sal_reason_code")),
                sal_http_status = row.GetInt32(Ordinal("sal_http_status")),
                sal_risk_level = row.GetInt32(Ordinal("sal_risk_level")),
                sal_request_id = row.GetString(Ordinal("sal_request_id")),
                sal_detail_json = row.GetString(Ordinal("sal_detail_json")),
                sal_event_time_utc = row.GetString(Ordinal("sal_event_time_utc")),
                sal_prev_hash = row.GetString(Ordinal("sal_prev_hash")),
                sal_row_hash = row.GetString(Ordinal("sal_row_hash"))
            };
        }

        /// <summary>
        /// Binds every model field to the INSERT placeholders used by InsertChained. A null user id
        /// is bound as DBNull so the column stores NULL.
        /// </summary>
        private static void AddParameters(SqliteCommand command, SecurityAuditLogModel model)
        {
            command.Parameters.AddWithValue("@event_id", model.sal_event_id);
            command.Parameters.AddWithValue("@visit_id", model.sal_visit_id);
            command.Parameters.AddWithValue("@user_id", model.sal_user_id ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@user_name", model.sal_user_name);
            command.Parameters.AddWithValue("@ip", model.sal_ip);
            command.Parameters.AddWithValue("@access_type", model.sal_access_type);
            command.Parameters.AddWithValue("@client_type", model.sal_client_type);
            command.Parameters.AddWithValue("@auth_type", model.sal_auth_type);
            command.Parameters.AddWithValue("@event_type", model.sal_event_type);
            command.Parameters.AddWithValue("@action", model.sal_action);
            command.Parameters.AddWithValue("@resource_type", model.sal_resource_type);
            command.Parameters.AddWithValue("@resource_id", model.sal_resource_id);
            command.Parameters.AddWithValue("@resource_name", model.sal_resource_name);
            command.Parameters.AddWithValue("@result", model.sal_result);
            command.Parameters.AddWithValue("@reason_code", model.sal_reason_code);
            command.Parameters.AddWithValue("@http_status", model.sal_http_status);
            command.Parameters.AddWithValue("@risk_level", model.sal_risk_level);
            command.Parameters.AddWithValue("@request_id", model.sal_request_id);
            command.Parameters.AddWithValue("@detail_json", model.sal_detail_json);
            command.Parameters.AddWithValue("@event_time", model.sal_event_time_utc);
            command.Parameters.AddWithValue("@prev_hash", model.sal_prev_hash);
            command.Parameters.AddWithValue("@row_hash", model.sal_row_hash);
        }

        /// <summary>
        /// Joins the previous hash and every content field in a fixed order, separated by the unit
        /// separator U+001F, and returns the 64-character lower-case hex SHA-256 of the UTF-8
        /// bytes. sal_id and sal_row_hash are left out, so the hash can be computed before insert
        /// and checked again afterwards. A null user id contributes an empty field. Reordering or
        /// adding fields changes the hash of any row, and VerifyChain then rejects rows written
        /// before the change.
        /// </summary>
        private static string ComputeHash(SecurityAuditLogModel m)
        {
            var payload = string.Join("\u001F",
                m.sal_prev_hash, m.sal_event_id, m.sal_visit_id, m.sal_user_id?.ToString() ?? "",
                m.sal_user_name, m.sal_ip, m.sal_access_type, m.sal_client_type, m.sal_auth_type,
                m.sal_event_type, m.sal_action, m.sal_resource_type, m.sal_resource_id, m.sal_resource_name,
                m.sal_result, m.sal_reason_code, m.sal_http_status, m.sal_risk_level, m.sal_request_id,
                m.sal_detail_json, m.sal_event_time_utc);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }
    }
}
