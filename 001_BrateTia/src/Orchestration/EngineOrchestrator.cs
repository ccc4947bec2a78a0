using System.Text.Json;
using BrateTia.Services;
using Common.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SharedLib;
using SharedLib.Database;
using SharedLib.DataTables.Diag;
using SharedLib.License;
using SharedLib.Platform;
using SharedLib.Security;
using SharedLib.SystemInfo;
using SharedLib.Telemetry;

namespace BrateTia.Orchestration;

/// <summary>
/// Joins the engine's parts: the database, the licence manager, the service pipe, the heartbeat
/// cadence with command acknowledgement, telemetry, and the UI bridge pipe.
/// </summary>
public sealed class EngineOrchestrator : IDisposable
{
    private static readonly TimeSpan TelemetryFlushInterval = TimeSpan.FromMinutes(30);

    private readonly ILogger _logger;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly SecurityManager _security;
    private readonly ServiceDiscoveryClient _discovery;
    private readonly string _clientVersion = typeof(EngineOrchestrator).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    private HeartbeatClient? _heartbeat;
    private TelemetryClient? _telemetry;
    private ServiceIpcServer? _serviceIpc;
    private CancellationTokenSource? _cts;
    private Task? _cadence;
    private DateTimeOffset _lastFlush = DateTimeOffset.MinValue;

