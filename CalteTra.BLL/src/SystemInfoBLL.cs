/*
 * Business layer over the system-information record read through SystemInfoDAL: the NAS MAC
 * address list, the remote device id, feature flags, storage figures and the cloud account token
 * with its membership dates. Most methods pass straight to the DAL. The logic kept here validates
 * MAC strings and merges them into a capped JSON array, compares a supplied service token with the
 * stored one, and measures disk usage for a path. It also confirms paid membership by posting the
 * stored token to the membership service and saving the end time it returns.
 */
using CalteTra.Model;
using CalteTra.DAL;
using Newtonsoft.Json;
using System.Net.Http;
using System;
using CalteTra.Utils;
namespace CalteTra.BLL;
public class SystemInfoBLL
{
    private DataHelper20251029 dataHelper;
    private SystemInfoDAL mSystemInfoDAL;
    private UserInfoBLL mUserInfoBLL;
    public string MembershipServiceUrl { get; set; } = "https://www.membership-service.example/Api/BuyWPFVip";
    public bool MergeNasMacAddresses(IEnumerable<string> addresses)
    {
        // Only valid, distinct candidates count; if none remain, nothing is read or written.
        var candidates = addresses.Where(IsNasMacAddress).Distinct(StringComparer.Ordinal).ToArray();
        if (candidates.Length == 0) return false;
        var currentJson = mSystemInfoDAL.GetMacAddressList();
        // The stored list is cleaned with the same rules and capped at 64 before the merge; a JSON
        // null gives an empty array.
        var known = JsonConvert.DeserializeObject<string[]>(currentJson)?.Where(IsNasMacAddress).Distinct(StringComparer.Ordinal).Take(64).ToArray() ?? [];
        // Stored entries come first, so once 64 are kept, new candidates are dropped rather than
        // replacing old ones.
        var merged = known.Concat(candidates).Where(IsNasMacAddress).Distinct(StringComparer.Ordinal).Take(64).ToArray();
        var json = JsonConvert.SerializeObject(merged);
        // Comparing the serialized text skips the write when nothing changed; the text that was
        // read is passed to the update together with the new text.
        if (currentJson == json) return false;
        return mSystemInfoDAL.TryUpdateMacAddressList(currentJson, json) > 0;
    }
    /// <summary>
    /// Unlike the merge, this read filters and caps at 64 but does not remove duplicates.
    /// </summary>
    public string[] ReadNasMacAddresses() => (JsonConvert.DeserializeObject<string[]>(mSystemInfoDAL.GetMacAddressList()) ?? []).Where(IsNasMacAddress).Take(64).ToArray();
    /// <summary>
    /// Accepts exactly 12 uppercase hex digits that are not all zero and whose second digit is
    /// even, so the low bit of the first octet (the IEEE group bit) is clear; e.g. "001A2B3C4D5E"
    /// passes, while "011A2B3C4D5E" and lowercase input fail.
    /// </summary>
    public static bool IsNasMacAddress(string? value) => value is { Length: 12 } && value != "000000000000" && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') && "02468ACE".Contains(value[1]);
    public SystemInfoBLL(DataHelper20251029 mdataHelper)
    {
        dataHelper = mdataHelper;
        mSystemInfoDAL = new SystemInfoDAL(dataHelper);
        mUserInfoBLL = new UserInfoBLL(dataHelper);
    }
    public int Insert(SystemInfoModel m)
    {
        return mSystemInfoDAL.Insert(m);
    }

    public int UpdateEndTime(DateTime EndTime)
    {
        return mSystemInfoDAL.UpdateEndTime(EndTime);
    }
    public SystemInfoModel GetTop1Model()
    {
        return mSystemInfoDAL.GetTop1Model();
    }

    public string GetRemoteDeviceId()
    {
        return mSystemInfoDAL.GetRemoteDeviceId();
    }

    public int SetRemoteDeviceId(string deviceId)
    {
        return mSystemInfoDAL.SetRemoteDeviceId(deviceId);
    }

