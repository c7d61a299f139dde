/*
 * Stores per-user notes on video files in the VideoNotes table; each note has a position in
 * milliseconds, text and an optional snapshot. Every statement is limited to one file and one user
 * through the parameters built by Scope, so one user's calls do not touch another user's notes.
 * Change, Delete and GetSnapshot narrow this further to a single note id.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public sealed class VideoNotesDAL
    {
        private readonly DataHelper20251029 _mDataHelper20251029;
        public VideoNotesDAL(DataHelper20251029 dataHelper) { _mDataHelper20251029 = dataHelper; }

        public int Insert(VideoNotesRequest request, int userId, string text, string snapshotFile)
        {
            // Runs the INSERT through UpdateRecords. The created and updated times get the same
            // ISO 8601 round-trip UTC string.
            var p = Scope(request, userId);
            p["text"] = text;
            p["time"] = request.PositionMs;
            p["snapshotFile"] = snapshotFile;
            p["utc"] = DateTime.UtcNow.ToString("O");
            return _mDataHelper20251029.UpdateRecords(p,
                "INSERT INTO VideoNotes(vn_file_id,vn_user_id,vn_position_ms,vn_text,vn_snapshot_file,vn_created_utc,vn_updated_utc) " +
                "VALUES(@file,@user,@time,@text,@snapshotFile,@utc,@utc)");
        }

        public int Change(VideoNotesRequest request, int userId, string text)
        {
            var p = Scope(request, userId);
            p["text"] = text;
            p["utc"] = DateTime.UtcNow.ToString("O");
            return _mDataHelper20251029.UpdateRecords(p,
                "UPDATE VideoNotes SET vn_text=@text,vn_updated_utc=@utc WHERE vn_file_id=@file AND vn_user_id=@user AND vn_id=@note");
        }

        public int Delete(VideoNotesRequest request, int userId) =>
            _mDataHelper20251029.UpdateRecords(Scope(request, userId),
                "DELETE FROM VideoNotes WHERE vn_file_id=@file AND vn_user_id=@user AND vn_id=@note");

        public List<VideoNotesModel> GetList(VideoNotesRequest request, int userId)
        {
            // has_snapshot is true when a snapshot file name is set or the vn_snapshot blob is not
            // NULL. SQLite returns it as 0 or 1, hence the != 0 test. Rows are ordered by
            // position, with ties broken by vn_id.
            using var dt = _mDataHelper20251029.QueryRecords(
                "SELECT vn_id,vn_position_ms,vn_text,(vn_snapshot_file <> '' OR vn_snapshot IS NOT NULL) AS has_snapshot FROM VideoNotes " +
                "WHERE vn_file_id=@file AND vn_user_id=@user ORDER BY vn_position_ms,vn_id", Scope(request, userId));
            var rows = new List<VideoNotesModel>();
            foreach (DataRow r in dt.Rows) rows.Add(new VideoNotesModel {
                Id = Convert.ToInt32(r["vn_id"]), PositionMs = Convert.ToInt64(r["vn_position_ms"]),
                Text = r["vn_text"].ToString() ?? "", HasSnapshot = Convert.ToInt64(r["has_snapshot"])!=0 });
            return rows;
        }

        public (string File,byte[]? Compat) GetSnapshot(VideoNotesRequest request,int userId)
        {
            using var dt=_mDataHelper20251029.QueryRecords(
                "SELECT vn_snapshot_file,vn_snapshot FROM VideoNotes WHERE vn_file_id=@file AND vn_user_id=@user AND vn_id=@note",
                Scope(request,userId));
            // No matching note gives ("", null); a NULL blob also comes back as null because
            // DBNull is not a byte array.
            return dt.Rows.Count==0?("",null):(dt.Rows[0]["vn_snapshot_file"].ToString()??"",dt.Rows[0]["vn_snapshot"] as byte[]);
        }

        private static Dictionary<string, object> Scope(VideoNotesRequest request, int userId)
        {
            var p = new Dictionary<string, object> { ["file"] = request.FileId, ["user"] = userId };
            // The note key is added only for a positive NoteId. Insert and GetList do not use it,
            // while Change, Delete and GetSnapshot match on it.
            if (request.NoteId > 0) p["note"] = request.NoteId;
            return p;
        }
    }
}
