using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BrateTia;
using BrateTia.Orchestration;
using BrateTia.Services;
using BrateTia.Services.Agent;
using BrateTia.Tests.Support;
using BrateTia.UI;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using SharedLib;
using SharedLib.DataTables.Diag;
using SharedLib.License;
using SharedLib.Security;

namespace BrateTia.Tests.Program;

public class DeviceHubTests
{
    private const string BridgePipe = "8fb7dd3d-dccc-4182-8e20-b21b3bfea341";

    [Fact] // P6: the bridge reads the service, serves HTTP, forwards allowed commands and ends on the engine's Shutdown.
    public async Task Bridge_ServesStatusForwardsAllowedCommandsAndEndsOnShutdown()
    {
        TestEnvironment.UseFreshDatabase();
        await using var servicePipe = ServeLicensedDevice();
        using var cts = new CancellationTokenSource();
        using var bridge = new EngineUiBridgeHost(NullLogger.Instance);
        var shutdown = new TaskCompletionSource<bool>();
        bridge.ServiceShutdownRequested += () => shutdown.TrySetResult(true);

        var snapshot = bridge.GetLicenseSnapshot();
        Assert.Equal((true, "ORG-6", false), (snapshot.IsLicensed, snapshot.OrgId, snapshot.NeedsLicenseRegistration));
        Assert.Equal("ABCD****IJKL", bridge.GetLicenseInfoSnapshot().LicenseKeyMasked);

        await bridge.RunAsync(cts.Token);
        var port = new Uri(bridge.GetClientPageUrl().Split(new[] { "bridgeWs=" }, StringSplitOptions.None)[1].Replace("%3A", ":").Replace("%2F", "/")).Port;
        using var http = new HttpClient();
        Assert.Contains("bratetia-device-hub", await http.GetStringAsync($"http://127.0.0.1:{port}/bridge/"));
        var options = await http.SendAsync(new HttpRequestMessage(new HttpMethod("OPTIONS"), $"http://127.0.0.1:{port}/bridge/"));
        Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
        for (var i = 0; i < 20; i++) // clients that leave before their answer is written
        {
            using var gone = new System.Net.Sockets.TcpClient("127.0.0.1", port) { LingerState = new System.Net.Sockets.LingerOption(true, 0) };
            var request = Encoding.ASCII.GetBytes("GET /bridge/ HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            gone.GetStream().Write(request, 0, request.Length);
        }
        Assert.Contains("bratetia-device-hub", await http.GetStringAsync($"http://127.0.0.1:{port}/bridge/").WaitAsync(TimeSpan.FromSeconds(10)));

        using var enginePipe = new NamedPipeClientStream(".", BridgePipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await enginePipe.ConnectAsync(10000);
        for (var i = 0; i < 50 && !bridge.IsEngineIpcConnected; i++) await Task.Delay(100);

        Assert.False((await bridge.ForwardClientCommandAsync("Shutdown", "")).Success);
        var forwarded = await bridge.ForwardClientCommandAsync("getdatabaseinfo", "");
        Assert.True(forwarded.Success, forwarded.Message);
        Assert.Equal(IpcCommand.GetDatabaseInfo, JsonSerializer.Deserialize<IpcMessage>(await PipeFrames.ReadFrameAsync(enginePipe))!.Command);

        await PipeFrames.WriteFrameAsync(enginePipe, JsonSerializer.Serialize(new IpcMessage { Command = IpcCommand.Shutdown }));
        Assert.True(await shutdown.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        cts.Cancel();
    }

    /// <summary>The engine's service pipe, on a device licensed behind the licence check.</summary>
    private static ServiceIpcServer ServeLicensedDevice()
    {
        LicenseManager.SetLicense(key: "ABCD-EFGH-IJKL", orgId: "ORG-6", authToken: "jwt");
        var engine = new EngineOrchestrator(NullLogger.Instance, new NoLifetime(), new SecurityManager(NullLogger<SecurityManager>.Instance),
            new ServiceDiscoveryClient(NullLogger<ServiceDiscoveryClient>.Instance));
        var security = new SecurityManager(NullLogger<SecurityManager>.Instance);
        var servicePipe = new ServiceIpcServer(ServiceIpcServer.DefaultPipeName, security.Classify, engine.HandleServiceRequestAsync, security.GetOwnerSid, NullLogger.Instance);
        servicePipe.Start(default);
        return servicePipe;
    }

    [Fact] // P6: the Device Hub runs as its own process with its window open; the engine's Shutdown on the bridge pipe ends it.
    public async Task DeviceHubMode_EndsOnTheEnginesShutdown()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return; // Windows Forms needs a display; CI runs the tests under Xvfb.
        }

        using var page = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, "<html>Device Hub</html>"));
        CommandLineTests.UseSettings(page.BaseUrl);
        await using var servicePipe = ServeLicensedDevice();
        using var hub = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
            $"\"{Path.Combine(AppContext.BaseDirectory, "BrateTia.exe")}\" --ui-bridge") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = hub.StandardOutput.ReadToEndAsync();
        try
        {
            for (var i = 0; i < 300 && !page.Requests.Any(r => r.PathAndQuery.StartsWith("/device")); i++) await Task.Delay(100);
            using var enginePipe = new NamedPipeClientStream(".", BridgePipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            await enginePipe.ConnectAsync(10000);
            await PipeFrames.WriteFrameAsync(enginePipe, JsonSerializer.Serialize(new IpcMessage { Command = IpcCommand.Shutdown }));

            Assert.True(hub.WaitForExit(30000), "the Device Hub stayed up after the engine's Shutdown");
            Assert.Equal(0, hub.ExitCode);
            Assert.Contains("Service requested shutdown", await output);
        }
        finally
        {
            if (!hub.HasExited) hub.Kill();
        }
    }

    [Fact] // P7: the agent's gate, and its inventory pass into the user's scope.
    public async Task Agent_GateAndUserInventory()
    {
        Assert.Equal(AgentLifecycleAction.Continue, AgentServiceStateGate.Decide(false, ServiceStartState.Unknown, false));
        Assert.Equal(AgentLifecycleAction.Continue, AgentServiceStateGate.Decide(true, ServiceStartState.Disabled, true));
        Assert.Equal(AgentLifecycleAction.Exit, AgentServiceStateGate.Decide(false, ServiceStartState.Automatic, true));
        Assert.Equal(AgentLifecycleAction.Exit, AgentServiceStateGate.Decide(false, ServiceStartState.NotInstalled, false));
        Assert.Equal(ServiceStartState.Unknown, ServiceControlQuery.QueryStartState(null));

        TestEnvironment.UseFreshDatabase();
        var path = @"Software\BrateTiaTests\" + Guid.NewGuid().ToString("N");
        using (var app = Registry.CurrentUser.CreateSubKey(path + @"\Editor"))
        {
            app.SetValue("DisplayName", "Editor");
            app.SetValue("Publisher", "Acme");
            app.SetValue("DisplayVersion", "2.1");
        }
        try
        {
            var reporter = new AgentInventoryReporter(NullLogger.Instance, () => Registry.CurrentUser.OpenSubKey(path));
            Assert.Equal(1, await reporter.ReportOnceAsync(default));
            var entry = Assert.Single(ScanData.QueryScanEntries());
            Assert.StartsWith("u-", entry.Scope);
            Assert.Equal(("Editor", "Acme", "2.1"), (entry.AppName, entry.AppVendor, entry.AppVersion));

            Registry.CurrentUser.DeleteSubKeyTree(path + @"\Editor");
            Assert.Equal(0, await reporter.ReportOnceAsync(default));
            Assert.False(Assert.Single(ScanData.QueryScanEntries()).IsInstalled);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        }
    }

    [Fact] // P6: the Device Hub window loads the page, answers its messages and closes on request.
    public void DeviceHubWindow_LoadsThePageAndAnswersItsMessages()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return; // Windows Forms needs a display; CI runs the tests under Xvfb.
        }

        TestEnvironment.UseFreshDatabase();
        var pageUp = false;
        using var page = new LocalHttpServer(_ => new LocalHttpServer.Reply(pageUp ? 200 : 503, "<html>Device Hub</html>"));
        var pageUrl = page.BaseUrl + "/device";
        var forwarded = new List<string>();
        using var form = new ClientDeviceHostForm(pageUrl, (true, "ORG-6", "dev-6", "jwt"),
            new EngineUiBridgeHost.LicenseInfoSnapshot("ORG-6", "ORG-6", "Business", "", "ABCD****IJKL", true),
            (command, _) => { forwarded.Add(command); return Task.FromResult((true, "Request sent.", command)); },
            () => Task.FromResult((true, 0, "ready")), () => true);
        form.Show();
        var web = form.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single();
        // The first load fails; Retry asks for the page again on the same control.
        static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control parent) =>
            parent.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => All(c).Prepend(c));
        var retry = All(form).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Retry");
        Pump(() => retry.Visible);
        pageUp = true;
        retry.PerformClick();
        Pump(() => page.Requests.Count == 2 && !retry.Visible);
        var posted = web.CoreWebView2!.PostedMessages;

        web.CoreWebView2.RaiseWebMessage(pageUrl, """{ "type": "msec-client-ready" }""");
        Pump(() => posted.Any(m => m.Contains("msec-device-context")));
        Assert.Contains(posted, m => m.Contains("ABCD****IJKL"));

        web.CoreWebView2.RaiseWebMessage("http://elsewhere.example", """{ "type": "msec-client-command", "command": "HealthStatus" }""");
        web.CoreWebView2.RaiseWebMessage(pageUrl, """{ "type": "msec-client-command", "command": "GetDatabaseInfo" }""");
        Pump(() => posted.Any(m => m.Contains("msec-client-command-ack")));
        Assert.Equal(new[] { "GetDatabaseInfo" }, forwarded);
        web.CoreWebView2.RaiseWebMessage(pageUrl, """{ "type": "msec-start-server" }""");
        Pump(() => posted.Any(m => m.Contains("msec-start-server-ack") && m.Contains("\"accepted\":true")));

        web.CoreWebView2.RaiseWebMessage(pageUrl, """{ "type": "host-close" }""");
        Pump(() => !form.Visible || form.IsDisposed);
    }

    private static void Pump(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    [Fact] // P6: the activation dialog shows LicenseManager's refusal and stays open.
    public async Task ActivationDialog_ShowsTheRefusal()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return; // Windows Forms needs a display; CI runs the tests under Xvfb.
        }

        TestEnvironment.UseFreshDatabase(("ApiBase", "http://127.0.0.1:9"));
        using var dialog = new LicenseDialog(NullLogger.Instance) { LicenseKey = "not-a-key" };
        Assert.False(await dialog.SaveAsync());
        Assert.Contains("Invalid license key format", dialog.StatusText);
        Assert.NotEqual(System.Windows.Forms.DialogResult.OK, dialog.DialogResult);
    }
}
