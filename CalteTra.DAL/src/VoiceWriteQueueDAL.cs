/*
 * Keeps a queue of voice text per user and session in the VoiceWriteQueue table, and drives it
 * together with the voice-write state that UserInfoDAL stores. Each public method opens its own
 * connection and transaction. A session is switched on with SetMode, kept alive with Keep (which
 * moves its expiry stamp 8000 ms ahead) and fed with Append, while a consumer calls Claim and then
 * Finish for each item. Row State goes from 0 (waiting) to 1 (claimed) and then to 2 or 3 on
 * Finish, and 4 marks discarded rows. Cleanup runs inside most calls to discard or delete rows of
 * inactive sessions, and SyncContent copies the text of the head item into the user state after
 * each change.
 */
using System;
using Microsoft.Data.Sqlite;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// SetMode refuses to enable a second session while GetActiveVoiceWrite reports another one,
    /// and every queue operation is checked against that single active state.
    /// </summary>
    public class VoiceWriteQueueDAL
    {
        private readonly DataHelper20251029 _mDataHelper20251029;
        /// <summary>
        /// Every UserInfoDAL call below is given the transaction of the calling method, so
        /// user-state reads and writes share one unit with the queue changes.
        /// </summary>
        private readonly UserInfoDAL _mUserInfoDAL;

        public VoiceWriteQueueDAL(DataHelper20251029 mDataHelper20251029)
        {
            _mDataHelper20251029 = mDataHelper20251029;
            _mUserInfoDAL = new UserInfoDAL(mDataHelper20251029);
        }

        /// <summary>
        /// Adds one message to the active session's queue and returns the session state, with the
        /// queue row id and the waiting count. A MessageId already stored for this user and
        /// session, in any State, is not inserted again: its existing Id is returned, so a retried
        /// message produces no duplicate row. RequireSession throws before anything is written
        /// unless the active session belongs to userId and sessionId.
        /// </summary>
        public VoiceWriteStateModel Append(int userId, string token, string sessionId, string messageId, string content)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            _mUserInfoDAL.ValidateVoiceWriteUser(userId, token, transaction);

            VoiceWriteStateModel state = RequireSession(userId, sessionId, transaction);
            using SqliteCommand selectCommand = connection.CreateCommand();
            selectCommand.Transaction = transaction;
            selectCommand.CommandText = "SELECT Id FROM VoiceWriteQueue WHERE UserId=@user AND SessionId=@session AND MessageId=@message";
            selectCommand.Parameters.AddWithValue("@user", userId);
            selectCommand.Parameters.AddWithValue("@session", sessionId);
            selectCommand.Parameters.AddWithValue("@message", messageId);
            object existingQueueId = selectCommand.ExecuteScalar();

            if (existingQueueId == null)
            {
                // The cap counts rows in states 0 and 1. With 99 such rows the insert goes ahead
                // and makes 100; with 100 the method throws, and because Commit is never reached
                // nothing is kept.
                int pendingCount = CountPending(userId, sessionId, transaction);
                if (pendingCount >= 100)
                {
                    throw new InvalidOperationException("电脑待输入内容过多，请稍候再说");
                }

                // The same command is reused, so the @user, @session and @message values bound
                // above also feed the insert, and last_insert_rowid() on this connection returns
                // the new Id.
                selectCommand.CommandText = "INSERT INTO VoiceWriteQueue(UserId,SessionId,MessageId,Content,State) VALUES(@user,@session,@message,@content,0); SELECT last_insert_rowid();";
                selectCommand.Parameters.AddWithValue("@content", content);
                existingQueueId = selectCommand.ExecuteScalar();
            }

            state.QueueId = Convert.ToInt64(existingQueueId);
            // The count is taken after the insert, so the returned figure includes the new row.
            state.PendingCount = CountPending(userId, sessionId, transaction);
            // Refreshes the stored head text to the oldest waiting or claimed row, which need not
            // be the row just appended.
            SyncContent(userId, sessionId, transaction);
            transaction.Commit();
            return state;
        }

        /// <summary>
        /// Turns voice writing on or off for one session. It returns the resulting active state, or
        /// an empty model when no session is active afterwards. Enabling the session that is
        /// already active just renews its expiry to now + 8000 ms. Disabling acts only when the
        /// caller's session is the active one; otherwise nothing changes.
        /// </summary>
        public VoiceWriteStateModel SetMode(int userId, string token, string sessionId, bool enabled)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            _mUserInfoDAL.ValidateVoiceWriteUser(userId, token, transaction);
            // Cleanup runs ExpireVoiceWrite before the active state is read, so the check below
            // sees the effect of that call.
            Cleanup(transaction);

            VoiceWriteStateModel state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            if (enabled)
            {
                if (state != null && (state.UserId != userId || state.SessionId != sessionId))
                {
                    throw new InvalidOperationException("电脑正在接收另一会话的语音输入，请先关闭原会话");
                }

                _mUserInfoDAL.SetVoiceWriteMode(userId, sessionId, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 8000L, transaction);
                SyncContent(userId, sessionId, transaction);
                // Read again so that the returned model carries the values just written.
                state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            }
            else if (state != null && state.UserId == userId && state.SessionId == sessionId)
            {
                _mUserInfoDAL.SetVoiceWriteMode(userId, "", false, 0, transaction);
                // This second sweep reads the active state again after the mode was switched off,
                // and the sweep acts on whatever state it now finds.
                Cleanup(transaction);
                state = null;
            }
            else
            {
                state = null;
            }

            transaction.Commit();
            // Callers never receive null from this method.
            return state ?? new VoiceWriteStateModel();
        }

        /// <summary>
        /// Heartbeat for the active session. RequireSession throws unless the session is the
        /// caller's. Otherwise the expiry moves to now + 8000 ms, the head text is refreshed and
        /// the current waiting count is returned. Unlike SetMode, this method runs no Cleanup.
        /// </summary>
        public VoiceWriteStateModel Keep(int userId, string token, string sessionId)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            _mUserInfoDAL.ValidateVoiceWriteUser(userId, token, transaction);

            VoiceWriteStateModel state = RequireSession(userId, sessionId, transaction);
            _mUserInfoDAL.SetVoiceWriteMode(userId, sessionId, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 8000L, transaction);
            SyncContent(userId, sessionId, transaction);
            state.PendingCount = CountPending(userId, sessionId, transaction);
            transaction.Commit();
            return state;
        }

        /// <summary>
        /// Hands the consumer the oldest item of the active session, or null. The SELECT takes the
        /// first row in State 0 or 1, but the UPDATE succeeds only from State 0, so nothing new is
        /// handed out while an earlier item is still claimed. Example: with Id 5 in State 1 and Id
        /// 6 in State 0, Id 5 is selected, the UPDATE changes 0 rows and null is returned until Id
        /// 5 is finished. Items therefore go out one at a time in Id order.
        /// </summary>
        public VoiceWriteQueueModel Claim()
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            Cleanup(transaction);
            VoiceWriteStateModel state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            VoiceWriteQueueModel item = null;

            if (state != null)
            {
                using SqliteCommand queryCommand = connection.CreateCommand();
                queryCommand.Transaction = transaction;
                queryCommand.CommandText = "SELECT Id,UserId,SessionId,MessageId,Content FROM VoiceWriteQueue WHERE UserId=@user AND SessionId=@session AND State IN(0,1) ORDER BY Id LIMIT 1";
                queryCommand.Parameters.AddWithValue("@user", state.UserId);
                queryCommand.Parameters.AddWithValue("@session", state.SessionId);
                using (SqliteDataReader reader = queryCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        item = new VoiceWriteQueueModel
                        {
                            Id = Convert.ToInt64(reader["Id"]),
                            UserId = Convert.ToInt32(reader["UserId"]),
                            SessionId = (string)reader["SessionId"],
                            MessageId = (string)reader["MessageId"],
                            Content = (string)reader["Content"]
                        };
                    }
                }
                if (item != null)
                {
                    queryCommand.CommandText = "UPDATE VoiceWriteQueue SET State=1 WHERE Id=@id AND State=0";
                    queryCommand.Parameters.AddWithValue("@id", item.Id);
                    // Any count other than 1 means the head row was not waiting, so no item is
                    // returned rather than one that is already in progress.
                    if (queryCommand.ExecuteNonQuery() != 1)
                    {
                        item = null;
                    }
                }
            }

            transaction.Commit();
            return item;
        }

        /// <summary>
        /// Closes a claimed item and clears its text: injected true stores State 2, and false
        /// stores State 3. The WHERE clause requires State 1 and the item's own user and session,
        /// so finishing a row twice, or finishing an unclaimed row, updates nothing. The affected
        /// count is not examined.
        /// </summary>
        public void Finish(VoiceWriteQueueModel item, bool injected)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            using SqliteCommand updateCommand = connection.CreateCommand();
            updateCommand.Transaction = transaction;
            updateCommand.CommandText = "UPDATE VoiceWriteQueue SET State=@state,Content='' WHERE Id=@id AND UserId=@user AND SessionId=@session AND State=1";
            updateCommand.Parameters.AddWithValue("@state", injected ? 2 : 3);
            updateCommand.Parameters.AddWithValue("@id", item.Id);
            updateCommand.Parameters.AddWithValue("@user", item.UserId);
            updateCommand.Parameters.AddWithValue("@session", item.SessionId);
            updateCommand.ExecuteNonQuery();

            VoiceWriteStateModel state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            // Only the active session is affected. A successful injection moves the head text on
            // to the next item, and a failed one switches the mode off.
            if (state != null && state.UserId == item.UserId && state.SessionId == item.SessionId)
            {
                if (injected)
                {
                    SyncContent(item.UserId, item.SessionId, transaction);
                }
                else
                {
                    _mUserInfoDAL.SetVoiceWriteMode(item.UserId, "", false, 0, transaction);
                }
            }

            // Runs last, so the sweep uses the active state as left by the steps above.
            Cleanup(transaction);
            transaction.Commit();
        }

        /// <summary>
        /// Runs the expiry and sweep of Cleanup on its own, without any queue activity.
        /// </summary>
        public void Maintain()
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            Cleanup(transaction);
            transaction.Commit();
        }

        /// <summary>
        /// Clears the voice state through ResetVoiceWrite and retires every open row of every user.
        /// Claimed rows become 3 and waiting rows become 4, and both lose their text. Rows already
        /// in state 2, 3 or 4 are left unchanged.
        /// </summary>
        public void Reset()
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            _mUserInfoDAL.ResetVoiceWrite(transaction);
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE VoiceWriteQueue SET State=CASE WHEN State=1 THEN 3 ELSE 4 END,Content='' WHERE State IN(0,1)";
            command.ExecuteNonQuery();
            transaction.Commit();
        }

        public bool IsCurrent(VoiceWriteQueueModel item)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            VoiceWriteStateModel state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            // Compares the item's user and session with the active state. Nothing is written here.
            return state != null && state.UserId == item.UserId && state.SessionId == item.SessionId;
        }

        /// <summary>
        /// Builds a connection from the helper's connection string with DefaultTimeout set to 2
        /// seconds, which limits how long its commands wait. If Open throws, the connection is
        /// disposed before the exception is rethrown, so a caller only ever receives an open
        /// connection, which it must then dispose.
        /// </summary>
        private SqliteConnection OpenConnection()
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder(_mDataHelper20251029._connectionString)
            {
                DefaultTimeout = 2
            }.ToString());

            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sweeps the rows of every user and session except the active one. Their waiting rows
        /// (State 0) become 4 with empty text, and their rows in state 2, 3 or 4 are then deleted.
        /// Claimed rows are not touched here. The active session keeps its finished rows, which is
        /// what lets Append recognise a repeated MessageId. When no session is active, the
        /// comparison uses 0 and an empty session id.
        /// </summary>
        private void Cleanup(SqliteTransaction transaction)
        {
            _mUserInfoDAL.ExpireVoiceWrite(transaction);
            VoiceWriteStateModel state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE VoiceWriteQueue SET State=4,Content='' WHERE State=0 AND (UserId<>@user OR SessionId<>@session)";
            command.Parameters.AddWithValue("@user", state == null ? 0 : state.UserId);
            command.Parameters.AddWithValue("@session", state == null ? "" : state.SessionId);
            command.ExecuteNonQuery();
            // The parameters bound for the UPDATE stay on the command, so the delete compares
            // against the same user and session.
            command.CommandText = "DELETE FROM VoiceWriteQueue WHERE State IN(2,3,4) AND (UserId<>@user OR SessionId<>@session)";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the active state only when it belongs to this user and session. In any other
        /// case it throws; the caller then never reaches Commit, and its transaction is rolled back
        /// when disposed.
        /// </summary>
        private VoiceWriteStateModel RequireSession(int userId, string sessionId, SqliteTransaction transaction)
        {
            VoiceWriteStateModel state = _mUserInfoDAL.GetActiveVoiceWrite(transaction);
            if (state == null || state.UserId != userId || state.SessionId != sessionId)
            {
                throw new InvalidOperationException("语音输入已关闭或超时，请重新说开启语音输入");
            }
            return state;
        }

        /// <summary>
        /// Counts waiting and claimed rows together. Append uses this figure for its cap of 100 and
        /// for the PendingCount it returns.
        /// </summary>
        private int CountPending(int userId, string sessionId, SqliteTransaction transaction)
        {
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT COUNT(*) FROM VoiceWriteQueue WHERE UserId=@user AND SessionId=@session AND State IN(0,1)";
            command.Parameters.AddWithValue("@user", userId);
            command.Parameters.AddWithValue("@session", sessionId);
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Stores, through SetVoiceWriteContent, the text of the oldest row in State 0 or 1. It
        /// uses the same head-row query as Claim, so the stored text matches what Claim hands out
        /// next. An empty queue stores an empty string.
        /// </summary>
        private void SyncContent(int userId, string sessionId, SqliteTransaction transaction)
        {
            using SqliteCommand command = (transaction.Connection ?? throw new InvalidOperationException("事务已结束")).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT Content FROM VoiceWriteQueue WHERE UserId=@user AND SessionId=@session AND State IN(0,1) ORDER BY Id LIMIT 1";
            command.Parameters.AddWithValue("@user", userId);
            command.Parameters.AddWithValue("@session", sessionId);
            // When no row exists, ExecuteScalar returns null, which becomes an empty string. A
            // NULL column comes back as DBNull, whose ToString is also empty.
            string content = command.ExecuteScalar()?.ToString() ?? "";
            _mUserInfoDAL.SetVoiceWriteContent(userId, content, transaction);
        }
    }
}
