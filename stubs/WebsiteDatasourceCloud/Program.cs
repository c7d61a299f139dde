// Stand-in for the website data-source cloud (https://cloud.example/api/WebsiteDatasource) that WebsiteDatasourceBLL reads:
// answers {Act:"GetLatest", Token} with the data source held in datasource.json. Listens on http://127.0.0.1:5091 unless --urls is given.
using System.Text.Json.Nodes;

namespace WebsiteDatasourceCloud
{
    public static class CloudApp
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5091");
            var app = builder.Build();
            app.MapPost("/api/WebsiteDatasource", (JsonObject req) =>
            {
                var res = new JsonObject { ["Status"] = "200", ["Message"] = "success" };
                if ((string?)req["Act"] != "GetLatest") { res["Status"] = "0"; res["Message"] = "不支持的操作Act"; }
                else if (string.IsNullOrWhiteSpace((string?)req["Token"])) { res["Status"] = "1"; res["Message"] = "请先登录"; }
                else
                {
                    var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datasource.json")))!;
                    data["ServerTime"] = DateTime.Now;
                    res["obj"] = data;
                }
                return Results.Text(res.ToJsonString(), "application/json");
            });
            return app;
        }

        public static void Main(string[] args) => Create(args).Run();
    }
}
