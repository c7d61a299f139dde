/*
 * Hosted background service that refreshes storage information once at startup and then every 10
 * seconds until the host stops. Each refresh resolves SystemInfoBLL from a new DI scope and passes
 * it the web root's system_info folder.
 */
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CalteTra.BLL;

namespace CalteTra.Services;

/// <summary>
/// 后台服务：每10秒刷新存储空间信息。
/// </summary>
public sealed class StorageInfoRefreshService : BackgroundService
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<StorageInfoRefreshService> _logger;

    public StorageInfoRefreshService(
        IServiceScopeFactory scopeFactory,
        IWebHostEnvironment environment,
        ILogger<StorageInfoRefreshService> logger)
    {
        _scopeFactory = scopeFactory;
        _environment = environment;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 立即执行一次
        RefreshStorageInfo();

        // Ticks never overlap: the next wait starts only after the synchronous refresh returns, so
        // a slow refresh delays later ticks instead of stacking them.
        using var timer = new PeriodicTimer(RefreshInterval);
        try
        {
            while (!stoppingToken.IsCancellationRequested && await timer.WaitForNextTickAsync(stoppingToken))
            {
                RefreshStorageInfo();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // 服务正常停止
        }
    }

    private void RefreshStorageInfo()
    {
        try
        {
            // A fresh scope per refresh, so whatever the BLL resolves is disposed after each
            // cycle.
            using var scope = _scopeFactory.CreateScope();
            var bll = scope.ServiceProvider.GetRequiredService<SystemInfoBLL>();
            var webRootPath = Path.Combine(_environment.WebRootPath, "system_info");
            bll.RefreshStorageInfo(webRootPath);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so one bad refresh does not stop the loop.
            _logger.LogWarning(ex, "存储空间信息刷新失败");
        }
    }
}
