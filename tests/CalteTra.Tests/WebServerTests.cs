using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace CalteTra.Tests
{
    /// <summary>
    /// 网站（009）的启动：数据放在临时目录（设置 DataFolder）。
    /// </summary>
    public sealed class WebServerFactory : WebApplicationFactory<Program>
    {
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "caltetra-tests-" + Guid.NewGuid().ToString("N"));

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("DataFolder", DataFolder);
        }
    }

    public class WebServerTests : IClassFixture<WebServerFactory>
    {
        private readonly WebServerFactory _factory;
        private readonly HttpClient _client;

        public WebServerTests(WebServerFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task Start_CreatesDatabase_AndServesVisitorAuditPage()
        {
            var response = await _client.GetAsync("/VisitorAudit");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(File.Exists(Path.Combine(_factory.DataFolder, "ObsaRix.db")));
        }
    }
}
