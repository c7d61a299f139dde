/*
 * Keeps one remote-device identity per owner user id as a DPAPI-encrypted JSON record on disk, and
 * moves it through a fixed lifecycle: creation, cloud registration, staged reports and their
 * confirmations, account rebind, unbind, revocation and presence-generation renewal. Each public
 * mutator follows the same order. It opens the sibling ".lock" file exclusively, reloads and
 * validates the stored record, checks the caller's expected snapshot against it, writes a new
 * immutable Identity through a temp-file swap, and then marks the lock file. Callers must pass
 * back the snapshot they got from an earlier call. A stale snapshot, a mismatched credential or a
 * cloud confirmation whose counters go backwards is rejected, and the stored record is left
 * unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;

namespace ObsaRix.Service;

/// <summary>
/// Holds no cached identity. Every call rereads the file, so separate instances and separate
/// processes see each other's writes once the lock is released.
/// </summary>
public sealed class RemoteDeviceIdentityStore
{
    private readonly int _ownerUserId;
    private readonly string _directory;
    private readonly string _path;

    /// <summary>
    /// Stores records under the current user's local application data folder, in ObsaRix\Remote.
    /// </summary>
    public RemoteDeviceIdentityStore(int ownerUserId)
    : this(ownerUserId, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObsaRix", "Remote")) { }

    /// <summary>
    /// Rejects a non-positive owner id and a relative directory. The file name embeds the owner id,
    /// so owner 42 uses "device-v2-42.dat" and the lock file "device-v2-42.dat.lock".
    /// </summary>
    internal RemoteDeviceIdentityStore(int ownerUserId, string storageDirectory)
    {
        if (ownerUserId <= 0) throw new ArgumentOutOfRangeException(nameof(ownerUserId));
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        if (!Path.IsPathFullyQualified(storageDirectory)) throw new ArgumentException("Remote device storage must use an absolute path.", nameof(storageDirectory));
        _ownerUserId = ownerUserId;
        _directory = Path.GetFullPath(storageDirectory);
        _path = Path.Combine(_directory, "device-v2-" + ownerUserId.ToString(CultureInfo.InvariantCulture) + ".dat");
    }

    /// <summary>
    /// Reads without taking the lock, so it may see a record that another process is about to
    /// replace. A missing file or directory gives null, while a damaged or foreign record still
    /// throws.
    /// </summary>
    public Identity? LoadIfPresent()
    {
        try
        {
            // A missing directory surfaces as DirectoryNotFoundException, which becomes null
            // below. A link in place of the directory throws.
            RejectReparsePoint(_directory);
            return Load();
        }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Returns the stored identity if there is one. Otherwise it mints an unregistered identity
    /// with a fresh installation id, a new credential, no device id, zero counters and both flags
    /// false.
    /// </summary>
    public Identity LoadOrCreate()
    {
        using var stream = OpenExclusive();
        var existing = Load();
        if (existing != null)
        {
            // Marks the lock file for records that existed before any marker byte was written, so
            // the check below can rely on it later.
            EnsureLockByte(stream);
            return existing;
        }
        // A non-empty lock file means an identity was saved here before. If the data file is now
        // gone, it refuses to mint a replacement instead of silently creating a new device.
        if (stream.Length != 0) throw new InvalidOperationException("代理设备身份存储状态无效。");
        var secret = RandomNumberGenerator.GetBytes(32);
        try
        {
            // 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it and
            // switching to the URL-safe alphabet gives the 43-character form that Deserialize
            // requires.
            var credential = Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var created = new Identity(_ownerUserId, Guid.NewGuid(), credential, null, 0, 0, 0, false, false, null);
            // Uses createNew, so the move fails rather than overwrite a record that appeared in
            // the meantime.
            Write(created, createNew: true);
            EnsureLockByte(stream);
            return created;
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// Stages a second credential for moving an active device to another account. If one is already
    /// staged, the same identity comes back, so repeated calls reuse one credential.
    /// </summary>
    public Identity PrepareRebind()
    {
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        // Only a registered device that is not in the middle of an unbind can start a rebind.
        if (!existing.DeviceId.HasValue || existing.UnbindPending) throw new InvalidOperationException("只能在已激活且未解绑的设备上更换账号。");
        if (existing.RebindCredential != null) return existing;
        var secret = RandomNumberGenerator.GetBytes(32);
        try
        {
            var credential = Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Copies every field unchanged and adds only the new rebind credential as the last
            // argument.
            var identity = new Identity(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential,
                existing.DeviceId, existing.ReportSequence, existing.EndpointVersion, existing.AuthorizationVersion,
                existing.RemoteEnabled, existing.Revoked, existing.ServerTime, existing.PendingReport, existing.PresenceGeneration, credential);
            Write(identity, createNew: false);
            EnsureLockByte(stream);
            return identity;
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// Records the cloud's registration answer. With rebind set it completes a staged rebind, so
    /// the staged credential becomes the device credential and the staged one is cleared.
    /// </summary>
    public Identity SaveRegistration(Identity expectedIdentity,
        RemoteDeviceCloudClient.RegistrationData confirmation, bool rebind = false)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity);
        ArgumentNullException.ThrowIfNull(confirmation);
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        // The caller's snapshot must belong to this owner, installation and current credential. A
        // snapshot taken before a rebind finished no longer matches.
        if (expectedIdentity.OwnerUserId != _ownerUserId
            || expectedIdentity.InstallationId != existing.InstallationId
            || !string.Equals(expectedIdentity.DeviceCredential, existing.DeviceCredential, StringComparison.Ordinal))
            throw new InvalidOperationException("代理设备凭据已过期，请重试。");
        // Ordinary registration is refused while a report or rebind is outstanding. A rebind
        // registration needs the exact staged credential and a confirmation that is not revoked.
        // Any pending unbind blocks both.
        if (existing.UnbindPending || (!rebind && (existing.PendingReport != null || existing.RebindCredential != null))
            || (rebind && (existing.RebindCredential == null || !string.Equals(expectedIdentity.RebindCredential, existing.RebindCredential, StringComparison.Ordinal) || confirmation.Revoked)))
            throw new InvalidOperationException("代理设备状态已经变化，请刷新后重试。");
        // The confirmed device id must be non-empty and match any device id already stored. The
        // three counters may stay equal but never go down, and the server time must be UTC.
        if (confirmation.DeviceId == Guid.Empty || (existing.DeviceId.HasValue && existing.DeviceId.Value != confirmation.DeviceId)
            || confirmation.ReportSequence < existing.ReportSequence || confirmation.EndpointVersion < existing.EndpointVersion
            || confirmation.AuthorizationVersion < existing.AuthorizationVersion || confirmation.ServerTime.Offset != TimeSpan.Zero)
            throw new InvalidOperationException("代理设备注册确认无效。");
        // For example, with device credential A and staged credential B, a rebind saves B as the
        // device credential. The trailing defaults clear the rebind credential and the unbind
        // flag, and the pending report is set to null.
        var identity = new Identity(_ownerUserId, existing.InstallationId, rebind ? existing.RebindCredential! : existing.DeviceCredential,
            confirmation.DeviceId, confirmation.ReportSequence, confirmation.EndpointVersion, confirmation.AuthorizationVersion,
            confirmation.RemoteEnabled, confirmation.Revoked, confirmation.ServerTime, null, existing.PresenceGeneration);
        Write(identity, createNew: false);
        EnsureLockByte(stream);
        return identity;
    }

    /// <summary>
    /// Drops a staged rebind credential after the cloud refused it. The call does nothing when no
    /// rebind is staged or the caller's staged credential differs, so a newer rebind is not
    /// discarded by an old caller.
    /// </summary>
    public void DiscardRejectedRebind(Identity expectedIdentity)
    {
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        ValidateOwner(expectedIdentity, existing); if (existing.RebindCredential == null || existing.RebindCredential != expectedIdentity.RebindCredential) return;
        // Rebuilds the record without the last constructor arguments, so the rebind credential
        // becomes null and everything else is kept.
        Write(new Identity(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential, existing.DeviceId,
            existing.ReportSequence, existing.EndpointVersion, existing.AuthorizationVersion,
            existing.RemoteEnabled, existing.Revoked, existing.ServerTime, existing.PendingReport, existing.PresenceGeneration), createNew: false);
        EnsureLockByte(stream);
    }

    /// <summary>
    /// Applies a cloud-side revocation. The confirmation must say revoked and disabled, and it must
    /// name the stored device id.
    /// </summary>
    public Identity SaveCloudRevocation(Identity expectedIdentity, RemoteDeviceCloudClient.RegistrationData confirmation)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        ValidateOwner(expectedIdentity, existing);
        // Refused while an unbind or rebind is in progress. Counters must not go backwards, and
        // the server time must be a set UTC value.
        if (!existing.DeviceId.HasValue || expectedIdentity.DeviceId != existing.DeviceId || confirmation.DeviceId != existing.DeviceId || existing.UnbindPending
            || existing.RebindCredential != null || !confirmation.Revoked || confirmation.RemoteEnabled || confirmation.ReportSequence < existing.ReportSequence
            || confirmation.EndpointVersion < existing.EndpointVersion || confirmation.AuthorizationVersion < existing.AuthorizationVersion
            || confirmation.ServerTime == default || confirmation.ServerTime.Offset != TimeSpan.Zero)
            throw new InvalidOperationException("云端撤销确认无效。");
        // Forces remote off and revoked on regardless of other inputs, and drops any pending
        // report.
        var identity = new Identity(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential, existing.DeviceId, confirmation.ReportSequence,
            confirmation.EndpointVersion, confirmation.AuthorizationVersion, false, true, confirmation.ServerTime, null, existing.PresenceGeneration);
        Write(identity, createNew: false); EnsureLockByte(stream); return identity;
    }

    /// <summary>
    /// Marks the device as unbinding before the cloud is asked. The call is idempotent, so a second
    /// call returns the already-marked identity unchanged.
    /// </summary>
    public Identity PrepareUnbind()
    {
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        if (!existing.DeviceId.HasValue || existing.RebindCredential != null) throw new InvalidOperationException("当前代理设备没有可解绑的云端身份。");
        if (existing.UnbindPending) return existing;
        // Setting the flag discards any pending report and rebind credential, matching
        // Deserialize's rule that an unbinding record carries neither.
        var identity = new Identity(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential, existing.DeviceId,
            existing.ReportSequence, existing.EndpointVersion, existing.AuthorizationVersion, existing.RemoteEnabled,
            existing.Revoked, existing.ServerTime, null, existing.PresenceGeneration, null, unbindPending: true);
        Write(identity, createNew: false); EnsureLockByte(stream); return identity;
    }

    /// <summary>
    /// Finishes an unbind once the cloud confirms the device is revoked and disabled. The saved
    /// record has the unbind flag cleared and revoked set, and it keeps the credential.
    /// </summary>
    public Identity SaveUnbindConfirmation(Identity expectedIdentity, ReportConfirmation confirmation)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        using var stream = OpenExclusive(); var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。"); ValidateOwner(expectedIdentity, existing);
        // Both the stored record and the caller's snapshot must be in the unbinding state, and the
        // confirmed device id must equal the stored one. Counters follow the same no-decrease and
        // UTC rules as the other confirmations.
        if (!existing.UnbindPending || !expectedIdentity.UnbindPending || existing.DeviceId != confirmation.DeviceId || confirmation.RemoteEnabled || !confirmation.Revoked
            || confirmation.ReportSequence < existing.ReportSequence || confirmation.EndpointVersion < existing.EndpointVersion
            || confirmation.AuthorizationVersion < existing.AuthorizationVersion || confirmation.ServerTime == default || confirmation.ServerTime.Offset != TimeSpan.Zero)
            throw new InvalidOperationException("解绑确认无效，凭据仍保留。");
        var identity = new Identity(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential, existing.DeviceId,
            confirmation.ReportSequence, confirmation.EndpointVersion, confirmation.AuthorizationVersion, false, true, confirmation.ServerTime, null, existing.PresenceGeneration);
        Write(identity, createNew: false); EnsureLockByte(stream); return identity;
    }

    /// <summary>
    /// Stages one outgoing report with the next sequence number before it is sent. Inputs are
    /// canonicalized and validated before the lock is taken, so bad arguments never touch the file.
    /// </summary>
    public Identity PrepareReport(Identity expectedIdentity, string act, bool remoteEnabled, string endpointsJson, string[]? macAddressList = null)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity);
        var normalizedEndpointsJson = CanonicalizeEndpoints(endpointsJson);
        ValidateReport(act, remoteEnabled, normalizedEndpointsJson);
        var macAddressListJson = SerializeMacAddressList(macAddressList);
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        ValidateOwner(expectedIdentity, existing);
        // Reports need a registered, unrevoked device with no unbind or rebind in progress, and
        // the caller's device id must match.
        if (existing.DeviceId == null || existing.Revoked || existing.UnbindPending || existing.RebindCredential != null || expectedIdentity.DeviceId != existing.DeviceId) throw new InvalidOperationException("代理设备未激活。");
        // Only one report may be in flight. Retrying the identical report, compared on canonical
        // strings, returns the stored identity, while a different report is refused until the
        // first is confirmed.
        if (existing.PendingReport != null)
        {
            if (existing.PendingReport.Act != act || existing.PendingReport.RemoteEnabled != remoteEnabled
                || !string.Equals(existing.PendingReport.EndpointsJson, normalizedEndpointsJson, StringComparison.Ordinal)
                || existing.PendingReport.MacAddressListJson != macAddressListJson) throw new InvalidOperationException("已有未确认的代理设备报告，必须先重试原报告。");
            return existing;
        }
        // The caller must hold the current sequence. The MaxValue check keeps the increment below
        // from overflowing. For example, stored sequence 7 stages report 8.
        if (expectedIdentity.ReportSequence != existing.ReportSequence || existing.ReportSequence == long.MaxValue) throw new InvalidOperationException("代理设备报告序号无效。");
        var pending = new PendingReport(act, existing.ReportSequence + 1, remoteEnabled, normalizedEndpointsJson, macAddressListJson);
        var updated = WithPending(existing, pending);
        Write(updated, createNew: false); EnsureLockByte(stream); return updated;
    }

    /// <summary>
    /// Applies the cloud's answer to a staged report and clears it. The call is idempotent: a
    /// confirmation that was already saved returns the stored identity unchanged.
    /// </summary>
    public Identity SaveReportConfirmation(Identity expectedIdentity, PendingReport expectedReport, ReportConfirmation confirmation)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity); ArgumentNullException.ThrowIfNull(expectedReport); ArgumentNullException.ThrowIfNull(confirmation);
        using var stream = OpenExclusive(); var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        // During a rebind or unbind, report confirmations are refused outright.
        if (existing.RebindCredential != null || existing.UnbindPending) throw new InvalidOperationException("更换或解绑确认无效，凭据仍保留。");
        ValidateOwner(expectedIdentity, existing);
        // The confirmation must carry the expected report's sequence and remote flag, must not be
        // revoked, and must have a set UTC server time. Endpoint and authorization versions may
        // not go down.
        if (expectedIdentity.DeviceId != existing.DeviceId || confirmation.DeviceId != existing.DeviceId
            || confirmation.DeviceId == Guid.Empty || confirmation.ReportSequence != expectedReport.ReportSequence
            || confirmation.EndpointVersion < existing.EndpointVersion || confirmation.AuthorizationVersion < existing.AuthorizationVersion
            || confirmation.RemoteEnabled != expectedReport.RemoteEnabled || confirmation.Revoked
            || confirmation.ServerTime == default || confirmation.ServerTime.Offset != TimeSpan.Zero) throw new InvalidOperationException("设备报告确认无效，当前状态已保留。");
        // This is the replay case. With stored sequence 8 and a confirmation for 8 with matching
        // versions and flags, the confirmation was already applied, so nothing is written.
        if (confirmation.ReportSequence == existing.ReportSequence && confirmation.EndpointVersion == existing.EndpointVersion
            && confirmation.AuthorizationVersion == existing.AuthorizationVersion && confirmation.RemoteEnabled == existing.RemoteEnabled
            && confirmation.Revoked == existing.Revoked) return existing;
        // Otherwise the stored pending report must equal the caller's, and the confirmation must
        // be exactly one step ahead. For example, stored 7 with pending 8 accepts only 8.
        if (existing.PendingReport == null || !SameReport(existing.PendingReport, expectedReport)
            || existing.ReportSequence == long.MaxValue || confirmation.ReportSequence != existing.ReportSequence + 1)
            throw new InvalidOperationException("设备报告确认与本地 pending 报告不匹配。");
        // Takes the counters and flags from the confirmation and leaves out the pending report,
        // which clears it.
        var identity = new Identity(_ownerUserId, existing.InstallationId, existing.DeviceCredential, confirmation.DeviceId,
            confirmation.ReportSequence, confirmation.EndpointVersion, confirmation.AuthorizationVersion, confirmation.RemoteEnabled,
            confirmation.Revoked, confirmation.ServerTime, null, existing.PresenceGeneration);
        Write(identity, createNew: false); EnsureLockByte(stream); return identity;
    }

    /// <summary>
    /// Checks that the caller's snapshot belongs to this owner, installation and current device
    /// credential. Any other field may differ.
    /// </summary>
    private void ValidateOwner(Identity expected, Identity actual)
    {
        if (expected.OwnerUserId != _ownerUserId || expected.InstallationId != actual.InstallationId || !string.Equals(expected.DeviceCredential, actual.DeviceCredential, StringComparison.Ordinal))
            throw new InvalidOperationException("代理设备身份所有者不一致。");
    }

    /// <summary>
    /// Compares field by field, including the canonical endpoint string and the serialized MAC
    /// list.
    /// </summary>
    private static bool SameReport(PendingReport a, PendingReport b)
        => a.Act == b.Act && a.ReportSequence == b.ReportSequence && a.RemoteEnabled == b.RemoteEnabled
            && a.EndpointsJson == b.EndpointsJson && a.MacAddressListJson == b.MacAddressListJson;

    /// <summary>
    /// Copies the identity with a new pending report. The rebind credential is not passed, so it
    /// becomes null, and the unbind flag becomes false; callers only use this when both are already
    /// absent.
    /// </summary>
    private static Identity WithPending(Identity existing, PendingReport pending)
        => new(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential, existing.DeviceId,
            existing.ReportSequence, existing.EndpointVersion, existing.AuthorizationVersion, existing.RemoteEnabled,
            existing.Revoked, existing.ServerTime, pending, existing.PresenceGeneration);

    /// <summary>
    /// Raises the presence generation by one for an active, remote-enabled device. Each call yields
    /// a new value, for example 3 becomes 4.
    /// </summary>
    public Identity AllocatePresenceGeneration()
    {
        using var stream = OpenExclusive();
        var existing = Load() ?? throw new InvalidOperationException("代理设备尚未注册。");
        if (!existing.DeviceId.HasValue || !existing.RemoteEnabled || existing.Revoked || existing.UnbindPending || existing.RebindCredential != null || existing.PresenceGeneration == long.MaxValue)
            throw new InvalidOperationException("当前代理设备没有可续期的云端在线会话。");
        var identity = new Identity(existing.OwnerUserId, existing.InstallationId, existing.DeviceCredential, existing.DeviceId, existing.ReportSequence,
            existing.EndpointVersion, existing.AuthorizationVersion, existing.RemoteEnabled, existing.Revoked, existing.ServerTime, existing.PendingReport, existing.PresenceGeneration + 1);
        Write(identity, createNew: false); EnsureLockByte(stream); return identity;
    }

    /// <summary>
    /// Serializes all mutations across processes. FileShare.None makes a second opener fail with
    /// IOException, which becomes InvalidOperationException. Callers hold the returned stream in a
    /// using block for the whole read-validate-write sequence, so the lock lasts until they return.
    /// </summary>
    private FileStream OpenExclusive()
    {
        // Creates the directory first so the lock file can be opened. Links are rejected for the
        // directory and the lock file before opening.
        Directory.CreateDirectory(_directory);
        RejectReparsePoint(_directory);
        var lockPath = _path + ".lock";
        RejectReparsePoint(lockPath);
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new InvalidOperationException("另一个 ObsaRix 进程正在保存代理设备身份。"); }
    }

    /// <summary>
    /// Writes a single marker byte the first time, so a non-empty lock file records that an
    /// identity once existed. LoadOrCreate relies on this.
    /// </summary>
    private static void EnsureLockByte(FileStream stream)
    {
        if (stream.Length == 0)
        {
            stream.WriteByte(1);
            stream.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Returns null only when the data file does not exist. Any other problem throws, including an
    /// empty file, one over 32 KiB, one that cannot be decrypted or one with invalid JSON.
    /// </summary>
    private Identity? Load()
    {
        RejectReparsePoint(_path);
        FileStream stream;
        try { stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (FileNotFoundException) { return null; }
        using (stream)
        {
            if (stream.Length <= 0 || stream.Length > 32 * 1024) throw new InvalidOperationException("代理设备身份存储状态无效。");
            // The cast to int is within range because the length was just limited to 32 KiB.
            var ciphertext = new byte[(int)stream.Length];
            byte[]? plaintext = null;
            try
            {
                stream.ReadExactly(ciphertext.AsSpan());
                // CurrentUser scope plus the owner-specific entropy means only the same Windows
                // user, asking for the same owner id, can decrypt the file.
                plaintext = ProtectedData.Unprotect(ciphertext, Entropy(), DataProtectionScope.CurrentUser);
                // The decoder is set to throw on invalid UTF-8, so malformed bytes raise
                // DecoderFallbackException instead of being replaced silently.
                return Deserialize(new UTF8Encoding(false, true).GetString(plaintext));
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or DecoderFallbackException or EndOfStreamException or ArgumentException) { throw new InvalidOperationException("代理设备身份无法读取，可能已被复制到其他 Windows 用户。"); }
            finally { CryptographicOperations.ZeroMemory(ciphertext); if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext); }
        }
    }

    /// <summary>
    /// Throws if the path is a link or junction. A missing file passes, since File.GetAttributes
    /// throws FileNotFoundException, while a missing parent directory still throws
    /// DirectoryNotFoundException.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("代理设备身份存储不能使用链接路径。");
        }
        catch (FileNotFoundException) { }
    }

    /// <summary>
    /// Mixes the owner id into the DPAPI entropy, so records for different owners cannot be
    /// decrypted with each other's entropy.
    /// </summary>
    private byte[] Entropy() => Encoding.UTF8.GetBytes("ObsaRix proxy device identity v2:" + _ownerUserId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Serializes the identity as version 2 JSON, encrypts it, and swaps it in through a temp file.
    /// With createNew it uses a non-overwriting move; otherwise it uses File.Replace, which needs
    /// the destination to already exist, as every caller's prior Load confirmed.
    /// </summary>
    private void Write(Identity identity, bool createNew)
    {
        // Null values are written as explicit JSON nulls. Deserialize requires "deviceId" and
        // "serverTime" to be present even when null.
        var model = new JObject
        {
            ["version"] = 2,
            ["ownerUserId"] = identity.OwnerUserId,
            ["installationId"] = identity.InstallationId.ToString("D"),
            ["deviceCredential"] = identity.DeviceCredential,
            ["rebindCredential"] = identity.RebindCredential,
            ["deviceId"] = identity.DeviceId?.ToString("D"),
            ["reportSequence"] = identity.ReportSequence,
            ["presenceGeneration"] = identity.PresenceGeneration,
            ["endpointVersion"] = identity.EndpointVersion,
            ["authorizationVersion"] = identity.AuthorizationVersion,
            ["remoteEnabled"] = identity.RemoteEnabled,
            ["revoked"] = identity.Revoked,
            ["unbindPending"] = identity.UnbindPending,
            ["serverTime"] = identity.ServerTime?.ToString("O", CultureInfo.InvariantCulture),
            ["pendingReport"] = identity.PendingReport == null ? null : new JObject
            {
                ["act"] = identity.PendingReport.Act,
                ["reportSequence"] = identity.PendingReport.ReportSequence,
                ["remoteEnabled"] = identity.PendingReport.RemoteEnabled,
                ["endpoints"] = JsonConvert.DeserializeObject<JArray>(identity.PendingReport.EndpointsJson,
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, MaxDepth = 4 })
            },
        };
        // The MAC list is added only when present. That makes the pending object hold four
        // properties without it and five with it, which is the count Deserialize checks.
        if (identity.PendingReport?.MacAddressListJson != null)
        {
            var macAddressList = model["pendingReport"] as JObject;
            if (macAddressList != null) macAddressList["macAddressList"] = JArray.Parse(identity.PendingReport.MacAddressListJson);
        }
        var plaintext = Encoding.UTF8.GetBytes(model.ToString(Formatting.None));
        byte[]? ciphertext = null;
        // A fresh GUID in the name means concurrent or leftover temp files never collide.
        // FileMode.CreateNew fails instead of reusing an existing one.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            ciphertext = ProtectedData.Protect(plaintext, Entropy(), DataProtectionScope.CurrentUser);
            // Uses the same 32 KiB limit that Load applies, so a record that is written can also
            // be read back.
            if (ciphertext.Length > 32 * 1024) throw new InvalidOperationException("代理设备身份记录超过安全大小限制。");
            // Write-through and a disk flush put the ciphertext on disk before the rename makes it
            // visible.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(ciphertext);
                stream.Flush(flushToDisk: true);
            }
            // Checks again for a link just before replacing, so a link placed at the data path
            // after Load is not written through.
            RejectReparsePoint(_path);
            if (createNew) File.Move(temporaryPath, _path, overwrite: false);
            else File.Replace(temporaryPath, _path, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            if (ciphertext != null) CryptographicOperations.ZeroMemory(ciphertext);
            // After a successful move the temp path no longer exists, and deleting a missing file
            // does not throw. After a failure this removes the leftover, and delete errors are
            // ignored so they don't hide the original exception.
            try { File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Allowed acts are sync, start and stop. Start requires remote enabled, and stop requires
    /// remote disabled with the canonical empty endpoint list "[]".
    /// </summary>
    private static void ValidateReport(string? act, bool remoteEnabled, string? endpointsJson)
    {
        if (act is not ("sync" or "start" or "stop")) throw new ArgumentException("设备报告事件无效。", nameof(act));
        if (act == "start" && !remoteEnabled
            || act == "stop" && (remoteEnabled || endpointsJson != "[]")) throw new ArgumentException("设备报告事件与远程开关不一致。");
    }

    /// <summary>
    /// A null or empty list is stored as null, so both compare equal in PrepareReport. At most 64
    /// entries are allowed, each non-empty, within the reported-MAC length limit and free of
    /// control characters.
    /// </summary>
    private static string? SerializeMacAddressList(string[]? macAddressList)
    {
        if (macAddressList == null || macAddressList.Length == 0) return null;
        // Throws JsonException. Inside Load this becomes InvalidOperationException, but from
        // PrepareReport it reaches the caller unchanged.
        if (macAddressList.Length > 64
            || macAddressList.Any(value => value.Length == 0 || value.Length > DiagnosticPackageCaptureService.MaximumReportedMacAddressCharacters
                || value.Any(char.IsControl))) throw new JsonException("物理网卡 MAC 地址标识无效。");
        return JsonConvert.SerializeObject(macAddressList);
    }

    /// <summary>
    /// Parses and rebuilds the endpoint array so that equal content always yields the same string.
    /// Keys come out in a fixed order with absent optional values written as null. This lets
    /// PrepareReport and SameReport compare reports with plain string equality.
    /// </summary>
    private static string CanonicalizeEndpoints(string? endpointsJson)
    {
        if (string.IsNullOrWhiteSpace(endpointsJson) || endpointsJson.Length > 8192)
            throw new ArgumentException("设备报告端点列表无效。", nameof(endpointsJson));
        try
        {
            using var reader = new StringReader(endpointsJson);
            using var jsonReader = new JsonTextReader(reader) { MaxDepth = 4, DateParseHandling = DateParseHandling.None };
            // Duplicate property names are errors instead of last-wins, so two readers cannot
            // disagree about a value.
            var endpoints = JArray.Load(jsonReader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Read returning true means content follows the array, which is rejected. More than
            // five entries are also rejected.
            if (jsonReader.Read() || endpoints.Count > 5) throw new JsonException();
            var allowed = new[] { "family", "addressDisplay", "addressCredential", "serviceType", "portNumber", "primaryRank", "isDefault", "scope" };
            var normalized = new JArray();
            var ip4 = 0;
            var ip6 = 0;
            foreach (var value in endpoints)
            {
                // Unknown property names make the whole list invalid rather than being dropped.
                if (value is not JObject item || item.Properties().Any(property => !allowed.Contains(property.Name)))
                    throw new JsonException();
                var family = RequiredLong(item, "family");
                var portNumber = RequiredLong(item, "portNumber");
                var primaryRank = RequiredLong(item, "primaryRank");
                var serviceType = RequiredString(item, "serviceType");
                var display = OptionalString(item, "addressDisplay", 128);
                var credential = OptionalString(item, "addressCredential", 253);
                var scope = OptionalString(item, "scope", 64);
                // Port must be 1 to 65535 and rank 0 to 255. Service type must be "ip" or "http",
                // and isDefault must be a real JSON boolean, not a string.
                if (portNumber is < 1 or > 65535 || primaryRank is < 0 or > 255 || serviceType != "ip" && serviceType != "http"
                    || item["isDefault"] is not { Type: JTokenType.Boolean }) throw new JsonException();
                var isDefault = item["isDefault"]!.Value<bool>();
                // Family 1 allows up to four entries. Each needs a display address, takes no
                // credential, and needs a scope when marked default.
                if (family == 1)
                {
                    if (++ip4 > 4 || string.IsNullOrWhiteSpace(display) || credential != null || isDefault && scope == null)
                        throw new JsonException();
                }
                else if (family == 2)
                {
                    // Family 2 allows at most one entry. It needs a credential and may not have a
                    // display address, a scope or the default mark.
                    if (++ip6 > 1 || string.IsNullOrWhiteSpace(credential) || display != null || isDefault || scope != null) throw new JsonException();
                }
                else throw new JsonException();
                normalized.Add(new JObject
                {
                    ["family"] = family,
                    ["addressDisplay"] = display,
                    ["addressCredential"] = credential,
                    ["serviceType"] = serviceType,
                    ["portNumber"] = portNumber,
                    ["primaryRank"] = primaryRank,
                    ["isDefault"] = isDefault,
                    ["scope"] = scope,
                });
            }
            return normalized.ToString(Formatting.None);
        }
        catch (JsonException) { throw new ArgumentException("设备报告端点列表无效。", nameof(endpointsJson)); }
    }

    /// <summary>
    /// An absent property and a JSON null both give null. Any non-string or a string longer than
    /// the limit throws.
    /// </summary>
    private static string? OptionalString(JObject value, string name, int maximumCharacters)
    {
        var token = value[name];
        if (token == null || token.Type == JTokenType.Null) return null;
        if (token.Type != JTokenType.String || token.Value<string>()!.Length > maximumCharacters) throw new JsonException();
        return token.Value<string>();
    }

    /// <summary>
    /// Rebuilds an Identity from decrypted JSON and enforces the same state rules the mutators
    /// keep, so a hand-edited record cannot load into a state they would refuse.
    /// </summary>
    private Identity? Deserialize(string json)
    {
        using var stringReader = new StringReader(json);
        using var reader = new JsonTextReader(stringReader) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
        var model = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        var version = RequiredLong(model, "version");
        // Accepts record versions 1 and 2. A record for another owner is rejected even though it
        // decrypted.
        if (reader.Read() || version is not (1 or 2) || RequiredLong(model, "ownerUserId") != _ownerUserId)
            throw new JsonException("代理设备身份记录无效。");
        var deviceCredential = RequiredString(model, "deviceCredential");
        var rebindToken = model["rebindCredential"];
        if (rebindToken != null && rebindToken.Type != JTokenType.Null)
        {
            // A staged rebind credential, when present, must pass the cloud client's credential
            // check.
            if (rebindToken.Type != JTokenType.String || !RemoteDeviceCloudClient.IsValidDeviceCredential(rebindToken.Value<string>()!)) throw new JsonException("更换账号流程记录无效。");
        }
        var rebindCredential = rebindToken is { Type: JTokenType.String } ? rebindToken.Value<string>() : null;
        // The device credential must be 43 URL-safe characters, the form produced in LoadOrCreate.
        if (deviceCredential.Length != 43 || deviceCredential.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_'))) throw new JsonException("代理设备凭据无效。");
        // Adding back one '=' and the standard alphabet gives a 44-character Base64 string.
        // Re-encoding must reproduce the input and decode to exactly 32 bytes, which rejects
        // non-canonical trailing bits.
        var decoded = Convert.FromBase64String(deviceCredential.Replace('-', '+').Replace('_', '/') + "=");
        try { if (decoded.Length != 32 || Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-').Replace('/', '_') != deviceCredential) throw new JsonException("代理设备凭据无效。"); }
        finally { CryptographicOperations.ZeroMemory(decoded); }
        var installationId = RequiredGuid(model, "installationId");
        var idToken = model["deviceId"];
        // The property must exist. JSON null means unregistered, and a missing property throws
        // inside RequiredGuid.
        var deviceId = idToken is { Type: JTokenType.Null } ? (Guid?)null : RequiredGuid(model, "deviceId");
        var sequence = RequiredLong(model, "reportSequence");
        // An absent presence generation reads as 0.
        var presenceGeneration = model["presenceGeneration"] == null ? 0 : RequiredLong(model, "presenceGeneration");
        var endpointVersion = RequiredLong(model, "endpointVersion");
        var authorizationVersion = RequiredLong(model, "authorizationVersion");
        if (model["remoteEnabled"] is not { Type: JTokenType.Boolean } || model["revoked"] is not { Type: JTokenType.Boolean })
            throw new JsonException("代理设备最终状态无效。");
        var enabled = model["remoteEnabled"]!.Value<bool>();
        var revoked = model["revoked"]!.Value<bool>();
        DateTimeOffset? serverTime = null;
        // "serverTime" must be present as well. A missing property reaches RequiredString and
        // throws, and a present value must be round-trip format with a zero offset.
        if (model["serverTime"] is not { Type: JTokenType.Null })
        {
            if (!DateTimeOffset.TryParseExact(RequiredString(model, "serverTime"), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) || parsed.Offset != TimeSpan.Zero)
                throw new JsonException("代理设备确认时间无效。");
            serverTime = parsed;
        }
        // A device id and a server time are set together. An unregistered record must have all
        // counters at 0 and both flags false.
        if ((deviceId == null) != (serverTime == null) || deviceId == null && (sequence != 0 || endpointVersion != 0 || authorizationVersion != 0 || enabled || revoked))
            throw new JsonException("代理设备确认状态不一致。");
        PendingReport? pending = null;
        // A version 1 record must not contain a "pendingReport" property at all, even one set to
        // null.
        if (version == 1 && model["pendingReport"] != null) throw new JsonException("旧版代理设备记录不能带未确认报告。");
        if (version == 2)
        {
            var pendingToken = model["pendingReport"];
            if (pendingToken is JObject pendingValue)
            {
                var macAddressToken = pendingValue["macAddressList"];
                // Expects exactly act, reportSequence, remoteEnabled and endpoints, plus
                // macAddressList when it is present.
                if (pendingValue.Count != (macAddressToken == null ? 4 : 5)
                    || macAddressToken is not (null or JArray)
                    || pendingValue["remoteEnabled"] is not { Type: JTokenType.Boolean }
                    || pendingValue["endpoints"] is not JArray)
                    throw new JsonException("本地未确认的代理设备报告无效。");
                var act = RequiredString(pendingValue, "act");
                var pendingSequence = RequiredLong(pendingValue, "reportSequence");
                var pendingEnabled = pendingValue["remoteEnabled"]!.Value<bool>();
                // Runs the stored endpoints through the same canonicalizer as PrepareReport, so a
                // reloaded report string-compares equal to a retried one.
                var endpoints = CanonicalizeEndpoints(pendingValue["endpoints"]!.ToString(Formatting.None));
                ValidateReport(act, pendingEnabled, endpoints);
                // A pending report needs a registered, unrevoked device and must be exactly one
                // sequence step ahead of the stored sequence.
                if (!deviceId.HasValue || revoked || sequence == long.MaxValue || pendingSequence != sequence + 1)
                    throw new JsonException("本地未确认的代理设备报告状态无效。");
                pending = new PendingReport(act, pendingSequence, pendingEnabled, endpoints,
                    SerializeMacAddressList(macAddressToken?.ToObject<string[]>()));
            }
            else if (pendingToken is not { Type: JTokenType.Null })
                throw new JsonException("本地未确认的代理设备报告无效。");
        }
        var unbindToken = model["unbindPending"];
        // An absent flag means false, but a present non-boolean value is rejected.
        if (unbindToken is { Type: not JTokenType.Boolean }) throw new JsonException("解绑流程记录无效。");
        var unbindPending = unbindToken is { Type: JTokenType.Boolean } && unbindToken.Value<bool>();
        // An unbinding record may not also carry a rebind credential or a pending report, matching
        // what PrepareUnbind writes.
        if (unbindPending && (!deviceId.HasValue || rebindCredential != null || pending != null)) throw new JsonException("解绑流程记录无效。");
        return new Identity(_ownerUserId, installationId, deviceCredential, deviceId, sequence, endpointVersion,
            authorizationVersion, enabled, revoked, serverTime, pending, presenceGeneration, rebindCredential, unbindPending);
    }

    /// <summary>
    /// Accepts only JSON integers. NumberStyles.None forbids a sign, so negative values fail, and
    /// so do integers too large for a long; every required number is therefore non-negative.
    /// </summary>
    private static long RequiredLong(JObject value, string name)
    {
        var token = value[name];
        if (token?.Type != JTokenType.Integer || !long.TryParse(token.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var result))
            throw new JsonException("代理设备身份字段无效。");
        return result;
    }

    private static string RequiredString(JObject value, string name)
    {
        var token = value[name];
        if (token?.Type != JTokenType.String) throw new JsonException("代理设备身份字段无效。");
        return value[name]!.Value<string>()!;
    }

    /// <summary>
    /// Requires the hyphenated "D" format and rejects the all-zero GUID.
    /// </summary>
    private static Guid RequiredGuid(JObject value, string name)
    {
        if (!Guid.TryParseExact(RequiredString(value, name), "D", out var result) || result == Guid.Empty)
            throw new JsonException("代理设备身份标识无效。");
        return result;
    }

    /// <summary>
    /// Immutable snapshot of one stored record. Mutators never change it; they build a replacement,
    /// and callers pass a snapshot back as proof of the state they acted on.
    /// </summary>
    public sealed class Identity
    {
        private readonly int _ownerUserId;
        private readonly Guid _installationId;
        private readonly string _deviceCredential;
        private readonly Guid? _deviceId;
        private readonly long _reportSequence;
        private readonly long _presenceGeneration;
        private readonly long _endpointVersion;
        private readonly long _authorizationVersion;
        private readonly bool _remoteEnabled;
        private readonly bool _revoked;
        private readonly bool _unbindPending;
        private readonly DateTimeOffset? _serverTime;
        private readonly PendingReport? _pendingReport;
        private readonly string? _rebindCredential;
        /// <summary>
        /// Shorter form that always sets the unbind flag to false. Any copy made through it, or
        /// that omits the rebind credential, clears those two fields, so new fields must be carried
        /// through every rebuild in the store.
        /// </summary>
        internal Identity(int ownerUserId, Guid installationId, string deviceCredential, Guid? deviceId, long reportSequence, long endpointVersion,
            long authorizationVersion, bool remoteEnabled, bool revoked, DateTimeOffset? serverTime, PendingReport? pendingReport = null, long presenceGeneration = 0, string? rebindCredential = null) : this(ownerUserId, installationId, deviceCredential, deviceId, reportSequence, endpointVersion, authorizationVersion, remoteEnabled, revoked, serverTime, pendingReport, presenceGeneration, rebindCredential, false) { }
        internal Identity(int ownerUserId, Guid installationId, string deviceCredential, Guid? deviceId, long reportSequence, long endpointVersion,
            long authorizationVersion, bool remoteEnabled, bool revoked, DateTimeOffset? serverTime, PendingReport? pendingReport,
            long presenceGeneration, string? rebindCredential, bool unbindPending)
        {
            _unbindPending = unbindPending;
            _ownerUserId = ownerUserId; _installationId = installationId; _deviceCredential = deviceCredential; _deviceId = deviceId;
            _reportSequence = reportSequence; _endpointVersion = endpointVersion; _authorizationVersion = authorizationVersion;
            _remoteEnabled = remoteEnabled; _revoked = revoked; _serverTime = serverTime; _pendingReport = pendingReport;
            _presenceGeneration = presenceGeneration; _rebindCredential = rebindCredential;
        }
        public int OwnerUserId => _ownerUserId;
        public Guid InstallationId => _installationId;
        /// <summary>
        /// Excluded from both Newtonsoft and System.Text.Json serialization, so serializing an
        /// Identity elsewhere omits the credential.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string DeviceCredential => _deviceCredential;
        public Guid? DeviceId => _deviceId;
        public long ReportSequence => _reportSequence;
        public long PresenceGeneration => _presenceGeneration;
        public long EndpointVersion => _endpointVersion;
        public long AuthorizationVersion => _authorizationVersion;
        public bool RemoteEnabled => _remoteEnabled;
        public bool Revoked => _revoked;
        public bool UnbindPending => _unbindPending;
        public DateTimeOffset? ServerTime => _serverTime;
        /// <summary>
        /// The pending report and the rebind credential are excluded from serialization in the same
        /// way.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public PendingReport? PendingReport => _pendingReport;
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string? RebindCredential => _rebindCredential;
    }

    /// <summary>
    /// A staged report kept as canonical strings, so equality checks are ordinal string
    /// comparisons. The sequence is always the identity's stored sequence plus one.
    /// </summary>
    public sealed class PendingReport
    {
        private readonly string _act;
        private readonly long _reportSequence;
        private readonly bool _remoteEnabled;
        private readonly string _endpointsJson;
        private readonly string? _macAddressListJson;
        internal PendingReport(string act, long reportSequence, bool remoteEnabled, string endpointsJson, string? macAddressListJson)
        {
            _act = act; _reportSequence = reportSequence; _remoteEnabled = remoteEnabled; _endpointsJson = endpointsJson; _macAddressListJson = macAddressListJson;
        }
        public string Act => _act;
        public long ReportSequence => _reportSequence;
        public bool RemoteEnabled => _remoteEnabled;
        public string EndpointsJson => _endpointsJson;
        public string? MacAddressListJson => _macAddressListJson;
    }

    /// <summary>
    /// Values returned by the cloud for a report or unbind. The constructor does no checking; each
    /// Save method validates them against the stored record.
    /// </summary>
    public sealed class ReportConfirmation
    {
        public ReportConfirmation(Guid deviceId, long reportSequence, long endpointVersion, long authorizationVersion, bool remoteEnabled, bool revoked, DateTimeOffset serverTime)
        { DeviceId = deviceId; ReportSequence = reportSequence; EndpointVersion = endpointVersion; AuthorizationVersion = authorizationVersion; RemoteEnabled = remoteEnabled; Revoked = revoked; ServerTime = serverTime; }
        public Guid DeviceId { get; }
        public long ReportSequence { get; }
        public long EndpointVersion { get; }
        public long AuthorizationVersion { get; }
        public bool RemoteEnabled { get; }
        public bool Revoked { get; }
        public DateTimeOffset ServerTime { get; }
    }
}
