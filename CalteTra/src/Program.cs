using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Filters;
using CalteTra.Logging;
using CalteTra.Middleware;
using CalteTra.Model;
using CalteTra.Services;
using ObsaRix.Data;

// 网站的根目录是运行目录（桌面程序以 Website 目录运行 CalteTra.exe），wwwroot 不存在时自动创建。
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = "wwwroot" });
Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "App_Data"));

// 数据库 ObsaRix.db 默认放在运行目录（桌面程序读取 Website/ObsaRix.db），设置 DataFolder 可换到其他目录。
var dataFolder = builder.Configuration["DataFolder"];
if (string.IsNullOrWhiteSpace(dataFolder)) dataFolder = builder.Environment.ContentRootPath;
Directory.CreateDirectory(dataFolder);
var databasePath = Path.Combine(dataFolder, "ObsaRix.db");
var isNewDatabase = !File.Exists(databasePath);
var dataHelper = new DataHelper20251029(databasePath);

// 与桌面程序 SetupDatabase 相同，只在数据库文件新建时建表并写入初始数据（含 GetBrowserBookmarkRuleSql 的网站域名分类规则）。
if (isNewDatabase)
{
    new DatabaseSchemaDAL(dataHelper).ExecuteCreationStatements(SystemData.GetCreateTableSql());
}
// 注册和 IPv6 守卫都要读取 SystemInfo 的第一行：没有时写入一行空的系统信息（同桌面程序）。
var systemInfoBLL = new SystemInfoBLL(dataHelper);
if (systemInfoBLL.GetTop1Model() == null)
{
    systemInfoBLL.Insert(new SystemInfoModel { si_version = "", si_windows_version = "", si_windows_memory = "", si_windows_cpu_info = "", si_mac_address = "", si_start_time = "" });
}

builder.Logging.AddProvider(new DailyFileLoggerProvider());

builder.Services.AddSingleton(dataHelper);
builder.Services.AddScoped<UserInfoBLL>();
builder.Services.AddScoped<FileBLL>();
builder.Services.AddScoped<FloderListBLL>();
builder.Services.AddScoped<SystemInfoBLL>();
builder.Services.AddScoped<VisitorSessionBLL>();
builder.Services.AddScoped<SecurityAuditLogBLL>();
builder.Services.AddMemoryCache();
builder.Services.AddHttpClient("WebsiteDatasource");
builder.Services.AddHttpClient("ObsaRixDataProbe");
builder.Services.AddSingleton<ChunkUploadSessionStore>();
builder.Services.AddSingleton<FileAccessSessionStore>();
builder.Services.AddSingleton<TvAccessSessionStore>();
builder.Services.AddSingleton<DesktopLoginTicketStore>();
builder.Services.AddSingleton<DesktopHostBrowserMarker>();
builder.Services.AddSingleton<ClientIpResolver>();
builder.Services.AddScoped<VisitorRequestContext>();
builder.Services.Configure<VisitorAuditOptions>(builder.Configuration.GetSection(VisitorAuditOptions.SectionName));
builder.Services.AddSingleton<VisitorSessionTracker>();
builder.Services.AddScoped<SecurityAuditService>();
builder.Services.AddScoped<BusinessAttachmentService>();
builder.Services.AddHostedService<StorageInfoRefreshService>();
// 模型的字符串字段在不属于本次 Act 时保持 null（Nullable 注解不应把它们变成必填）。
builder.Services.AddControllersWithViews(options =>
{
    options.Filters.Add<SecurityAuditActionFilter>();
    options.Filters.Add<BearerTokenActionFilter>();
    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
    // 动作先设 Response.ContentType = "application/json; charset=utf-8" 再返回已序列化的字符串时（SystemInfo 的 VIP/CST/RDI/NML），原样写出。
    options.OutputFormatters.OfType<Microsoft.AspNetCore.Mvc.Formatters.StringOutputFormatter>().First().SupportedMediaTypes.Add("application/json; charset=utf-8");
});

var app = builder.Build();

// IPv6 守卫最先；访客跟踪填好 VisitorRequestContext 后才能审计；/Uploads 守卫要在静态文件之前。
app.UseMiddleware<Ipv6RemoteAccessMiddleware>();
app.UseMiddleware<VisitorTrackingMiddleware>();
app.UseMiddleware<UploadsAuthorizationMiddleware>();
// 视频 HLS（VideoController）转码到 wwwroot/hls_cache 后重定向到 index.m3u8，默认的类型表里没有 .m3u8。
var staticContentTypes = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
staticContentTypes.Mappings[".m3u8"] = "application/vnd.apple.mpegurl";
app.UseStaticFiles(new StaticFileOptions { ContentTypeProvider = staticContentTypes });
// 文件保存在 wwwroot/uploads，地址写作 /Uploads/…：区分大小写的文件系统上两种写法都指向 wwwroot/uploads（在守卫之后）。
var uploadsFolder = Directory.CreateDirectory(Path.Combine(app.Environment.WebRootPath, "uploads")).FullName;
app.UseStaticFiles(new StaticFileOptions { RequestPath = "/Uploads", FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(uploadsFolder), ContentTypeProvider = staticContentTypes });
app.UseRouting();
app.MapControllerRoute("default", "{controller}/{action=Index}/{id?}");

app.Run();

/// <summary>
/// 供测试（WebApplicationFactory&lt;Program&gt;）引用的入口类。
/// </summary>
public partial class Program
{
}
