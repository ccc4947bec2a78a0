using System.Diagnostics;
using System.Net.Http;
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
    internal static string UseSettings(string apiBase, string? signInBase = null)
    {
        var folder = TestEnvironment.UseFreshDatabase(("ApiBase", apiBase));
        var google = new { AuthUrl = signInBase + "/authorize", TokenUrl = signInBase + "/token" };
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), System.Text.Json.JsonSerializer.Serialize(
            new { ApiBase = apiBase, DeviceHubPageUrl = apiBase + "/device", DataDirectory = folder, OAuth = new { Google = google } }));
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

    [Fact] // P4b: the program runs as its own process; Mono's debug log names the address it could not open, and the test plays the browser
    public void SetLicense_PersonalSignInThroughTheBrowserCallbackThenTheServerRefuses()
    {
        using var api = RefusingApi();
        var signInPort = LocalHttpServer.FreePort();
        UseSettings(api.BaseUrl, $"http://127.0.0.1:{signInPort}");
        var stubs = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs");
        using var signIn = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(stubs, "sign-in", "sign_in.py")}\" {signInPort} ana@example.test")
            { UseShellExecute = false, RedirectStandardError = true })!;
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "BrateTia.exe")}\" --set-license Personal")
            { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_LOG_LEVEL"] = "debug";
        start.EnvironmentVariables["MONO_LOG_MASK"] = "io-layer-process";
        using var program = Process.Start(start)!;
        try
        {
            const string unopened = "Couldn't find executable ";
            string? line;
            while ((line = program.StandardOutput.ReadLine()) != null && !line.Contains(unopened + "http")) { }
            var authorize = line!.Substring(line.IndexOf(unopened) + unopened.Length);
            Assert.StartsWith($"http://127.0.0.1:{signInPort}/authorize?", authorize);

            using var browser = new HttpClient();
            Assert.Contains("Authentication Successful", browser.GetStringAsync(authorize).GetAwaiter().GetResult());
            var output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            Assert.Equal(1, program.ExitCode);
            Assert.Contains("Personal license authentication failed: The licence server refused this licence.", output);
            Assert.Contains("\"Personal\"", Assert.Single(api.Requests).Body);
        }
        finally
        {
            if (!program.HasExited) program.Kill();
            signIn.Kill();
        }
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
