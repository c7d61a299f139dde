/*
 * Keeps one device identity record per cloud owner in a file encrypted with the Windows data
 * protection API for the current user, and moves that record through registration, reporting,
 * rebind, unbind, revocation and presence steps. Every method that can write first takes an
 * exclusive lock file, rereads and fully validates the record on disk, checks the request against
 * it, builds a new immutable Identity and swaps it in through a temporary file. The lock file's
 * length also serves as a marker: after a record has been written or loaded under the lock it
 * holds one byte, so a record that later goes missing is treated as lost rather than as first use.
 * A pending report is saved before it is sent, so a retry can replay exactly the same sequence
 * number and payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObsaRix.Utils
{
    /// <summary>
    /// 按云端管理员账号保存独立设备身份。文件只在当前 Windows 用户下加密。
    /// </summary>
    public sealed class RemoteDeviceIdentityStore
    {
        /// <summary>
        /// Version written into every new file. ParseIdentity accepts versions 1 and 2, but only
        /// version 2 may carry a pending_report entry.
        /// </summary>
        private const int FormatVersion = 2;
        /// <summary>
        /// Limit on the encrypted file size, 32 × 1024 = 32768 bytes. WriteIdentity checks it
        /// before writing and ReadExisting checks it before decrypting, so any file this class
        /// writes also passes the read check.
        /// </summary>
        private const int MaximumFileBytes = 32 * 1024;
        /// <summary>
        /// Limit on the raw endpoints text, 8192 characters, checked before any JSON parsing
        /// starts.
        /// </summary>
        private const int MaximumEndpointsCharacters = 8 * 1024;
        /// <summary>
        /// Always positive, because the constructor rejects anything else. It picks the file name,
        /// is mixed into the DPAPI entropy, and ParseIdentity rejects any record whose
        /// owner_user_id differs from it.
        /// </summary>
        private readonly int _mInt32OwnerUserId;
        private readonly string _mStringDirectory;
        /// <summary>
        /// The lock file and the temporary files take their names from this path by adding
        /// suffixes. For owner 42 the names are owner-42.dat, owner-42.dat.lock and
        /// owner-42.dat.&lt;guid&gt;.tmp.
        /// </summary>
        private readonly string _mStringFilePath;

        /// <summary>
        /// An immutable snapshot of the stored record; every state change builds a new instance.
        /// When DeviceId is null, ParseIdentity requires zero counters, false flags and no
        /// ServerTime. When UnbindPending is true, there can be no PendingReport and no rebind
        /// marker.
        /// </summary>
        public sealed class Identity
        {
            public int OwnerUserId { get; }
            public System.Guid InstallationId { get; }
            public System.Guid? DeviceId { get; }
            /// <summary>
            /// The last report sequence the cloud confirmed. A pending report always carries this
            /// value plus one.
            /// </summary>
            public long ReportSequence { get; }
            /// <summary>
            /// Starts at 0 and rises only through AllocatePresenceGeneration. Every other
            /// transition copies it unchanged.
            /// </summary>
            public long PresenceGeneration { get; }
            public long EndpointVersion { get; }
            public long AuthorizationVersion { get; }
            public bool RemoteEnabled { get; }
            public bool Revoked { get; }
            public bool UnbindPending { get; }
            /// <summary>
            /// Set from a confirmation and always stored with a zero UTC offset. It is present
            /// exactly when DeviceId is present.
            /// </summary>
            public System.DateTimeOffset? ServerTime { get; }
            /// <summary>
            /// Both attributes keep these two members out of any JSON built from an Identity object
            /// elsewhere. The store itself still saves both of them to the encrypted file through
            /// the JObject in WriteIdentity.
            /// </summary>
            [JsonIgnore]
            [System.Text.Json.Serialization.JsonIgnore]
            public RemoteDeviceIdentityStore.PendingReport PendingReport { get; }
            [JsonIgnore]
            [System.Text.Json.Serialization.JsonIgnore]
            public long? RebindExpectedAuthorizationVersion { get; }

            /// <summary>
            /// Forwards with unbindPending set to false. Any Identity built through this overload
            /// therefore drops the unbind intent; SaveUnbindConfirmation relies on this to clear
            /// it.
            /// </summary>
            internal Identity(
                int ownerUserId,
                System.Guid installationId,
                System.Guid? deviceId,
                long reportSequence,
                long endpointVersion,
                long authorizationVersion,
                bool remoteEnabled,
                bool revoked,
                System.DateTimeOffset? serverTime,
                RemoteDeviceIdentityStore.PendingReport? pendingReport = null,
                long presenceGeneration = 0,
                long? rebindExpectedAuthorizationVersion = null) : this(ownerUserId, installationId, deviceId, reportSequence, endpointVersion, authorizationVersion, remoteEnabled, revoked, serverTime, pendingReport, presenceGeneration, rebindExpectedAuthorizationVersion, false)
            {
            }

            /// <summary>
            /// No checks are done here. The invariants are enforced by ParseIdentity on every read
            /// and by the store methods before they build a new instance.
            /// </summary>
            internal Identity(
                int ownerUserId,
                System.Guid installationId,
                System.Guid? deviceId,
                long reportSequence,
                long endpointVersion,
                long authorizationVersion,
                bool remoteEnabled,
                bool revoked,
                System.DateTimeOffset? serverTime,
                RemoteDeviceIdentityStore.PendingReport? pendingReport,
                long presenceGeneration,
                long? rebindExpectedAuthorizationVersion,
                bool unbindPending)
            {
                UnbindPending = unbindPending;
                OwnerUserId = ownerUserId;
                InstallationId = installationId;
                DeviceId = deviceId;
                ReportSequence = reportSequence;
                EndpointVersion = endpointVersion;
                AuthorizationVersion = authorizationVersion;
                RemoteEnabled = remoteEnabled;
                Revoked = revoked;
                ServerTime = serverTime;
                PendingReport = pendingReport;
                PresenceGeneration = presenceGeneration;
                RebindExpectedAuthorizationVersion = rebindExpectedAuthorizationVersion;
            }
        }

        /// <summary>
        /// 云端上报是分阶段确认的事务；待发载荷也一并保存并在每次上报时恢复。
        /// </summary>
        public sealed class PendingReport
        {
            /// <summary>
            /// One of ReportSnapshot, EnableDiscovery or DisableDiscovery, as enforced by
            /// ValidateReportAction.
            /// </summary>
            public string Act { get; }
            public long ReportSequence { get; }
            public bool RemoteEnabled { get; }
            /// <summary>
            /// Holds the normalized, compact endpoint array, so an ordinal string comparison is
            /// enough to tell whether two payloads are the same.
            /// </summary>
            public string EndpointsJson { get; }
            /// <summary>
            /// Null when no addresses were given; an empty address array is also stored as null.
            /// </summary>
            public string? MacAddressListJson { get; }

            internal PendingReport(string act, long reportSequence, bool remoteEnabled, string endpointsJson, string? macAddressListJson)
            {
                Act = act;
                ReportSequence = reportSequence;
                RemoteEnabled = remoteEnabled;
                EndpointsJson = endpointsJson;
                MacAddressListJson = macAddressListJson;
            }
        }

        /// <summary>
        /// 每次上报返回的确认快照。
        /// </summary>
        public class ReportConfirmation
        {
            public System.Guid DeviceId { get; }
            public long ReportSequence { get; }
            public long EndpointVersion { get; }
            public long AuthorizationVersion { get; }
            public bool RemoteEnabled { get; }
            public bool Revoked { get; }
            public System.DateTimeOffset ServerTime { get; }

            public ReportConfirmation(
                System.Guid deviceId,
                long reportSequence,
                long endpointVersion,
                long authorizationVersion,
                bool remoteEnabled,
                bool revoked,
                System.DateTimeOffset serverTime)
            {
                DeviceId = deviceId;
                ReportSequence = reportSequence;
                EndpointVersion = endpointVersion;
                AuthorizationVersion = authorizationVersion;
                RemoteEnabled = remoteEnabled;
                Revoked = revoked;
                ServerTime = serverTime;
            }
        }

        /// <summary>
        /// The default location is a fixed subfolder of the current user's local application data
        /// folder.
        /// </summary>
        public RemoteDeviceIdentityStore(int ownerUserId)
            : this(
                ownerUserId,
                System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "ObsaRix",
                    "RemoteDevices"))
        {
        }

        internal RemoteDeviceIdentityStore(int ownerUserId, string directory)
        {
            // Zero or negative owner ids are rejected before any file is touched.
            if (ownerUserId <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(ownerUserId), "请提供有效的云端管理员账号。");
            }

            System.ArgumentException.ThrowIfNullOrWhiteSpace(directory);
            // A relative directory such as "data" is rejected, so the storage location never
            // depends on the process's current directory.
            if (!System.IO.Path.IsPathFullyQualified(directory))
            {
                throw new System.ArgumentException("设备身份目录必须为绝对路径。", nameof(directory));
            }

            _mInt32OwnerUserId = ownerUserId;
            // GetFullPath resolves segments such as "..". RejectLink and the file name are then
            // based on a normalized path.
            _mStringDirectory = System.IO.Path.GetFullPath(directory);
            _mStringFilePath = System.IO.Path.Combine(
                _mStringDirectory,
                "owner-" + ownerUserId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".dat");
        }

        /// <summary>
        /// 只读取当前管理员既有身份，不创建文件，也不在文件失真时隐式替换。
        /// </summary>
        public Identity? LoadIfPresent()
        {
            // Reads without the lock file, so this method never creates the directory or the lock
            // file. A missing record file gives null, but a damaged one still throws
            // InvalidOperationException.
            try
            {
                RejectLink(_mStringDirectory);

                return ReadExisting();
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                // A missing directory means nothing was ever stored for any owner here, so it is
                // reported as no identity.
                return null;
            }
        }

        /// <summary>
        /// 读取或创建当前管理员身份。并发进程会共用锁，不会各自生成设备。
        /// </summary>
        public Identity LoadOrCreate()
        {
            using System.IO.FileStream lockStream = AcquireLock();
            // The read happens under the lock, so two processes cannot both see no file and each
            // create a different InstallationId.
            Identity? existing = ReadExisting();
            if (existing != null)
            {
                // Stamps the lock file, so this record counts as having existed even if this is
                // the first locked access to it.
                MarkInitialized(lockStream);
                return existing;
            }

            // A non-empty lock file means a record was written or loaded before. If that record is
            // gone now, minting a new identity would silently replace the installation, so the
            // method refuses.
            if (lockStream.Length != 0)
            {
                throw new System.InvalidOperationException("设备身份文件曾经存在但目前已丢失，请处理恢复，不能自动创建新身份。");
            }

            // A new random InstallationId with no DeviceId, zero counters, false flags and no
            // server time. This is the only unregistered shape ParseIdentity accepts.
            Identity created = new(_mInt32OwnerUserId, System.Guid.NewGuid(), null, 0, 0, 0, false, false, null);
            // create is true, so File.Move is used, and it fails if a file already occupies the
            // target path.
            WriteIdentity(created, true);
            // The marker is written only after the record is on disk. If the write throws, the
            // lock file stays empty and a later call may create again.
            MarkInitialized(lockStream);
            return created;
        }

        /// <summary>
        /// 验证调用方身份仍与磁盘记录一致后，在加密文件中记录重新绑定的期望授权版本。
        /// </summary>
        public Identity PrepareRebind(Identity expectedIdentity, long authorizationVersion)
        {
            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("没有原设备身份，不能重新绑定。");
            // Compares owner, installation, device and authorization version. If another process
            // changed any of them since the caller read its snapshot, the method throws.
            ValidateExpectedIdentity(expectedIdentity, current);

            // The device must be bound, not unbinding, and the new version must be positive and
            // not below the stored one. For example, with a stored version of 5, a request for 4
            // throws while 5 or 6 is accepted.
            if (!current.DeviceId.HasValue || current.UnbindPending || authorizationVersion <= 0 ||
                authorizationVersion < current.AuthorizationVersion)
            {
                throw new System.InvalidOperationException("请先确认原设备及其解绑状态。");
            }

            // 若当前就是等待确认的重绑记录，保持其原始期望版本，确保云端结果使用同一版本核对。
            if (current.RebindExpectedAuthorizationVersion.HasValue)
            {
                return current;
            }

            // Copies every field and adds only the expected authorization version; any unconfirmed
            // PendingReport is carried over.
            Identity pending = new(
                current.OwnerUserId,
                current.InstallationId,
                current.DeviceId,
                current.ReportSequence,
                current.EndpointVersion,
                current.AuthorizationVersion,
                current.RemoteEnabled,
                current.Revoked,
                current.ServerTime,
                current.PendingReport,
                current.PresenceGeneration,
                authorizationVersion);
            WriteIdentity(pending, false);
            MarkInitialized(lockStream);
            return pending;
        }

        /// <summary>
        /// Saves a cloud registration or rebind confirmation. It serves both the first
        /// registration, where the stored DeviceId is null, and a confirmed rebind, which is
        /// selected by rebind.
        /// </summary>
        public Identity SaveRegistration(
            Identity expectedIdentity,
            ReportConfirmation confirmation,
            bool rebind = false)
        {
            System.ArgumentNullException.ThrowIfNull(expectedIdentity);
            System.ArgumentNullException.ThrowIfNull(confirmation);

            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ??
                throw new System.InvalidOperationException("设备身份文件已丢失，请保留现状并处理恢复，不能直接保存登记确认。");
            // DeviceId is deliberately left out of this comparison, unlike
            // ValidateExpectedIdentity. This lets a snapshot taken before the first registration,
            // with a null DeviceId, still match.
            if (expectedIdentity.OwnerUserId != _mInt32OwnerUserId ||
                expectedIdentity.InstallationId != current.InstallationId ||
                expectedIdentity.AuthorizationVersion != current.AuthorizationVersion)
            {
                throw new System.InvalidOperationException("设备身份已变化，请停止本轮登记并重新读取当前身份。");
            }
            // Unbind intent blocks both paths. Without rebind, there must be no pending report and
            // no rebind marker. With rebind, a marker must exist, match the caller's snapshot, and
            // the confirmation must be unrevoked and exactly one version above it. For example, an
            // expected version of 6 accepts a confirmation of 7 and rejects 6 or 8.
            if (current.UnbindPending ||
                (!rebind && (current.PendingReport != null || current.RebindExpectedAuthorizationVersion.HasValue)) ||
                (rebind && (!current.RebindExpectedAuthorizationVersion.HasValue ||
                    expectedIdentity.RebindExpectedAuthorizationVersion != current.RebindExpectedAuthorizationVersion ||
                     confirmation.Revoked ||
                     confirmation.AuthorizationVersion - 1 != current.RebindExpectedAuthorizationVersion.Value)))
            {
                throw new System.InvalidOperationException("设备仍有待确认上报，请先处理原上报，不能用登记确认覆盖。");
            }
            // The cloud DeviceId must be non-empty and equal to any existing one. The sequence,
            // endpoint version and authorization version may not go backwards, and the server time
            // must be in UTC.
            if (confirmation.DeviceId == System.Guid.Empty ||
                (current.DeviceId.HasValue && current.DeviceId.Value != confirmation.DeviceId) ||
                confirmation.ReportSequence < current.ReportSequence ||
                confirmation.EndpointVersion < current.EndpointVersion ||
                confirmation.AuthorizationVersion < current.AuthorizationVersion ||
                confirmation.ServerTime.Offset != System.TimeSpan.Zero)
            {
                throw new System.InvalidOperationException("设备登记确认与现有记录冲突，已保留原身份。");
            }

            // Takes every counter and flag from the confirmation. The shorter constructor clears
            // the pending report, the rebind marker and the unbind flag, while PresenceGeneration
            // is kept.
            var updated = new Identity(
                _mInt32OwnerUserId,
                current.InstallationId,
                confirmation.DeviceId,
                confirmation.ReportSequence,
                confirmation.EndpointVersion,
                confirmation.AuthorizationVersion,
                confirmation.RemoteEnabled,
                confirmation.Revoked,
                confirmation.ServerTime,
                null,
                current.PresenceGeneration);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
            return updated;
        }

        /// <summary>
        /// Drops the rebind marker after the cloud refuses the rebind; the rest of the record,
        /// including any pending report, stays as it is.
        /// </summary>
        public void DiscardRejectedRebind(Identity expectedIdentity)
        {
            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("设备身份已丢失。");
            ValidateExpectedIdentity(expectedIdentity, current);
            // Returns without writing when there is no marker, or when the caller's snapshot names
            // a different expected version. A repeated call is therefore a no-op, and a stale
            // caller cannot clear a newer rebind.
            if (!current.RebindExpectedAuthorizationVersion.HasValue ||
                current.RebindExpectedAuthorizationVersion != expectedIdentity.RebindExpectedAuthorizationVersion)
            {
                return;
            }

            Identity updated = new(
                current.OwnerUserId,
                current.InstallationId,
                current.DeviceId,
                current.ReportSequence,
                current.EndpointVersion,
                current.AuthorizationVersion,
                current.RemoteEnabled,
                current.Revoked,
                current.ServerTime,
                current.PendingReport,
                current.PresenceGeneration,
                null);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
        }

        /// <summary>
        /// 云端已确认撤销时，原子地把本地待发记录收敛为不能再启用的身份。
        /// </summary>
        public Identity SaveCloudRevocation(Identity expectedIdentity, ReportConfirmation confirmation)
        {
            System.ArgumentNullException.ThrowIfNull(confirmation);

            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("设备身份已丢失。");
            ValidateExpectedIdentity(expectedIdentity, current);
            // The device must be bound and match the caller and the confirmation. No unbind or
            // rebind may be pending, the confirmation must say revoked and not enabled, counters
            // may not go backwards, and the server time must be set and in UTC.
            if (!current.DeviceId.HasValue || expectedIdentity.DeviceId != current.DeviceId ||
                confirmation.DeviceId != current.DeviceId.Value || current.UnbindPending ||
                current.RebindExpectedAuthorizationVersion.HasValue ||
                !confirmation.Revoked || confirmation.RemoteEnabled ||
                confirmation.ReportSequence < current.ReportSequence ||
                confirmation.EndpointVersion < current.EndpointVersion ||
                confirmation.AuthorizationVersion < current.AuthorizationVersion ||
                confirmation.ServerTime == default ||
                confirmation.ServerTime.Offset != System.TimeSpan.Zero)
            {
                throw new System.InvalidOperationException("云端撤销确认与本机身份冲突，已保留原状态。");
            }

            // Revoked is fixed to true and RemoteEnabled to false. Any unconfirmed report is
            // discarded because it can no longer be sent.
            Identity updated = new(
                current.OwnerUserId,
                current.InstallationId,
                current.DeviceId,
                confirmation.ReportSequence,
                confirmation.EndpointVersion,
                confirmation.AuthorizationVersion,
                false,
                true,
                confirmation.ServerTime,
                null,
                current.PresenceGeneration);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
            return updated;
        }
        /// <summary>
        /// Records unbind intent without an expected snapshot. It only needs a bound device with no
        /// rebind awaiting its result, and a revoked device still qualifies.
        /// </summary>
        public Identity PrepareUnbind()
        {
            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("尚无已绑定设备。");
            if (!current.DeviceId.HasValue || current.RebindExpectedAuthorizationVersion.HasValue)
            {
                throw new System.InvalidOperationException("设备未绑定或原绑定结果待确认。");
            }
            // Calling it again returns the stored record unchanged, so the same intent can be
            // retried.
            if (current.UnbindPending)
            {
                return current;
            }

            // Clears the pending report, because ParseIdentity rejects unbind intent combined with
            // a pending report; the unbind takes its place.
            Identity unbinding = new(current.OwnerUserId, current.InstallationId, current.DeviceId,
                current.ReportSequence, current.EndpointVersion, current.AuthorizationVersion,
                current.RemoteEnabled, current.Revoked, current.ServerTime,
                null, current.PresenceGeneration, null, true);
            WriteIdentity(unbinding, false);
            MarkInitialized(lockStream);
            return unbinding;
        }

        public Identity SaveUnbindConfirmation(Identity expectedIdentity, ReportConfirmation confirmation)
        {
            System.ArgumentNullException.ThrowIfNull(confirmation);
            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("原设备身份已丢失。");
            ValidateExpectedIdentity(expectedIdentity, current);
            // Both the caller's snapshot and the disk must still show unbind intent, so a
            // confirmation from before PrepareUnbind cannot be applied here.
            if (!expectedIdentity.UnbindPending || !current.UnbindPending ||
                !current.DeviceId.HasValue || confirmation.DeviceId != current.DeviceId.Value ||
                confirmation.RemoteEnabled || !confirmation.Revoked ||
                confirmation.ReportSequence < current.ReportSequence ||
                confirmation.EndpointVersion < current.EndpointVersion ||
                confirmation.AuthorizationVersion < current.AuthorizationVersion ||
                confirmation.ServerTime == default || confirmation.ServerTime.Offset != System.TimeSpan.Zero)
            {
                throw new System.InvalidOperationException("解绑确认与原设备冲突，已保留解绑意图。");
            }

            // Through the shorter constructor this clears UnbindPending; DeviceId is kept, with
            // Revoked true and RemoteEnabled false.
            Identity updated = new(current.OwnerUserId, current.InstallationId, current.DeviceId,
                confirmation.ReportSequence, confirmation.EndpointVersion, confirmation.AuthorizationVersion,
                false, true, confirmation.ServerTime, null, current.PresenceGeneration);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
            return updated;
        }

        /// <summary>
        /// 写上报请求前先把唯一序号及载荷落盘；因此响应丢失时仍可精确重试。
        /// </summary>
        public Identity PrepareReport(
            Identity expectedIdentity,
            string act,
            bool remoteEnabled,
            string endpointsJson,
            string[]? macAddressList = null)
        {
            // Input is normalized and validated before the lock is taken, so malformed arguments
            // fail without touching any file. A bad address list escapes from here as
            // JsonException.
            System.ArgumentNullException.ThrowIfNull(expectedIdentity);
            string normalizedEndpointsJson = NormalizeEndpointsJson(endpointsJson);
            ValidateReportAction(act, remoteEnabled, normalizedEndpointsJson);
            string? pendingMacAddressListJson = NormalizePendingMacAddressList(macAddressList);

            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("设备身份文件已丢失，不能准备上报。");
            ValidateExpectedIdentity(expectedIdentity, current);
            // Reports need a registered, unrevoked device that is neither rebinding nor unbinding,
            // and the caller must hold the same DeviceId.
            if (!current.DeviceId.HasValue || current.Revoked || current.UnbindPending ||
                current.RebindExpectedAuthorizationVersion.HasValue ||
                expectedIdentity.DeviceId != current.DeviceId)
            {
                throw new System.InvalidOperationException("设备尚未登记、已撤销或身份已变化，不能准备上报。");
            }

            // With a report already pending, a call with identical content returns the stored
            // record so the caller resends it unchanged; any other content throws. Endpoint
            // objects are rebuilt in a fixed key order, so reordered keys still count as
            // identical, but a reordered array does not.
            if (current.PendingReport != null)
            {
                if (current.PendingReport.Act != act ||
                    current.PendingReport.RemoteEnabled != remoteEnabled ||
                    !string.Equals(
                        current.PendingReport.EndpointsJson,
                        normalizedEndpointsJson,
                        System.StringComparison.Ordinal) ||
                    current.PendingReport.MacAddressListJson != pendingMacAddressListJson)
                {
                    throw new System.InvalidOperationException("原上报结果尚未确认，请先重试原上报，不能覆盖为新内容。");
                }
                return current;
            }

            // 没有待发请求时，调用方看到的已确认序号必须与当前一致；不能猜测新序号。
            if (expectedIdentity.ReportSequence != current.ReportSequence || current.ReportSequence == long.MaxValue)
            {
                throw new System.InvalidOperationException("已确认序号已变化或耗尽，请重新读取身份并处理，不能猜测新序号。");
            }

            // The pending sequence is the confirmed one plus one; for example, confirmed 9 gives
            // pending 10. The checked keyword is a second guard against overflow.
            PendingReport pending = new(act, checked(current.ReportSequence + 1),
                remoteEnabled, normalizedEndpointsJson, pendingMacAddressListJson);
            Identity updated = CopyWithPendingReport(current, pending);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
            return updated;
        }

        /// <summary>
        /// 只有当前加密身份仍是调用方预期的待发请求时，才允许确认或清除；旧进程不能覆盖新上报。
        /// </summary>
        public Identity SaveReportConfirmation(
            Identity expectedIdentity,
            PendingReport expectedReport,
            ReportConfirmation confirmation)
        {
            System.ArgumentNullException.ThrowIfNull(expectedIdentity);
            System.ArgumentNullException.ThrowIfNull(expectedReport);
            System.ArgumentNullException.ThrowIfNull(confirmation);

            using System.IO.FileStream lockStream = AcquireLock();
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("设备身份文件已丢失，不能保存上报确认。");
            // A rebind or unbind awaiting its result must be settled first, so a report
            // confirmation can never overwrite it.
            if (current.RebindExpectedAuthorizationVersion.HasValue || current.UnbindPending)
            {
                throw new System.InvalidOperationException("绑定或解绑结果待确认，不能覆盖原状态。");
            }
            ValidateExpectedIdentity(expectedIdentity, current);
            // The confirmation must name this device and the exact sequence that was sent, echo
            // the RemoteEnabled value of that report, and not be revoked. Revocations go through
            // SaveCloudRevocation instead.
            if (expectedIdentity.DeviceId != current.DeviceId ||
                confirmation.DeviceId == System.Guid.Empty || confirmation.DeviceId != current.DeviceId ||
                confirmation.ReportSequence != expectedReport.ReportSequence ||
                confirmation.EndpointVersion < current.EndpointVersion ||
                confirmation.AuthorizationVersion < current.AuthorizationVersion ||
                confirmation.RemoteEnabled != expectedReport.RemoteEnabled || confirmation.Revoked ||
                confirmation.ServerTime == default || confirmation.ServerTime.Offset != System.TimeSpan.Zero)
            {
                throw new System.InvalidOperationException("上报确认与本机记录冲突，已保留原身份及待发记录。");
            }

            // 相同确认可幂等重放；旧进程的不同确认不能退役新进程。
            if (confirmation.ReportSequence == current.ReportSequence &&
                confirmation.EndpointVersion == current.EndpointVersion &&
                confirmation.AuthorizationVersion == current.AuthorizationVersion &&
                confirmation.RemoteEnabled == current.RemoteEnabled &&
                confirmation.Revoked == current.Revoked)
            {
                return current;
            }

            // The stored pending report must be exactly the caller's report, and the confirmation
            // must be the next number. For example, stored 9 with pending 10 accepts only
            // confirmation 10.
            if (current.PendingReport == null ||
                !SameReport(current.PendingReport, expectedReport) ||
                current.ReportSequence == long.MaxValue ||
                confirmation.ReportSequence != current.ReportSequence + 1)
            {
                throw new System.InvalidOperationException("上报确认不是当前待发请求，不能推进或清除记录。");
            }

            // Advances the counters, clears the pending report and keeps PresenceGeneration.
            Identity updated = new(_mInt32OwnerUserId, current.InstallationId, confirmation.DeviceId,
                confirmation.ReportSequence, confirmation.EndpointVersion, confirmation.AuthorizationVersion,
                confirmation.RemoteEnabled, confirmation.Revoked, confirmation.ServerTime,
                null, current.PresenceGeneration);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
            return updated;
        }

        /// <summary>
        /// Only owner, installation, device and authorization version are compared. A caller's
        /// snapshot therefore stays valid after report sequences or presence generations change.
        /// </summary>
        private void ValidateExpectedIdentity(Identity expectedIdentity, Identity currentIdentity)
        {
            if (expectedIdentity.OwnerUserId != _mInt32OwnerUserId ||
                expectedIdentity.InstallationId != currentIdentity.InstallationId ||
                expectedIdentity.DeviceId != currentIdentity.DeviceId ||
                expectedIdentity.AuthorizationVersion != currentIdentity.AuthorizationVersion)
            {
                throw new System.InvalidOperationException("设备身份已变化，请停止本轮上报。");
            }
        }

        /// <summary>
        /// Compares all five fields with ordinal string equality, and treats two null address lists
        /// as equal.
        /// </summary>
        private static bool SameReport(PendingReport firstReport, PendingReport secondReport)
        {
            return firstReport.Act == secondReport.Act &&
                firstReport.ReportSequence == secondReport.ReportSequence &&
                firstReport.RemoteEnabled == secondReport.RemoteEnabled &&
                firstReport.EndpointsJson == secondReport.EndpointsJson &&
                firstReport.MacAddressListJson == secondReport.MacAddressListJson;
        }

        /// <summary>
        /// Uses the shorter constructor, so the copy always has no rebind marker and no unbind
        /// intent.
        /// </summary>
        private static Identity CopyWithPendingReport(Identity identity, PendingReport? pendingReport)
        {
            return new Identity(
                identity.OwnerUserId,
                identity.InstallationId,
                identity.DeviceId,
                identity.ReportSequence,
                identity.EndpointVersion,
                identity.AuthorizationVersion,
                identity.RemoteEnabled,
                identity.Revoked,
                identity.ServerTime,
                pendingReport,
                identity.PresenceGeneration);
        }

        /// <summary>
        /// 原子申请当前已启用远程身份的下一个在线代次。
        /// </summary>
        public Identity AllocatePresenceGeneration()
        {
            using System.IO.FileStream lockStream = AcquireLock();
            // Only a registered, enabled and unrevoked device with no bind or unbind change
            // waiting may take a generation. Reaching long.MaxValue stops further allocation
            // instead of overflowing.
            Identity current = ReadExisting() ?? throw new System.InvalidOperationException("设备身份不存在。");
            if (!current.DeviceId.HasValue || !current.RemoteEnabled || current.Revoked ||
                current.UnbindPending || current.RebindExpectedAuthorizationVersion.HasValue ||
                current.PresenceGeneration == long.MaxValue)
            {
                throw new System.InvalidOperationException("设备尚未启用或运行代次不可继续使用。");
            }

            // Increments the generation by one, for example from 0 to 1, and keeps every other
            // field, including any pending report.
            Identity updated = new(current.OwnerUserId, current.InstallationId, current.DeviceId,
                current.ReportSequence, current.EndpointVersion, current.AuthorizationVersion,
                current.RemoteEnabled, current.Revoked, current.ServerTime, current.PendingReport,
                current.PresenceGeneration + 1);
            WriteIdentity(updated, false);
            MarkInitialized(lockStream);
            return updated;
        }

        /// <summary>
        /// Creates the directory if needed and rejects links on the directory and the lock path. It
        /// then opens the lock with FileShare.None, so the lock is held until the caller disposes
        /// the stream.
        /// </summary>
        private System.IO.FileStream AcquireLock()
        {
            System.IO.Directory.CreateDirectory(_mStringDirectory);
            RejectLink(_mStringDirectory);
            string lockPath = _mStringFilePath + ".lock";
            RejectLink(lockPath);

            try
            {
                // A second opener, in this or another process, gets an IOException at once and
                // sees InvalidOperationException. The call never waits, and the lock file is never
                // deleted.
                return new System.IO.FileStream(lockPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            }
            catch (System.IO.IOException)
            {
                throw new System.InvalidOperationException("设备身份正在使用或暂不可写，请稍后重试。");
            }
        }

        /// <summary>
        /// 锁文件不是 DPAPI 容器；首次获得独占空文件后写入固定占位字节，用以记录身份文件曾经存在。
        /// </summary>
        private static void MarkInitialized(System.IO.FileStream lockStream)
        {
            // Writes only into an empty lock file, so repeated calls keep it at one byte.
            // Flush(true) pushes the byte to disk before the lock is released.
            if (lockStream.Length == 0)
            {
                lockStream.WriteByte(1);
                lockStream.Flush(true);
            }
        }

        private Identity? ReadExisting()
        {
            // The link check runs before opening, so a record replaced by a reparse point is
            // refused instead of followed.
            RejectLink(_mStringFilePath);
            System.IO.FileStream stream;
            try
            {
                stream = new System.IO.FileStream(_mStringFilePath, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.Read);
            }
            catch (System.IO.FileNotFoundException)
            {
                // Returns null only when the record file itself is absent; all other open failures
                // propagate to the caller.
                return null;
            }

            using (stream)
            {
                // An empty or oversized file is refused without being decrypted and is left in
                // place.
                if (stream.Length <= 0 || stream.Length > MaximumFileBytes)
                {
                    throw new System.InvalidOperationException("设备身份文件大小异常，已保留原文件，请处理恢复。");
                }

                byte[] encrypted = new byte[stream.Length];
                byte[]? plain = null;
                try
                {
                    stream.ReadExactly(encrypted);
                    // Decryption uses the current user's key and entropy tied to this owner, so a
                    // file copied from another owner's name, or from another Windows user, fails
                    // here.
                    plain = System.Security.Cryptography.ProtectedData.Unprotect(encrypted,
                        ProtectionEntropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    // Strict UTF-8 decoding throws on invalid bytes instead of replacing them.
                    string json = new System.Text.UTF8Encoding(false, true).GetString(plain);
                    return ParseIdentity(json);
                }
                catch (System.Exception exception) when (
                    exception is System.Security.Cryptography.CryptographicException or
                    Newtonsoft.Json.JsonException or System.Text.DecoderFallbackException or
                    System.IO.EndOfStreamException or System.ArgumentException)
                {
                    throw new System.InvalidOperationException("设备身份无法解密或内容损坏，已保留原文件，请处理恢复。");
                }
                finally
                {
                    // Both buffers are zeroed whatever the outcome, so decrypted text does not
                    // stay in these arrays.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(encrypted);
                    if (plain != null)
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
                    }
                }
            }
        }

        /// <summary>
        /// Any reparse point, such as a symbolic link or junction, causes a refusal. A missing path
        /// is accepted, and any other error from GetAttributes propagates.
        /// </summary>
        private static void RejectLink(string path)
        {
            try
            {
                System.IO.FileAttributes attributes = System.IO.File.GetAttributes(path);
                if ((attributes & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new System.InvalidOperationException("设备身份目录或文件不能使用链接，请检查存储位置。");
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }
        }

        /// <summary>
        /// DPAPI needs the same entropy to decrypt. Changing this prefix or the owner formatting
        /// would make every existing file unreadable.
        /// </summary>
        private byte[] ProtectionEntropy()
        {
            return System.Text.Encoding.UTF8.GetBytes(
                "ObsaRix.RemoteDevice.Identity.v1:" + _mInt32OwnerUserId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void WriteIdentity(Identity identity, bool create)
        {
            // The key names match what ParseIdentity reads. The format is always written as
            // version 2, and absent optional values are written as JSON null.
            var data = new JObject
            {
                ["format_version"] = FormatVersion,
                ["owner_user_id"] = identity.OwnerUserId,
                ["installation_id"] = identity.InstallationId.ToString("D"),
                ["rebind_expected_authorization_version"] = identity.RebindExpectedAuthorizationVersion,
                ["device_id"] = identity.DeviceId?.ToString("D"),
                ["report_sequence"] = identity.ReportSequence,
                ["presence_generation"] = identity.PresenceGeneration,
                ["endpoint_version"] = identity.EndpointVersion,
                ["authorization_version"] = identity.AuthorizationVersion,
                ["remote_enabled"] = identity.RemoteEnabled,
                ["revoked"] = identity.Revoked,
                ["unbind_pending"] = identity.UnbindPending,
                ["server_time"] = identity.ServerTime?.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ["pending_report"] = identity.PendingReport == null
                    ? Newtonsoft.Json.Linq.JValue.CreateNull()
                    : new Newtonsoft.Json.Linq.JObject
                    {
                        ["act"] = identity.PendingReport.Act,
                        ["report_sequence"] = identity.PendingReport.ReportSequence,
                        ["remote_enabled"] = identity.PendingReport.RemoteEnabled,
                        ["endpoints"] = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(
                            identity.PendingReport.EndpointsJson,
                            new JsonSerializerSettings
                            {
                                DateParseHandling = DateParseHandling.None,
                                MaxDepth = 4
                            })
                    }
            };
            // The address list is added only when present, so the pending object has four
            // properties, or five with addresses, which is the count ParseIdentity checks.
            if (identity.PendingReport?.MacAddressListJson is not null &&
                data["pending_report"] is JObject pendingData)
            {
                pendingData["mac_address_list"] = Newtonsoft.Json.Linq.JArray.Parse(
                    identity.PendingReport.MacAddressListJson);
            }

            byte[] plain = System.Text.Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            byte[]? encrypted = null;
            // A unique temporary name next to the target keeps the swap inside one directory.
            string temporaryPath = _mStringFilePath + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                encrypted = System.Security.Cryptography.ProtectedData.Protect(plain, ProtectionEntropy(),
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The same limit is applied on read, so a file that is too large is never written.
                if (encrypted.Length > MaximumFileBytes)
                {
                    throw new System.InvalidOperationException("设备身份及待发内容超出保存限额，已保留原文件。");
                }
                // CreateNew refuses any existing file at that name, and WriteThrough with
                // Flush(true) puts the bytes on disk before the swap.
                using (var output = new System.IO.FileStream(temporaryPath, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
                {
                    output.Write(encrypted);
                    output.Flush(true);
                }

                // The target is checked for links again right before it is replaced.
                RejectLink(_mStringFilePath);
                // A new record is moved into place, and the move fails if a file already exists.
                // An update uses File.Replace, which needs the target to exist; callers have read
                // it under the lock.
                if (create)
                {
                    System.IO.File.Move(temporaryPath, _mStringFilePath);
                }
                else
                {
                    System.IO.File.Replace(temporaryPath, _mStringFilePath, null);
                }
            }
            finally
            {
                // Both buffers are always zeroed. After a successful swap the temporary name no
                // longer exists, and cleanup errors are swallowed so they cannot hide the original
                // exception.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
                if (encrypted != null)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(encrypted);
                }
                try
                {
                    System.IO.File.Delete(temporaryPath);
                }
                catch (System.IO.IOException)
                {
                }
                catch (System.UnauthorizedAccessException)
                {
                }
            }
        }

        private static void ValidateReportAction(string act, bool remoteEnabled, string endpointsJson)
        {
            // Only these three action names are allowed.
            if (act != "ReportSnapshot" && act != "EnableDiscovery" && act != "DisableDiscovery")
            {
                throw new System.ArgumentException("不支持的待发上报操作。", nameof(act));
            }

            // EnableDiscovery requires enabled, and DisableDiscovery requires disabled with an
            // empty endpoint list. The comparison is against normalized text, so an input of "[ ]"
            // becomes "[]" and passes.
            if ((act == "EnableDiscovery" && !remoteEnabled) ||
                (act == "DisableDiscovery" && (remoteEnabled || endpointsJson != "[]")))
            {
                throw new System.ArgumentException("待发操作与发现开关或候选集合不一致。");
            }
        }

        /// <summary>
        /// Null and an empty array both become null. Up to 64 entries are allowed, each exactly 12
        /// uppercase hex characters: "AABBCCDDEEFF" passes, while lowercase or separated forms are
        /// rejected.
        /// </summary>
        private static string? NormalizePendingMacAddressList(string[]? addresses)
        {
            if (addresses == null || addresses.Length == 0)
            {
                return null;
            }

            if (addresses.Length > 64 ||
                addresses.Any(address => address == null || address.Length != 12 ||
                    address.Any(character => !((character >= '0' && character <= '9') ||
                        (character >= 'A' && character <= 'F')))))
            {
                // Throws JsonException, which ReadExisting turns into its corruption error and
                // PrepareReport lets through unchanged.
                throw new JsonException("待发网卡地址列表格式错误。");
            }

            return JsonConvert.SerializeObject(addresses);
        }

        /// <summary>
        /// 重新验证持久化的待发候选集合，阻止篡改文件中的候选地址。
        /// </summary>
        private static string NormalizeEndpointsJson(string endpointsJson)
        {
            // Empty, whitespace-only or over-long text is refused before parsing.
            if (string.IsNullOrWhiteSpace(endpointsJson) ||
                endpointsJson.Length > MaximumEndpointsCharacters)
            {
                throw new System.ArgumentException("待发候选内容为空或超出限额。", nameof(endpointsJson));
            }

            try
            {
                using var reader = new System.IO.StringReader(endpointsJson);
                using var jsonReader = new JsonTextReader(reader)
                {
                    MaxDepth = 4,
                    DateParseHandling = DateParseHandling.None
                };
                // The root must be an array and duplicate keys are errors, so an object root or an
                // entry with two Port keys fails here.
                var endpoints = Newtonsoft.Json.Linq.JArray.Load(jsonReader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // A further token after the array, as in "[] []", is rejected, and at most five
                // entries are allowed.
                if (jsonReader.Read() || endpoints.Count > 5)
                {
                    throw new JsonException();
                }

                string[] allowedFields =
                {
                    "Kind", "Ipv6", "Hostname", "Scheme", "Port",
                    "Priority", "LocalHttpOk", "CheckedAt"
                };
                var normalized = new Newtonsoft.Json.Linq.JArray();
                int ipv6Count = 0;
                int hostname = 0;
                foreach (Newtonsoft.Json.Linq.JToken? token in endpoints)
                {
                    // Every entry must be an object using only the eight listed keys.
                    if (token is not Newtonsoft.Json.Linq.JObject endpoint || endpoint.Properties()
                        .Any(property => !allowedFields.Contains(property.Name)))
                    {
                        throw new JsonException();
                    }

                    // Kind, Port, Priority and Scheme are required. ReadInteger refuses a minus
                    // sign, so Priority is checked only against 255.
                    long kind = ReadInteger(endpoint, "Kind");
                    long port = ReadInteger(endpoint, "Port");
                    long priority = ReadInteger(endpoint, "Priority");
                    string scheme = ReadText(endpoint, "Scheme");
                    string? ipv6 = ReadOptionalReportText(endpoint, "Ipv6", 128);
                    string? dns = ReadOptionalReportText(endpoint, "Hostname", 253);
                    string? checkedAt = ReadOptionalReportText(endpoint, "CheckedAt", 64);
                    // The port must be 1 to 65535, the scheme exactly http or https, and
                    // LocalHttpOk a real boolean, not a string such as "true".
                    if (port is < 1 or > 65535 || priority > 255 ||
                        (scheme != "http" && scheme != "https") ||
                        (endpoint["LocalHttpOk"] is not Newtonsoft.Json.Linq.JToken httpValue ||
                         httpValue.Type != JTokenType.Boolean))
                    {
                        throw new JsonException();
                    }

                    bool localHttpOk = endpoint["LocalHttpOk"]!.Value<bool>();
                    // Kind 1 allows up to four entries with an address and no hostname; a positive
                    // LocalHttpOk needs a CheckedAt value.
                    if (kind == 1)
                    {
                        if (++ipv6Count > 4 || string.IsNullOrWhiteSpace(ipv6) || dns != null ||
                            (localHttpOk && checkedAt == null))
                        {
                            throw new JsonException();
                        }
                    }
                    else if (kind == 2)
                    {
                        // Kind 2 allows one entry with a hostname only. These two limits give at
                        // most five entries, matching the count check above.
                        if (++hostname > 1 || string.IsNullOrWhiteSpace(dns) || ipv6 != null ||
                            localHttpOk || checkedAt != null)
                        {
                            throw new JsonException();
                        }
                    }
                    else
                    {
                        throw new JsonException();
                    }

                    // Each entry is rebuilt with a fixed key order and all eight keys, absent ones
                    // as null. Equal payloads therefore always produce identical text.
                    normalized.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["Kind"] = kind,
                        ["Ipv6"] = ipv6,
                        ["Hostname"] = dns,
                        ["Scheme"] = scheme,
                        ["Port"] = port,
                        ["Priority"] = priority,
                        ["LocalHttpOk"] = localHttpOk,
                        ["CheckedAt"] = checkedAt
                    });
                }

                return normalized.ToString(Formatting.None);
            }
            catch (JsonException)
            {
                throw new System.ArgumentException("待发候选模板格式不正确，未保存任何修改。", nameof(endpointsJson));
            }
        }

        /// <summary>
        /// A missing or null value gives null. Otherwise the value must be a string no longer than
        /// maximumLength, and an empty string passes here.
        /// </summary>
        private static string? ReadOptionalReportText(Newtonsoft.Json.Linq.JObject data, string name, int maximumLength)
        {
            Newtonsoft.Json.Linq.JToken? token = data[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type != JTokenType.String || token.Value<string>()!.Length > maximumLength)
            {
                throw new JsonException();
            }

            return token.Value<string>();
        }

        private Identity ParseIdentity(string json)
        {
            // Allows a nesting depth of 8 for the record around the endpoints, and
            // DateParseHandling.None keeps server_time as plain text for the exact parse below.
            using var reader = new System.IO.StringReader(json);
            using var jsonReader = new JsonTextReader(reader)
            {
                MaxDepth = 8,
                DateParseHandling = DateParseHandling.None
            };
            var data = JObject.Load(jsonReader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            // Trailing tokens, unknown formats, or another owner's id make the whole file invalid.
            long format = ReadInteger(data, "format_version");
            if (jsonReader.Read() || (format != 1 && format != 2) ||
                ReadInteger(data, "owner_user_id") != _mInt32OwnerUserId)
            {
                throw new JsonException("设备身份格式或归属不正确。");
            }

            // The rebind key may be missing or null; when present it must be a positive integer.
            long? rebindExpectedAuthorizationVersion = null;
            Newtonsoft.Json.Linq.JToken? rebindToken = data["rebind_expected_authorization_version"];
            if (rebindToken != null && rebindToken.Type != JTokenType.Null)
            {
                rebindExpectedAuthorizationVersion = ReadInteger(data, "rebind_expected_authorization_version");
                if (rebindExpectedAuthorizationVersion <= 0)
                {
                    throw new JsonException("重新绑定版本格式不正确。");
                }
            }

            System.Guid installationId = ReadGuid(data, "installation_id");
            // The device_id key must exist: a missing key fails in ReadGuid, while an explicit
            // null means unregistered.
            System.Guid? deviceId = data["device_id"]?.Type == JTokenType.Null
                ? null
                : ReadGuid(data, "device_id");
            long reportSequence = ReadInteger(data, "report_sequence");
            // A missing presence_generation reads as 0, but a present one must be a non-negative
            // integer.
            long presenceGeneration = data["presence_generation"] == null
                ? 0
                : ReadInteger(data, "presence_generation");
            long endpointVersion = ReadInteger(data, "endpoint_version");
            long authorizationVersion = ReadInteger(data, "authorization_version");
            if (data["remote_enabled"] is not Newtonsoft.Json.Linq.JToken remoteToken ||
                remoteToken.Type != JTokenType.Boolean ||
                data["revoked"] is not Newtonsoft.Json.Linq.JToken revokedToken ||
                revokedToken.Type != JTokenType.Boolean)
            {
                throw new JsonException("设备状态格式不正确。");
            }
            bool remoteEnabled = data["remote_enabled"]!.Value<bool>();
            bool revoked = data["revoked"]!.Value<bool>();
            System.DateTimeOffset? serverTime = null;
            // The server_time key must also exist. A value other than null must round-trip the "O"
            // pattern with a zero offset, the same form WriteIdentity produces.
            if (data["server_time"]?.Type != JTokenType.Null)
            {
                if (!System.DateTimeOffset.TryParseExact(ReadText(data, "server_time"), "O",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var parsedServerTime) ||
                    parsedServerTime.Offset != System.TimeSpan.Zero)
                {
                    throw new JsonException("设备确认时间格式不正确。");
                }
                serverTime = parsedServerTime;
            }

            // DeviceId and ServerTime must both be present or both absent, and an unregistered
            // record must keep every counter at zero and both flags false.
            if ((deviceId.HasValue != serverTime.HasValue) ||
                (!deviceId.HasValue &&
                    (reportSequence != 0 || endpointVersion != 0 || authorizationVersion != 0 ||
                        remoteEnabled || revoked)))
            {
                throw new JsonException("设备确认信息不完整。");
            }

            PendingReport? pendingReport = null;
            // In a version 1 file, even a pending_report key whose value is null is rejected.
            if (format == 1 && data["pending_report"] != null)
            {
                throw new JsonException("旧设备身份不能包含待发扩展。");
            }

            // In version 2 the pending_report key is required; its value is either null or a
            // complete object.
            if (format == 2)
            {
                Newtonsoft.Json.Linq.JToken pending = data["pending_report"]!;
                // The object needs exactly four keys, or five when mac_address_list is an array,
                // plus a boolean remote_enabled and an endpoints array. act and report_sequence
                // are then checked by ReadText and ReadInteger.
                if (pending is Newtonsoft.Json.Linq.JObject pendingData &&
                    (((pendingData["mac_address_list"] == null &&
                        pendingData.Count != 4) ||
                     (pendingData["mac_address_list"] != null &&
                        pendingData.Count != 5)) ||
                        (pendingData["mac_address_list"] is not null and
                            not Newtonsoft.Json.Linq.JArray) ||
                        pendingData["remote_enabled"] is not
                            Newtonsoft.Json.Linq.JToken pendingRemote ||
                        pendingRemote.Type != JTokenType.Boolean ||
                        pendingData["endpoints"] is not Newtonsoft.Json.Linq.JArray))
                {
                    throw new JsonException("待发上报格式不完整。");
                }

                if (pending is Newtonsoft.Json.Linq.JObject validPendingData)
                {
                    string act = ReadText(validPendingData, "act");
                    long pendingSequence = ReadInteger(validPendingData, "report_sequence");
                    bool pendingEnabled = validPendingData["remote_enabled"]!.Value<bool>();
                    // Stored endpoints go through the same normalization and action rules as a new
                    // report, so an edited file fails these checks just as bad input would.
                    string pendingEndpointsJson = NormalizeEndpointsJson(
                        validPendingData["endpoints"]!.ToString(Formatting.None));
                    ValidateReportAction(act, pendingEnabled, pendingEndpointsJson);
                    // 一条待发请求只对应最近确认序号的下一号；防止旧文件回退或越界。
                    if (!deviceId.HasValue || revoked || reportSequence == long.MaxValue ||
                        pendingSequence != reportSequence + 1)
                    {
                        throw new JsonException("待发序号或设备状态与最近确认冲突。");
                    }
                    // The stored address list goes through the same normalization as at
                    // preparation time.
                    pendingReport = new PendingReport(act, pendingSequence,
                        pendingEnabled, pendingEndpointsJson,
                        NormalizePendingMacAddressList(
                            validPendingData["mac_address_list"]?.ToObject<string[]>()));
                }
                else if (pending == null || pending.Type != JTokenType.Null)
                {
                    throw new JsonException("设备身份缺少待发状态。");
                }
            }

            // The unbind_pending key is optional and defaults to false, but when present it must
            // be a boolean.
            Newtonsoft.Json.Linq.JToken? unbindPendingToken = data["unbind_pending"];
            if (unbindPendingToken != null && unbindPendingToken.Type != JTokenType.Boolean)
            {
                throw new JsonException("解绑状态格式不正确。");
            }
            bool unbindPending = unbindPendingToken?.Value<bool>() ?? false;
            // The same rule PrepareRebind enforces: a rebind marker needs a device and may not be
            // below the confirmed authorization version.
            if (rebindExpectedAuthorizationVersion.HasValue &&
                (!deviceId.HasValue || rebindExpectedAuthorizationVersion < authorizationVersion))
            {
                throw new JsonException("重新绑定版本与设备身份冲突。");
            }
            // The same rule PrepareUnbind keeps: unbind intent cannot coexist with a rebind marker
            // or a pending report.
            if (unbindPending && (!deviceId.HasValue || rebindExpectedAuthorizationVersion.HasValue ||
                pendingReport != null))
            {
                throw new JsonException("解绑状态与设备身份冲突。");
            }

            return new Identity(_mInt32OwnerUserId, installationId, deviceId, reportSequence, endpointVersion,
                authorizationVersion, remoteEnabled, revoked, serverTime, pendingReport, presenceGeneration,
                rebindExpectedAuthorizationVersion, unbindPending);
        }

        /// <summary>
        /// The token must be a JSON integer whose text parses with NumberStyles.None. "-1" fails
        /// because a sign is not allowed, and values beyond long fail too, so every stored integer
        /// is between 0 and long.MaxValue.
        /// </summary>
        private static long ReadInteger(JObject data, string name)
        {
            Newtonsoft.Json.Linq.JToken? token = data[name];
            if (token == null || token.Type != JTokenType.Integer ||
                !long.TryParse(token.ToString(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long value))
            {
                throw new JsonException("设备身份整数格式不正确。");
            }

            return value;
        }

        /// <summary>
        /// Requires a string token; an empty string is accepted.
        /// </summary>
        private static string ReadText(JObject data, string name)
        {
            if (data[name] is not Newtonsoft.Json.Linq.JToken token || token.Type != JTokenType.String)
            {
                throw new JsonException("设备身份文本格式不正确。");
            }

            return data[name]!.Value<string>()!;
        }

        /// <summary>
        /// Only the hyphenated 36-character "D" form is accepted, so braced forms fail. The empty
        /// GUID is also refused.
        /// </summary>
        private static System.Guid ReadGuid(JObject data, string name)
        {
            if (!System.Guid.TryParseExact(ReadText(data, name), "D", out System.Guid value) ||
                value == System.Guid.Empty)
            {
                throw new JsonException("设备身份标识格式不正确。");
            }
            return value;
        }
    }
}
