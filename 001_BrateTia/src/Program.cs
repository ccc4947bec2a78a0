/*
 * Picks what this executable runs as from its command-line flags, then runs that mode: a license
 * command, a one-shot crash-report sweep, a UI bridge (a visible Device Hub window or a hidden
 * background agent), or the hosted engine that can run as a Windows service. Main first sets the
 * process role used for path lookup, installs a crash handler and loads configuration, then tests
 * the flags in a fixed order so an earlier flag wins over a later one. A plain launch that finds
 * the engine mutex already held does not start a second engine; it either notes a running Device
 * Hub or starts this same executable again with the UI bridge flag. In bridge mode one
 * CancellationTokenSource ties together the window, the agent's background loops and the service's
 * shutdown request.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrateTia;
using BrateTia.Telemetry;
using BrateTia.Services.Agent;
using System;
using System.Linq;
using System.Text.Json;
using SharedLib.Helpers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using SharedLib;
using SharedLib.License;
using SharedLib.SystemInfo;
using SharedLib.Telemetry;
using BrateTia.Configuration;
using BrateTia.Services;
using BrateTia.Services.Diagnostics;
using BrateTia.UI;

public class Program
{
    /// <summary>
    /// Shared by the license dialog and bridge mode so the process-wide Windows Forms setup runs
    /// once, whichever of them shows a window first.
    /// </summary>
    private static readonly WindowsFormsApplicationInitializer WindowsFormsInitializer = new();
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace, so only engine launches
    /// within the same session see each other.
    /// </summary>
    private const string EngineSingleInstanceMutexName = @"Local\ExampleVendor.BrateTia.Engine.SingleInstance";
    private const string UiBridgeArg = "--ui-bridge";
    private const string ServiceDisplayName = "BrateTia Service";
    /// <summary>
    /// Used only to decide whether to log an idle breadcrumb after the window closes; it does not
    /// shut anything down.
    /// </summary>
    private const int BridgeIdleShutdownSeconds = 90;
    /// <summary>
    /// Holds the engine mutex for the life of the process; it is null when another instance already
    /// owns it.
    /// </summary>
    private static Mutex _singleInstanceMutex;
    /// <summary>
    /// Manifest resource read before the on-disk appsettings.json, so the file on disk overrides
    /// any key both define.
    /// </summary>
    private const string EmbeddedAppSettingsResourceName = "BrateTia.Engine.appsettings.json";

    [STAThread]
    public static int Main(string[] args)
    {
        // A null array becomes empty so the Contains and Any checks below never throw.
        args ??= Array.Empty<string>();

        // Initialize role-aware paths early (before any AppDataUtils call).
        AppDataUtils.SetRole(ResolveProcessRole(args));
        // Runs after the role is set, as AppDataUtils requires; any failure here is swallowed and
        // startup goes on without a crash handler.
        TryInstallCrashHandler();

        try
        {
            // Initialize ClientAppConfig immediately for commands that need it (like --set-license)
            TryInitializeClientAppConfig();

            // Unlike the other flags this test is case-sensitive: "--SET-LICENSE" does not match
            // and falls through to the later checks.
            if (args.Contains("--set-license"))
            {
                // The license command returns before the engine mutex is tried, so it works while
                // an engine is already running.
                return LicenseCli.Execute(args);
            }

            if (args.Any(a => string.Equals(a, "--failure-report", StringComparison.OrdinalIgnoreCase)))
            {
                return RunFailureReportMode();
            }

            if (args.Any(a => string.Equals(a, UiBridgeArg, StringComparison.OrdinalIgnoreCase)))
            {
                // The role is worked out again from the same flags: --ui-bridge with --background
                // gives the agent, without it the Device Hub.
                return RunUiBridgeMode(ResolveProcessRole(args) == ProcessRole.Agent);
            }

            // Bridge and report modes have already returned, so only plain engine launches compete
            // for this mutex.
            if (!TryAcquireSingleInstance())
            {
                // Only the Device Hub role mutex is checked; a running agent does not count, so a
                // Device Hub is still launched in that case.
                if (IsUiBridgeInstanceRunning())
                {
                    LogSecondaryLaunchRedirect("UI bridge already running; no additional instance started.");
                    return 0;
                }

                // The new process gets --ui-bridge without --background, so it starts in the
                // Device Hub role; the result text is logged either way and this process exits
                // with 0.
                LogSecondaryLaunchRedirect(LaunchUiBridgeProcess());
                return 0;
            }

            Console.WriteLine("BrateTia Engine - Starting...");
            RunEngine(args);
            return 0;
        }
        catch (Exception ex)
        {
            // Any startup failure is appended to a separate error log and reported by exit code 1.
            File.AppendAllText(Path.Combine(AppDataUtils.GetLogDirectory(), "BrateTia_Startup_Error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Startup failed: {ex}\n\n");
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Error starting BrateTia Engine: " + ex.Message);
            }
            return 1;
        }
    }

    /// <summary>
    /// Shows the activation dialog modally and returns true only when it closes with OK; errors are
    /// logged to both logs and give false, which the caller treats as an unsaved license.
    /// </summary>
    private static bool ShowLicenseDialog(ILogger logger)
    {
        try
        {
            EnsureWindowsFormsApplicationInitialized();
            using var dialog = new BrateTia.UI.LicenseDialog(logger);
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error showing license dialog from UI bridge mode");
            LogUiBridgeEvent("UI bridge activation dialog failed: " + ex.Message);
            return false;
        }
    }

    internal static bool ShouldShowActivationDialog(bool needsLicenseRegistration)
    {
        // Passes the value straight through; the rule is kept as its own method so the decision
        // has one place to change.
        return needsLicenseRegistration;
    }

    internal static bool ShouldContinueAfterActivationDialog(bool activationDialogSaved, bool postActivationLicensed)
    {
        // Both must hold; a saved dialog on a device that the service still reports unlicensed
        // does not continue.
        return activationDialogSaved && postActivationLicensed;
    }

    internal static bool ShouldRunVisibleDeviceHub(bool isAgent, bool activatedInThisRun)
    {
        // Engine and Device Hub roles always get the window; an agent gets it only when activation
        // happened in this run, e.g. (true, false) gives false and the agent stays hidden.
        return !isAgent || activatedInThisRun;
    }

    internal static bool ShouldStartLegacyUiBridgeTransport(bool isAgent, bool activatedInThisRun)
    {
        // Follows the same rule as the visible window, so the transport is started here exactly
        // when a window will be shown.
        return ShouldRunVisibleDeviceHub(isAgent, activatedInThisRun);
    }

    internal static ProcessRole ResolveProcessRole(string[] args)
    {
        // Without --ui-bridge the role is Engine even if --background is present.
        if (!args.Any(a => string.Equals(a, UiBridgeArg, StringComparison.OrdinalIgnoreCase)))
        {
            return ProcessRole.Engine;
        }

        return args.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase))
            ? ProcessRole.Agent
            : ProcessRole.DeviceHub;
    }

    /// <summary>
    /// Sweeps the crash directory once and exits: 0 when the sweep finishes, 1 when it throws.
    /// </summary>
    private static int RunFailureReportMode()
    {
        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(new FileLoggerProvider());
            builder.AddConsole();
        });

        var logger = loggerFactory.CreateLogger("FailureReport");
        try
        {
            var dumpsDir = AppDataUtils.GetCrashDirectory();
            logger.LogInformation("[FailureReport] One-shot collector started. Sweeping {DumpsDir}", dumpsDir);

            var monitor = FailureReportMonitor.CreateDefault(logger);
            monitor.RunSweep();

            logger.LogInformation("[FailureReport] One-shot collector finished.");
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[FailureReport] One-shot collector failed.");
            return 1;
        }
    }


    /// <summary>
    /// Uses a short-lived file-only logger factory; every exception is swallowed so a failed
    /// install never stops startup.
    /// </summary>
    private static void TryInstallCrashHandler()
    {
        try
        {
            using var loggerFactory = LoggerFactory.Create(builder =>
            {
                builder.ClearProviders();
                builder.SetMinimumLevel(LogLevel.Information);
                builder.AddProvider(new FileLoggerProvider());
            });

            var logger = loggerFactory.CreateLogger("CrashHandler");
            CrashHandlerInstaller.Install(logger);
        }
        catch
        {
        }
    }

    private static bool TryAcquireSingleInstance()
    {
        try
        {
            // With initiallyOwned set, this thread owns the mutex only when createdNew is true;
            // otherwise the handle is dropped at once.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, name: EngineSingleInstanceMutexName, createdNew: out var createdNew);
            if (createdNew)
            {
                // Ownership is given back at process exit; errors there are ignored so exit is not
                // held up.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try
                    {
                        _singleInstanceMutex?.ReleaseMutex();
                        _singleInstanceMutex?.Dispose();
                    }
                    catch
                    {
                    }
                };
                return true;
            }

            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
            return false;
        }
        catch
        {
            // If the mutex cannot be created at all, the launch is treated as the single instance
            // and the engine starts.
            return true;
        }
    }

    private static int RunUiBridgeMode(bool isAgent)
    {
        // One process per bridge role; a second agent or Device Hub exits with 0 without logging.
        using var roleManager = SharedLib.SystemInfo.ProcessSingleton.TryAcquire(isAgent ? ProcessRole.Agent : ProcessRole.DeviceHub);
        if (!roleManager.IsOwner)
        {
            return 0;
        }

        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(new FileLoggerProvider());
            builder.AddConsole();
        });

        var logger = loggerFactory.CreateLogger("EngineUiBridge");
        // Cancelled by Ctrl+C, a service shutdown request, the agent monitor loop or the window
        // closing, and every wait and loop below observes it.
        using var cts = new CancellationTokenSource();

        // Declared outside the try so the finally block can dispose it on every exit path.
        SharedLib.Telemetry.ProcessSampler agentProcessSampler = null;

        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive so cancellation can unwind through the waits
            // below.
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            EnsureWindowsFormsApplicationInitialized();

            logger.LogInformation("Starting Engine UI bridge mode");
            using var bridge = new EngineUiBridgeHost(logger);
            // The service's shutdown request only cancels the shared token; the window and loops
            // then stop through their token handling.
            bridge.ServiceShutdownRequested += () =>
            {
                logger.LogInformation("Service requested shutdown; UI bridge/agent exiting.");
                LogUiBridgeEvent("Service requested shutdown; exiting.");
                try
                {
                    cts.Cancel();
                }
                catch
                {
                }
            };

            var bridgeTransportStarted = false;
            var agentProcessSamplerStarted = false;

            // RunAsync is waited on synchronously and the flag is set only after it returns, so if
            // it throws the flag stays false.
            void StartBridgeTransportIfNeeded()
            {
                if (bridgeTransportStarted)
                {
                    return;
                }

                bridge.RunAsync(cts.Token).GetAwaiter().GetResult();
                bridgeTransportStarted = true;
            }

            void StartAgentProcessSamplerIfNeeded()
            {
                // Only the agent samples processes, and only once per run.
                if (!isAgent || agentProcessSamplerStarted)
                {
                    return;
                }

                agentProcessSampler = new SharedLib.Telemetry.ProcessSampler(cts.Token);
                agentProcessSampler.OnAggregateReady += aggregate =>
                {
                    // Each aggregate is serialized to JSON and sent over IPC as a process
                    // inventory message; the send is not awaited and its result is dropped.
                    _ = SharedLib.IpcManager.SendAsync(new IpcMessage
                    {
                        Command = IpcCommand.ProcessInventory,
                        Parameter = JsonSerializer.Serialize(aggregate)
                    });
                };
                agentProcessSamplerStarted = true;
                logger.LogInformation("Agent process performance sampler started.");
            }

            // These delegates give the window access to the bridge's command forwarding and IPC
            // state without passing it the bridge itself.
            Func<string, string, Task<(bool Success, string Message, string CommandId)>> forwardClientRequestAsync =
                (command, parameter) => bridge.ForwardClientCommandAsync(command, parameter);

            Func<Task<(bool Success, int Attempt, string Message)>> ensureIpcServerRunningAsync =
                () => bridge.StartServerWithRetriesAsync(3, 10, cts.Token);
            Func<bool> isIpcServerRunning = () => bridge.IsEngineIpcConnected;

            // Read once before any dialog, so the license state is known before choosing a path.
            var startupContext = bridge.GetLicenseSnapshot();
            logger.LogInformation(
                "Engine UI bridge context resolved. Licensed={IsLicensed}, OrgIdPresent={HasOrgId}, DeviceIdPresent={HasDeviceId}, NeedsLicenseRegistration={NeedsLicense}",
                startupContext.IsLicensed,
                !string.IsNullOrWhiteSpace(startupContext.OrgId),
                !string.IsNullOrWhiteSpace(startupContext.DeviceId),
                startupContext.NeedsLicenseRegistration);

            var needsLicense = startupContext.NeedsLicenseRegistration;
            var activatedInThisRun = false;
            if (ShouldShowActivationDialog(needsLicense))
            {
                logger.LogInformation("Engine UI bridge detected an unlicensed device; showing activation dialog.");
                LogUiBridgeEvent("UI bridge detected an unlicensed device; showing activation dialog.");
                var activationDialogSaved = ShowLicenseDialog(logger);
                // Closing the dialog without saving ends this bridge run with exit code 0.
                if (!activationDialogSaved)
                {
                    logger.LogWarning("Engine UI bridge activation dialog closed without a saved license.");
                    LogUiBridgeEvent("UI bridge activation dialog closed without a saved license.");
                    return 0;
                }

                // Read again because the dialog may have changed the license state; the earlier
                // snapshot is stale.
                startupContext = bridge.GetLicenseSnapshot();
                logger.LogInformation(
                    "Engine UI bridge post-activation context resolved. Licensed={IsLicensed}, OrgIdPresent={HasOrgId}, DeviceIdPresent={HasDeviceId}",
                    startupContext.IsLicensed,
                    !string.IsNullOrWhiteSpace(startupContext.OrgId),
                    !string.IsNullOrWhiteSpace(startupContext.DeviceId));

                // activationDialogSaved is already true here, so this hinges on whether the fresh
                // snapshot reports the device as licensed.
                if (!ShouldContinueAfterActivationDialog(activationDialogSaved, startupContext.IsLicensed))
                {
                    logger.LogWarning("Engine UI bridge activation completed, but service context is still unlicensed.");
                    LogUiBridgeEvent("UI bridge activation completed, but service context is still unlicensed.");
                    return 0;
                }

                // Marks activation so an agent shows the Device Hub window in this run instead of
                // staying hidden.
                activatedInThisRun = true;
            }

            if (isAgent)
            {
                // At startup the gate also gets the current IPC connection state, unlike the
                // monitor loop, which runs its check only while disconnected.
                var agentStartState = ServiceControlQuery.QueryStartState(null);
                var agentAction = AgentServiceStateGate.Decide(
                    bridge.IsEngineIpcConnected,
                    agentStartState,
                    ServiceStopMarker.IsStopRequested());
                if (agentAction == AgentLifecycleAction.Exit)
                {
                    logger.LogInformation(
                        "Agent exiting: service state is terminal. StartState={StartState}, StopRequested={StopRequested}",
                        agentStartState,
                        SharedLib.SystemInfo.ServiceStopMarker.IsStopRequested());
                    LogUiBridgeEvent($"Agent exiting at startup: service state={agentStartState}, stopRequested={SharedLib.SystemInfo.ServiceStopMarker.IsStopRequested()}.");
                    return 0;
                }

                // Both loops are started without being awaited and end when the shared token is
                // cancelled.
                _ = RunAgentServiceStateMonitorLoopAsync(logger, bridge, cts, cts.Token);
                _ = RunAgentInventorySensorLoopAsync(logger, cts.Token);
                if (!ShouldRunVisibleDeviceHub(isAgent, activatedInThisRun))
                {
                    // The hidden agent starts its transport and sampler here because it never
                    // reaches the window path below.
                    StartBridgeTransportIfNeeded();
                    StartAgentProcessSamplerIfNeeded();
                    logger.LogInformation("Agent background worker running without visible Device Hub window.");
                    LogUiBridgeEvent("Agent background worker running without visible Device Hub window.");
                    // Waits until cancellation; the cancelled delay throws
                    // OperationCanceledException, handled below with exit code 0.
                    Task.Delay(Timeout.InfiniteTimeSpan, cts.Token).GetAwaiter().GetResult();
                    return 0;
                }
            }

            // Reached by an agent only after activation in this run, or by the Device Hub, so in
            // both cases the transport starts before the window opens.
            if (ShouldStartLegacyUiBridgeTransport(isAgent, activatedInThisRun))
            {
                StartBridgeTransportIfNeeded();
                StartAgentProcessSamplerIfNeeded();
            }

            // Snapshots are taken once and handed to the window; later changes in the bridge are
            // not pushed into them.
            var targetUrl = bridge.GetClientPageUrl();
            var deviceContext = bridge.GetDeviceContextSnapshot();
            var licenseInfo = bridge.GetLicenseInfoSnapshot();
            logger.LogInformation("Engine UI bridge target URL: {TargetUrl}", targetUrl);
            LogUiBridgeEvent("UI bridge launching app window URL: " + targetUrl);

            using var form = new ClientDeviceHostForm(
                targetUrl,
                deviceContext,
                licenseInfo,
                forwardClientRequestAsync,
                ensureIpcServerRunningAsync,
                isIpcServerRunning,
                LogUiBridgeEvent);

            // A shutdown from the service (or Ctrl+C) closes the window on its own thread.
            using var closeOnCancel = cts.Token.Register(() =>
            {
                // The callback may run on any thread, so closing is posted to the window's UI
                // thread; before the handle exists nothing is done.
                if (form.IsHandleCreated)
                {
                    form.BeginInvoke(new Action(form.Close));
                }
            });

            // Blocks this STA thread until the window closes.
            System.Windows.Forms.Application.Run(form);

            // When the host window closes and the bridge had no connected viewers, surface
            // an explicit breadcrumb so startup logs are not silently incomplete.
            var idleDuration = DateTimeOffset.UtcNow - bridge.LastActivityUtc;
            // Both must hold: with no clients and last activity 120 s ago the breadcrumb is
            // written, at 60 s it is not.
            if (bridge.ActiveClientCount == 0 && idleDuration >= TimeSpan.FromSeconds(BridgeIdleShutdownSeconds))
            {
                logger.LogInformation(
                    "Engine UI bridge form closed with no active clients. IdleSeconds={IdleSeconds}",
                    (int)idleDuration.TotalSeconds);
                LogUiBridgeEvent(
                    $"UI bridge form closed. ActiveClients={bridge.ActiveClientCount}, IdleSeconds={(int)idleDuration.TotalSeconds}");
            }

            if (cts.IsCancellationRequested)
            {
                LogUiBridgeEvent("UI bridge cancellation requested.");
            }

            // An agent keeps running hidden after its window closes, and stops only when the token
            // is cancelled.
            if (isAgent && !cts.IsCancellationRequested)
            {
                logger.LogInformation("Agent Device Hub window closed; continuing hidden background worker.");
                LogUiBridgeEvent("Agent Device Hub window closed; continuing hidden background worker.");
                Task.Delay(Timeout.InfiniteTimeSpan, cts.Token).GetAwaiter().GetResult();
                return 0;
            }

            // When Device Hub closes, also signal the bridge listener so its
            // bridgeTask completes and the remaining server threads can exit.
            cts.Cancel();
            // Returns 0 for a normal Device Hub close.
            return 0;
        }
        catch (OperationCanceledException)
        {
            // The cancelled infinite waits of the agent paths end here with exit code 0.
            LogUiBridgeEvent("UI bridge mode canceled.");
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Engine UI bridge mode failed");
            LogUiBridgeEvent("UI bridge mode failed: " + ex.Message);
            return 1;
        }
        finally
        {
            // Runs on every exit path, including the early returns, and does nothing when the
            // sampler was never started.
            agentProcessSampler?.Dispose();
        }
    }

    private static void EnsureWindowsFormsApplicationInitialized()
    {
        // Visual styles and text rendering defaults are passed as delegates so the initializer
        // decides whether they run this time.
        WindowsFormsInitializer.EnsureInitialized(
            System.Windows.Forms.Application.EnableVisualStyles,
            () => System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false));
    }

    /// <summary>
    /// Every 30 seconds, while the IPC link to the engine is down, asks the gate whether the
    /// service has reached a terminal state; on Exit it cancels the shared source, which closes the
    /// window and ends the agent's waits.
    /// </summary>
    private static async Task RunAgentServiceStateMonitorLoopAsync(
        ILogger logger,
        EngineUiBridgeHost bridge,
        CancellationTokenSource cts,
        CancellationToken token)
    {
        var interval = TimeSpan.FromSeconds(30);
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(interval, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (bridge.IsEngineIpcConnected)
                {
                    // A connected engine means the service is up, so the state query is skipped
                    // for this cycle.
                    continue;
                }

                var serviceState = ServiceControlQuery.QueryStartState(null);
                var stopRequested = ServiceStopMarker.IsStopRequested();
                var action = AgentServiceStateGate.Decide(
                    false,
                    serviceState,
                    stopRequested);
                if (action == AgentLifecycleAction.Exit)
                {
                    logger.LogInformation(
                        "Agent stopping: service became terminal while unreachable. StartState={StartState}, StopRequested={StopRequested}",
                        serviceState,
                        stopRequested);
                    LogUiBridgeEvent($"Agent exiting: service state={serviceState}, stopRequested={stopRequested} detected during monitor.");
                    cts.Cancel();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Agent service-state monitor loop terminated unexpectedly.");
        }
    }

    /// <summary>
    /// Reports inventory at once, then every 30 minutes; a failed pass is logged and tried again on
    /// the next cycle, and cancellation at either await ends the loop.
    /// </summary>
    private static async Task RunAgentInventorySensorLoopAsync(
        ILogger logger,
        CancellationToken token)
    {
        var interval = TimeSpan.FromMinutes(30);
        try
        {
            var reporter = AgentInventoryReporter.CreateDefault(logger);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await reporter.ReportOnceAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Agent inventory sensor pass failed; will retry on next cadence.");
                }

                try
                {
                    await Task.Delay(interval, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Agent inventory sensor loop terminated unexpectedly.");
        }
    }

    private static bool IsUiBridgeInstanceRunning()
    {
        try
        {
            // Tests only whether the Device Hub mutex exists; the handle is closed at once and
            // nothing is held.
            if (Mutex.TryOpenExisting(SharedLib.SystemInfo.RoleSingleton.MutexNameFor(ProcessRole.DeviceHub), out var handle))
            {
                handle.Dispose();
                return true;
            }

            return false;
        }
        catch
        {
            // Any error counts as not running, which makes the caller launch a bridge.
            return false;
        }
    }

    /// <summary>
    /// Reports the outcome as text instead of throwing, so the caller can log it in every case.
    /// </summary>
    private static string LaunchUiBridgeProcess()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            // Without a usable executable path there is nothing to start, and the failure is
            // returned as text.
            if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
            {
                return "UI bridge launch failed: Engine executable path not found.";
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = processPath,
                Arguments = SelfLaunchArguments(processPath, UiBridgeArg),
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(processPath)
            };

            System.Diagnostics.Process.Start(startInfo);
            return "UI bridge process launch requested.";
        }
        catch (Exception ex)
        {
            return "UI bridge launch failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Arguments that start this program from <paramref name="processPath"/>. Where the process is a runtime
    /// (Mono) rather than the program's own executable, the runtime is given the program's path first.
    /// </summary>
    internal static string SelfLaunchArguments(string processPath, string arguments)
    {
        // The entry assembly path is compared with the process path as full paths ignoring case;
        // an empty path or a match means the arguments go through unchanged.
        var programPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrWhiteSpace(programPath) ||
            string.Equals(Path.GetFullPath(programPath), Path.GetFullPath(processPath), StringComparison.OrdinalIgnoreCase))
        {
            return arguments;
        }

        // Example: process "/usr/bin/mono", program "/opt/app/BrateTia.exe", arguments
        // "--ui-bridge" give "\"/opt/app/BrateTia.exe\" --ui-bridge"; TrimEnd drops the trailing
        // space when arguments is empty.
        return $"\"{programPath}\" {arguments}".TrimEnd();
    }

    private static void LogSecondaryLaunchRedirect(string launchResult)
    {
        // Written to the startup log always, and to the console only when interactive.
        LogUiBridgeEvent("Secondary launch detected; redirected to UI bridge mode. " + launchResult);
        if (Environment.UserInteractive)
        {
            Console.WriteLine("Secondary launch detected; redirected to UI bridge mode. " + launchResult);
        }
    }

    private static void LogUiBridgeEvent(string message)
    {
        // Creates the log directory first, and drops any I/O error so logging never breaks the
        // caller.
        try
        {
            var logDir = AppDataUtils.GetLogDirectory();
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "BrateTia_Startup.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static void RunEngine(string[] args)
    {
        // Builds the generic host that runs the worker until it is stopped by the service manager
        // or by Ctrl+C.
        var builder = Host.CreateApplicationBuilder(args);

        // Enable Windows Service support only for the engine role
        if (AppDataUtils.CurrentRole == ProcessRole.Engine)
        {
            // Registers Windows service support under the display name, so the host can be started
            // by the service manager.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = ServiceDisplayName;
            });
        }

        // Re-initialize ClientAppConfig from the role-aware configuration.
        TryInitializeClientAppConfig();

        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        // Registered in the container as an ILoggerProvider, so the host's logging picks it up
        // alongside the console provider.
        builder.Services.AddSingleton<ILoggerProvider, FileLoggerProvider>();
        builder.Logging.AddConsole();

        // Inject SystemInfoProvider
        builder.Services.AddSingleton<BrateTia.Telemetry.SystemInfoProvider>();

        // Register the Worker
        builder.Services.AddHostedService<BrateTia.Worker>();

        // Configuration must be initialized before this point, so services built here see the
        // role-aware paths.
        var host = builder.Build();

        if (AppDataUtils.CurrentRole == ProcessRole.Engine)
        {
            try
            {
                var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ServiceRecovery");
                // Service recovery is configured best-effort; a failure does not block the engine
                // from running.
                ServiceRecoveryConfigurator.TryConfigure(logger, null);
            }
            catch { }
        }

        // Handle Ctrl+C to gracefully stop the service
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true; // Prevent immediate termination
            Console.WriteLine("\nShutting down BrateTia Engine...");
            // Waits at most 10 seconds for the host to stop; host.Run then returns and Main exits
            // with 0.
            host.StopAsync().Wait(TimeSpan.FromSeconds(10));
        };

        // Blocks until the host stops.
        host.Run();
    }

    private static Stream OpenEmbeddedAppSettings()
    {
        // Returns null when the assembly has no resource of that name; the caller checks for that.
        return typeof(Program).Assembly.GetManifestResourceStream(EmbeddedAppSettingsResourceName);
    }

    /// <summary>
    /// Initializes ClientAppConfig from appsettings.json so AppDataUtils can resolve paths.
    /// Must run before any config lookups (LicenseCli, ServiceHost, etc.).
    /// </summary>
    private static void TryInitializeClientAppConfig()
    {
        try
        {
            // Sources are layered in order, embedded JSON then the optional file, and later
            // sources win for keys both define.
            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory);

            // The stream is disposed when the method ends, after Build has read it.
            using var embeddedAppSettings = OpenEmbeddedAppSettings();
            if (embeddedAppSettings is not null)
            {
                configBuilder.AddJsonStream(embeddedAppSettings);
            }

            configBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

            var config = configBuilder.Build();
            // Any failure above is swallowed, so ClientAppConfig keeps whatever state it had
            // before the call.
            BrateTia.Configuration.ClientAppConfig.Initialize(config);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Runs the Windows Forms process-wide setup at most once, even when called from several threads.
/// </summary>
internal sealed class WindowsFormsApplicationInitializer
{
    /// <summary>
    /// 0 means not yet run, 1 means run or running; changed only through Interlocked.
    /// </summary>
    private int _initialized;

    public bool EnsureInitialized(Action enableVisualStyles, Action setCompatibleTextRenderingDefault)
    {
        ArgumentNullException.ThrowIfNull(enableVisualStyles);
        ArgumentNullException.ThrowIfNull(setCompatibleTextRenderingDefault);

        // Exchange returns the previous value, so only the first caller sees 0 and goes on; every
        // later call returns false.
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return false;
        }

        try
        {
            enableVisualStyles();
            setCompatibleTextRenderingDefault();
            return true;
        }
        catch
        {
            // The flag is reset so a later call can try again, and the exception is rethrown to
            // the caller.
            Interlocked.Exchange(ref _initialized, 0);
            throw;
        }
    }
}
