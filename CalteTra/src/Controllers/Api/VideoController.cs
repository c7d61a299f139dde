/*
 * Serves stored media files to authorized callers as metadata, an HLS playlist and numbered
 * segments. Every file action goes through ServeFileAsync, which authenticates the caller, loads
 * the file record, checks access and resolves a disk path before calling the action's delegate.
 * The delegates probe the file through HlsPlaybackService. The manifest puts the probe's revision
 * into each segment URL, and the segment action refuses requests whose revision no longer matches.
 * Path resolution goes through MapSafePath, which keeps results under the media root.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using CalteTra.BLL;
using CalteTra.Controllers.Web.Wiki;
using CalteTra.Model;
using CalteTra.Services;

namespace CalteTra.Controllers.Api;

[ApiController]
[Route("api/[controller]")]
public sealed class VideoController : BearerControllerBase
{
    private readonly FileBLL _files;
    private readonly UserInfoBLL _users;
    private readonly FileAccessSessionStore _sessions;
    private readonly TvAccessSessionStore _tvSessions;
    private readonly HlsPlaybackService _hls;
    private readonly string _mediaRoot;
    private readonly ILogger<VideoController> _logger;

    public VideoController(
        FileBLL files,
        UserInfoBLL users,
        FileAccessSessionStore sessions,
        TvAccessSessionStore tv,
        HlsPlaybackService hls,
        IWebHostEnvironment env,
        ILogger<VideoController> log)
    {
        _files = files;
        _users = users;
        _sessions = sessions;
        _tvSessions = tv;
        _hls = hls;
        _logger = log;
        // The root is absolute and ends with a directory separator. Because of that, the prefix
        // test in MapSafePath cannot match a sibling folder whose name only begins with the root's
        // name.
        _mediaRoot = Path.GetFullPath(Path.Combine(env.WebRootPath, ResourceLookup.agl(968283779))) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// True only when the query value equals one looked-up constant. A missing key yields false.
    /// ServeFileAsync has already rejected repeated or unexpected values before this is used for
    /// path resolution.
    /// </summary>
    private bool RequestsOriginal() =>
        Request.Query[ResourceLookup.agl(968279615)] == ResourceLookup.agl(968279564);

    [HttpGet("{id:int}/info")]
    public Task<IActionResult> Info(int id) => ServeFileAsync(id, async (file, path) =>
    {
        var info = await _hls.ProbeAsync(path, HttpContext.RequestAborted);
        // Forward slashes let each path segment be escaped on its own with Uri.EscapeDataString
        // and then rejoined, so the separators themselves are not encoded.
        var relative = System.IO.Path.GetRelativePath(_mediaRoot, path).Replace('\\', '/');
        var playbackUrl = Request.PathBase + ResourceLookup.agl(968279756) +
                  string.Join(ResourceLookup.agl(968201065), relative.Split('/').Select(Uri.EscapeDataString));
        return Ok(new
        {
            duration = info.Duration,
            videoCodec = info.VideoCodec,
            audioCodec = info.AudioCodec,
            playbackCompatibility = BuildCodecMimeType(path, info),
            sourceType = file.f_type == ResourceLookup.agl(968287747) ? ResourceLookup.agl(968279772) : ResourceLookup.agl(968288661),
            playbackUrl = playbackUrl,
            manifestUrl = Request.PathBase + $"{ResourceLookup.agl(968279720)}{id}{ResourceLookup.agl(968279738)}" +
                          (RequestsOriginal() ? ResourceLookup.agl(968279692) : string.Empty)
        });
    });

    [HttpGet("{id:int}/index.m3u8")]
    public Task<IActionResult> Manifest(int id) => ServeFileAsync(id, async (_, path) =>
    {
        var mediaInfo = await _hls.ProbeAsync(path, HttpContext.RequestAborted);
        // Each segment URL carries the probe's Revision as v, and Segment compares it. A playlist
        // built from an earlier probe of a changed file therefore gets 409 instead of mismatched
        // segments. A null locator is left out of the generated URL.
        return Content(mediaInfo.CreateManifest(i => Url.Action(ResourceLookup.agl(968282990), new
        {
            id,
            index = i,
            v = mediaInfo.Revision,
            locator = RequestsOriginal() ? ResourceLookup.agl(968279564) : null
        })!), ResourceLookup.agl(968170648), Encoding.UTF8);
    });

    [HttpGet("{id:int}/segments/{index:int}.ts")]
    public Task<IActionResult> Segment(int id, int index, [FromQuery] string v) => ServeFileAsync(id, async (_, path) =>
    {
        var mediaInfo = await _hls.ProbeAsync(path, HttpContext.RequestAborted);
        if (!string.Equals(v, mediaInfo.Revision, StringComparison.Ordinal)) return StatusCode(409);
        // The index must lie in [0, SegmentCount). For example, with 10 segments, indexes 0
        // through 9 are served and 10 gets 404.
        if (index < 0 || index >= mediaInfo.SegmentCount) return NotFound();
        var stream = await _hls.OpenSegmentAsync(path, mediaInfo, index, HttpContext.RequestAborted);
        // The third argument turns on range processing, so clients can fetch byte ranges of the
        // segment.
        return File(stream, ResourceLookup.agl(968170566), true);
    });

    /// <summary>
    /// Always answers 410 with a message; fileName is never read.
    /// </summary>
    [HttpGet("hls/{fileName}")]
    public IActionResult Legacy(string fileName) =>
        StatusCode(410, new MessageBox<string>(ResourceLookup.agl(968279475)));

    /// <summary>
    /// Authenticates in a fixed order: a file-access session from the bearer token, then one from a
    /// cookie, then a user token validated by UserInfoBLL, then a TV session. The file is loaded
    /// only after this, so an unauthenticated caller gets 401 before learning whether the id
    /// exists.
    /// </summary>
    private async Task<IActionResult> ServeFileAsync(int fileId, Func<FileModel, string, Task<IActionResult>> serve)
    {
        // The header is set first so that it also applies to the error responses returned below.
        Response.Headers.CacheControl = ResourceLookup.agl(968279640);
        try
        {
            // The cookie lookup reuses session as its out variable, so session holds whichever
            // lookup succeeded.
            var hasSession = _sessions.TryGetSession(BearerToken, out var session) ||
                     _sessions.TryGetSession(Request.Cookies[ResourceLookup.agl(968291751)] ?? string.Empty, out session);
            CalteTra.Model.UserInfoModel? user = null;
            var isAdmin = false;
            if (!hasSession && !string.IsNullOrWhiteSpace(BearerToken))
            {
                user = _users.ValidateToken(-1, BearerToken, out isAdmin, out var restriction, out _);
                if (user == null) return Unauthorized();
                // A valid token that comes with a non-empty restriction still results in 403.
                if (!string.IsNullOrWhiteSpace(restriction)) return StatusCode(403);
            }

            bool isTv;
            // TV sessions are tried only when neither a file session nor a user token
            // authenticated the caller.
            if (!hasSession && user == null)
            {
                isTv = _tvSessions.TryValidate(HttpContext);
                if (!isTv) return Unauthorized();
            }
            else isTv = false;

            var file = _files.GetModel(fileId);
            // A missing or flagged-deleted record gives 404. Types other than the two accepted
            // values give 415.
            if (file == null || file.f_deleted == ResourceLookup.agl(968132536)) return NotFound();
            if (file.f_type != ResourceLookup.agl(968287244) && file.f_type != ResourceLookup.agl(968287747)) return StatusCode(415);
            bool allowed;
            // TV callers skip the per-user checks. Instead the record's show and deleted flags
            // must have fixed values and its route must start with a fixed prefix.
            if (isTv) allowed = file.f_show == ResourceLookup.agl(968132536) && file.f_deleted == ResourceLookup.agl(968132528) && (file.f_route ?? string.Empty).StartsWith(ResourceLookup.agl(968279600), StringComparison.Ordinal);
            else if (hasSession && session != null) allowed = CanAccessFile(file, session.UserId, session.PermissionId, session.IsAdmin);
            else allowed = user != null && int.TryParse(user.ui_id, out var userId) && CanAccessFile(file, userId, user.ui_permission_id, isAdmin);
            if (!allowed) return StatusCode(403);
            // If the query flag is present, it must appear exactly once with the accepted value. A
            // repeated or different value gets 400 instead of silently serving the default file.
            if (Request.Query.TryGetValue(ResourceLookup.agl(968279615), out var flag) && (flag.Count != 1 || flag[0] != ResourceLookup.agl(968279564)))
                return BadRequest();
            return await serve(file, ResolveFilePath(file, RequestsOriginal()));
        }
        catch (FileNotFoundException)
        {
            // ResolveFilePath and MapSafePath report every rejected or absent path with
            // FileNotFoundException, so all of these become 404.
            return NotFound();
        }
        catch (OperationCanceledException)
        {
            // If the client aborted the request, the response is 499; any other cancellation gives
            // 504.
            return StatusCode(HttpContext.RequestAborted.IsCancellationRequested ? 499 : 504);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ResourceLookup.agl(968279579), fileId);
            return StatusCode(500, new MessageBox<string>(ResourceLookup.agl(968279502)));
        }
    }

    /// <summary>
    /// Admins and the file owner always pass. Anyone else passes only if f_permission_ids parses as
    /// a JSON integer array containing permissionId. For example, "[2,5]" allows permissionId 5 and
    /// denies 3. Malformed JSON denies instead of throwing.
    /// </summary>
    internal static bool CanAccessFile(FileModel file, int userId, int permissionId, bool isAdmin)
    {
        if (isAdmin || file.f_user_id == userId) return true;
        try
        {
            var permissionIds = JsonSerializer.Deserialize<int[]>(file.f_permission_ids ?? ResourceLookup.agl(968287742));
            // Comparing with true turns a JSON null array into a denial.
            return permissionIds?.Contains(permissionId) == true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// When the flag is not set and the file has one accepted type with a bare f_mp4_file name,
    /// that entry under a looked-up prefix is preferred if it exists. Otherwise the stored file
    /// under f_route is used.
    /// </summary>
    private string ResolveFilePath(FileModel file, bool original)
    {
        // GetFileName equals the value only when the value has no directory parts, so names such
        // as ../x skip this branch.
        if (!original && file.f_type == ResourceLookup.agl(968287244) && !string.IsNullOrWhiteSpace(file.f_mp4_file) &&
            Path.GetFileName(file.f_mp4_file) == file.f_mp4_file)
        {
            var mp4Path = MapSafePath(ResourceLookup.agl(968279418) + file.f_mp4_file);
            if (System.IO.File.Exists(mp4Path)) return mp4Path;
        }
        if (string.IsNullOrWhiteSpace(file.f_files_rel_name) || Path.GetFileName(file.f_files_rel_name) != file.f_files_rel_name)
            throw new FileNotFoundException();
        // Leading slashes are trimmed from f_route so that MapSafePath's Path.Combine does not
        // treat it as rooted and drop the media root.
        var path = MapSafePath(Path.Combine((file.f_route ?? string.Empty).TrimStart('/', '\\'), file.f_files_rel_name));
        if (!System.IO.File.Exists(path)) throw new FileNotFoundException();
        return path;
    }

    private string MapSafePath(string relative)
    {
        // Rejecting colons keeps drive-qualified names and stream-suffixed names out of the
        // combined path.
        if (relative.Contains(':')) throw new FileNotFoundException();
        var full = Path.GetFullPath(Path.Combine(_mediaRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        // GetFullPath has already resolved any .. segments, so a path that leaves the root fails
        // this case-insensitive prefix test.
        if (!full.StartsWith(_mediaRoot, StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException();
        var current = full;
        // Walks from the target up to and including the root. Any existing component that is a
        // reparse point, such as a symbolic link or junction, is rejected.
        while (current != null && current.Length >= _mediaRoot.TrimEnd(Path.DirectorySeparatorChar).Length)
        {
            if ((System.IO.File.Exists(current) || Directory.Exists(current)) &&
                (System.IO.File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new FileNotFoundException();
            current = Path.GetDirectoryName(current);
        }
        return full;
    }

    internal static string BuildCodecMimeType(string path, HlsMediaInfo info)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Cases are tested from top to bottom. One group of extensions matches only when the probe
        // reports no video codec; otherwise evaluation moves on to the later cases.
        string mime = extension switch
        {
            _ when extension == ResourceLookup.agl(968163539) => ResourceLookup.agl(968163550),
            _ when extension == ResourceLookup.agl(968163575) => ResourceLookup.agl(968163522),
            _ when extension == ResourceLookup.agl(968163433) => ResourceLookup.agl(968163445),
            _ when extension == ResourceLookup.agl(968284788) => ResourceLookup.agl(968284799),
            _ when extension == ResourceLookup.agl(968284751) => ResourceLookup.agl(968284762),
            _ when extension == ResourceLookup.agl(968163502) => ResourceLookup.agl(968163513),
            _ when extension == ResourceLookup.agl(968279343) || extension == ResourceLookup.agl(968279354) => ResourceLookup.agl(968279326),
            _ when (extension == ResourceLookup.agl(968279332) || extension == ResourceLookup.agl(968163470) || extension == ResourceLookup.agl(968279302)) &&
                   info.VideoCodec == string.Empty => ResourceLookup.agl(968163481),
            _ when extension == ResourceLookup.agl(968163398) || extension == ResourceLookup.agl(968279374) || extension == ResourceLookup.agl(968163330) => ResourceLookup.agl(968163409),
            _ when extension == ResourceLookup.agl(968279314) => ResourceLookup.agl(968279279),
            _ when extension == ResourceLookup.agl(968165280) => ResourceLookup.agl(968165291),
            _ when extension == ResourceLookup.agl(968163361) => ResourceLookup.agl(968163372),
            _ when extension == ResourceLookup.agl(968279385) => ResourceLookup.agl(968279232),
            _ when extension == ResourceLookup.agl(968170636) => ResourceLookup.agl(968170648),
            _ => ResourceLookup.agl(968170969)
        };
        // Only one MIME value is refined with codecs; every other result is returned unchanged.
        if (mime != ResourceLookup.agl(968163409)) return mime;
        // The first codec case also checks the pixel format and yields empty codecs when the
        // format differs.
        string codecs = info.VideoCodec switch
        {
            _ when info.VideoCodec == ResourceLookup.agl(968166699) => info.PixelFormat == ResourceLookup.agl(968166640) ? ResourceLookup.agl(968279248) : string.Empty,
            _ when info.VideoCodec == ResourceLookup.agl(968166710) => ResourceLookup.agl(968279202),
            _ when info.VideoCodec == ResourceLookup.agl(968166667) => ResourceLookup.agl(968279225),
            _ => string.Empty
        };
        // && binds tighter than ||. The fallback applies when no video codec string was found, or
        // when audio is present and is not the one accepted codec.
        if (codecs.Length == 0 || info.AudioCodec != string.Empty && info.AudioCodec != ResourceLookup.agl(968166846))
            return ResourceLookup.agl(968279181);
        // Builds the result from the MIME type, a separator, the video codecs, an audio suffix
        // added only for the accepted audio codec, and a closing string.
        return mime + ResourceLookup.agl(968279157) + codecs + (info.AudioCodec == ResourceLookup.agl(968166846) ? ResourceLookup.agl(968279110) : string.Empty) + ResourceLookup.agl(968163079);
    }
}
