/*
 * Drives a headless license setup from command-line flags and returns a process exit code. Execute
 * reads the flags, brings up file logging, the application database and the license manager, and
 * stops early if a valid license is already stored. Otherwise it sends the chosen license type to
 * a personal or business handler, and each handler validates the license and then stores it with
 * LicenseManager.SetLicense. With --register, it also registers the device through the telemetry
 * client and records the resolved identity and telemetry settings as MetaData rows.
 */
using System.IO;
using System.Linq;
using System.Security.Principal;

using Microsoft.Extensions.Logging;

using SharedLib.Config;
using SharedLib.DataTables.Diag;
using SharedLib.Database;
using SharedLib.Helpers;
using SharedLib.Security;
using SharedLib.SystemInfo;
using SharedLib.Telemetry;

using LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory;

namespace SharedLib.License
{
    /// <summary>
    /// Headless license configuration host.
    /// Owns the full setup lifecycle: initialize logging → initialize the
    /// database → validate/set the license → optionally register device +
    /// heartbeat → persist OrgId/DeviceId/telemetry config. Returns the exit
    /// code: 0 = success, 1 = failure.
    /// </summary>
    public static class LicenseCli
    {
        /// <summary>
        /// The --timeout, --set-license and --license-key flags are found with Array.IndexOf, so
        /// they must match exactly, including case. --register and --reinstall are matched ignoring
        /// case. For example, "--set-license business --license-key K" gives Business with key "K",
        /// because the type value is parsed ignoring case.
        /// </summary>
        public static int Execute(string[] args)
        {
            try
            {
                Console.WriteLine("Starting license configuration...");

                // --timeout <seconds>: optional process-level timeout, must be positive.
                var timeoutSeconds = 30;
                // If the value after --timeout does not parse as an int, the 30 second default
                // stays in place without a message. For example, "--timeout abc" runs with 30
                // seconds, while "--timeout 0" or "--timeout -5" exits with 1.
                var timeoutIndex = Array.IndexOf(args, "--timeout");
                if (timeoutIndex != -1 && timeoutIndex + 1 < args.Length
                    && int.TryParse(args[timeoutIndex + 1], out var parsedTimeout))
                {
                    if (parsedTimeout <= 0)
                    {
                        Console.WriteLine("Error: --timeout must be a positive integer");
                        return 1;
                    }
                    timeoutSeconds = parsedTimeout;
                }

                // Create cancellation token with configurable timeout (default: 30 seconds).
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

                // Parse parameters.
                var licenseTypeIndex = Array.IndexOf(args, "--set-license");
                // The flag must have a following argument, so "--set-license" as the last argument
                // fails here with exit 1.
                if (licenseTypeIndex == -1 || licenseTypeIndex + 1 >= args.Length)
                {
                    Console.WriteLine("Error: --set-license requires a license type argument");
                    return 1;
                }

                var licenseTypeStr = args[licenseTypeIndex + 1];
                Console.WriteLine("Setting license type to: " + licenseTypeStr);

                // Enum.TryParse also accepts numeric text. A number with no matching enum member
                // parses here but reaches the discard arm of the switch below, which throws; the
                // outer catch turns that into exit 1.
                if (!Enum.TryParse<LicenseManager.LicenseType>(licenseTypeStr, ignoreCase: true, out var licenseType))
                {
                    Console.WriteLine("Error: Invalid license type '" + licenseTypeStr + "'. Must be Personal or Business");
                    return 1;
                }

                // Optional license key for business licenses.
                string? licenseKey = null;
                var keyIndex = Array.IndexOf(args, "--license-key");
                // The key is simply the next argument and is not checked here. Business validation
                // happens later in HandleBusinessLicenseAsync.
                if (keyIndex != -1 && keyIndex + 1 < args.Length)
                {
                    licenseKey = args[keyIndex + 1];
                    Console.WriteLine("License key provided for validation");
                }

                var doRegister = args.Any(a => string.Equals(a, "--register", StringComparison.OrdinalIgnoreCase));

                // Initialize logging.
                Console.WriteLine("Initializing logging...");
                // The factory is disposed when Execute returns, so the logger passed to the
                // helpers is only valid during this call.
                using var loggerFactory = LoggerFactory.Create(builder =>
                {
                    builder.SetMinimumLevel(LogLevel.Information);
                    builder.AddProvider(new FileLoggerProvider());
                });
                var logger = loggerFactory.CreateLogger("LicenseCli");

                Console.WriteLine("Initializing database...");
                // The database is initialized before the license manager, and before any license
                // lookup or MetaData write below.
                DatabaseFactory.InitializeApplication(logger);

                Console.WriteLine("Initializing license manager...");
                LicenseManager.Initialize(logger);

                // Check if there's already a valid license.
                if (!args.Any(a => string.Equals(a, "--reinstall", StringComparison.OrdinalIgnoreCase)))
                {
                    // An existing valid license ends the run with exit 0 before the switch. In
                    // that case --register is not acted on, so registration only happens on runs
                    // that store a new license.
                    var currentLicense = LicenseManager.GetCurrentLicense();
                    if (currentLicense.IsValid)
                    {
                        Console.WriteLine($"✓ Valid {currentLicense.Type} license already exists");
                        Console.WriteLine($"  User: {currentLicense.UserEmail}");
                        Console.WriteLine($"  Expires: {currentLicense.ExpiryDate:yyyy-MM-dd}");
                        Console.WriteLine("Use --reinstall to override existing license");
                        return 0;
                    }
                }
                else
                {
                    Console.WriteLine("Reinstall mode: Will override any existing license");
                }

                Console.WriteLine("Setting license...");
                // The async handlers are blocked on synchronously. A Business type without
                // --license-key throws ArgumentException, which the outer catch reports as exit 1.
                var success = licenseType switch
                {
                    LicenseManager.LicenseType.Personal
                        => HandlePersonalLicenseAsync(logger, cts.Token).GetAwaiter().GetResult(),
                    LicenseManager.LicenseType.Business when !string.IsNullOrEmpty(licenseKey)
                        => HandleBusinessLicenseAsync(licenseKey, logger, cts.Token).GetAwaiter().GetResult(),
                    LicenseManager.LicenseType.Business when string.IsNullOrEmpty(licenseKey)
                        => throw new ArgumentException("Business license requires --license-key parameter"),
                    _ => throw new ArgumentException($"Unsupported license type: {licenseType}"),
                };

                if (success)
                {
                    Console.WriteLine($"✓ License type set to: {licenseType}");

                    // Registration runs only after the license was stored. If registration fails,
                    // the exit code is 1 even though the new license remains stored.
                    if (doRegister)
                    {
                        Console.WriteLine("Starting device registration and heartbeat...");
                        if (!RegisterDeviceAndPersistConfig(logger, cts.Token))
                        {
                            Console.WriteLine("✗ Registration/heartbeat failed");
                            return 1;
                        }
                        Console.WriteLine("✓ Registration complete and configuration persisted");
                    }

                    return 0;
                }

                Console.WriteLine("✗ Failed to set license type");
                return 1;
            }
            catch (Exception ex)
            {
                // This catch covers everything from flag parsing on, including failures before the
                // logger exists, so errors here go only to the console.
                Console.WriteLine("✗ Error setting license type: " + ex.Message);
                Console.WriteLine("Stack trace: " + ex.StackTrace);
                return 1;
            }
        }

