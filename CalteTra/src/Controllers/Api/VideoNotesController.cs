/*
 * Serves a signed-in user's notes on their own videos. A JSON POST endpoint dispatches on the
 * request's Act to a permission check, a list, a base64 snapshot, a save or a delete. A GET
 * endpoint returns a note's snapshot image to a cookie-based file-access session. Except for
 * Permission, every action runs only when notes.GetOwnedVideo finds the file for the caller.
 * Snapshot bytes come inline from the note or, when it carries a storage key, from FileStorage.
 * Save uploads a cover before writing the note and removes it if the write fails; Delete removes
 * the cover only after the record is gone.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Controllers.Api;

[ApiController]
[Route("Api/[controller]")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class VideoNotesController : BearerControllerBase
{
    /// <summary>
    /// Used only by Snapshot, which authenticates through a cookie session instead of the bearer
    /// token.
    /// </summary>
    private readonly FileAccessSessionStore sessions;
    private readonly FileStorage media;
    private readonly VideoNotesBLL notes;
    private readonly UserInfoBLL users;
    private readonly ILogger<VideoNotesController> logger;

    public VideoNotesController(
        DataHelper20251029 dataHelper,
        ILogger<VideoNotesController> logger,
        IWebHostEnvironment environment,
        FileAccessSessionStore sessions)
    {
        this.sessions = sessions;
        notes = new VideoNotesBLL(dataHelper);
        media = new FileStorage(environment, logger);
        users = new UserInfoBLL(dataHelper);
        this.logger = logger;
    }

    // 已登录用户读取和管理自身对象存储备忘录。请求体形态由 Act 决定。
#pragma warning disable ASP0024
    [HttpPost]
    [RequestSizeLimit(32 * 1024)]
    public string Post([FromBody] VideoNotesRequest? req)
#pragma warning restore ASP0024
    {
        // Starts as an error so an unknown Act or a caught exception returns Status_Err with
        // whatever Message was set.
        var response = new JsonBaseResponse { Status = ApiStatusCode.Status_Err };
        try
        {
            // A missing token is passed as an empty string. A non-empty message counts as failure
            // even when a user comes back, and ui_id must parse as an int ("12" gives 12, "abc"
            // gives a token error).
            var user = users.ValidateToken(-1, BearerToken ?? string.Empty, out _, out var status, out var message);
            if (user == null || !string.IsNullOrEmpty(message) || !int.TryParse(user.ui_id, out var userId))
            {
                response.Status = ApiStatusCode.Status_Token_Err;
                response.Message = "请重新登录";
                return JsonConvert.SerializeObject(response);
            }

            // Ownership is looked up before dispatch so Permission can report it and every other
            // action can be refused on it.
            var owned = notes.GetOwnedVideo(req!.FileId, userId);
            // Permission is answered before the ownership gate, so a non-owner gets success with
            // false rather than a NoPermission error.
            if (req.Act == "Permission") return UserPermission(owned != null);
            if (owned == null) { response.Status = ApiStatusCode.Status_NoPermission; response.Message = "无权操作"; return JsonConvert.SerializeObject(response); }
            switch (req.Act)
            {
                case "Get": return List(req, userId);
                case "Url": return Url(req, userId);
                case "Save": return Save(req, userId, owned);
                case "Delete": return Delete(req, userId);
            }
            response.Message = "不支持的操作";
        }
        catch (Exception ex)
        {
            // Logs the exception with the request trace id; the client only sees a generic failure
            // message.
            logger.LogError(ex, "视频备忘录 API 失败 trace={Trace}", HttpContext.TraceIdentifier);
            response.Message = "操作失败";
        }
        return JsonConvert.SerializeObject(response);
    }

    private static string UserPermission(bool value)
    {
        var response = new JsonDetailResponse<bool>
        {
            Status = ApiStatusCode.Status_Success,
            obj = value,
        };
        return JsonConvert.SerializeObject(response);
    }

    private string List(VideoNotesRequest req, int userId)
    {
        var response = new JsonDataResponse<VideoNotesModel>
        {
            Data = notes.GetList(req, userId),
            Status = ApiStatusCode.Status_Success,
        };
        return JsonConvert.SerializeObject(response);
    }

    /// <summary>
    /// Route example: Api/VideoNotes/5/3/snapshot.jpg.
    /// </summary>
    [HttpGet("{fileId:int}/{noteId:int}/snapshot.jpg")]
    public IActionResult Snapshot(int fileId, int noteId)
    {
        var token = Request.Cookies[FileAccessSessionStore.CookieName] ?? string.Empty;
        // A missing cookie becomes an empty token, and an unknown session gives 401.
        if (!sessions.TryGetSession(token, out var session) || session == null) return Unauthorized();
        // Non-positive ids and files the session user does not own both give 404, the same answer
        // as a missing snapshot.
        if (fileId <= 0 || noteId <= 0 || notes.GetOwnedVideo(fileId, session.UserId) == null) return NotFound();
        var request = new VideoNotesRequest { FileId = fileId, NoteId = noteId };
        var png = ReadSnapshot(request, session.UserId);
        return png == null ? NotFound() : File(png, "image/png");
    }

    private byte[]? ReadSnapshot(VideoNotesRequest req, int userId)
    {
        var resource = notes.GetSnapshot(req, userId);
        // An empty key means the image is stored in the note's body. Otherwise it is read from
        // storage by key, and the result may be null.
        return string.IsNullOrEmpty(resource.key) ? resource.body : media.ReadCover(resource.key);
    }

    private string Url(VideoNotesRequest req, int userId)
    {
        var response = new JsonDetailResponse<string>();
        var png = ReadSnapshot(req, userId);
        // When there is no image, obj stays null and the status becomes Status_Err.
        response.obj = png == null ? null : Convert.ToBase64String(png);
        response.Status = response.obj == null ? ApiStatusCode.Status_Err : ApiStatusCode.Status_Success;
        return JsonConvert.SerializeObject(response);
    }

    private string Save(VideoNotesRequest req, int userId, FileModel file)
    {
        var response = new JsonBaseResponse { Status = ApiStatusCode.Status_Err };
        // Input is checked before any upload, so a rejected request leaves no stored cover.
        if (!VideoNotesBLL.CanSave(req))
        {
            response.Message = "请检查备忘录输入";
            return JsonConvert.SerializeObject(response);
        }
        // NoteId 0 means a new note, which gets a cover rendered at PositionMs. Existing notes
        // pass an empty key, and an empty result for a new note means generation failed.
        var uploaded = req.NoteId == 0 ? media.StoreCover(file, req.PositionMs, HttpContext.RequestAborted) : string.Empty;
        if (req.NoteId == 0 && uploaded.Length == 0) { response.Message = "封面生成失败"; return JsonConvert.SerializeObject(response); }
        var saved = false;
        try
        {
            // If the request was cancelled, this throws before the write. saved stays false, so
            // the finally block deletes the uploaded cover and Post's catch answers.
            HttpContext.RequestAborted.ThrowIfCancellationRequested();
            saved = notes.Save(req, userId, uploaded);
        }
        finally { if (!saved) media.DeleteCover(uploaded); }
        response.Status = saved ? ApiStatusCode.Status_Success : ApiStatusCode.Status_Err;
        response.Message = saved ? "保存成功" : "保存失败";
        return JsonConvert.SerializeObject(response);
    }

    private string Delete(VideoNotesRequest req, int userId)
    {
        var response = new JsonBaseResponse();
        // The cover key is read before the record is deleted, and the cover is removed only when
        // the delete succeeded.
        var key = notes.GetSnapshot(req, userId).key;
        var deleted = notes.Delete(req, userId);
        if (deleted) media.DeleteCover(key);
        response.Status = deleted ? ApiStatusCode.Status_Success : ApiStatusCode.Status_Err;
        response.Message = deleted ? "删除成功" : "删除失败";
        return JsonConvert.SerializeObject(response);
    }
}
