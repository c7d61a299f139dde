/*
 * Guards the voice-writing queue data layer. The user-facing calls SetMode, Append and Keep
 * require a hyphenated GUID session id, and Append also checks the message id and text. The
 * worker-side calls Claim, IsCurrent, Finish, Maintain and Reset pass through without checks.
 */
using System;
using System.Linq;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;

public class VoiceWriteQueueBLL
{
    private readonly VoiceWriteQueueDAL _mVoiceWriteQueueDAL;
    public VoiceWriteQueueBLL(DataHelper20251029 mDataHelper20251029)
    {
        _mVoiceWriteQueueDAL = new VoiceWriteQueueDAL(mDataHelper20251029);
    }
    public VoiceWriteStateModel SetMode(int userId, string token, string sessionId, bool enabled)
    {
        ValidateSession(sessionId);
        return _mVoiceWriteQueueDAL.SetMode(userId, token, sessionId, enabled);
    }

    public VoiceWriteStateModel Append(int userId, string token, string sessionId, string messageId, string content)
    {
        ValidateSession(sessionId);
        // One exception covers three cases: a message id that is not a hyphenated GUID, blank
        // content, or content longer than 2048 characters (2049 fails).
        if (!Guid.TryParseExact(messageId, "D", out _) || string.IsNullOrWhiteSpace(content) || content.Length > 2048)
            throw new ArgumentException("输入文字不能为空或超过2048字符，且必须提供有效句子编号");
        return _mVoiceWriteQueueDAL.Append(userId, token, sessionId, messageId, content);
    }

    public VoiceWriteStateModel Keep(int userId, string token, string sessionId)
    {
        ValidateSession(sessionId);
        return _mVoiceWriteQueueDAL.Keep(userId, token, sessionId);
    }

    /// <summary>
    /// Returns null when the data layer has no item to hand out.
    /// </summary>
    public VoiceWriteQueueModel? Claim() => _mVoiceWriteQueueDAL.Claim();

    public bool IsCurrent(VoiceWriteQueueModel mVoiceWriteQueueModel) => _mVoiceWriteQueueDAL.IsCurrent(mVoiceWriteQueueModel);

    public void Finish(VoiceWriteQueueModel mVoiceWriteQueueModel, bool injected) => _mVoiceWriteQueueDAL.Finish(mVoiceWriteQueueModel, injected);

    public void Maintain() => _mVoiceWriteQueueDAL.Maintain();

    public void Reset() => _mVoiceWriteQueueDAL.Reset();
    /// <summary>
    /// The "D" format accepts only 32 hex digits in 8-4-4-4-12 hyphenated groups. Braces or a bare
    /// 32-digit string are rejected.
    /// </summary>
    private static void ValidateSession(string sessionId)
    {
        if (!Guid.TryParseExact(sessionId, "D", out _))
            throw new ArgumentException("语音输入会话编号无效");
    }
}