        /// <summary>Register the device, heartbeat, and persist the resulting configuration.</summary>
        private static bool RegisterDeviceAndPersistConfig(ILogger logger, CancellationToken ct)
        {
            try
            {
                var license = LicenseManager.GetCurrentLicense();
                // tenantId has two uses: it is the OrgId fallback for the telemetry call, and its
                // upper-cased form is the first OrgId written to MetaData.
                var (tenantId, _, _) = LicenseManager.GetTelemetryInfo();

                // AppConfig is loaded before its OrgId and DeviceId are read, because those values
                // take priority over the fallbacks.
                AppConfig.EnsureLoaded();

                // AppConfig wins; the telemetry info and the stable device id are the fallbacks.
                var orgId = !string.IsNullOrWhiteSpace(AppConfig.OrgId) ? AppConfig.OrgId! : tenantId;
                var deviceId = !string.IsNullOrWhiteSpace(AppConfig.DeviceId)
                    ? AppConfig.DeviceId!
                    : DeviceIdProvider.GetStableDeviceId(logger);

                // Get app version.
                var appVersion = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version?.ToString() ?? "unknown";

                // Register device via telemetry client.
                var epProvider = new EnvApiEndpointProvider(logger);
                // The client is kept after the flush so that CurrentConfig can be read from it
                // below.
                var telemetryClient = new TelemetryClient(logger, epProvider);

                // The flush is awaited synchronously with the CLI timeout token. Any exception it
                // throws is caught at the end of this method and reported as false.
                telemetryClient.FlushAsync(orgId, deviceId, appVersion, ct).GetAwaiter().GetResult();

                // Persist configuration to MetaData.
                using var conn = DatabaseFactory.CreateApplicationConnection();

                // Device identity: resolved DeviceId first, then any explicitly configured values.
                MetaData.UpdateValue("DeviceId", conn, null, deviceId);
                // Later writes overwrite earlier ones. For example, with AppConfig.OrgId "abc" and
                // tenantId "xyz", OrgId is first written as "XYZ" and then as "abc", so the stored
                // value is "abc", not upper-cased. This matches the orgId sent in the flush.
                var normOrg = tenantId?.ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(normOrg)) MetaData.UpdateValue("OrgId", conn, null, normOrg);
                if (!string.IsNullOrWhiteSpace(AppConfig.OrgId)) MetaData.UpdateValue("OrgId", conn, null, AppConfig.OrgId);
                if (!string.IsNullOrWhiteSpace(AppConfig.DeviceId)) MetaData.UpdateValue("DeviceId", conn, null, AppConfig.DeviceId);

                // When the client has no config, none of the telemetry rows are touched, and any
                // earlier values stay as they were.
                var config = telemetryClient.CurrentConfig;
                if (config != null)
                {
                    // Store SAS telemetry settings.
                    MetaData.UpdateValue("Telemetry_IngestMode", conn, null, config.IngestMode ?? "Table");
                    MetaData.UpdateValue("Telemetry_Sas_Performance", conn, null, config.Sas?.Performance);
                    MetaData.UpdateValue("Telemetry_Sas_Signals", conn, null, config.Sas?.Signals);
                    MetaData.UpdateValue("Telemetry_Sas_Inventory", conn, null, "");
                    MetaData.UpdateValue("Telemetry_Sas_MachineEvents", conn, null, "");
                    MetaData.UpdateValue("Telemetry_Sas_Compliance", conn, null, "");
                    MetaData.UpdateValue("Telemetry_Sas_ExpiryUtc", conn, null,
                        config.SasExpiryUtc.HasValue ? DateTimeText.FormatUtc(config.SasExpiryUtc.Value.UtcDateTime) : null);

                    // Event Hub disabled — clear any previously cached hub info.
                    MetaData.UpdateValue("Telemetry_EH_Endpoint", conn, null, "");
                    // Every Event Hub row is overwritten with an empty string, so values cached by
                    // an earlier registration do not survive.
                    MetaData.UpdateValue("Telemetry_EH_Hub", conn, null, "");
                    MetaData.UpdateValue("Telemetry_EH_SasToken", conn, null, "");
                    MetaData.UpdateValue("Telemetry_EH_ExpiresOn", conn, null, "");
                }

                // The registration time is written whether or not a telemetry config was returned.
                MetaData.UpdateValue("LastRegistrationUtc", conn, null, DateTimeText.FormatUtc(DateTime.UtcNow));

                // Log what was written.
                var orgIdStored = MetaData.GetValue("OrgId", conn).Item2;
                // Item2 holds the stored value. The values are read back on the same connection,
                // so the console shows what was actually persisted after the overwrites above.
                var deviceIdStored = MetaData.GetValue("DeviceId", conn).Item2;
                var ingestMode = MetaData.GetValue("Telemetry_IngestMode", conn).Item2;
                var sasExpiry = MetaData.GetValue("Telemetry_Sas_ExpiryUtc", conn).Item2;
                Console.WriteLine($"[Meta] OrgId={orgIdStored}");
                Console.WriteLine($"[Meta] DeviceId={deviceIdStored}");
                Console.WriteLine($"[Meta] Telemetry_IngestMode={ingestMode}");
                Console.WriteLine($"[Meta] Telemetry_Sas_ExpiryUtc={sasExpiry}");
                Console.WriteLine($"[Meta] EventHubEnabled=false");

                return true;
            }
            catch (Exception ex)
            {
                // Any failure in resolving, flushing or persisting ends up here. Rows written
                // before the failure are not rolled back here.
                logger.LogError(ex, "Registration and persistence failed");
                return false;
            }
        }

