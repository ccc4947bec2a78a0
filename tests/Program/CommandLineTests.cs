using BrateTia.Services.Diagnostics;
using BrateTia.Tests.Support;
using SharedLib.DataTables.Diag;
using SharedLib.License;

namespace BrateTia.Tests.Program;

public class CommandLineTests
{
    private static LocalHttpServer RefusingApi() => new(_ => new LocalHttpServer.Reply(200,
        """{ "success": true, "data": { "isValid": false, "status": "REFUSED", "message": "The licence server refused this licence." } }"""));

    /// <summary>A fresh database and the local appsettings.json beside the program that Main reads.</summary>
    private static string UseSettings(string apiBase)
    {
        var folder = TestEnvironment.UseFreshDatabase(("ApiBase", apiBase));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            System.Text.Json.JsonSerializer.Serialize(new { ApiBase = apiBase, DataDirectory = folder }));
        return folder;
    }

    private static (int Exit, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            return (global::Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    [Fact] // P4
    public void SetLicense_BusinessKeyRefusedByTheServerExitsWithOne()
    {
        using var api = RefusingApi();
        UseSettings(api.BaseUrl);

        var (exit, output) = Run("--set-license", "Business", "--license-key", "ABCD-EFGH-IJKL", "--timeout", "20");

        Assert.Equal(1, exit);
        Assert.Contains("The licence server refused this licence.", output);
        Assert.Single(api.Requests);
    }

    [Fact]
    public void SetLicense_ArgumentRulesAndALicensedDevice()
    {
        using var api = RefusingApi();
        UseSettings(api.BaseUrl);

        Assert.Equal(1, Run("--set-license").Exit);
        Assert.Contains("Must be Personal or Business", Run("--set-license", "Gold").Output);
        Assert.Contains("--timeout must be a positive integer", Run("--set-license", "Business", "--timeout", "0").Output);
        Assert.Contains("requires --license-key", Run("--set-license", "Business").Output);
        Assert.Contains("Invalid license key format", Run("--set-license", "Business", "--license-key", "nope").Output);
        Assert.Empty(api.Requests);

        LicenseManager.SetLicense(key: "ABCD-EFGH-IJKL", orgId: "ORG", authToken: "jwt");
        var (exit, output) = Run("--set-license", "Business", "--license-key", "WXYZ-WXYZ-WXYZ");
        Assert.Equal(0, exit);
        Assert.Contains("license already exists", output);
        Assert.Equal(1, Run("--set-license", "Business", "--license-key", "WXYZ-WXYZ-WXYZ", "--reinstall").Exit);
        Assert.Single(api.Requests);
    }

    [Fact] // P5
    public void FailureReport_ReportsEachDumpOnce()
    {
        var folder = UseSettings("http://127.0.0.1:9");
        Assert.Equal(0, Run("--failure-report").Exit); // nothing to report is a clean run
        var crashes = Path.Combine(folder, "CrashDumps");
        File.WriteAllText(Path.Combine(crashes, "bratetia.exe.1234.dmp"), "dump");

        Assert.Equal(0, Run("--failure-report").Exit);
        Assert.Equal(0, Run("--failure-report").Exit);

        var batch = InstrumentationData.BuildDailyBatchToUpload(DateTime.UtcNow)!;
        Assert.Equal(1, batch.TotalRecords);
        Assert.Contains(FailureReportMonitor.FindingType, batch.PayloadJson);
        Assert.Contains("bratetia.exe.1234.dmp", batch.PayloadJson);
    }
}
