using System.Text.Json;
using Common.Constants;

namespace BrateTia.Tests.Common;

public class ComplianceTests
{
    private const string ConfigJson = """
        {
          "schemaVersion": 2,
          "controls": [
            { "controlId": "AV-001-RTP", "name": "RTP", "clientCheckable": true, "platforms": ["windows"],
              "signalType": "av.realtime", "standards": [ { "id": "CIS" } ],
              "evaluation": { "rules": [ { "op": "eq", "operand": true, "verdict": "Pass" } ], "default": "Fail" } },
            { "controlId": "NET-001-RDP", "name": "RDP", "clientCheckable": true, "standards": [ { "id": "NIST" } ] },
            { "controlId": "DOC-001", "name": "Policy", "clientCheckable": false, "platforms": ["macos"] }
          ]
        }
        """;

    private static ComplianceControlsConfig.EvaluationSpec Spec(string json) =>
        JsonSerializer.Deserialize<ComplianceControlsConfig.EvaluationSpec>(json)!;

    [Fact] // C10
    public void Evaluator_AppliesRulesInOrderThenDefault()
    {
        var spec = Spec("""{ "rules": [ { "op": "ge", "operand": 10, "verdict": "Pass" }, { "op": "in", "operand": ["a","B"], "verdict": "Listed" } ], "default": "Fail" }""");
        Assert.Equal("Pass", ComplianceEvaluator.Evaluate(spec, ComplianceCheckStatus.Found, "12"));
        Assert.Equal("Listed", ComplianceEvaluator.Evaluate(spec, ComplianceCheckStatus.Found, "b"));
        Assert.Equal("Fail", ComplianceEvaluator.Evaluate(spec, ComplianceCheckStatus.Found, "3"));
        Assert.Equal("Fail", ComplianceEvaluator.Evaluate(spec, ComplianceCheckStatus.Found, null));
    }

    [Fact]
    public void Evaluator_StatusBranchesAndOperandKinds()
    {
        var empty = Spec("{}");
        Assert.Equal(ComplianceEvaluator.Unknown, ComplianceEvaluator.Evaluate(empty, ComplianceCheckStatus.Absent, "x"));
        Assert.Equal(ComplianceEvaluator.AccessDenied, ComplianceEvaluator.Evaluate(empty, ComplianceCheckStatus.AccessDenied, "x"));
        Assert.Equal(ComplianceEvaluator.Unknown, ComplianceEvaluator.Evaluate(empty, ComplianceCheckStatus.Error, "x"));
        Assert.Equal("Off", ComplianceEvaluator.Evaluate(Spec("""{ "onAbsent": "Off" }"""), ComplianceCheckStatus.NotApplicable, null));

        var boolSpec = Spec("""{ "rules": [ { "operand": true, "verdict": "On" }, { "op": "ne", "operand": "x", "verdict": "NotX" } ] }""");
        Assert.Equal("On", ComplianceEvaluator.Evaluate(boolSpec, ComplianceCheckStatus.Found, "1"));
        Assert.Equal("On", ComplianceEvaluator.Evaluate(boolSpec, ComplianceCheckStatus.Found, "TRUE"));
        Assert.Equal("NotX", ComplianceEvaluator.Evaluate(boolSpec, ComplianceCheckStatus.Found, "False"));
        var unknownOp = Spec("""{ "rules": [ { "op": "regex", "operand": ".*", "verdict": "X" } ] }""");
        Assert.Equal(ComplianceEvaluator.Unknown, ComplianceEvaluator.Evaluate(unknownOp, ComplianceCheckStatus.Found, "a"));
        Assert.Throws<ArgumentNullException>(() => ComplianceEvaluator.Evaluate(null!, ComplianceCheckStatus.Found, "a"));
    }

    [Fact] // C11
    public void ControlsConfig_LoadsAndAnswersQueries()
    {
        var config = ComplianceControlsConfig.LoadFromJson(ConfigJson);
        Assert.Equal(2, config.SchemaVersion);
        Assert.Equal(1, config.MinClientSchemaVersion);
        Assert.Matches("^[0-9A-F]{16}$", config.ConfigVersionHash);
        Assert.Equal(3, config.GetAll().Count);
        Assert.Equal(2, config.GetClientControls().Count);
        Assert.Equal(new[] { "DOC-001" }, config.GetNonClientControls().Select(c => c.ControlId));
        // Client controls without platforms apply everywhere; non-client controls are never the client's.
        Assert.Equal(new[] { "NET-001-RDP" }, config.GetClientControls("linux").Select(c => c.ControlId));
        Assert.Equal("AV-001-RTP", config.GetByStandard("cis").Single().ControlId);
        Assert.Equal("RDP", config.GetByControlId("net-001-rdp")!.Name);
        Assert.Null(config.GetByControlId("nope"));
        Assert.Equal("AV-001-RTP", config.ControlIdForSignalType("AV.REALTIME"));
        Assert.NotEqual(config.ConfigVersionHash, ComplianceControlsConfig.LoadFromJson(ConfigJson + " ").ConfigVersionHash);
    }