    public bool CompareServiceToken(string serviceToken, out string errStatus, out string errMessage)
    {
        errStatus = "";
        errMessage = "";

        if (!IsValidServiceToken(serviceToken))
        {
            errStatus = ApiStatusCode.Status_Err;
            errMessage = "请重新使用手机号验证码登录";
            return false;
        }

        var model = mSystemInfoDAL.GetTop1Model();
        if (!IsValidServiceToken(model?.si_ui_token))
        {
            errStatus = ApiStatusCode.Status_Token_Err;
            errMessage = "请先在 WPF 程序登录云端账户";
            return false;
        }

        // Both tokens are hashed with SHA-256, so FixedTimeEquals always compares two 32-byte
        // arrays and its timing depends neither on token length nor on where the tokens differ.
        var suppliedToken = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(serviceToken));
        var stored = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(model!.si_ui_token!));
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(suppliedToken, stored))
        {
            errStatus = ApiStatusCode.Status_Token_Err;
            errMessage = "登录账户与 NAS 服务端不一致，请确认手机和 WPF 使用同一账户并重新登录";
            return false;
        }

        return true;
    }

    public static bool IsValidServiceToken(string? token)
    {
        // A valid token is non-blank, at most 4096 characters long and contains no whitespace or
        // control character.
        return !string.IsNullOrWhiteSpace(token) && token.Length <= 4096 &&
               !token.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character));
    }

    public int GetImageRecognitionState()
    {
        return mSystemInfoDAL.GetImageRecognitionState();
    }

    public int InitializeImageRecognitionDefault(bool enabled)
    {
        return mSystemInfoDAL.InitializeImageRecognitionDefault(enabled);
    }

    public int SetImageRecognitionEnabled(bool enabled)
    {
        return mSystemInfoDAL.SetImageRecognitionEnabled(enabled);
    }

    public SystemInfoModel GetVersion()
    {
        return mSystemInfoDAL.GetVersion();
    }

    public int SetShutDown(int si_shutdown)
    {
        return mSystemInfoDAL.SetShutDown(si_shutdown);
    }

    public int SetWaitConvertVideo(bool ConvertVideo)
    {
        return mSystemInfoDAL.SetWaitConvertVideo(ConvertVideo);
    }

    public int SetWaitGetThumbnail(bool isWait)
    {
        return mSystemInfoDAL.SetWaitGetThumbnail(isWait);
    }
    public int SetWaitGetPoster(bool isWait)
    {
        return mSystemInfoDAL.SetWaitGetPoster(isWait);
    }

    public int SetWaitGetPosterImmediately()
    {
        return mSystemInfoDAL.SetWaitGetPosterImmediately();
    }

    public int SetForbiddenReg(bool ForbiddenReg)
    {
        return mSystemInfoDAL.SetForbiddenReg(ForbiddenReg);
    }

    public int SetPaths(String paths)
    {
        return mSystemInfoDAL.SetPaths(paths);
    }
    public int UpdateTokenAndVipInfo(String si_phone, string si_ui_token, string si_stime, string si_etime, string si_server_time)
    {
        return mSystemInfoDAL.UpdateTokenAndVipInfo(si_phone, si_ui_token, si_stime, si_etime, si_server_time);
    }

    public bool RefreshStorageInfo(string storagePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(storagePath)) return false;
            var fullPath = Path.GetFullPath(storagePath);
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root)) return false;
            var drive = new DriveInfo(root);
            if (!drive.IsReady) return false;
            // 存储查询只需容量：已占用 = TotalSize - AvailableFreeSpace。
            var freeBytes = Math.Max(0L, drive.AvailableFreeSpace);
            var usedBytes = Math.Max(0L, drive.TotalSize - freeBytes);
            return mSystemInfoDAL.UpdateStorageInfo(freeBytes, usedBytes, DateTime.Now) > 0;
        }
        catch
        {
            // Any failure in resolving the path or reading the drive, such as a malformed path,
            // returns false instead of throwing.
            return false;
        }
    }
    public int Update(SystemInfoModel m)
    {
        return mSystemInfoDAL.Update(m);
    }
    public int SetBgMusic(string si_homepage_bg_music)
    {
        return mSystemInfoDAL.SetBgMusic(si_homepage_bg_music);
    }

    public bool CheckPaidMembership(HttpClient mHttpClient, out DateTime endTime, out string errStatus, out string errMessage)
    {
        // The outputs start as the generic not-confirmed error, so every early false return
        // carries a status and a message.
        endTime = default;
        errStatus = ApiStatusCode.Status_Err;
        errMessage = "尚未确认有效会员，请确认付款成功后重试。";
        var systemInfo = mSystemInfoDAL.GetTop1Model();
        if (systemInfo is null || !IsValidServiceToken(systemInfo.si_ui_token))
        {
            errMessage = "请先在NAS电脑的WPF程序登录云端账号，再检查付款。";
            return false;
        }
        string sentJson = JsonConvert.SerializeObject(new
        {
            Token = systemInfo.si_ui_token,
            Action = "GetMembership"
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, MembershipServiceUrl);
        request.Content = new StringContent(sentJson, System.Text.Encoding.UTF8, "application/json");
        // Send is synchronous; transport errors, and a non-success status raised by
        // EnsureSuccessStatusCode, throw out of this method instead of returning false.
        using var data = mHttpClient.Send(request);
        data.EnsureSuccessStatusCode();
        using var stream = new StreamReader(data.Content.ReadAsStream());
        var responseJson = stream.ReadToEnd();
        var responseData = JsonConvert.DeserializeObject<JsonDetailResponse<BuyWPFVipResponse>>(responseJson);
        if (responseData?.Status == ApiStatusCode.Status_Token_Err)
        {
            errStatus = ApiStatusCode.Status_Token_Err;
            errMessage = "云端登录已失效，请在NAS电脑的WPF程序重新登录后检查付款。";
            return false;
        }
        if (responseData?.Status != ApiStatusCode.Status_Success || responseData.obj is null) return false;
        // Dates within a day of DateTime.MaxValue are rejected so that the AddDays(1) below cannot
        // overflow.
        if (!DateTime.TryParse(responseData.obj.vip_endtime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var paidEndTime)
            || paidEndTime > DateTime.MaxValue.AddDays(-1))
        {
            errMessage = "云端返回的会员到期时间无效，请稍后重试。";
            return false;
        }
        // Membership counts for one day past the end time: an end of 10:00 on one day still passes
        // until 10:00 the next day.
        if (DateTime.Now > paidEndTime.AddDays(1)) return false;
        // The update is keyed on both the row id and the token read at the start, so a zero result
        // is reported as a failed save or a switched account.
        if (mSystemInfoDAL.UpdateMembershipEndTimeForAccount(systemInfo.si_id, systemInfo.si_ui_token!, paidEndTime) <= 0)
        {
            errMessage = "会员权益保存失败或NAS账号已切换，请重新检查付款。";
            return false;
        }
        endTime = paidEndTime;
        errStatus = "";
        errMessage = "";
        return true;
    }
}
