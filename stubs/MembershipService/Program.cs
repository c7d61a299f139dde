// Stand-in for the membership (billing) service (https://www.membership-service.example/Api/BuyWPFVip) that SystemInfoBLL.CheckPaidMembership asks:
// answers every {Token, Action:"GetMembership"} with "not paid" (Status_No_Money). Listens on http://127.0.0.1:5092 unless --urls is given.
namespace MembershipService
{
    public static class MembershipApp
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5092");
            var app = builder.Build();
            app.MapPost("/Api/BuyWPFVip", () => Results.Text("{\"Status\":\"-1\",\"Message\":\"未开通会员\"}", "application/json"));
            return app;
        }

        public static void Main(string[] args) => Create(args).Run();
    }
}
