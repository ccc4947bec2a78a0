using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrateTia.Orchestration;
using BrateTia.Services;

namespace BrateTia;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly IEngineWorkerOrchestrator _orchestrator;

    public Worker(
        ILogger<Worker> logger,
        IHostApplicationLifetime appLifetime,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(appLifetime);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _logger = logger;
        _appLifetime = appLifetime;

        // Create service instances using logger factory
        var securityLogger = loggerFactory.CreateLogger<SecurityManager>();
        var discoveryLogger = loggerFactory.CreateLogger<ServiceDiscoveryClient>();
        
        var securityManager = new SecurityManager(securityLogger);
        var serviceDiscovery = new ServiceDiscoveryClient(discoveryLogger);
        _orchestrator = new EngineWorkerOrchestratorAdapter(
            new EngineOrchestrator(_logger, appLifetime, securityManager, serviceDiscovery));
    }

    internal Worker(ILogger<Worker> logger, IHostApplicationLifetime appLifetime, IEngineWorkerOrchestrator orchestrator)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(appLifetime);
        ArgumentNullException.ThrowIfNull(orchestrator);

        _logger = logger;
        _appLifetime = appLifetime;
        _orchestrator = orchestrator;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BrateTia Engine Worker starting...");

        try
        {
            // Start all orchestration
            await _orchestrator.StartAsync(stoppingToken);

            // Keep service running until cancellation
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("BrateTia Engine Worker stopping...");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BrateTia Engine Worker encountered an error");
            throw;
        }
        finally
        {
            // Cleanup orchestration
            await _orchestrator.StopAsync(CancellationToken.None);
        }
    }

    public override void Dispose()
    {
        _orchestrator?.Dispose();
        base.Dispose();
    }
}

internal interface IEngineWorkerOrchestrator : IDisposable
{
    Task StartAsync(CancellationToken stoppingToken);
    Task StopAsync(CancellationToken cancellationToken);
}

internal sealed class EngineWorkerOrchestratorAdapter : IEngineWorkerOrchestrator
{
    private readonly EngineOrchestrator _inner;

    public EngineWorkerOrchestratorAdapter(EngineOrchestrator inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    public Task StartAsync(CancellationToken stoppingToken) => _inner.StartAsync(stoppingToken);

    public Task StopAsync(CancellationToken cancellationToken) => _inner.StopAsync(cancellationToken);

    public void Dispose() => _inner.Dispose();
}