        /// <summary>
        /// Returns false instead of throwing for every failure path: an invalid key, a failed store
        /// or an exception. The caller's switch therefore always gets a bool from this handler.
        /// </summary>
        private static async Task<bool> HandleBusinessLicenseAsync(string licenseKey, ILogger logger, CancellationToken ct)
        {
            try
            {
                Console.WriteLine("Validating business license...");
                var licenseInfo = await LicenseManager.ValidateBusinessLicenseAsync(licenseKey);

                if (licenseInfo.IsValid)
                {
                    // The key stored is the one given on the command line, together with the
                    // email, expiry and OrgId returned by validation.
                    var success = LicenseManager.SetLicense(
                        licenseKey,
                        licenseInfo.UserEmail,
                        licenseInfo.ExpiryDate,
                        licenseInfo.OrgId,
                        null,
                        null);

                    if (success)
                    {
                        Console.WriteLine("✓ Business license validated and stored");
                        return true;
                    }

                    Console.WriteLine("✗ Failed to store business license");
                    return false;
                }
                else
                {
                    Console.WriteLine("✗ Business license validation failed: " + licenseInfo.ErrorMessage);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle business license");
                Console.WriteLine("✗ Business license error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Signs the user in interactively, as the console message says, and then stores the
        /// resulting license. Like the business handler, it reports every failure as false.
        /// </summary>
        private static async Task<bool> HandlePersonalLicenseAsync(ILogger logger, CancellationToken ct)
        {
            try
            {
                Console.WriteLine("Processing personal license with Gmail authentication...");
                Console.WriteLine("A browser window will open for authentication. Please complete the sign-in process.");

                var licenseInfo = await LicenseManager.ProcessPersonalLicenseAsync();

                if (licenseInfo.IsValid)
                {
                    // Unlike the business path, the stored key comes from the returned license
                    // info rather than from user input.
                    var success = LicenseManager.SetLicense(
                        licenseInfo.Key,
                        licenseInfo.UserEmail,
                        licenseInfo.ExpiryDate,
                        licenseInfo.OrgId,
                        null,
                        null);

                    if (success)
                    {
                        Console.WriteLine("✓ Personal license authenticated and stored for: " + licenseInfo.UserEmail);
                        return true;
                    }

                    Console.WriteLine("✗ Failed to store personal license");
                    return false;
                }
                else
                {
                    Console.WriteLine("✗ Personal license authentication failed: " + licenseInfo.ErrorMessage);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle personal license");
                Console.WriteLine("✗ Personal license error: " + ex.Message);
                return false;
            }
        }
    }
}
