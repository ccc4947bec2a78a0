using System.Text.Json.Nodes;
using SharedLib;

namespace BrateTia.Tests.SharedLib;

public class DefenderTests
{
    [Fact] // S20
    public void WindowsDefenderNative_PreferencesScanSignaturesThreatsAndEvents()
    {
        string Ago(double hours) => DateTime.UtcNow.AddHours(-hours).ToString("o");
        const string eicar = "Name: Virus:DOS/EICAR_Test_File ID: 2147519003 Severity: Severe Category: Virus Path: file:_C:\\eicar.com Process Name: C:\\x.exe";
        var state = new JsonObject
        {
            ["MSFT_MpPreference"] = new JsonArray(new JsonObject { ["DisableRealtimeMonitoring"] = false }),
            ["MSFT_MpComputerStatus"] = new JsonArray(new JsonObject { ["CurrentScanStatus"] = 0 }),
            ["MSFT_MpThreat"] = new JsonArray(
                new JsonObject { ["ThreatID"] = 100, ["ThreatName"] = "Trojan:Win32/Active", ["SeverityID"] = 5, ["CategoryID"] = 8, ["IsActive"] = true },
                new JsonObject { ["ThreatID"] = 200, ["ThreatName"] = "Trojan:Win32/Gone", ["SeverityID"] = 4, ["IsActive"] = false }),
            ["MSFT_MpThreatDetection"] = new JsonArray(
                new JsonObject { ["ThreatID"] = 100, ["Resources"] = new JsonArray("file:_C:\\a.exe", "file:_C:\\b.dll"), ["InitialDetectionTime"] = "20261218100000.000000+060" },
                new JsonObject { ["ThreatID"] = 200, ["Resources"] = "file:_C:\\c.exe" }),
            ["Microsoft-Windows-Windows Defender/Operational"] = new JsonArray(
                new JsonObject { ["Id"] = 1116, ["TimeCreated"] = Ago(30), ["Message"] = eicar.Replace("eicar", "old") },
                new JsonObject { ["Id"] = 1001, ["TimeCreated"] = Ago(3), ["Message"] = "Scan finished." },
                new JsonObject { ["Id"] = 5007, ["TimeCreated"] = Ago(2.5), ["Message"] = "Configuration changed." },
                new JsonObject { ["Id"] = 1116, ["TimeCreated"] = Ago(2), ["Message"] = eicar },
                new JsonObject { ["Id"] = 1116, ["TimeCreated"] = Ago(1), ["Message"] = eicar })
        };
        var file = Path.Combine(Path.GetTempPath(), $"defender-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, state.ToJsonString());
        Environment.SetEnvironmentVariable("BRATETIA_DEFENDER_STATE", file);
        try
        {
            var write = WindowsDefenderNative.SetMpPreferenceSettings(
                new Dictionary<string, object?> { ["DisableRealtimeMonitoring"] = true, ["NoSuchPreference"] = 1 });
            Assert.True(write.Success);
            Assert.Equal(["DisableRealtimeMonitoring"], write.AppliedPropertyNames);
            Assert.True(JsonNode.Parse(File.ReadAllText(file))!["MSFT_MpPreference"]![0]!["DisableRealtimeMonitoring"]!.GetValue<bool>());

            Assert.False(WindowsDefenderNative.IsScanRunning());
            Assert.Null(WindowsDefenderNative.StartMpScan(WindowsDefenderNative.MpScanType.Custom, "/tmp/scan-me"));
            Assert.True(WindowsDefenderNative.IsScanRunning());
            Assert.Equal("A scan is already in progress on this device.", WindowsDefenderNative.StartMpScan(WindowsDefenderNative.MpScanType.Quick));
            Assert.Null(WindowsDefenderNative.UpdateSignature());
            var calls = JsonNode.Parse(File.ReadAllText(file))!["Calls"]!.AsArray();
            Assert.Equal(["Start:3:/tmp/scan-me", "UpdateSignature::"],
                calls.Select(c => $"{c!["Method"]}:{c["ScanType"]}:{c["ScanPath"]}"));

            var threats = WindowsDefenderNative.GetThreatDetections();
            Assert.Equal(3, threats.Count);
            Assert.Equal(("Trojan:Win32/Active", 5, 8, "file:_C:\\a.exe;file:_C:\\b.dll"),
                (threats[0].ThreatName, threats[0].SeverityId, threats[0].CategoryId, threats[0].Resources));
            Assert.Equal(new DateTime(2026, 12, 18, 9, 0, 0, DateTimeKind.Utc), threats[0].InitialDetectionTime);
            Assert.Equal(("Unknown", 2), (threats[1].ThreatName, threats[1].SeverityId));
            Assert.Equal(("Virus:DOS/EICAR_Test_File", "2147519003", 4, "file:_C:\\eicar.com", "C:\\x.exe"),
                (threats[2].ThreatName, threats[2].ThreatId, threats[2].SeverityId, threats[2].Resources, threats[2].ProcessName));

            var history = WindowsDefenderNative.GetDefenderEventHistory();
            Assert.Equal([eicar, eicar, "Scan finished.", eicar.Replace("eicar", "old")], history.Select(e => e.Message));
            Assert.True(history[0].TimeCreated > history[1].TimeCreated);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRATETIA_DEFENDER_STATE", null);
            File.Delete(file);
        }
    }
}