    public EngineOrchestrator(ILogger logger, IHostApplicationLifetime appLifetime, SecurityManager security, ServiceDiscoveryClient discovery)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _appLifetime = appLifetime ?? throw new ArgumentNullException(nameof(appLifetime));
        _security = security ?? throw new ArgumentNullException(nameof(security));
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
    }

    /// <summary>Pipe of the service requests; tests host it elsewhere.</summary>
    public string ServicePipeName { get; init; } = ServiceIpcServer.DefaultPipeName;

    /// <summary>Pipe of the UI bridge, which the engine joins as the client.</summary>
    public string BridgePipeName { get; init; } = "8fb7dd3d-dccc-4182-8e20-b21b3bfea341";

    public HeartbeatClient? Heartbeat => _heartbeat;

    public Task StartAsync(CancellationToken stoppingToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var token = _cts.Token;

        DatabaseFactory.InitializeApplication(_logger);
        LicenseManager.Initialize(_logger);
        ServiceStopMarker.Clear();

        _serviceIpc = new ServiceIpcServer(ServicePipeName, _security.Classify, HandleServiceRequestAsync, _security.GetOwnerSid, _logger);
        _serviceIpc.Start(token);
        _logger.LogInformation("[Engine] Service pipe listening on {Pipe}", ServicePipeName);

        var endpoints = new EnvApiEndpointProvider(_logger);
        _heartbeat = new HeartbeatClient(_logger, endpoints, null);
        _telemetry = new TelemetryClient(_logger, endpoints);
        _ = IpcManager.StartAsync(HandleBridgeMessageAsync, token, _logger, isServer: false, pipeName: BridgePipeName);

        _cadence = Task.Run(() => RunCadenceAsync(token), token);
        _appLifetime.ApplicationStopping.Register(() => _logger.LogInformation("[Engine] Host stopping."));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[Engine] Stopping.");
        try
        {
            ServiceStopMarker.MarkStopRequested();
            IpcManager.SendShutdownNotice();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Engine] Shutdown notice not delivered.");
        }

        _cts?.Cancel();
        IpcManager.Stop();
        if (_serviceIpc is not null)
        {
            await _serviceIpc.DisposeAsync();
            _serviceIpc = null;
        }

        if (_cadence is not null)
        {
            try { await _cadence; } catch (OperationCanceledException) { }
        }

        _logger.LogInformation("[Engine] Stopped.");
    }

    public void Dispose() => _cts?.Dispose();

    private async Task RunCadenceAsync(CancellationToken token)
    {
        var discovered = await _discovery.DiscoverAsync(token);
        var health = await _discovery.GetHealthAsync(token);
        _logger.LogInformation("[Engine] Cloud API {Endpoint} region {Region}, health {Status}",
            discovered?.ApiEndpoint ?? "(not discovered)", discovered?.Region ?? "-", health?.Status ?? "(unknown)");

        while (!token.IsCancellationRequested)
        {
            try
            {
                await RunHeartbeatCycleAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Engine] Heartbeat cycle failed.");
            }

            await Task.Delay(TimeSpan.FromSeconds(_heartbeat!.HeartbeatIntervalSeconds), token);
        }
    }

    /// <summary>One heartbeat: send it, run what it brought, queue the acknowledgements for the next one, flush telemetry when due.</summary>
    public async Task RunHeartbeatCycleAsync(CancellationToken token)
    {
        var (orgId, _, _) = LicenseManager.GetTelemetryInfo();
        var deviceId = LicenseManager.GetDeviceIdFromMetadata();
        var ok = await _heartbeat!.RefreshAsync(orgId, deviceId, _clientVersion, token);
        _logger.LogInformation("[Engine] Heartbeat {Result}; state {State}; next in {Interval}s",
            ok ? "accepted" : "not accepted", _heartbeat.DeviceState ?? "(none)", _heartbeat.HeartbeatIntervalSeconds);

        var commands = _heartbeat.ConsumeCommands();
        if (commands.Count > 0)
        {
            _heartbeat.SetCommandExecutionResults(commands.Select(Execute).ToList());
        }

        if (DateTimeOffset.UtcNow - _lastFlush >= TelemetryFlushInterval)
        {
            _lastFlush = DateTimeOffset.UtcNow;
            var sent = await _telemetry!.FlushAsync(orgId, deviceId, _clientVersion, token);
            _logger.LogInformation("[Engine] Telemetry flushed: {Perf} performance entities.", sent.Perf);
        }
    }

    /// <summary>Runs one cloud command. Commands the engine has no executor for are answered as unsupported.</summary>
    public CommandExecutionAck Execute(DeviceCommand command)
    {
        var ack = new CommandExecutionAck { CommandId = command.CommandId, CommandType = command.CommandType };
        try
        {
            switch (command.CommandType)
            {
                case CommandType.Configuration:
                    // Applied by the heartbeat client when the response arrived.
                    break;
                case CommandType.HardResync:
                    var summary = ScanData.ResetScanTableForHardResync(_logger);
                    _logger.LogInformation("[Engine] Hard resync dropped {Count} inventory rows.", summary.DroppedScanEntries);
                    break;
                default:
                    ack.Status = CommandExecutionStatus.Failed;
                    ack.ResultCode = CommandExecutionResultCode.UnsupportedCommand;
                    _logger.LogWarning("[Engine] Command {Id} of type {Type} is not supported.", command.CommandId, command.CommandType);
                    return ack;
            }

            ack.Status = CommandExecutionStatus.Completed;
            ack.ResultCode = CommandExecutionResultCode.Ok;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Engine] Command {Id} failed.", command.CommandId);
            ack.Status = CommandExecutionStatus.Failed;
            ack.ResultCode = CommandExecutionResultCode.ExecutionFailed;
        }

        return ack;
    }

    public Task<IpcResponse> HandleServiceRequestAsync(IpcMessage request, IpcCallerIdentity caller, CancellationToken token)
    {
        var license = LicenseManager.GetCurrentLicense();
        switch (request.Command)
        {
            case IpcCommand.GetClientDeviceContext:
                return Answer(new DeviceContextPayload
                {
                    OrgId = license.OrgId ?? string.Empty,
                    DeviceId = MetaData.GetValue("DeviceId").TextValue ?? string.Empty,
                    Token = SecureMetadata.GetValueSecure("Device_AuthToken").TextValue ?? string.Empty,
                    IsLicensed = license.IsValid,
                    NeedsLicenseRegistration = !license.IsValid,
                });
            case IpcCommand.GetMachineLicenseInfo:
                return Answer(new LicenseInfoPayload
                {
                    OrgId = MetaData.GetValue("Device_OrgId").TextValue ?? license.OrgId ?? string.Empty,
                    LicenseOrgId = license.OrgId ?? string.Empty,
                    LicenseType = license.IsValid ? license.Type.ToString() : string.Empty,
                    LicenseEmail = string.IsNullOrWhiteSpace(license.UserEmail) ? string.Empty : LicenseManager.MaskEmail(license.UserEmail),
                    LicenseKeyMasked = string.IsNullOrWhiteSpace(license.Key) ? string.Empty : LicenseManager.MaskLicenseKey(license.Key),
                    IsLicensed = license.IsValid,
                });
            case IpcCommand.AssertLicense:
                var assertion = JsonSerializer.Deserialize<LicenseBootstrapAssertion>(request.Parameter);
                var check = assertion?.Validate() ?? (false, "Empty activation.");
                if (!check.Valid)
                {
                    return Task.FromResult(IpcResponse.Fail(check.Reason ?? "Invalid activation."));
                }

                var stored = LicenseManager.SetLicense(assertion!.LicenseKey, assertion.UserEmail, assertion.ExpiryUtc,
                    assertion.OrgId, assertion.AuthToken, caller.Sid);
                return Task.FromResult(stored ? new IpcResponse { Success = true } : IpcResponse.Fail("The licence could not be stored."));
            default:
                return Task.FromResult(IpcResponse.Fail($"{request.Command} is not a service request."));
        }
    }

    public async Task HandleBridgeMessageAsync(IpcMessage message)
    {
        object? answer = message.Command switch
        {
            IpcCommand.GetDatabaseInfo => DatabaseFactory.GetStatistics(),
            IpcCommand.GetHeartbeatInterval => new { heartbeatIntervalSeconds = _heartbeat?.HeartbeatIntervalSeconds },
            IpcCommand.HealthStatus => new { deviceState = _heartbeat?.DeviceState, telemetryEnabled = _heartbeat?.TelemetryEnabled, databaseReady = DatabaseFactory.AreSystemsReady() },
            _ => null,
        };

        if (message.Command == IpcCommand.ProcessInventory)
        {
            var aggregate = JsonSerializer.Deserialize<ProcessSampleAggregate>(message.Parameter);
            if (aggregate is not null)
            {
                var deviceId = LicenseManager.GetDeviceIdFromMetadata();
                _telemetry?.AddPerfEntities(new object[]
                {
                    new
                    {
                        PartitionKey = deviceId,
                        RowKey = $"{aggregate.WindowEnd:yyyyMMddHHmmss}|{aggregate.ProcessName}|{aggregate.PID}",
                        aggregate.ProcessName, aggregate.CpuAvg, aggregate.CpuMax, aggregate.MemAvgMB, aggregate.MemMaxMB,
                        aggregate.SampleCount, aggregate.NetworkBytesSent, aggregate.NetworkBytesReceived,
                    },
                });
                _logger.LogInformation("[Engine] Process aggregate of {Process} queued for telemetry.", aggregate.ProcessName);
            }
        }
        else if (answer is not null)
        {
            await IpcManager.SendAsync(new IpcMessage { Command = message.Command, Parameter = JsonSerializer.Serialize(answer) });
        }
        else
        {
            _logger.LogDebug("[Engine] Bridge command {Command} has no engine data.", message.Command);
        }
    }

    private static Task<IpcResponse> Answer(object payload) =>
        Task.FromResult(new IpcResponse { Success = true, Payload = JsonSerializer.Serialize(payload) });
}
