using System.Text.Json;
using Common.Constants;
using Common.Models;
using Common.Security;

namespace BrateTia.Tests.Common;

public class ModelsTests
{
    [Fact] // C9
    public void PiiEncryption_ObfuscatesAndRoundTrips()
    {
        const string email = "jane.doe@mail.example";
        var obfuscated = PiiEncryption.EncryptDeterministic(email);
        Assert.NotEqual(email, obfuscated);
        Assert.Contains("-", obfuscated);
        Assert.Equal(obfuscated, PiiEncryption.EncryptRandom(email));
        Assert.Equal(email, PiiEncryption.Decrypt(obfuscated));
        Assert.Equal("ab", PiiEncryption.Decrypt(PiiEncryption.EncryptDeterministic("ab")));
        Assert.Equal("", PiiEncryption.EncryptDeterministic(""));
        Assert.Throws<InvalidOperationException>(() => PiiEncryption.Decrypt("not*base64"));
    }

    [Fact] // C15
    public void TestSeedConstants_BuildStableIds()
    {
        Assert.Equal("TEST-ORGB-0903", TestSeedConstants.GetBusinessOrg(TestSeedConstants.Modules.Heartbeat, 3));
        Assert.Equal("TEST-DP02-0107", TestSeedConstants.GetPersonalDevice(TestSeedConstants.Modules.OAuth, 1, 7));
        Assert.Equal("0612-TEST-LICE", TestSeedConstants.GetBusinessLicense(TestSeedConstants.Modules.BusinessLicense, 12));
        Assert.True(TestSeedConstants.IsTestEntity("test-anything"));
        Assert.False(TestSeedConstants.IsTestEntity(TestSeedConstants.DemoBusinessOrgId));
        Assert.False(TestSeedConstants.IsTestEntity(""));
    }

    [Fact] // C16
    public void CostAnalysis_PricesAndScaleDiscounts()
    {
        Assert.Equal(0.0004M, CostAnalysis.CalculateHeartbeatCost(1000));
        Assert.Equal(0.45M, CostAnalysis.CalculateStorageCost(10M));
        Assert.Equal(0.018M, CostAnalysis.GetVariableCostPerDevice(9999));
        Assert.Equal(0.0162M, CostAnalysis.GetVariableCostPerDevice(10000));
        Assert.Equal(0.0153M, CostAnalysis.GetVariableCostPerDevice(100000));
        Assert.Equal(100M, CostAnalysis.GetBreakEvenDeviceCount(1.018M, 100M));
        Assert.Equal(decimal.MaxValue, CostAnalysis.GetBreakEvenDeviceCount(0.01M, 100M));
    }

    [Fact] // C17
    public void AppStatusCalculator_UsesMostRecentlySeenDevice()
    {
        var map = AppStatusCalculator.BuildActiveAppsMap(
            new Dictionary<string, HashSet<string>>
            {
                ["old"] = new() { "Editor|Acme|1.0", "Viewer|Acme" },
                ["new"] = new() { "editor|Acme|2.0" },
            },
            new Dictionary<string, DateTimeOffset> { ["old"] = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), ["new"] = new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero) });

        Assert.Equal("2.0", map["EDITOR"].LatestVersion);
        var statuses = AppStatusCalculator.ComputeAppStatusBatch(
            new List<(string, string?)> { ("Editor", "2.0"), ("Editor", "1.0"), ("Viewer", "3"), ("Gone", "1"), ("", "1") }, map);
        Assert.Equal(new[] { "installed", "updated", "installed", "uninstalled", "uninstalled" }, statuses.Select(s => s.ComputedStatus));
        Assert.Empty(AppStatusCalculator.BuildActiveAppsMap(new(), new()));
    }

    [Fact] // C18
    public void TelemetrySchemas_MajorVersionAndHealthData()
    {
        Assert.True(TelemetrySchemas.IsCompatibleVersion("1.7"));
        Assert.False(TelemetrySchemas.IsCompatibleVersion("2.0"));
        Assert.False(TelemetrySchemas.IsCompatibleVersion(""));

        var data = JsonSerializer.Deserialize<HealthData>(
            """{ "health": { "status": "healthy", "version": "4.2", "deploymentTime": "2026-01-02T03:04:05Z" } }""")!;
        Assert.Equal("healthy", data.Status);
        Assert.Equal("4.2", data.Version);
        Assert.Equal(2026, data.DeploymentTime!.Value.Year);
        Assert.Null(new HealthData().Status);
    }

    [Fact] // C19
    public void HeartbeatResponseV2_DeserialisesCommands()
    {
        var response = JsonSerializer.Deserialize<HeartbeatResponseV2>("""
            { "deviceId": "dev-1", "deviceState": "ACTIVE", "configChanged": true,
              "commands": [ { "commandId": "c1", "commandType": "Configuration", "priority": 3, "requiresAck": true,
                              "payload": { "heartbeatIntervalSeconds": 120 } } ] }
            """)!;
        Assert.Equal("ACTIVE", response.DeviceState);
        Assert.True(response.ConfigChanged);
        var command = Assert.Single(response.Commands);
        Assert.Equal((CommandType.Configuration, CommandPriority.Critical, true), (command.CommandType, command.Priority, command.RequiresAck));
        Assert.Equal(120, ((JsonElement)command.Payload["heartbeatIntervalSeconds"]).GetInt32());
    }
}
