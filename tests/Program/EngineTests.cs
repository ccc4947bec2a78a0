using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using BrateTia.Orchestration;
using BrateTia.Services;
using BrateTia.Tests.Support;
using Common.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SharedLib;
using SharedLib.Database;
using SharedLib.Helpers;
using SharedLib.Platform;
using SharedLib.Security;
using SharedLib.SystemInfo;
using SharedLib.Telemetry;

namespace BrateTia.Tests.Program;

public class EngineTests
{
    private static LocalHttpServer CloudApi(Func<int, string> heartbeatReply) 
    {
        var heartbeats = 0;
        return new LocalHttpServer(r => r.PathAndQuery.EndsWith("/heartbeat")
            ? new LocalHttpServer.Reply(200, heartbeatReply(Interlocked.Increment(ref heartbeats)))
            : r.PathAndQuery == "/discover/service" ? new LocalHttpServer.Reply(200, """{ "apiEndpoint": "here", "region": "local" }""")
            : r.PathAndQuery == "/health" ? new LocalHttpServer.Reply(200, """{ "status": "healthy" }""")
            : new LocalHttpServer.Reply(200, """{ "success": true, "data": { "isValid": false, "message": "refused" } }"""));
    }

    private static string Heartbeat(params object[] commands) => JsonSerializer.Serialize(new
    {
        success = true,
        data = new
        {
            deviceId = "dev-1",
            deviceState = "ACTIVE",
            commands = new object[] { new { commandId = "cfg", commandType = "Configuration", payload = new { heartbeatIntervalSeconds = 60 } } }.Concat(commands),
        },
    });

    [Fact] // P1 + P2: the host runs Worker, Worker runs the orchestrator, which joins the parts and stops them.
    public async Task EngineHost_StartsTheOrchestratorAndStopsItCleanly()
    {
        using var api = CloudApi(_ => Heartbeat());
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddHostedService<BrateTia.Worker>();
        using var host = builder.Build();

        await host.StartAsync();
        var context = await new ServiceIpcClient(NullLogger.Instance)
            .SendAsync(new IpcMessage { Command = IpcCommand.GetClientDeviceContext }, TimeSpan.FromSeconds(10), default);
        await WaitUntil(() => api.Requests.Any(r => r.PathAndQuery == "/health"));
        await host.StopAsync(TimeSpan.FromSeconds(20));

        Assert.True(context.Success, context.Error);
        Assert.True(JsonSerializer.Deserialize<DeviceContextPayload>(context.Payload!)!.NeedsLicenseRegistration);
        Assert.True(ServiceStopMarker.IsStopRequested());
        var after = await new ServiceIpcClient(NullLogger.Instance)
            .SendAsync(new IpcMessage { Command = IpcCommand.GetClientDeviceContext }, TimeSpan.FromMilliseconds(500), default);
        Assert.False(after.Success);
    }

    [Fact] // P2: commands are consumed and acknowledged on the next heartbeat; unknown ones as unsupported.
    public async Task Orchestrator_AcknowledgesCommandsOnTheNextHeartbeat()
    {
        using var api = CloudApi(n => n == 1
            ? Heartbeat(new { commandId = "c1", commandType = "Probe", requiresAck = true }, new { commandId = "c2", commandType = "HardResync" })
            : Heartbeat());
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token"); // as licence activation leaves it
        var orchestrator = NewOrchestrator();

        await orchestrator.StartAsync(default);
        try
        {
            await WaitUntil(() => api.Requests.Count(r => r.PathAndQuery.EndsWith("/heartbeat")) >= 2);
            await orchestrator.RunHeartbeatCycleAsync(default);
        }
        finally
        {
            await orchestrator.StopAsync(default);
        }

        var acks = api.Requests.Where(r => r.PathAndQuery.EndsWith("/heartbeat"))
            .SelectMany(r => JsonSerializer.Deserialize<global::SharedLib.Telemetry.HeartbeatRequest>(r.Body)!.CommandExecutionResults ?? new())
            .ToDictionary(a => a.CommandId);
        Assert.Equal((CommandExecutionStatus.Failed, CommandExecutionResultCode.UnsupportedCommand), (acks["c1"].Status, acks["c1"].ResultCode));
        Assert.Equal((CommandExecutionStatus.Completed, CommandExecutionResultCode.Ok), (acks["c2"].Status, acks["c2"].ResultCode));
        Assert.Equal(CommandExecutionResultCode.Ok, acks["cfg"].ResultCode);
    }

