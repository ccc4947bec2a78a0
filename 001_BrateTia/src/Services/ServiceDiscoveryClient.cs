using System.Text.Json;
using Microsoft.Extensions.Logging;
using SharedLib.Config;
using SharedLib.Models;
using SharedLib.Network;

namespace BrateTia.Services;

/// <summary>Asks the cloud API at ApiBase where its service lives (<c>/discover/service</c>) and how it is (<c>/health</c>).</summary>
public sealed class ServiceDiscoveryClient
{
    private readonly ILogger<ServiceDiscoveryClient> _logger;

    public ServiceDiscoveryClient(ILogger<ServiceDiscoveryClient> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<ServiceDiscoveryResponse?> DiscoverAsync(CancellationToken ct) => GetAsync<ServiceDiscoveryResponse>("/discover/service", ct);

    public Task<HealthResponse?> GetHealthAsync(CancellationToken ct) => GetAsync<HealthResponse>("/health", ct);

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct) where T : class
    {
        var apiBase = AppConfig.ApiBase;
        if (string.IsNullOrWhiteSpace(apiBase))
        {
            _logger.LogWarning("Service discovery skipped: ApiBase is not configured.");
            return null;
        }

        var result = await NetworkManager.GetAsync(apiBase!.TrimEnd('/') + path, ct);
        if (!result.Success || string.IsNullOrWhiteSpace(result.ResponseBody))
        {
            _logger.LogWarning("{Path} failed: {Status} {Error}", path, result.StatusCode, result.Error);
            return null;
        }

        return JsonSerializer.Deserialize<T>(result.ResponseBody!);
    }
}
