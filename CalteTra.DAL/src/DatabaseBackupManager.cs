/*
 * Keeps SQLite backups in a DatabaseBackups folder beside the live database and restores from
 * them. Each backup is a .db copy made with the SQLite online backup API, paired with a GUID-named
 * JSON manifest that records its size, SHA-256 and schema version. Schedule settings live in
 * SystemInfo columns, while the restore job and host lease are JSON files written atomically. Most
 * public operations hold the maintenance.lock gate for their whole run. A host calls Tick to
 * refresh its lease and run due backups. QueueRestore only records a job, and RestoreOnStartup
 * carries it out, with rollback from a pre-restore backup.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using System.Data.Common;
namespace CalteTra.DAL
{
    public sealed class DatabaseBackupManager
    {
        /// <summary>
        /// Mirrors the backup columns of SystemInfo; timestamps are round-trip ("O") strings, and
        /// RetryCount counts consecutive failed runs until RunRegular resets it.
        /// </summary>
        public sealed class Settings { public bool Enabled { get; set; } = true; public int Hours { get; set; } = 24; public string LastSuccess { get; set; } = ""; public string NextRun { get; set; } = ""; public string LastResult { get; set; } = ""; public int RetryCount { get; set; } }
        /// <summary>
        /// Stored as &lt;Id&gt;.json; Name is the .db file stem, and PendingName is non-empty only
        /// while a rename is in progress, so Entries can finish or drop it.
        /// </summary>
        public sealed class Entry { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; public string PendingName { get; set; } = ""; public long Bytes { get; set; } public string CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O"); public string Sha256 { get; set; } = ""; public string Kind { get; set; } = "scheduled"; public string SchemaVersion { get; set; } = ""; public string OperationId { get; set; } = ""; }
        /// <summary>
        /// Persisted as restore-job.json; Id is the caller's operation id, and Settings is a
        /// snapshot taken at queue time that is written back after the restore.
        /// </summary>
        public sealed class RestoreJob { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string EntryId { get; set; } = ""; public string Actor { get; set; } = ""; public string Phase { get; set; } = "queued"; public string Message { get; set; } = ""; public string ProtectionId { get; set; } = ""; public string RequestedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O"); public Settings Settings { get; set; } = new Settings(); }
        /// <summary>
        /// Pid together with StartTicks identifies one process run, so a reused PID with a
        /// different start time does not count as the host.
        /// </summary>
        public sealed class HostLease { public int Pid { get; set; } public long StartTicks { get; set; } public string SeenAt { get; set; } = ""; }
        public sealed class State { public Settings Settings { get; set; } = new Settings(); public List<Entry> Files { get; set; } = new List<Entry>(); public RestoreJob? Restore { get; set; } public bool HostOnline { get; set; } }
        private readonly string _mStringDatabasePath, _mStringBackupDirectory;
        private string JobPath => Path.Combine(_mStringBackupDirectory, "restore-job.json");
        private string HostPath => Path.Combine(_mStringBackupDirectory, "host.json");
        /// <summary>
        /// The backup folder is a sibling of the database file, resolved from the full path, so
        /// relative paths give the same folder.
        /// </summary>
        public DatabaseBackupManager(string databasePath) { _mStringDatabasePath = Path.GetFullPath(databasePath); _mStringBackupDirectory = Path.Combine(Path.GetDirectoryName(_mStringDatabasePath)!, "DatabaseBackups"); }
        /// <summary>
        /// FileShare.None makes any second open fail at once with IOException, which becomes a
        /// "busy" error instead of a wait; the caller must dispose the stream to release the gate.
        /// </summary>
        private FileStream Gate() { Directory.CreateDirectory(_mStringBackupDirectory); RejectLink(_mStringBackupDirectory); try { return new FileStream(Path.Combine(_mStringBackupDirectory, "maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { throw new InvalidOperationException("数据库备份操作正在进行，请稍后重试"); } }
        private static void RejectLink(string p) { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("不允许使用链接文件或目录"); }
        private SqliteConnection Open(string path, bool readOnly = false) {
            if (!File.Exists(path)) throw new InvalidOperationException("数据库文件不存在"); RejectLink(path);
            // Keeps the base connection string and overrides only mode, pooling and timeout;
            // pooling off means disposing releases the file handle before files are moved or
            // overwritten.
            var c = new SqliteConnection(new SqliteConnectionStringBuilder(new DataHelper20251029(path)._connectionString) { Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 15 }.ToString());
            // Disposes the connection if Open fails, so no handle is left on the file.
            try { c.Open(); return c; } catch { c.Dispose(); throw; }
        }
        private void RequireBackupSchema() { using var c = Open(_mStringDatabasePath); RequireBackupSchema(c); }
        private void RequireBackupSchema(SqliteConnection c) {
            using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA table_info(SystemInfo)"; using var r = cmd.ExecuteReader(); var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase); while (r.Read()) columns.Add(r.GetString(1));
            string[] required = ["si_db_backup_enabled", "si_db_backup_interval_hours", "si_db_backup_last_success_at", "si_db_backup_next_run_at", "si_db_backup_last_attempt_at", "si_db_backup_last_result", "si_db_backup_retry_count"];
            // Fails if even one of the seven columns is missing.
            if (required.Any(name => !columns.Contains(name))) throw new InvalidOperationException("数据库备份字段尚未升级，请更新并启动晨光WPF完成数据库升级后再操作。");
        }
        /// <summary>
        /// Reads the first SystemInfo row read-only; an interval outside 1–8760 is replaced by 24
        /// in memory only, so a stored 0 reads as 24 until the next write.
        /// </summary>
        private Settings ReadSettings() { using var c = Open(_mStringDatabasePath, true); RequireBackupSchema(c); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT si_db_backup_enabled,si_db_backup_interval_hours,si_db_backup_last_success_at,si_db_backup_next_run_at,si_db_backup_last_result,si_db_backup_retry_count FROM SystemInfo LIMIT 1"; using var r = cmd.ExecuteReader(); if (!r.Read()) throw new InvalidOperationException("系统信息尚未初始化"); var s = new Settings { Enabled = Convert.ToInt32(r[0]) != 0, Hours = Convert.ToInt32(r[1]), LastSuccess = r[2].ToString()!, NextRun = r[3].ToString()!, LastResult = r[4].ToString()!, RetryCount = Convert.ToInt32(r[5]) }; if (s.Hours is < 1 or > 8760) s.Hours = 24; return s; }
        /// <summary>
        /// The last-attempt column is set only when attempted is given, so plain settings saves do
        /// not count as backup attempts.
        /// </summary>
        private void WriteSettings(Settings s, string? attempted = null) { using var c = Open(_mStringDatabasePath); using var cmd = c.CreateCommand(); cmd.CommandText = "UPDATE SystemInfo SET si_db_backup_enabled=$enabled,si_db_backup_interval_hours=$hours,si_db_backup_last_success_at=$last,si_db_backup_next_run_at=$next,si_db_backup_last_result=$result,si_db_backup_retry_count=$retry" + (attempted == null ? "" : ",si_db_backup_last_attempt_at=$attempt"); cmd.Parameters.AddWithValue("$enabled", s.Enabled ? 1 : 0); cmd.Parameters.AddWithValue("$hours", s.Hours); cmd.Parameters.AddWithValue("$last", s.LastSuccess); cmd.Parameters.AddWithValue("$next", s.NextRun); cmd.Parameters.AddWithValue("$result", s.LastResult); cmd.Parameters.AddWithValue("$retry", s.RetryCount); if (attempted != null) cmd.Parameters.AddWithValue("$attempt", attempted); cmd.ExecuteNonQuery(); }
        private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };
        /// <summary>
        /// Returns null for a missing file; malformed JSON throws from the deserializer.
        /// </summary>
        private static T? ReadJson<T>(string p) where T : class => File.Exists(p) ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(p)) : null;
        /// <summary>
        /// Writes a uniquely named temp file, flushes it to disk, then moves it over the target, so
        /// readers see either the old or the new whole file; finally removes the temp file only
        /// when the move did not happen.
        /// </summary>
        private static void SaveJson<T>(string p, T value) { var tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value, Json)); using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(bytes); s.Flush(true); } File.Move(tmp, p, true); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
        /// <summary>
        /// Only a 32-hex-digit "N" GUID passes, so the id cannot carry path separators.
        /// </summary>
        private string Meta(string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("无效的备份记录"); return Path.Combine(_mStringBackupDirectory, id + ".json"); }
        private string FilePath(string name) { ValidateName(name); return Path.Combine(_mStringBackupDirectory, name + ".db"); }
        /// <summary>
        /// Returns the name unchanged or throws. For example, "nightly" passes, while " nightly",
        /// "x.db", "COM1.bak" and any name over 100 characters are rejected.
        /// </summary>
        public static string ValidateName(string? name) { if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Length is < 1 or > 100 || name.EndsWith('.') || name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Any(char.IsControl) || Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase) || name is "." or "..") throw new ArgumentException("名称须为1—100个字符，不能包含路径、非法字符或.db后缀"); return name; }
        /// <summary>
        /// Only GUID-named manifests are read, which skips restore-job.json and host.json. An
        /// interrupted rename is settled: only the new file present adopts the pending name, both
        /// present throws, and only the old present keeps it. Manifests without a .db are left out
        /// but not deleted. Ordinal descending order on round-trip UTC timestamps lists the newest
        /// first.
        /// </summary>
        private List<Entry> Entries() { var list = new List<Entry>(); foreach (var f in Directory.EnumerateFiles(_mStringBackupDirectory, "*.json")) { if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(f), "N", out _)) continue; RejectLink(f); var e = ReadJson<Entry>(f) ?? throw new InvalidOperationException("备份清单损坏"); if (Path.GetFileName(f) != e.Id + ".json") throw new InvalidOperationException("备份清单不匹配"); if (e.PendingName != "") { var a = FilePath(e.Name); var b = FilePath(e.PendingName); if (!File.Exists(a) && File.Exists(b)) e.Name = e.PendingName; else if (File.Exists(a) && File.Exists(b)) throw new InvalidOperationException("重命名冲突，请检查备份清单"); e.PendingName = ""; SaveJson(f, e); } if (File.Exists(FilePath(e.Name))) { RejectLink(FilePath(e.Name)); list.Add(e); } } return list.OrderByDescending(x => x.CreatedAt, StringComparer.Ordinal).ToList(); }
        private Entry Find(string id) => Entries().SingleOrDefault(x => x.Id == id) ?? throw new ArgumentException("备份记录不存在");
        /// <summary>
        /// failed and complete are the terminal phases; rollback_failed stays active, so it keeps
        /// blocking other operations.
        /// </summary>
        private static bool Active(RestoreJob? j) => j != null && j.Phase is "queued" or "protecting" or "restoring" or "rollback_failed";
        private void Available() { if (Active(ReadJson<RestoreJob>(JobPath))) throw new InvalidOperationException("数据库正在等待还原或维护，请稍后再操作"); }
        /// <summary>
        /// Appends one JSON line per event to a daily file in a Logs folder next to the database,
        /// flushed to disk, and echoes it to the debug log.
        /// </summary>
        private void Log(string action, string phase, string actor, string id, string message) { var dir = Path.Combine(Path.GetDirectoryName(_mStringDatabasePath)!, "Logs"); Directory.CreateDirectory(dir); var line = System.Text.Json.JsonSerializer.Serialize(new { at = DateTimeOffset.Now.ToString("O"), action, phase, actor, id, message }); using (var f = new FileStream(Path.Combine(dir, $"DatabaseBackup_{DateTime.Now:yyyyMMdd}.log"), FileMode.Append, FileAccess.Write, FileShare.Read)) { var bytes = System.Text.Encoding.UTF8.GetBytes(line + Environment.NewLine); f.Write(bytes); f.Flush(true); } CalteTra.Utils.LogUtils.LogDebug("DatabaseBackup", line); }
        /// <summary>
        /// Uppercase hex digest; ValidateEntry compares it with the value this method stored at
        /// backup time.
        /// </summary>
        private static string Hash(string p) { using var s = File.OpenRead(p); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)); }
        /// <summary>
        /// Requires integrity_check to return "ok" and both SystemInfo and UserInfo to exist;
        /// returns si_version as text, or "" when it is null.
        /// </summary>
        private string ValidateDatabase(string path) { using var c = Open(path, true); using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA integrity_check"; if (!string.Equals(cmd.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("数据库完整性检查失败"); cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('SystemInfo','UserInfo')"; if (Convert.ToInt32(cmd.ExecuteScalar()) != 2) throw new InvalidOperationException("不是有效的晨光数据库"); cmd.CommandText = "SELECT si_version FROM SystemInfo LIMIT 1"; return cmd.ExecuteScalar()?.ToString() ?? ""; }
        /// <summary>
        /// The online backup copies a consistent snapshot of the source into the target;
        /// ReadWriteCreate lets it create the temp file or replace the live database's content.
        /// </summary>
        private void CopyDatabase(string from, string to) { using var source = Open(from, true); using var target = new SqliteConnection(new SqliteConnectionStringBuilder(new DataHelper20251029(to)._connectionString) { Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 15 }.ToString()); target.Open(); source.BackupDatabase(target); }
        private Entry Backup(string kind, string actor, string operation)
        {
            var e = new Entry { Kind = kind, OperationId = operation };
            var prefix = "backup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + (kind == "pre_restore" ? "_pre_restore" : "");
            // When the name is taken, suffixes are tried in turn: a second backup in the same
            // second gets prefix + "_01", then "_02".
            e.Name = prefix; int n = 1; while (File.Exists(FilePath(e.Name))) e.Name = prefix + "_" + (n++).ToString("00");
            // The .partial extension is neither *.db nor *.json, so Entries and the rename
            // collision check ignore a half-written copy.
            var temp = Path.Combine(_mStringBackupDirectory, e.Id + ".partial"); var sw = System.Diagnostics.Stopwatch.StartNew(); Log("backup", "start", actor, operation, e.Name);
            // Order matters: copy, validate, hash, move into place, then write the manifest. A
            // failure before the manifest leaves no listed entry, and the finally block removes
            // the temp file.
            try { CopyDatabase(_mStringDatabasePath, temp); e.SchemaVersion = ValidateDatabase(temp); e.Bytes = new FileInfo(temp).Length; e.Sha256 = Hash(temp); File.Move(temp, FilePath(e.Name), false); SaveJson(Meta(e.Id), e); Log("backup", "success", actor, operation, $"{e.Name}; kind={kind}; bytes={e.Bytes}; elapsedMs={sw.ElapsedMilliseconds}"); return e; }
            catch (Exception ex) { Log("backup", "failure", actor, operation, ex.Message); throw; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private void RunRegular(Settings s, string actor, string operation, string kind)
        {
            // After the 1st, 2nd and 3rd failure the next run is 5, 15 and 30 minutes later; after
            // the 4th it falls back to the full interval and the count resets to 0. The exception
            // is rethrown.
            try { Backup(kind, actor, operation); s.LastSuccess = DateTimeOffset.UtcNow.ToString("O"); s.NextRun = DateTimeOffset.UtcNow.AddHours(s.Hours).ToString("O"); s.RetryCount = 0; s.LastResult = "success"; }
            catch { s.LastResult = "failed"; s.RetryCount++; s.NextRun = (s.RetryCount > 3 ? DateTimeOffset.UtcNow.AddHours(s.Hours) : DateTimeOffset.UtcNow.AddMinutes(new[] { 5, 15, 30 }[s.RetryCount - 1])).ToString("O"); if (s.RetryCount > 3) s.RetryCount = 0; throw; }
            finally { WriteSettings(s, DateTimeOffset.UtcNow.ToString("O")); }
        }
        public State GetState() { using var gate = Gate(); var s = ReadSettings(); return new State { Settings = s, Files = Entries(), Restore = ReadJson<RestoreJob>(JobPath), HostOnline = IsHostOnline() }; }
        public State Save(bool enabled, int hours, string actor, string operation)
        {
            // Hours are checked only when enabling. If a backup already carries this operation id,
            // a repeat of the request returns without saving or backing up again. Settings are
            // written before RunRegular, so the new interval sets NextRun.
            using (var gate = Gate()) { Available(); if (enabled && hours is < 1 or > 8760) throw new ArgumentException("备份频率必须是1—8760的整数小时"); var s = ReadSettings(); s.Enabled = enabled; if (enabled) { if (Entries().Any(e => e.OperationId == operation)) return new State { Settings = s, Files = Entries(), HostOnline = IsHostOnline() }; s.Hours = hours; s.RetryCount = 0; } WriteSettings(s); Log("settings", enabled ? "enabled" : "disabled", actor, operation, $"hours={s.Hours}"); if (enabled) RunRegular(s, actor, operation, "manual"); }
            // Called after the using block closes, because GetState opens the gate itself and a
            // still-held lock would make it fail.
            return GetState();
        }
        public void Rename(string id, string name, string actor, string operation)
        {
            // The name is trimmed and NFC-normalized before validation. The collision check
            // ignores case, so a case-only rename such as "Nightly" to "nightly" is rejected.
            // PendingName is saved before the move and cleared after it, so a crash in between is
            // settled by Entries.
            name = ValidateName((name ?? "").Trim().Normalize(NormalizationForm.FormC)); using var gate = Gate(); Available(); var e = Find(id); if (e.Name == name) return; if (Directory.EnumerateFiles(_mStringBackupDirectory, "*.db").Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("该备份名称已存在，请换一个名称"); Log("rename", "start", actor, operation, e.Name + " -> " + name); var old = e.Name; e.PendingName = name; SaveJson(Meta(e.Id), e); try { File.Move(FilePath(old), FilePath(name), false); e.Name = name; e.PendingName = ""; SaveJson(Meta(e.Id), e); Log("rename", "success", actor, operation, old + " -> " + name); }
            catch (Exception ex) { Log("rename", "failure", actor, operation, ex.Message); throw; }
        }
        public void Delete(string id, string actor, string operation)
        {
            // The .db is deleted before its manifest; if the second delete fails, Entries hides
            // the leftover manifest because its file is gone.
            using var gate = Gate(); Available(); var e = Find(id); Log("delete", "start", actor, operation, e.Name); try { File.Delete(FilePath(e.Name)); File.Delete(Meta(id)); Log("delete", "success", actor, operation, e.Name); }
            catch (Exception ex) { Log("delete", "failure", actor, operation, ex.Message); throw; }
        }
        public RestoreJob QueueRestore(string id, string actor, string operation)
        {
            // A repeated operation id returns the stored job in any phase, before the availability
            // check. The backup is verified, and its version is refused if it is numerically
            // higher: "3.2" parses above "3.10" and is rejected. A non-numeric version skips that
            // check. The database is not touched here.
            using var gate = Gate(); var existing = ReadJson<RestoreJob>(JobPath); if (existing?.Id == operation) return existing; Available(); if (!IsHostOnline()) throw new InvalidOperationException("WPF宿主服务未就绪，请先启动桌面程序"); var e = Find(id); ValidateEntry(e); var current = ValidateDatabase(_mStringDatabasePath); if (decimal.TryParse(e.SchemaVersion, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var backupVersion) && decimal.TryParse(current, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var currentVersion) && backupVersion > currentVersion) throw new ArgumentException("备份版本高于当前数据库版本，不能还原"); var job = new RestoreJob { Id = operation, EntryId = id, Actor = actor, Settings = ReadSettings() }; Log("restore", "queued", actor, job.Id, e.Name); SaveJson(JobPath, job); return job;
        }
        private void ValidateEntry(Entry e) { var p = FilePath(e.Name); if (Hash(p) != e.Sha256) throw new InvalidOperationException("备份文件校验失败，内容已改变"); ValidateDatabase(p); }
        public void AuditFailure(string action, string actor, string operation, string reason)
        {
            // Any failure, including a busy gate, is sent to the error log instead of reaching the
            // caller.
            try { using var gate = Gate(); Log(action, "rejected_or_failed", actor, operation, reason); } catch (Exception e) { CalteTra.Utils.LogUtils.LogError("DatabaseBackup.Audit", e); }
        }
        private bool IsHostOnline()
        {
            try
            {
                var lease = ReadJson<HostLease>(HostPath);
                // The lease counts only if its timestamp parses and is at most 90 seconds old.
                if (lease == null || !DateTimeOffset.TryParse(lease.SeenAt, out var at) || DateTimeOffset.UtcNow - at > TimeSpan.FromSeconds(90)) return false;
                using var p = System.Diagnostics.Process.GetProcessById(lease.Pid);
                // Any failure, such as a PID that no longer exists, falls into the catch and means
                // offline.
                return !p.HasExited && p.StartTime.ToUniversalTime().Ticks == lease.StartTicks;
            }
            catch { return false; }
        }
        public bool Tick()
        {
            using var gate = Gate();
            // Refreshes the lease on every call, so QueueRestore sees this process as the host
            // within the 90-second window.
            using (var current = System.Diagnostics.Process.GetCurrentProcess()) { SaveJson(HostPath, new HostLease { Pid = current.Id, StartTicks = current.StartTime.ToUniversalTime().Ticks, SeenAt = DateTimeOffset.UtcNow.ToString("O") }); }
            var job = ReadJson<RestoreJob>(JobPath);
            if (Active(job))
            {
                // Returns true only for a queued job older than 3 seconds; while any job is
                // active, scheduled backups are skipped.
                return job!.Phase == "queued" && DateTimeOffset.TryParse(job.RequestedAt, out var at) && DateTimeOffset.UtcNow - at > TimeSpan.FromSeconds(3);
            }
            // An unparseable NextRun, such as an empty one, schedules the first run one interval
            // ahead without backing up. Failures from RunRegular propagate out of Tick.
            var s = ReadSettings(); if (!s.Enabled) return false; if (!DateTimeOffset.TryParse(s.NextRun, out var next)) { s.NextRun = DateTimeOffset.UtcNow.AddHours(s.Hours).ToString("O"); WriteSettings(s); return false; } if (next <= DateTimeOffset.UtcNow) { RunRegular(s, "system", Guid.NewGuid().ToString("N"), "scheduled"); } return false;
        }
        public void RestoreOnStartup()
        {
            // Refuses to go on with a queued or protecting job when the live file is missing.
            using var gate = Gate(); var j = ReadJson<RestoreJob>(JobPath); if (!Active(j)) return; if (!File.Exists(_mStringDatabasePath) && j!.Phase is "queued" or "protecting") throw new InvalidOperationException("现用数据库不存在，已停止还原和启动，避免创建空库。请检查数据库文件。");
            // A queued job older than 10 minutes is marked failed without changing the database.
            if (j!.Phase == "queued" && (!DateTimeOffset.TryParse(j.RequestedAt, out var requested) || DateTimeOffset.UtcNow - requested > TimeSpan.FromMinutes(10))) { j.Phase = "failed"; j.Message = "还原请求已过期，未修改数据库，请重新确认还原"; SaveJson(JobPath, j); Log("restore", "expired", j.Actor, j.Id, j.Message); return; }
            // A job left in restoring or rollback_failed is only rolled back, never restored
            // again.
            if (j.Phase is "restoring" or "rollback_failed") { Rollback(j, "启动时发现未完成还原"); return; }
            try
            {
                // The entry is re-verified before anything changes. A job left in protecting
                // starts again here and takes a new pre-restore backup.
                var entry = Find(j.EntryId); ValidateEntry(entry); j.Phase = "protecting"; SaveJson(JobPath, j); var pre = Backup("pre_restore", j.Actor, j.Id); j.ProtectionId = pre.Id; Log("restore", "pre_backup_success", j.Actor, j.Id, pre.Name);
                // ProtectionId is persisted by the save that moves the job to restoring, so
                // Rollback can always find it. The queue-time settings are written back with a
                // fresh NextRun and zero retries.
                j.Phase = "restoring"; SaveJson(JobPath, j); CopyDatabase(FilePath(entry.Name), _mStringDatabasePath); ValidateDatabase(_mStringDatabasePath); RequireBackupSchema(); j.Settings.NextRun = DateTimeOffset.UtcNow.AddHours(j.Settings.Hours).ToString("O"); j.Settings.RetryCount = 0; WriteSettings(j.Settings); Log("restore", "success", j.Actor, j.Id, entry.Name); j.Phase = "complete"; j.Message = "还原成功，已保留还原前保护备份"; SaveJson(JobPath, j);
            }
            catch (Exception ex) { if (j.Phase == "restoring") Rollback(j, ex.Message); else { j.Phase = "failed"; j.Message = "还原未执行：" + ex.Message; SaveJson(JobPath, j); Log("restore", "failure", j.Actor, j.Id, j.Message); } }
        }
        private void Rollback(RestoreJob j, string reason)
        {
            // Copies the verified pre-restore backup over the live database. If that fails, the
            // job stays rollback_failed, which is still active, and the error is rethrown.
            try { var p = Find(j.ProtectionId); ValidateEntry(p); Log("restore", "rollback_start", j.Actor, j.Id, reason); CopyDatabase(FilePath(p.Name), _mStringDatabasePath); ValidateDatabase(_mStringDatabasePath); Log("restore", "rollback_success", j.Actor, j.Id, p.Name); j.Phase = "failed"; j.Message = "还原未完成，已恢复还原前数据库：" + reason; SaveJson(JobPath, j); }
            catch (Exception ex) { j.Phase = "rollback_failed"; j.Message = "自动回退失败，请保留备份并联系管理员：" + ex.Message; SaveJson(JobPath, j); Log("restore", "rollback_failure", j.Actor, j.Id, j.Message); throw new InvalidOperationException(j.Message, ex); }
        }
        /// <summary>
        /// Reads the job file without taking the gate.
        /// </summary>
        public bool HasPendingRestore => Active(ReadJson<RestoreJob>(JobPath));
    }
}
