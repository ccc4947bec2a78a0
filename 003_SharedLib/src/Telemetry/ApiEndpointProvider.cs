/*
 * Supplies the API base URL from AppConfig and caches the first non-blank value with its trailing
 * slashes trimmed. Later calls skip config loading until InvalidateCacheAsync clears the cache.
 * Both methods run synchronously and return already-finished tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SharedLib.Config;

namespace SharedLib.Telemetry;

public interface IApiEndpointProvider
{
    Task<string> GetApiBaseUrlAsync(CancellationToken ct);
    Task InvalidateCacheAsync();
}

/// <summary>
/// API endpoint provider that reads ApiBase from AppConfig.
/// </summary>
public sealed class EnvApiEndpointProvider : IApiEndpointProvider
{
    private readonly ILogger _logger;
    private string? _cached;

    public EnvApiEndpointProvider(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    public Task<string> GetApiBaseUrlAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A blank cache falls through to a reload, so the cache only ever holds a non-blank value.
        if (!string.IsNullOrWhiteSpace(_cached))
        {
            return Task.FromResult(_cached!);
        }

        AppConfig.EnsureLoaded();
        var fnBase = AppConfig.ApiBase;
        if (string.IsNullOrWhiteSpace(fnBase))
        {
            throw new InvalidOperationException("ApiBase is not configured");
        }

        // For example, a value ending in "/v1//" is cached and returned ending in "/v1".
        _cached = fnBase.TrimEnd('/');
        _logger.LogDebug("[EnvApiEndpointProvider] Using API base: {Base}", _cached);
        return Task.FromResult(_cached);
    }

    public Task InvalidateCacheAsync()
    {
        _cached = null;
        return Task.CompletedTask;
    }
}
