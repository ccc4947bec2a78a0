using System.Text.Json;
using BrateTia.Tests.Support;
using Common.Models;
using SharedLib.DataTables.Diag;
using SharedLib.Security;
using SharedLib.Telemetry;

namespace BrateTia.Tests.SharedLib;

public class TelemetryTests
{
    private static string HeartbeatReply(string state, string? sasUrl = null, params object[] extraCommands)
    {
        var payload = new Dictionary<string, object> { ["heartbeatIntervalSeconds"] = 120, ["telemetryEnabled"] = sasUrl is not null };
        if (sasUrl is not null)
        {
            payload["sasUrls"] = new { performance = sasUrl, signals = sasUrl };
        }
        var commands = new List<object> { new { commandId = "cfg", commandType = "Configuration", priority = 3, payload } };
        commands.AddRange(extraCommands);
        return JsonSerializer.Serialize(new { success = true, data = new { deviceId = "dev-1", deviceState = state, commands } });
    }

    private static HeartbeatClient NewClient() => new(TestEnvironment.Logger, new EnvApiEndpointProvider(TestEnvironment.Logger), null);

    [Fact] // S11
    public async Task Heartbeat_AppliesConfigStoresCommandsAndAcknowledgesThem()
    {
        var reply = HeartbeatReply("ACTIVE", "http://127.0.0.1:1/perf?sig=x", new { commandId = "c2", commandType = "Probe", requiresAck = true });
        using var api = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, reply));
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token-1");
        var client = NewClient();

        Assert.True(await client.RefreshAsync("org", "dev-1", "1.0", default));

        var request = Assert.Single(api.Requests);
        Assert.Equal("/api/v1/devices/dev-1/heartbeat", request.PathAndQuery);
        var sent = JsonSerializer.Deserialize<HeartbeatRequest>(request.Body)!;
        Assert.Equal(("dev-1", "token-1", 2), (sent.DeviceId, sent.AuthToken, sent.ProtocolVersion));
        Assert.Equal("ACTIVE", client.DeviceState);
        Assert.Equal(120, client.HeartbeatIntervalSeconds);
        Assert.Equal("http://127.0.0.1:1/perf?sig=x", client.CurrentConfig!.Sas.Performance);

        var commands = client.ConsumeCommands();
        Assert.Equal(new[] { "c2", "cfg" }, commands.Select(c => c.CommandId).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Empty(client.ConsumeCommands());

        client.SetCommandExecutionResults(new List<CommandExecutionAck>
        {
            new() { CommandId = "c2", CommandType = "Probe", Status = CommandExecutionStatus.Failed, ResultCode = CommandExecutionResultCode.UnsupportedCommand },
        });
        await client.RefreshAsync("org", "dev-1", "1.0", default);
        var ack = Assert.Single(JsonSerializer.Deserialize<HeartbeatRequest>(api.Requests.Last().Body)!.CommandExecutionResults!);
        Assert.Equal(("c2", "UNSUPPORTED_COMMAND"), (ack.CommandId, ack.ResultCode));
        await client.RefreshAsync("org", "dev-1", "1.0", default);
        Assert.Null(JsonSerializer.Deserialize<HeartbeatRequest>(api.Requests.Last().Body)!.CommandExecutionResults);
    }

    [Fact] // S11: commands without a Configuration command, and a failure persisted by an earlier run.
    public async Task Heartbeat_ConfiglessCommandsAreKeptAndAnEarlierFailureIsCleared()
    {
        var reply = JsonSerializer.Serialize(new { success = true, data = new { deviceId = "dev-1", deviceState = "ACTIVE",
            commands = new[] { new { commandId = "scan-1", commandType = "Scan", requiresAck = true, payload = new { scanType = "Quick" } } } } });
        using var api = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, reply));
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token-1");
        MetaData.UpdateValue("Heartbeat_Status", textValue: "Failed");
        MetaData.UpdateValue("Heartbeat_FailureCount", intValue: 2);
        var tracked = new List<string>();
        var client = NewClient();
        client.SetTrackCommandCallback((id, type, payload) => tracked.Add($"{id} {type} {payload}"));

        Assert.True(await client.RefreshAsync("org", "dev-1", "1.0", default));

        Assert.Equal("scan-1", Assert.Single(client.ConsumeCommands()).CommandId);
        Assert.Equal("scan-1 Scan {\"scanType\":\"Quick\"}", Assert.Single(tracked));
        Assert.Equal("OK", MetaData.GetValue("Heartbeat_Status").TextValue);
        Assert.Equal(0, MetaData.GetValue("Heartbeat_FailureCount").IntValue);
    }

    [Fact]
    public async Task Heartbeat_StatesAndMissingTokenClearCredentials()
    {
        var state = "REMOVED";
        using var api = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, HeartbeatReply(state)));
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        var client = NewClient();

        // No token: no request, device marked for licence re-validation.
        Assert.False(await client.RefreshAsync("org", "dev-1", "1.0", default));
        Assert.Empty(api.Requests);
        Assert.Equal("UNKNOWN", MetaData.GetValue("Device_State").TextValue);

        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token-1");
        SecureMetadata.UpdateValueSecure("LicenseKey", null, "KEY");
        Assert.False(await client.RefreshAsync("org", "dev-1", "1.0", default));
        Assert.Equal("REMOVED", MetaData.GetValue("Device_State").TextValue);
        Assert.Equal("", SecureMetadata.GetValueSecure("LicenseKey").TextValue);

        state = "UNKNOWN";
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token-2");
        Assert.False(await client.RefreshAsync("org", "dev-1", "1.0", default));
        Assert.Equal("", SecureMetadata.GetValueSecure("Device_AuthToken").TextValue);

        state = "SOMETHING";
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token-3");
        Assert.False(await client.RefreshAsync("org", "dev-1", "1.0", default));
        Assert.Equal("REMOVED", client.DeviceState);
    }

    [Fact] // S12
    public async Task TelemetryClient_FlushUploadsPerformanceEntitiesToTheSasTable()
    {
        var uploads = new List<LocalHttpServer.Request>();
        LocalHttpServer? tables = null;
        tables = new LocalHttpServer(r => { uploads.Add(r); return new LocalHttpServer.Reply(204); });
        using var _ = tables;
        var sas = tables.BaseUrl + "/Performance?sv=1&tn=Performance&sig=abc";
        using var api = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, HeartbeatReply("ACTIVE", sas)));
        TestEnvironment.UseFreshDatabase(("ApiBase", api.BaseUrl));
        SecureMetadata.UpdateValueSecure("Device_AuthToken", null, "token-1");
        var telemetry = new TelemetryClient(TestEnvironment.Logger, new EnvApiEndpointProvider(TestEnvironment.Logger));

        telemetry.AddPerfEntities(new object[] { new { PartitionKey = "dev-1", RowKey = "1", CpuAvg = 2.5 }, new { PartitionKey = "dev-1", RowKey = "2", CpuAvg = 3.0 } });
        var result = await telemetry.FlushAsync("org", "dev-1", "1.0");

        Assert.Equal(2, result.Perf);
        Assert.Equal(2, uploads.Count);
        Assert.All(uploads, u => Assert.Equal("POST /Performance?sv=1&tn=Performance&sig=abc", u.Method + " " + u.PathAndQuery));
        Assert.Equal("dev-1", JsonDocument.Parse(uploads[0].Body).RootElement.GetProperty("PartitionKey").GetString());
        Assert.Equal(2, MetaData.GetValue("Telemetry_LastFlush_PerfSent").IntValue);
        Assert.Equal(1, MetaData.GetValue("Telemetry_LastFlush_Success").IntValue);
    }

    [Fact]
    public async Task AzureTableUploader_CountsOnlyAcceptedEntities()
    {
        using var tables = new LocalHttpServer(r => new LocalHttpServer.Reply(r.Body.Contains("\"bad\"") ? 409 : 204));
        var written = await new AzureTableUploader(TestEnvironment.Logger).UploadBatchAsync(
            new object[] { new { RowKey = "ok" }, new { RowKey = "bad" } }, tables.BaseUrl + "/T?sig=1");
        Assert.Equal(1, written);
    }

    [Fact] // S13
    public async Task ProcessSampler_ReportsAMinuteAggregate()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var ready = new TaskCompletionSource<ProcessSampleAggregate>();
        using var sampler = new ProcessSampler(cts.Token);
        sampler.OnAggregateReady += a => ready.TrySetResult(a);

        var aggregate = await ready.Task.WaitAsync(TimeSpan.FromSeconds(90));

        Assert.True(aggregate.SampleCount >= 12);
        Assert.True(aggregate.CpuMin <= aggregate.CpuAvg && aggregate.CpuAvg <= aggregate.CpuMax);
        Assert.True(aggregate.MemMaxMB > 0);
        Assert.True(aggregate.WindowEnd - aggregate.WindowStart >= TimeSpan.FromSeconds(60));
    }

    [Fact] // S14
    public async Task EndpointAndTokenProviders()
    {
        TestEnvironment.UseFreshDatabase(("ApiBase", "http://127.0.0.1:9/"));
        var provider = new EnvApiEndpointProvider(TestEnvironment.Logger);
        Assert.Equal("http://127.0.0.1:9", await provider.GetApiBaseUrlAsync(default));
        TestEnvironment.UseFreshDatabase();
        Assert.Equal("http://127.0.0.1:9", await provider.GetApiBaseUrlAsync(default)); // cached
        await provider.InvalidateCacheAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetApiBaseUrlAsync(default));

        IDeviceTokenProvider tokens = new DemoDeviceTokenProvider();
        Assert.Equal("demo-token-org-dev", tokens.GenerateDeviceToken("org", "dev"));
    }
}