    [Fact]
    public void ControlsConfig_AcceptsABareArray()
    {
        var config = ComplianceControlsConfig.LoadFromJson("""[ { "controlId": "A" } ]""");
        Assert.Equal(ComplianceControlsConfig.CurrentSchemaVersion, config.SchemaVersion);
        Assert.Equal("A", config.GetAll().Single().ControlId);
    }

    [Fact] // C12
    public void ComplianceControls_MapSignalTypesToControls()
    {
        Assert.Equal(ComplianceControls.AvRealtime, ComplianceControls.ControlIdForSignalType(SignalTypes.AvRealtime));
        Assert.Equal(ComplianceControls.NetRdp, ComplianceControls.ControlIdForSignalType(SignalTypes.ComplianceRdp));
        Assert.Equal(ComplianceControls.OsAutoUpdate, ComplianceControls.ControlIdForSignalType(SignalTypes.ComplianceAutoUpdate));
        Assert.Null(ComplianceControls.ControlIdForSignalType(SignalTypes.AppInstall));
        Assert.Equal(9, ComplianceControls.All.Count);
    }

    [Fact] // C13
    public void OrgPolicy_MergesTypedOverridesOnly()
    {
        var defaults = OrgPolicyConfig.LoadFromJson("""{ "appScanIntervalHours": 8 }""");
        Assert.Equal(8, defaults.AppScanIntervalHours);
        Assert.Equal(24, defaults.ComplianceScanIntervalHours);

        var merged = OrgPolicyConfig.MergeOverride(defaults,
            """{ "complianceScanIntervalHours": 12, "appScanIntervalHours": "x", "maintenanceWindowMode": "HARD", "defenderPolicyMode": "bogus", "autoPatchMissingKbsEnabled": true }""");
        Assert.Equal(12, merged.ComplianceScanIntervalHours);
        Assert.Equal(8, merged.AppScanIntervalHours);
        Assert.Equal("hard", merged.MaintenanceWindowMode);
        Assert.Equal("monitor", merged.DefenderPolicyMode);
        Assert.True(merged.AutoPatchMissingKbsEnabled);
        Assert.Equal(24, defaults.ComplianceScanIntervalHours);

        Assert.Same(defaults, OrgPolicyConfig.MergeOverride(defaults, "{ broken"));
        Assert.Same(defaults, OrgPolicyConfig.MergeOverride(defaults, " "));
        var json = merged.ToJson();
        Assert.Contains("\"complianceScanIntervalHours\":12", json);
        Assert.DoesNotContain("PolicyConfigVersion", json);
        Assert.Equal(OrgPolicyConfig.ComputeHash(json), OrgPolicyConfig.ComputeHash(OrgPolicyConfig.LoadFromJson(json).ToJson()));
        Assert.Matches("^[0-9a-f]{16}$", OrgPolicyConfig.ComputeHash(json));
    }

    [Fact] // C14
    public void ProjectionKeys_SanitizeAndOrder()
    {
        Assert.Equal("Device|dev-a_b", CurrentProjectionKeys.DevicePartition(" DEV A/B "));
        Assert.Equal("unknown", CurrentProjectionKeys.SanitizeSegment("|.-"));
        Assert.Equal("09|d|c", CurrentProjectionKeys.ComplianceFailingRowKey(42, "d", "c"));
        Assert.Equal("00|d|c", CurrentProjectionKeys.ComplianceFailingRowKey(-1, "d", "c"));
        var longSegment = CurrentProjectionKeys.SanitizeSegment(new string('a', 300));
        Assert.Equal(160 + 1 + 16, longSegment.Length);
        Assert.Equal($"1.0|dev|{CurrentProjectionKeys.Hash16("row")}", CurrentProjectionKeys.AppProductRowKey("1.0", "dev", "row"));
        Assert.Equal("Open|Cve|cve-1", CurrentProjectionKeys.AlertCvePartition("Open", "CVE-1"));
    }
}
