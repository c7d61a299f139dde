using CalteTra.DAL;
using CalteTra.Logging;
using CalteTra.Services;
using ObsaRix.Data;

// 网站的根目录是运行目录（桌面程序以 Website 目录运行 CalteTra.exe），wwwroot 不存在时自动创建。
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = "wwwroot" });
Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "App_Data"));

// 数据库 ObsaRix.db 默认放在运行目录（桌面程序读取 Website/ObsaRix.db），设置 DataFolder 可换到其他目录。
var dataFolder = builder.Configuration["DataFolder"];
if (string.IsNullOrWhiteSpace(dataFolder)) dataFolder = builder.Environment.ContentRootPath;
Directory.CreateDirectory(dataFolder);
var dataHelper = new DataHelper20251029(Path.Combine(dataFolder, "ObsaRix.db"));

// 与桌面程序 SetupDatabase 相同：建表（IF NOT EXISTS），再写入网站域名分类规则。
var databaseSchema = new DatabaseSchemaDAL(dataHelper);
databaseSchema.ExecuteCreationStatements(SystemData.GetCreateTableSql());
databaseSchema.ExecuteCreationStatements(SystemData.GetBrowserBookmarkRuleSql());

builder.Logging.AddProvider(new DailyFileLoggerProvider());

builder.Services.AddSingleton(dataHelper);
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
builder.Services.AddControllersWithViews();

var app = builder.Build();

app.UseStaticFiles();
app.UseRouting();
app.MapControllerRoute("default", "{controller}/{action=Index}/{id?}");

app.Run();

/// <summary>
/// 供测试（WebApplicationFactory&lt;Program&gt;）引用的入口类。
/// </summary>
public partial class Program
{
}
