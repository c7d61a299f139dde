/*
 * Validates and forwards a user's video-note requests to the note and file data layers.
 * GetOwnedVideo checks that a file is a video the user owns, and CanSave gates Save. Save inserts
 * a note when NoteId is 0 and changes it otherwise. The user id goes with every data-layer call.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;

public sealed class VideoNotesBLL
{
    private readonly FileDAL _mFileDAL;
    private readonly VideoNotesDAL _mVideoNotesDAL;

    public VideoNotesBLL(DataHelper20251029 dataHelper)
    {
        _mFileDAL = new FileDAL(dataHelper);
        _mVideoNotesDAL = new VideoNotesDAL(dataHelper);
    }

    public FileModel? GetOwnedVideo(int fileId, int userId)
    {
        // Non-positive ids return null before any lookup. A missing file makes the
        // null-conditional comparison false, so f_user_id is never read on null.
        if (fileId <= 0 || userId <= 0) return null;
        var file = _mFileDAL.GetModel(fileId, false);
        return file?.f_type == "视频" && file.f_user_id == userId ? file : null;
    }

    public List<VideoNotesModel> GetList(VideoNotesRequest request, int userId) =>
        _mVideoNotesDAL.GetList(request, userId);

    public (string key, byte[] body) GetSnapshot(VideoNotesRequest request, int userId) =>
        request.NoteId > 0 ? _mVideoNotesDAL.GetSnapshot(request, userId) : ("", null!);

    public static bool CanSave(VideoNotesRequest request) =>
        request.Text?.Trim().Length is > 0 and <= 2000
        && request.NoteId >= 0
        && request.PositionMs is >= 0 and <= 31536000000L;

    public bool Save(VideoNotesRequest request, int userId, string? snapshotFile)
    {
        if (!CanSave(request)) return false;
        var text = request.Text!.Trim();
        // Only inserts receive snapshotFile; changes keep the existing snapshot column untouched
        // by this call.
        var count = request.NoteId == 0
            ? _mVideoNotesDAL.Insert(request, userId, text, snapshotFile)
            : _mVideoNotesDAL.Change(request, userId, text);
        return count > 0;
    }

    public bool Delete(VideoNotesRequest request, int userId) =>
        request.NoteId > 0 && _mVideoNotesDAL.Delete(request, userId) > 0;
}