    [Fact] // P2: the service pipe's answers and the licence it stores.
    public async Task Orchestrator_ServicePipeAnswersAndStoresAnAssertedLicence()
    {
        TestEnvironment.UseFreshDatabase();
        var orchestrator = NewOrchestrator();
        var caller = new IpcCallerIdentity("S-1-5-21-7", "u-00000007", IsOwner: true, IsAdministrator: false);

        var invalid = await orchestrator.HandleServiceRequestAsync(new IpcMessage { Command = IpcCommand.AssertLicense, Parameter = "{}" }, caller, default);
        Assert.False(invalid.Success);

        var assertion = new LicenseBootstrapAssertion { LicenseKey = "ABCD-EFGH-IJKL", OrgId = "ORG-7", AuthToken = "jwt" };
        var stored = await orchestrator.HandleServiceRequestAsync(new IpcMessage { Command = IpcCommand.AssertLicense, Parameter = JsonSerializer.Serialize(assertion) }, caller, default);
        Assert.True(stored.Success, stored.Error);

        var info = await orchestrator.HandleServiceRequestAsync(new IpcMessage { Command = IpcCommand.GetMachineLicenseInfo }, caller, default);
        var payload = JsonSerializer.Deserialize<LicenseInfoPayload>(info.Payload!)!;
        Assert.Equal(("ABCD****IJKL", "Business", "ORG-7", true), (payload.LicenseKeyMasked, payload.LicenseType, payload.LicenseOrgId, payload.IsLicensed));
        var context = JsonSerializer.Deserialize<DeviceContextPayload>((await orchestrator.HandleServiceRequestAsync(
            new IpcMessage { Command = IpcCommand.GetClientDeviceContext }, caller, default)).Payload!)!;
        Assert.Equal(("jwt", false), (context.Token, context.NeedsLicenseRegistration));
        Assert.False((await orchestrator.HandleServiceRequestAsync(new IpcMessage { Command = IpcCommand.Shutdown }, caller, default)).Success);
    }

    [Fact] // P6 + P7: on the bridge pipe the engine answers the Device Hub and takes the agent's process aggregates into its next telemetry flush.
    public async Task Orchestrator_AnswersTheBridgeAndFlushesProcessAggregates()
    {
        using var heartbeatHeld = new ManualResetEventSlim();
        string? sas = null;
        using var api = new LocalHttpServer(r =>
        {
            if (r.PathAndQuery.StartsWith("/Performance")) return new LocalHttpServer.Reply(204);
            if (!r.PathAndQuery.EndsWith("/heartbeat")) return new LocalHttpServer.Reply(404);
            heartbeatHeld.Wait(TimeSpan.FromSeconds(20));
            var payload = new { heartbeatIntervalSeconds = 60, telemetryEnabled = true, sasUrls = new { performance = sas } };
            return new LocalHttpServer.Reply(200, JsonSerializer.Serialize(new { success = true, data = new { deviceState = "ACTIVE",
                commands = new[] { new { commandId = "cfg", commandType = "Configuration", payload } } } }));
        });
        sas = api.BaseUrl + "/Performance?tn=Performance&sig=abc";
        string Seen() => string.Join(", ", api.Requests.Select(r => r.PathAndQuery));
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token");
        var orchestrator = NewOrchestrator();
        using var bridge = new NamedPipeServerStream(orchestrator.BridgePipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        await orchestrator.StartAsync(default);
        try
        {
            await bridge.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            await WaitUntil(() => api.Requests.Any(r => r.PathAndQuery.EndsWith("/heartbeat")), Seen);
            var aggregate = new ProcessSampleAggregate { ProcessName = "notepad", PID = 42, CpuAvg = 1.5, SampleCount = 4, WindowEnd = DateTime.UtcNow };
            await PipeFrames.WriteFrameAsync(bridge, JsonSerializer.Serialize(new IpcMessage { Command = IpcCommand.ProcessInventory, Parameter = JsonSerializer.Serialize(aggregate) }));
            await PipeFrames.WriteFrameAsync(bridge, JsonSerializer.Serialize(new IpcMessage { Command = IpcCommand.GetDatabaseInfo }));

            var answer = JsonSerializer.Deserialize<IpcMessage>(await PipeFrames.ReadFrameAsync(bridge))!;
            Assert.Equal(IpcCommand.GetDatabaseInfo, answer.Command);
            Assert.True(JsonSerializer.Deserialize<DatabaseStatistics>(answer.Parameter)!.DiagDatabaseInitialized);

            heartbeatHeld.Set();
            await WaitUntil(() => api.Requests.Any(r => r.PathAndQuery.StartsWith("/Performance")), Seen);
            var row = JsonDocument.Parse(api.Requests.First(r => r.PathAndQuery.StartsWith("/Performance")).Body).RootElement;
            Assert.Equal(("notepad", 4), (row.GetProperty("ProcessName").GetString(), row.GetProperty("SampleCount").GetInt32()));
        }
        finally
        {
            heartbeatHeld.Set();
            await orchestrator.StopAsync(default);
        }
    }

    [Fact] // P3: a second engine start sees the first; the Device Hub's role mutex tells whether to launch it.
    public void SecondLaunch_DetectsTheRunningEngineAndDeviceHub()
    {
        var program = typeof(BrateTia.Worker).Assembly.GetType("Program")!;
        bool Call(string name) => (bool)program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

        Assert.True(Call("TryAcquireSingleInstance"));
        Assert.False(Call("TryAcquireSingleInstance"));
        Assert.False(Call("IsUiBridgeInstanceRunning"));
        using (var hub = ProcessSingleton.TryAcquire(ProcessRole.DeviceHub))
        {
            Assert.True(hub.IsOwner);
            Assert.True(Call("IsUiBridgeInstanceRunning"));
        }
    }

    private static EngineOrchestrator NewOrchestrator() => new(NullLogger.Instance, new NoLifetime(),
        new SecurityManager(NullLogger<SecurityManager>.Instance), new ServiceDiscoveryClient(NullLogger<ServiceDiscoveryClient>.Instance))
    {
        ServicePipeName = "BrateTia.Test." + Guid.NewGuid().ToString("N"),
        BridgePipeName = "BrateTia.Test." + Guid.NewGuid().ToString("N"),
    };

    private static async Task WaitUntil(Func<bool> condition, Func<string>? seen = null)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition(), seen?.Invoke());
    }
}
