/*
 * Builds the script-tag HTML for each page. Every page method starts with GetBaseJs (jQuery,
 * jQuery UI and the UserClass module) and then appends its own scripts. Versioned URLs put ver
 * both in the file name and in the query string, for example "/js/IndexAppV1.14.js?v=1.14".
 */
namespace CalteTra.Utils;

public static class JsManage
{
    /// <summary>
    /// Static initializers run in textual order, so ver must stay above the properties that read
    /// it. They capture its value once, and assigning ver later does not change them.
    /// </summary>
    public static string ver = "1.14";
    public static string jquery { get; } = "/js/jquery/jquery-3.7.1.min.js";
    public static string jquery_ui { get; } = "/js/jquery/jquery-ui.js";
    public static string fancybox { get; } = "/js/fancybox/fancybox.umd.js";
    public static string IndexApp { get; } = "/js/IndexAppV" + ver + ".js?v=" + ver;
    public static string UpdateNoticeJs { get; } = "/js/UpdateNotice.js?v=" + ver;
    public static string userClass { get; } = "/js/UserClassV" + ver + ".js?v=" + ver;
    public static string RequiredMaters { get; } = "/js/RequiredMatersV" + ver + ".js?v=" + ver;
    public static string PermissionManageJS { get; } = "/js/PermissionManageV" + ver + ".js?v=" + ver;
    public static string FilesManageJS { get; } = "/js/FilesManageV" + ver + ".js?v=" + ver;
    public static string UserManageJS { get; } = "/js/UserManageV" + ver + ".js?v=" + ver;
    public static string TrakerJS { get; } = "/js/TrakerV" + ver + ".js?v=" + ver;
    public static string my_Journal { get; } = "/js/MyJournalV" + ver + ".js?v=" + ver;
    public static string ckeditor { get; } = "/js/ckeditor/ckeditor.js?v=" + ver;
    public static string video_url { get; } = "/js/video/video.min.js?v=" + ver;
    public static string player_url { get; } = "/js/PlayerV" + ver + ".js?v=" + ver;
    public static string Home()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        sb.Append("<script type='module' src=\"" + IndexApp + "\"></script>\r");
        return sb.ToString();
    }

    /// <summary>
    /// Returns only the base scripts; UpdateNoticeJs is not added here.
    /// </summary>
    public static string UpdateNotice()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        return sb.ToString();
    }

    public static string Player()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        // The classic script runs as it is parsed, while module scripts are deferred, so
        // video.min.js has already run when the Player module executes.
        sb.Append("<script  src=\"" + video_url + "\"></script>\r");
        sb.Append("<script type='module'  src=\"" + player_url + "\"></script>\r");
        return sb.ToString();
    }

    public static string MyJournal()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        sb.Append("<script  src=\"" + ckeditor + "\"></script>\r");
        sb.Append("<script type='module' src=\"" + my_Journal + "\"></script>\r");
        return sb.ToString();
    }

    public static string FilesManage()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        // fancybox is loaded as a classic script ahead of the page module, so it is already
        // available when that module runs.
        sb.Append("<script src=\"" + fancybox + "\"></script>\r");
        sb.Append("<script type='module'  src=\"" + FilesManageJS + "\"></script>\r");
        return sb.ToString();
    }

    public static string UserManage()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        sb.Append("<script src=\"" + fancybox + "\"></script>\r");
        sb.Append("<script type='module'  src=\"" + UserManageJS + "\"></script>\r");
        return sb.ToString();
    }

    public static string TrackerManage()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        sb.Append("<script type='module'  src=\"" + TrakerJS + "\"></script>\r");
        return sb.ToString();
    }

    public static string RequiredMatters()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        sb.Append("<script type='module' src=\"" + RequiredMaters + "\"></script>\r");
        return sb.ToString();
    }

    public static string PermissionManage()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(GetBaseJs());
        sb.Append("<script type='module' src=\"" + PermissionManageJS + "\"></script>\r");
        return sb.ToString();
    }

    /// <summary>
    /// Every tag ends with "\r" only. jQuery comes before jQuery UI because jQuery UI needs it at
    /// load time.
    /// </summary>
    public static string GetBaseJs()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("<script src=\"" + jquery + "\"></script>\r");
        sb.Append("<script src=\"" + jquery_ui + "\"></script>\r");
        sb.Append("<script type='module' src=\"" + userClass + "\"></script>\r");
        return sb.ToString();
    }
}
