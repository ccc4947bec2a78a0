/*
 * Keeps the device's license state in the application's metadata database and checks licenses with
 * the backend's licenses/validate endpoint, for two kinds: Business licenses identified by a 4-4-4
 * key, and Personal licenses tied to a Google account through a loopback PKCE sign-in. The three
 * validate methods build a JSON request, send it through NetworkManager and return every outcome,
 * including exceptions, as a LicenseInfo instead of throwing. Of these, only
 * ValidatePersonalLicenseAsync writes its result to storage; SetLicense is the general writer, and
 * GetCurrentLicense reads the stored rows back for IsHeadlessMode and GetTelemetryInfo. Each
 * database access opens its own connection through DatabaseFactory. The shared static logger is
 * optional, and nothing is logged until Initialize is called.
 */
using SharedLib.Database;
using Microsoft.Extensions.Logging;
using SharedLib.Network;
using SharedLib.Models.Api;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using Common.Models;
using Microsoft.Data.Sqlite;
using SharedLib.DataTables.Diag;
using SharedLib.SystemInfo;
using SharedLib.Auth;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using SharedLib.Security;
using SharedLib.Helpers;
using SharedLib.Config;

namespace SharedLib.License;

public static class LicenseManager
{
    /// <summary>
    /// Accepts exactly three groups of four uppercase letters or digits joined by hyphens, anchored
    /// at both ends. For example, AB12-CD34-EF56 matches, while ab12-cd34-ef56 and AB12CD34EF56 do
    /// not, which is why both callers upper-case their input before testing it.
    /// </summary>
    private static readonly Regex NeutralBusinessPattern = new(
        "^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Shared by every method and null until Initialize runs. All logging goes through the
    /// null-conditional operator, so each method works, silently, without a logger.
    /// </summary>
    private static ILogger? _logger;

    /// <summary>
    /// Fallback API base used by the three validate paths when AppConfig.ApiBase is null. Before
    /// appending the path, each endpoint builder trims a trailing slash from whichever base is
    /// chosen.
    /// </summary>
    private const string CanonicalApiShortlinkBase = "https://api.bratetia.app";

    /// <summary>
    /// Writes Device_State to metadata, which GetCurrentLicense later reads back into
    /// LicenseInfo.DeviceState. A database failure is logged and swallowed, so a caller gets no
    /// signal that the write did not happen.
    /// </summary>
    public static void SetDeviceState(string state)
    {
        try
        {
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                MetaData.UpdateValue("Device_State", connection, null, state);
                _logger?.LogDebug("Device state updated to {State}", state);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update device state in metadata");
        }
    }

    /// <summary>
    /// Stores the logger used by all later calls. Calling it again replaces the logger for every
    /// method at once, because the field is static.
    /// </summary>
    public static void Initialize(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Stored in metadata as text. GetCurrentLicense parses it case-insensitively, so both the
    /// PERSONAL written by SetLicense and the Personal written by ValidatePersonalLicenseAsync give
    /// Personal.
    /// </summary>
    public enum LicenseType
    {
        Personal,
        Business
    }

    /// <summary>
    /// Result object shared by the read path and the validate paths, and each path fills different
    /// fields. Only the validate methods set AuthToken, OrgRegion and OrgProvisioningStatus, and
    /// ErrorMessage is set only on failure results.
    /// </summary>
    public class LicenseInfo
    {
        public LicenseType Type { get; set; }
        public string? Key { get; set; }
        public string? UserEmail { get; set; }
        public string? OrgId { get; set; }
        public string? OrgRegion { get; set; }
        public string? OrgProvisioningStatus { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsValid { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Token from a successful backend validation. SetLicense stores it encrypted as
        /// Device_AuthToken when it is passed in as authToken; GetCurrentLicense does not read it
        /// back.
        /// </summary>
        public string? AuthToken { get; set; }
        /// <summary>
        /// Defaults to UNKNOWN, so a result built on an error path, or with no stored Device_State
        /// row, still has a non-null value.
        /// </summary>
        public string DeviceState { get; set; } = "UNKNOWN";
    }

    /// <summary>
    /// Rebuilds a LicenseInfo from metadata on every call, with no caching, so each caller sees the
    /// latest stored state. Any exception, such as a database failure, gives an invalid Personal
    /// license carrying the exception message instead of propagating.
    /// </summary>
    public static LicenseInfo GetCurrentLicense()
    {
        try
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();

            // Key and email are read through SecureMetadata because SetLicense and
            // ValidatePersonalLicenseAsync write them through SecureMetadata. The type, expiry,
            // org and device state are plain metadata.
            string licenseType = MetaData.GetValue("License", connection).Item2;
            string licenseKey = SecureMetadata.GetValueSecure("LicenseKey", connection).Item2;
            string userEmail = SecureMetadata.GetValueSecure("UserEmail", connection).Item2;
            string expiryDateStr = MetaData.GetValue("LicenseExpiry", connection).Item2;
            string orgId = MetaData.GetValue("License_OrgId", connection).Item2;
            string deviceState = MetaData.GetValue("Device_State", connection).Item2;

            // A missing License row falls back to Personal. An unrecognized value reaches the same
            // result through the TryParse failure branch below.
            if (licenseType == null) licenseType = "PERSONAL";

            // Case-insensitive, so BUSINESS, Business and business all give Business.
            // Enum.TryParse also accepts numeric text, so a stored 1 would give Business too.
            if (!Enum.TryParse<LicenseType>(licenseType, true, out var typeEnum))
                typeEnum = LicenseType.Personal;

            // Validity starts as presence only: a non-blank key or a non-blank email makes the
            // license valid, and nothing is rechecked with the backend. A Personal license stored
            // by ValidatePersonalLicenseAsync has no key, so its stored email alone makes it valid
            // here.
            var licenseInfo = new LicenseInfo
            {
                Type = typeEnum,
                Key = licenseKey,
                UserEmail = userEmail,
                OrgId = orgId,
                IsValid = !string.IsNullOrWhiteSpace(licenseKey) || !string.IsNullOrWhiteSpace(userEmail),
                DeviceState = deviceState ?? "UNKNOWN"
            };

            // Expiry can only narrow validity. If LicenseExpiry parses, a past date turns IsValid
            // false; if the row is missing or unparsable, validity rests on presence alone.
            // Example: key present and expiry one day ago gives true AND false, which is false.
            if (DateTimeText.TryParseUtc(expiryDateStr, out var expiryDate))
            {
                licenseInfo.ExpiryDate = expiryDate;
                licenseInfo.IsValid &= expiryDate > DateTime.UtcNow;
            }

            // Key and email are masked before logging; MaskLicenseKey and MaskEmail show the exact
            // output shapes.
            _logger?.LogDebug("Retrieved license: Type={Type}, Key={Key}, Email={Email}, Valid={Valid}, State={State}",
                licenseInfo.Type, MaskLicenseKey(licenseInfo.Key), MaskEmail(licenseInfo.UserEmail), licenseInfo.IsValid, licenseInfo.DeviceState);

            return licenseInfo;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get current license information");

            return new LicenseInfo
            {
                Type = LicenseType.Personal,
                IsValid = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Attempts to silently refresh Personal license OAuth token before re-registration.
    /// Useful for self-healing when token has expired but refresh token is still valid.
    /// </summary>
    public static async Task<string?> TryRefreshPersonalLicenseTokenAsync()
    {
        // Short correlation id. The N format gives 32 hex digits with no hyphens, and the range
        // keeps the first 8, used only to tie this call's log lines together.
        string requestId = Guid.NewGuid().ToString("N")[..8];
        try
        {
            _logger?.LogInformation("Attempting to refresh Personal license OAuth token for re-registration. RequestId={RequestId}", requestId);

            // Attempt to refresh using stored refresh token from DPAPI-encrypted metadata
            string? refreshedToken = await RefreshGoogleAccessTokenAsync();
            
            // RefreshGoogleAccessTokenAsync catches its own errors and returns null, so the catch
            // below covers little beyond logging. In every failure case the caller receives null,
            // never an exception.
            if (!string.IsNullOrWhiteSpace(refreshedToken))
            {
                _logger?.LogInformation("Successfully refreshed Personal license OAuth token. RequestId={RequestId}", requestId);
                return refreshedToken;
            }
            else
            {
                _logger?.LogWarning("Failed to refresh Personal license OAuth token - refresh token may be expired or invalid. RequestId={RequestId}", requestId);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error refreshing Personal license OAuth token. RequestId={RequestId}", requestId);
            return null;
        }
    }

    /// <summary>
    /// Updates or sets the license information in the metadata table.
    /// </summary>
    /// <param name="authToken">Optional authentication token from backend validation response</param>
    public static bool SetLicense(string? key = null, string? userEmail = null, DateTime? expiryDate = null, string? orgId = null, string? authToken = null, string? ownerSidOverride = null)
    {
        try
        {
            // Each argument is optional. Key, email and expiry are written only when supplied, so
            // omitted ones keep their earlier stored values, while License and License_OrgId are
            // rewritten on every call. Any exception before the final log makes the method log and
            // return false.
            _logger?.LogDebug("SetLicense called: Key={Key}, Email={Email}, Expiry={Expiry}, OrgId={OrgId}",
                MaskLicenseKey(key), MaskEmail(userEmail), expiryDate, orgId);

            using var connection = DatabaseFactory.CreateApplicationConnection();

            _logger?.LogDebug("Database connection created successfully");

            // INFER LICENSE TYPE FROM AVAILABLE DATA
            // - Personal licenses: have UserEmail (from OAuth) or OrgId with email format
            // - Business licenses: no UserEmail and no email-formatted OrgId
            string inferredType;
            if (!string.IsNullOrEmpty(orgId) && orgId.Contains("@") && orgId.Contains(".") || !string.IsNullOrEmpty(userEmail))
            {
                inferredType = "PERSONAL";  // Has email → Personal
            }
            else
            {
                inferredType = "BUSINESS";  // No email (machine-bound) → Business
            }

            _logger?.LogDebug("Inferred license type: {Type}", inferredType);

            // Written unconditionally, so a later call with different inputs can switch the stored
            // type between Personal and Business.
            MetaData.UpdateValue("License", connection, null, inferredType);
            _logger?.LogDebug("Updated License metadata");

            if (!string.IsNullOrEmpty(key))
            {
                SecureMetadata.UpdateValueSecure("LicenseKey", connection, key);
                _logger?.LogDebug("Updated LicenseKey metadata (encrypted)");
            }

            if (!string.IsNullOrEmpty(userEmail))
            {
                SecureMetadata.UpdateValueSecure("UserEmail", connection, userEmail);
                _logger?.LogDebug("Updated UserEmail metadata (encrypted)");
            }

            if (expiryDate.HasValue)
            {
                MetaData.UpdateValue("LicenseExpiry", connection, null, DateTimeText.FormatUtc(expiryDate.Value));
                _logger?.LogDebug("Updated LicenseExpiry metadata");
            }
            
            // Determine target enrollment identity (what gets stored in License_OrgId)
            string? enrollmentIdentity = orgId;
            if (string.Equals(inferredType, "PERSONAL", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(enrollmentIdentity)
                && !string.IsNullOrWhiteSpace(userEmail))
            {
                enrollmentIdentity = userEmail;
            }

            // Null is written as an empty string, which clears any earlier org id rather than
            // keeping it.
            MetaData.UpdateValue("License_OrgId", connection, null, enrollmentIdentity ?? string.Empty);
            _logger?.LogDebug("Updated License_OrgId metadata");

            // Only a non-empty token is written, so calling without authToken leaves an earlier
            // stored token in place.
            if (!string.IsNullOrEmpty(authToken))
            {
                // SECURITY: Encrypt enrollment token using DPAPI
                SecureMetadata.UpdateValueSecure("Device_AuthToken", connection, authToken);
                _logger?.LogDebug("Updated Device_AuthToken metadata (encrypted)");
            }

            // BUSINESS LICENSE: First-write-wins Windows-user binding.
            // The user who performed enrollment becomes the device owner;
            // an existing binding is never overwritten.
            BindDeviceOwnerIfBusiness(connection, inferredType, ownerSidOverride);

            _logger?.LogInformation("License updated: Type={Type}, Key={Key}, Email={Email}, Expiry={Expiry}, OrgId={OrgId}",
                inferredType, MaskLicenseKey(key), MaskEmail(userEmail), expiryDate, orgId);

            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set license information: Key={Key}, Email={Email}, OrgId={OrgId}",
                MaskLicenseKey(key), MaskEmail(userEmail), orgId);
            return false;
        }
    }

    /// <summary>
    /// Resolve and persist Windows-user owner binding for Business licenses.
    /// An existing "DeviceOwnerSid" value is preserved (first-write-wins);
    /// otherwise the override SID, or the currently resolved candidate SID, is bound.
    /// Personal licenses leave DeviceOwnerSid untouched.
    /// </summary>
    private static void BindDeviceOwnerIfBusiness(SqliteConnection connection, string inferredType, string? ownerSidOverride)
    {
        // Runs on the SetLicense connection after the license rows are written. Every failure,
        // including one while resolving the candidate SID, is logged as a warning and swallowed,
        // so SetLicense still returns true.
        try
        {
            // EXPLICIT BUSINESS BIND GUARD: Use typed binder (no booleans)
            if (!DeviceOwnerBinder.ShouldBindMachineOwner(inferredType) || !OperatingSystem.IsWindows())
            {
                return;
            }

            // 1. Check if we already have an owner locked in the local DB
            string currentStoredOwner = MetaData.GetValue("DeviceOwnerSid", connection).Item2;

            // 2. Resolve candidate for the current enrollment context
            string candidateOwner = string.IsNullOrWhiteSpace(ownerSidOverride)
                ? SharedLib.Security.DeviceOwnerBinder.ResolveCurrentCandidate(_logger)
                : SharedLib.Security.DeviceOwnerBinder.SelectCandidate(ownerSidOverride, null);

            // EXPLICIT BUSINESS BIND GUARD: ResolveBinding implements First-Write-Wins
            var result = SharedLib.Security.DeviceOwnerBinder.ResolveBinding(currentStoredOwner, candidateOwner);

            // Only the Changed case writes DeviceOwnerSid. The already-bound and no-candidate
            // cases leave the stored value exactly as it was.
            if (result.Changed)
            {
                // BINDING CHANGED: Update owner (only when no prior bind exists)
                MetaData.UpdateValue("DeviceOwnerSid", connection, null, result.OwnerSid);
                _logger?.LogInformation("Device owner bound (first-write-wins) for Business license.");
            }
            else if (result.AlreadyBound)
            {
                // FIRST-WRITE-WINS: Preserve identity (no change)
                _logger?.LogDebug("Device owner already bound; preserving existing owner SID.");
            }
            else
            {
                // No candidate found yet
                _logger?.LogDebug("Device owner not bound yet (no candidate SID resolved); deferring.");
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: binding is retried on the next enrollment.
            _logger?.LogWarning(ex, "Deferred device-owner binding failed; will retry on next enrollment.");
        }
    }

    /// <summary>
    /// Checks a Business key with the backend and returns the outcome as LicenseInfo, writing
    /// nothing to storage. Failures before a usable answer (bad key format, HTTP error, empty or
    /// unparsable body, Success false, missing data) are thrown inside and turned by the catch into
    /// an invalid result with a mapped message. A parsed answer with IsValid false returns
    /// directly.
    /// </summary>
    public static async Task<LicenseInfo> ValidateBusinessLicenseAsync(string licenseKey)
    {
        // Full GUID text, sent as X-Request-ID and repeated in every log line, so a client log
        // entry can be matched to the backend request.
        string requestId = Guid.NewGuid().ToString();
        try
        {
            _logger?.LogInformation("Validating business license key (raw input): {Key}, RequestId={RequestId}", MaskLicenseKey(licenseKey), requestId);

            // Normalize/canonicalize input license key to ensure backend compatibility
            var normalizedBusinessKey = NormalizeBusinessLicenseKey(licenseKey, out var formatDetected);
            _logger?.LogDebug("Business license key normalized. InputFormat={Format}, CanonicalNeutral={Canonical}, RequestId={RequestId}",
                formatDetected, MaskLicenseKey(normalizedBusinessKey), requestId);
            // From here on, the canonical form is used in the request, the masked logs and every
            // returned LicenseInfo. If normalization throws, the catch still sees the raw input,
            // so the error result carries the key as typed.
            licenseKey = normalizedBusinessKey; // continue pipeline with canonical key

            // Same endpoint as both Personal paths. TrimEnd keeps a configured base that ends in a
            // slash from producing a double slash.
            string endpoint = $"{(AppConfig.ApiBase ?? CanonicalApiShortlinkBase).TrimEnd('/')}/api/v1/licenses/validate";
            _logger?.LogDebug("License validation endpoint resolved to {Endpoint} (shortlink canonical), RequestId={RequestId}", endpoint, requestId);

            // Comes from the priority chain in GetDeviceIdFromMetadata, so the id sent can change
            // once a cloud-confirmed id has been stored.
            var deviceId = GetDeviceIdFromMetadata();
            var deviceName = Environment.MachineName;
            var userName = Environment.UserName;
            var userEmail = GetUserEmailFromMetadata();

            // orgId is sent as null for Business keys. The org is taken from the response, or
            // derived from the key when the response has none.
            var payload = new
            {
                deviceId = deviceId,
                deviceName = deviceName,
                licenseType = "Business",
                licenseKey = licenseKey,
                orgId = (string?)null
            };

            // The camel-case policy leaves these names unchanged, because the anonymous type
            // already uses camelCase names.
            string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // The key inside the JSON is swapped for its masked form only in the log text; the
            // request body still carries the full key.
            _logger?.LogDebug("License validation request payload: {Payload}, RequestId={RequestId}",
                json.Replace(licenseKey, MaskLicenseKey(licenseKey)), requestId);

            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            req.Headers.Add("X-Request-ID", requestId);
            // The version comes from the AppBuildVersion metadata row through GetAppVersion and
            // becomes Unknown when the row cannot be read.
            req.Headers.Add("User-Agent", $"BrateTia-Engine/{GetAppVersion()}");

            _logger?.LogDebug("Sending HTTP request to {Endpoint}, RequestId={RequestId}, ContentLength={ContentLength}",
                endpoint, requestId, json.Length);

            // NetworkManager reports failures in the returned handle, so Success is checked first
            // and then the body.
            var handle = await NetworkManager.SendAsync(req);
            // A transport or status failure becomes an exception whose message starts with Backend
            // validation HTTP failure, which LicenseErrorMapper turns into a connectivity hint.
            if (!handle.Success)
            {
                _logger?.LogError("Backend validation HTTP failure: Status={StatusCode} Error={Error} ResponseBody={ResponseBody}, RequestId={RequestId}",
                    handle.StatusCode, handle.Error, handle.ResponseBody ?? "[Empty]", requestId);
                throw new InvalidOperationException($"Backend validation HTTP failure: {handle.StatusCode} {handle.Error}");
            }
            // Once lower-cased, this message contains empty validation response, so the mapper
            // shows the retry hint for it.
            if (string.IsNullOrEmpty(handle.ResponseBody))
            {
                _logger?.LogError("Empty validation response body, RequestId={RequestId}", requestId);
                throw new InvalidOperationException("Empty validation response body");
            }

            _logger?.LogDebug("Received response ({Length} chars), RequestId={RequestId}",
                handle.ResponseBody.Length, requestId);

            // With a camel-case naming policy, deserialization matches camelCase JSON names
            // exactly. Both Personal paths use case-insensitive matching instead.
            var parsed = JsonSerializer.Deserialize<ApiResponse<LicenseValidationResponse>>(
                handle.ResponseBody,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

            if (parsed == null)
            {
                _logger?.LogError("Failed to deserialize response, RequestId={RequestId}", requestId);
                throw new InvalidOperationException("Failed to deserialize validation response");
            }

            // A backend refusal at the envelope level is thrown, so its text passes through
            // LicenseErrorMapper like the HTTP errors.
            if (!parsed.Success)
            {
                string serverMsg = parsed.Message ?? "Unknown backend error";
                _logger?.LogError("License validation failed: {Message}, RequestId={RequestId}", serverMsg, requestId);
                throw new InvalidOperationException("License validation failed: " + serverMsg);
            }

            if (parsed.Data == null)
            {
                _logger?.LogError("Backend response missing data element, RequestId={RequestId}", requestId);
                throw new InvalidOperationException("Backend response missing data");
            }

            var dataElement = parsed.Data;

            // A well-formed answer that rejects the key is not an exception. It returns directly,
            // so its text reaches the caller unmapped, falling back from Message to Status and
            // then to a fixed text.
            if (!dataElement.IsValid)
            {
                _logger?.LogWarning("License validation returned invalid: Status={Status}, Message={Message}, RequestId={RequestId}",
                    dataElement.Status, dataElement.Message, requestId);
                return new LicenseInfo
                {
                    Type = LicenseType.Business,
                    Key = licenseKey,
                    IsValid = false,
                    ErrorMessage = dataElement.Message ?? dataElement.Status ?? "License validation failed"
                };
            }

            // ExpiryDate stays null, so passing this result's expiry to SetLicense writes no new
            // LicenseExpiry. OrgId prefers the backend's value and otherwise uses the ORGP form
            // derived from the canonical key.
            var info = new LicenseInfo
            {
                Type = LicenseType.Business,
                Key = licenseKey,
                IsValid = true,
                ExpiryDate = null,
                OrgId = dataElement.OrgId ?? ExtractOrgIdFromLicense(licenseKey),
                OrgRegion = dataElement.OrgRegion,
                OrgProvisioningStatus = dataElement.OrgProvisioningStatus,
                AuthToken = dataElement.AuthToken  // SEC-5: Extract JWT from backend validation response
            };

            _logger?.LogInformation("[VALIDATION-DEBUG] License validation returned AuthToken present={HasToken} (len={Len})",
                !string.IsNullOrWhiteSpace(info.AuthToken), info.AuthToken?.Length ?? 0);

            _logger?.LogInformation("Business license backend validated: Key={Key}, Org={Org}, Expires={Expiry}, RequestId={RequestId}",
                MaskLicenseKey(info.Key), info.OrgId, info.ExpiryDate, requestId);
            _logger?.LogDebug("LicenseSummary | Type=BUSINESS | Key={KeyMasked} | Org={Org} | Expiry={Expiry} | Valid=True | RequestId={RequestId}",
                MaskLicenseKey(info.Key), info.OrgId, info.ExpiryDate, requestId);

            return info;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Business license validation failed, RequestId={RequestId}", requestId);
            // Turns the exception text into user guidance. An invalid-format ArgumentException
            // matches no pattern and, being short, comes back word for word.
            string friendly = LicenseErrorMapper.Map(ex.Message);
            return new LicenseInfo
            {
                Type = LicenseType.Business,
                Key = licenseKey,
                IsValid = false,
                ErrorMessage = friendly
            };
        }
    }

    /// <summary>
    /// Normalize and validate a Business license key to the canonical neutral 4-4-4 format.
    /// Accepts either:
    ///  - XXXX-XXXX-XXXX (Neutral)
    /// Returns the neutral key or throws ArgumentException if the format is invalid.
    /// </summary>
    private static string NormalizeBusinessLicenseKey(string? input, out string formatDetected)
    {
        // Null, empty or whitespace input is rejected before any other check, so the caller's
        // catch gets an ArgumentException rather than a null reference.
        if (string.IsNullOrWhiteSpace(input))
            throw new ArgumentException("License key cannot be empty");

        // Trimming and upper-casing happen before quote removal, so spaces inside quotes survive.
        // Example: ab12-cd34-ef56 wrapped in single quotes becomes AB12-CD34-EF56, but a value
        // with spaces just inside the quotes keeps them and fails the pattern.
        string trimmed = input.Trim().ToUpperInvariant();
        // Only a matching pair is stripped, one character from each end. A lone leading quote
        // stays and makes the pattern test fail.
        if ((trimmed.StartsWith("\"") && trimmed.EndsWith("\"")) || (trimmed.StartsWith("'") && trimmed.EndsWith("'")))
        {
            trimmed = trimmed.Substring(1, trimmed.Length - 2);
        }

        // formatDetected is assigned only on this success path. Every other path throws, so the
        // out value is never read unset.
        if (NeutralBusinessPattern.IsMatch(trimmed))
        {
            formatDetected = "NEUTRAL";
            return trimmed;
        }

        throw new ArgumentException("Invalid license key format. Expected XXXX-XXXX-XXXX");
    }

    /// <summary>
    /// Test-friendly formatting helper: normalizes any supported Business license input
    /// and returns the canonical neutral 4-4-4 representation. If invalid, returns the input unchanged.
    /// </summary>
    public static string FormatBusinessLicenseForDisplay(string? licenseKey)
    {
        // Unlike NormalizeBusinessLicenseKey, this never throws and does not strip quotes. Blank
        // input, including null, is returned as is, and anything not matching the pattern is
        // returned untouched and untrimmed.
        if (string.IsNullOrWhiteSpace(licenseKey)) return licenseKey!;

        string trimmed = licenseKey.Trim().ToUpperInvariant();
        if (!NeutralBusinessPattern.IsMatch(trimmed))
            return licenseKey!;

        // Example: a padded, lower-case ab12-cd34-ef56 returns AB12-CD34-EF56, while AB12CD34EF56
        // without hyphens is returned unchanged.
        return trimmed; // Already canonical neutral
    }

    /// <summary>
    /// Runs a full sign-in on every call: loopback listener, browser launch, wait for the redirect,
    /// code exchange at the provider's token endpoint, then backend validation with the ID token.
    /// Like the Business path, it returns LicenseInfo in every case and stores nothing but the
    /// refresh token. On success, Key holds an OAuth token, not a license key.
    /// </summary>
    public static async Task<LicenseInfo> ProcessPersonalLicenseAsync(string? magiCode = null, string? orgRegion = null)
    {
        var requestId = Guid.NewGuid().ToString();
        try
        {
            // The provider lookup below throws when there is no google entry, ending the flow
            // through the catch before any listener is opened.
            _logger?.LogInformation("Processing personal license via manual PKCE flow. RequestId={RequestId}", requestId);

            // Dynamically find the personal OAuth provider
            if (!OAuthConfig.Providers.TryGetValue("google", out var provider))
            {
                throw new InvalidOperationException("Google OAuth configuration not found");
            }
            string authUrl = provider.AuthUrl;
            string tokenUrl = provider.TokenUrl;
            string clientId = provider.ClientId;
            // Scopes are joined with single spaces, as OAuth scope lists require, and escaped when
            // placed in the URL. A null scope list gives an empty scope value.
            string scope = string.Join(' ', provider.Scopes ?? Array.Empty<string>());

            // CreateRandomString takes a byte count. 64 random bytes encode to 88 Base64
            // characters, and 86 remain after the two padding characters are removed, inside the
            // 43 to 128 characters PKCE allows for a verifier.
            string codeVerifier = CreateRandomString(64);
            // S256 challenge: the SHA-256 of the verifier's ASCII bytes, Base64url-encoded without
            // padding. The verifier stays local until the token exchange, where the provider
            // recomputes this hash to tie the code to this process.
            string codeChallenge = Base64UrlNoPad(Sha256(codeVerifier));

            var listener = new HttpListener();
            // The port comes from GetFreeTcpPort. HttpListener prefixes must end in a slash, and
            // this exact string is sent again as redirect_uri, which the token endpoint compares
            // with the one in the authorization request.
            string redirectUri = $"http://127.0.0.1:{GetFreeTcpPort()}/callback/";
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            _logger?.LogDebug("Loopback listener started at {Prefix}", redirectUri);

            // The challenge needs no escaping because Base64url output uses only URL-safe
            // characters. access_type=offline with prompt=consent asks the provider to issue a
            // refresh token.
            string url = $"{authUrl}?response_type=code&client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&scope={Uri.EscapeDataString(scope)}&code_challenge={codeChallenge}&code_challenge_method=S256&access_type=offline&prompt=consent";
            OpenBrowser(url);
            _logger?.LogInformation("Launched browser for user authentication");

            string? code = null;
            // The delay task never finishes on its own. Cancelling the source after 120 seconds
            // completes it as cancelled, so WhenAny returns it and the flow times out. Only one
            // incoming request is accepted.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var contextTask = listener.GetContextAsync();
            var winner = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, cts.Token));
            if (winner != contextTask) throw new TimeoutException("OAuth authorization timed out");

            // contextTask has already completed, so this await only unwraps the context or
            // rethrows the listener's exception.
            var context = await contextTask;
            try
            {
                // The provider reports either code or error in the query string. error is checked
                // first, so an error value wins even if a code is also present.
                var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url?.Query ?? string.Empty);
                code = query["code"];
                string? error = query["error"];

                if (!string.IsNullOrEmpty(error))
                    throw new InvalidOperationException($"Authorization error: {error}");
                if (string.IsNullOrEmpty(code))
                    throw new InvalidOperationException("Authorization code missing in callback");
            }
            finally
            {
                // The reply and the listener shutdown run in finally, so the browser gets an
                // answer and the port is released before the flow continues. Write errors are
                // swallowed so they cannot replace an exception from the query checks.
                try
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    // Static page showing a card that confirms sign-in. A small script waits 600
                    // ms, then counts five pips down one second at a time, and at zero marks all
                    // pips done, shows a closing message and shakes the card. It never closes the
                    // tab itself.
                    byte[] buffer = Encoding.UTF8.GetBytes(
                        // ── "Self-Destruct Protocol" — 5 → BOOM → take action ──────────────────
                        "<!DOCTYPE html>\n" +
                        "<html lang=\"en\">\n" +
                        "<head>\n" +
                        "  <meta charset=\"UTF-8\">\n" +
                        "  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n" +
                        "  <title>BrateTia &mdash; Authentication Successful</title>\n" +
                        "  <style>\n" +
                        "    * { margin: 0; padding: 0; box-sizing: border-box; }\n" +
                        "    body {\n" +
                        "      font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;\n" +
                        "      background: linear-gradient(135deg, #0d2b6b 0%, #1967D2 55%, #1253a4 100%);\n" +
                        "      min-height: 100vh;\n" +
                        "      display: flex;\n" +
                        "      align-items: center;\n" +
                        "      justify-content: center;\n" +
                        "    }\n" +
                        "    .card {\n" +
                        "      background: #fff;\n" +
                        "      border-radius: 18px;\n" +
                        "      padding: 48px 44px 36px;\n" +
                        "      max-width: 460px;\n" +
                        "      width: 92%;\n" +
                        "      text-align: center;\n" +
                        "      box-shadow: 0 24px 72px rgba(0, 0, 0, 0.28);\n" +
                        "      animation: rise 0.45s cubic-bezier(0.22, 1, 0.36, 1);\n" +
                        "    }\n" +
                        "    @keyframes rise {\n" +
                        "      from { opacity: 0; transform: translateY(24px); }\n" +
                        "      to   { opacity: 1; transform: translateY(0);    }\n" +
                        "    }\n" +
                        "    .brand {\n" +
                        "      display: flex;\n" +
                        "      align-items: center;\n" +
                        "      justify-content: center;\n" +
                        "      gap: 10px;\n" +
                        "      margin-bottom: 28px;\n" +
                        "    }\n" +
                        "    .brand-name {\n" +
                        "      font-size: 22px;\n" +
                        "      font-weight: 700;\n" +
                        "      color: #1967D2;\n" +
                        "      letter-spacing: -0.3px;\n" +
                        "    }\n" +
                        "    .check-ring {\n" +
                        "      width: 88px;\n" +
                        "      height: 88px;\n" +
                        "      margin: 0 auto 22px;\n" +
                        "      border-radius: 50%;\n" +
                        "      background: linear-gradient(135deg, #22c55e 0%, #16a34a 100%);\n" +
                        "      display: flex;\n" +
                        "      align-items: center;\n" +
                        "      justify-content: center;\n" +
                        "      box-shadow: 0 8px 24px rgba(34, 197, 94, 0.35);\n" +
                        "      animation: pop 0.5s 0.2s cubic-bezier(0.175, 0.885, 0.32, 1.275) both;\n" +
                        "    }\n" +
                        "    @keyframes pop {\n" +
                        "      from { transform: scale(0); opacity: 0; }\n" +
                        "      to   { transform: scale(1); opacity: 1; }\n" +
                        "    }\n" +
                        "    h1 {\n" +
                        "      font-size: 24px;\n" +
                        "      font-weight: 700;\n" +
                        "      color: #111827;\n" +
                        "      margin-bottom: 8px;\n" +
                        "    }\n" +
                        "    .subtitle {\n" +
                        "      font-size: 15px;\n" +
                        "      color: #6b7280;\n" +
                        "      line-height: 1.65;\n" +
                        "      margin-bottom: 26px;\n" +
                        "    }\n" +
                        "\n" +
                        "    /* ── Self-destruct countdown ── */\n" +
                        "    .destruct-wrap {\n" +
                        "      margin-bottom: 22px;\n" +
                        "    }\n" +
                        "    .destruct-label {\n" +
                        "      font-size: 12px;\n" +
                        "      font-weight: 600;\n" +
                        "      letter-spacing: 0.12em;\n" +
                        "      text-transform: uppercase;\n" +
                        "      color: #9ca3af;\n" +
                        "      margin-bottom: 10px;\n" +
                        "    }\n" +
                        "    .destruct-bar {\n" +
                        "      display: flex;\n" +
                        "      gap: 8px;\n" +
                        "      justify-content: center;\n" +
                        "      margin-bottom: 14px;\n" +
                        "    }\n" +
                        "    .destruct-bar .pip {\n" +
                        "      width: 36px;\n" +
                        "      height: 36px;\n" +
                        "      border-radius: 8px;\n" +
                        "      background: #e5e7eb;\n" +
                        "      display: flex;\n" +
                        "      align-items: center;\n" +
                        "      justify-content: center;\n" +
                        "      font-size: 15px;\n" +
                        "      font-weight: 700;\n" +
                        "      color: #6b7280;\n" +
                        "      transition: background 0.25s, color 0.25s, transform 0.15s;\n" +
                        "    }\n" +
                        "    .destruct-bar .pip.active {\n" +
                        "      background: #1967D2;\n" +
                        "      color: #fff;\n" +
                        "      transform: scale(1.18);\n" +
                        "      box-shadow: 0 4px 12px rgba(25, 103, 210, 0.4);\n" +
                        "    }\n" +
                        "    .destruct-bar .pip.done {\n" +
                        "      background: #f3f4f6;\n" +
                        "      color: #d1d5db;\n" +
                        "    }\n" +
                        "    .destruct-msg {\n" +
                        "      font-size: 13px;\n" +
                        "      color: #6b7280;\n" +
                        "      min-height: 20px;\n" +
                        "    }\n" +
                        "    .destruct-msg span { font-weight: 700; color: #111827; }\n" +
                        "\n" +
                        "    /* ── Close Now button ── */\n" +
                        "    @keyframes boom-shake {\n" +
                        "      0%,100% { transform: translateX(0); }\n" +
                        "      15%     { transform: translateX(-6px) rotate(-1deg); }\n" +
                        "      30%     { transform: translateX(6px) rotate(1deg); }\n" +
                        "      45%     { transform: translateX(-4px); }\n" +
                        "      60%     { transform: translateX(4px); }\n" +
                        "      75%     { transform: translateX(-2px); }\n" +
                        "    }\n" +
                        "    .boom { animation: boom-shake 0.55s ease; }\n" +
                        "\n" +
                        "    .divider {\n" +
                        "      height: 1px;\n" +
                        "      background: #f0f0f0;\n" +
                        "      margin: 22px 0 16px;\n" +
                        "    }\n" +
                        "    .footer {\n" +
                        "      font-size: 12px;\n" +
                        "      color: #9ca3af;\n" +
                        "    }\n" +
                        "    .footer a { color: #6b7280; text-decoration: none; }\n" +
                        "  </style>\n" +
                        "</head>\n" +
                        "<body>\n" +
                        "  <div class=\"card\">\n" +
                        "    <div class=\"brand\">\n" +
                        "      <svg width=\"30\" height=\"30\" viewBox=\"0 0 24 24\" fill=\"#1967D2\" xmlns=\"http://www.w3.org/2000/svg\">\n" +
                        "        <path d=\"M12 2L3 6V12C3 16.97 7.02 21.67 12 23C16.98 21.67 21 16.97 21 12V6L12 2Z\"/>\n" +
                        "      </svg>\n" +
                        "      <span class=\"brand-name\">BrateTia</span>\n" +
                        "    </div>\n" +
                        "    <div class=\"check-ring\">\n" +
                        "      <svg width=\"44\" height=\"44\" viewBox=\"0 0 24 24\" fill=\"none\"\n" +
                        "        stroke=\"white\" stroke-width=\"2.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\">\n" +
                        "        <polyline points=\"20 6 9 17 4 12\"/>\n" +
                        "      </svg>\n" +
                        "    </div>\n" +
                        "    <h1>Authentication Successful!</h1>\n" +
                        "    <p class=\"subtitle\">\n" +
                        "      Your Google account has been verified.<br>\n" +
                        "      BrateTia is now activating your personal license.\n" +
                        "    </p>\n" +
                        "\n" +
                        "    <!-- Self-destruct countdown -->\n" +
                        "    <div class=\"destruct-wrap\">\n" +
                        "      <div class=\"destruct-label\">&#x1F4A3; This window will self-destruct in</div>\n" +
                        "      <div class=\"destruct-bar\" id=\"bar\">\n" +
                        "        <div class=\"pip active\" id=\"pip5\">5</div>\n" +
                        "        <div class=\"pip\" id=\"pip4\">4</div>\n" +
                        "        <div class=\"pip\" id=\"pip3\">3</div>\n" +
                        "        <div class=\"pip\" id=\"pip2\">2</div>\n" +
                        "        <div class=\"pip\" id=\"pip1\">1</div>\n" +
                        "      </div>\n" +
                        "      <div class=\"destruct-msg\" id=\"msg\">\n" +
                        "        Detonating in <span id=\"num\">5</span>&hellip;\n" +
                        "      </div>\n" +
                        "    </div>\n" +
                        "\n" +
                        "    <div class=\"divider\"></div>\n" +
                        "    <p class=\"footer\">\n" +
                        "      &copy; 2025 BrateTia &mdash; Cyber Security for Everyone &nbsp;&bull;&nbsp;\n" +
                        "      <a href=\"https://console.bratetia.app\">console.bratetia.app</a>\n" +
                        "    </p>\n" +
                        "  </div>\n" +
                        "\n" +
                        "  <script>\n" +
                        "    var TOTAL = 5;\n" +
                        "    var remaining = TOTAL;\n" +
                        "\n" +
                        "    function boom() {\n" +
                        "      // All pips done\n" +
                        "      for (var i = 1; i <= TOTAL; i++) {\n" +
                        "        document.getElementById('pip' + i).className = 'pip done';\n" +
                        "      }\n" +
                        "      document.getElementById('msg').innerHTML =\n" +
                        "        '&#x1F4A5; <span>BOOM!</span> &hellip;well. Close the tab yourself. &#x1F609;';\n" +
                        "      document.querySelector('.card').classList.add('boom');\n" +
                        "    }\n" +
                        "\n" +
                        "    function tick() {\n" +
                        "      for (var i = 1; i <= TOTAL; i++) {\n" +
                        "        var pip = document.getElementById('pip' + i);\n" +
                        "        pip.className = 'pip' + (i === remaining ? ' active' : (i > remaining ? '' : ' done'));\n" +
                        "      }\n" +
                        "      document.getElementById('num').textContent = remaining;\n" +
                        "\n" +
                        "      if (remaining <= 0) {\n" +
                        "        setTimeout(boom, 300);\n" +
                        "        return;\n" +
                        "      }\n" +
                        "      remaining--;\n" +
                        "      setTimeout(tick, 1000);\n" +
                        "    }\n" +
                        "\n" +
                        "    // Start after card animation settles\n" +
                        "    setTimeout(function() { remaining = TOTAL; tick(); }, 600);\n" +
                        "  </script>\n" +
                        "</body>\n" +
                        "</html>"
                    );

                    // Setting ContentLength64 before writing sends a fixed-length response, and
                    // disposing the output stream completes it.
                    context.Response.ContentLength64 = buffer.Length;
                    using var output = context.Response.OutputStream;
                    output.Write(buffer, 0, buffer.Length);
                }
                catch { }

                // Stopping here frees the loopback port; the rest of the flow talks only to the
                // token endpoint and the backend.
                listener.Stop();
            }

            // A fresh HttpClient just for the token call, disposed when the method ends. The
            // X-Request-ID header ties the call to this flow's logs.
            using var tokenClient = new HttpClient();
            tokenClient.DefaultRequestHeaders.Add("X-Request-ID", requestId);

            // code is non-null here because the checks above threw otherwise. redirect_uri and
            // code_verifier must match what the authorization request used, or the provider
            // refuses the exchange.
            var tokenParams = new List<KeyValuePair<string, string>>
            {
                new("grant_type", "authorization_code"),
                new("code", code!),
                new("client_id", clientId),
                new("redirect_uri", redirectUri),
                new("code_verifier", codeVerifier)
            };

            // A secret is sent only when the provider config yields one; otherwise the exchange
            // rests on PKCE alone.
            string? clientSecret = provider.GetClientSecret();
            if (!string.IsNullOrWhiteSpace(clientSecret))
            {
                tokenParams.Add(new("client_secret", clientSecret));
            }
            // Always show the client id used for PKCE exchange at DEBUG/INFO level to diagnose
            // 'invalid_client' issues where appsettings.json clientId may differ from OAuthConfig.
            _logger?.LogInformation("Token exchange request: URL={TokenUrl} ClientId={ClientId} RedirectUri={RedirectUri} HasSecret={HasSecret} RequestId={RequestId}",
                tokenUrl, clientId, redirectUri, !string.IsNullOrWhiteSpace(clientSecret), requestId);

            var tokenResp = await tokenClient.PostAsync(tokenUrl, new FormUrlEncodedContent(tokenParams));
            string tokenContent = await tokenResp.Content.ReadAsStringAsync();
            // The body is logged cut to 300 characters but kept whole in the exception, so the
            // mapper can match provider error codes such as invalid_grant or unauthorized_client.
            if (!tokenResp.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Personal OAuth token exchange failed: Status={StatusCode} BodyPreview={Body} RequestId={RequestId}", (int)tokenResp.StatusCode, TruncateForLog(tokenContent, 300), requestId);
                throw new InvalidOperationException($"Token endpoint error: {(int)tokenResp.StatusCode} {tokenContent}");
            }

            using var tokenDoc = JsonDocument.Parse(tokenContent);
            var rootElem = tokenDoc.RootElement;
            // Either token alone passes the check below, but the email is read only from the ID
            // token, so a response carrying just an access token still fails at the email check.
            string? accessToken = rootElem.TryGetProperty("access_token", out var at) ? at.GetString() : null;
            string? idToken = rootElem.TryGetProperty("id_token", out var it) ? it.GetString() : null;

            // Google returns refresh_token when access_type=offline and prompt=consent
            string? refreshToken = rootElem.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;

            if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(idToken))
                throw new InvalidOperationException("OAuth token response missing access_token and id_token");

            // SECURITY: Store refresh token for automatic re-registration after token expiry
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                _logger?.LogInformation("Received refresh token from Google OAuth - storing for automatic re-registration. RequestId={RequestId}", requestId);
                StoreRefreshToken(refreshToken);
            }
            else
            {
                _logger?.LogWarning("No refresh token received from Google (may be subsequent auth). RequestId={RequestId}", requestId);
            }

            // The ID token is parsed here only to read its claims; the same token is then sent to
            // the backend as GoogleToken.
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwt = !string.IsNullOrWhiteSpace(idToken) ? handler.ReadJwtToken(idToken) : null;

            var email = jwt?.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
            var name = jwt?.Claims.FirstOrDefault(c => c.Type == "name")?.Value;

            if (string.IsNullOrWhiteSpace(email))
                throw new InvalidOperationException("Email claim missing in ID token");

            // Device identity and endpoint are resolved after sign-in, in the same way as on the
            // Business path.
            var deviceId = GetDeviceIdFromMetadata();
            var deviceName = Environment.MachineName;
            // In the request below, OrgId is the signed-in email, the region defaults to US and is
            // upper-cased, and a blank MagiCode is sent as null. GoogleToken prefers the ID token,
            // which is present at this point because the email came from it.
            string endpoint = $"{(AppConfig.ApiBase ?? CanonicalApiShortlinkBase).TrimEnd('/')}/api/v1/licenses/validate";

            //  Validation request to backend
            var validateReq = new Common.Models.LicenseValidationRequest
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                LicenseType = "Personal",
                GoogleToken = idToken ?? accessToken!,
                MagiCode = string.IsNullOrWhiteSpace(magiCode) ? null : magiCode.Trim(),
                OrgId = email,
                OrgRegion = string.IsNullOrWhiteSpace(orgRegion) ? "US" : orgRegion.Trim().ToUpperInvariant()
            };

            _logger?.LogInformation("Personal license validation request: DeviceId={DeviceId}, OrgId={OrgId}, HasToken={HasToken} RequestId={RequestId}",
                deviceId, email, !string.IsNullOrWhiteSpace(accessToken ?? idToken), requestId);

            string json = JsonSerializer.Serialize(validateReq, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            req.Headers.Add("X-Request-ID", requestId);
            req.Headers.Add("User-Agent", $"BrateTia-Engine/{GetAppVersion()}");

            var handle = await NetworkManager.SendAsync(req);
            // Unlike the Business path, HTTP and parse failures here return invalid results
            // directly instead of throwing, and those results keep the email and token.
            if (!handle.Success || string.IsNullOrEmpty(handle.ResponseBody))
            {
                string msg = !handle.Success ? $"HTTP {handle.StatusCode} {handle.Error}" : "Empty validation response";
                _logger?.LogWarning("Personal license backend validation failed: {Msg}, RequestId={RequestId}", msg, requestId);
                return new LicenseInfo
                {
                    Type = LicenseType.Personal,
                    UserEmail = email,
                    Key = accessToken ?? idToken,
                    OrgId = email,
                    IsValid = false,
                    ErrorMessage = LicenseErrorMapper.Map(msg)
                };
            }

            // Case-insensitive property matching, unlike the camel-case policy on the Business
            // path. A null envelope, null data and Success false share one failure result.
            var parsedResp = JsonSerializer.Deserialize<ApiResponse<LicenseValidationResponse>>(handle.ResponseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (parsedResp == null || parsedResp.Data == null || !parsedResp.Success)
            {
                string serverMsg = parsedResp?.Message ?? "Personal license validation failed";
                return new LicenseInfo { Type = LicenseType.Personal, UserEmail = email, Key = accessToken ?? idToken, OrgId = email, IsValid = false, ErrorMessage = LicenseErrorMapper.Map(serverMsg) };
            }

            var dataElement = parsedResp.Data;
            
            // TRUST THE BACKEND: the server's validity decision is authoritative
            if (!dataElement.IsValid)
            {
                // Status is asserted non-null, and the reason falls back from Message to Status.
                var status = dataElement.Status!;
                string reason = dataElement.Message ?? status;
                _logger?.LogWarning("Personal license rejected: Status={Status}, Message={Message}, RequestId={RequestId}",
                    status, reason, requestId);
                return new LicenseInfo { Type = LicenseType.Personal, UserEmail = email, Key = accessToken ?? idToken, OrgId = email, IsValid = false, ErrorMessage = reason };
            }

            // Org details come from the backend, with the email as fallback OrgId. ExpiryDate is
            // set locally to one year from now, not taken from the response.
            var info = new LicenseInfo
            {
                Type = LicenseType.Personal,
                UserEmail = email,
                Key = accessToken ?? idToken,
                OrgId = dataElement.OrgId ?? email,
                OrgRegion = dataElement.OrgRegion,
                OrgProvisioningStatus = dataElement.OrgProvisioningStatus,
                AuthToken = dataElement.AuthToken,  // SEC-5: Store enrollment token
                IsValid = true,
                ExpiryDate = DateTime.UtcNow.AddYears(1)
            };

            _logger?.LogInformation("Personal license authenticated and validated: Email={Email}, Name={Name}, RequestId={RequestId}", MaskEmail(email), name, requestId);
            _logger?.LogDebug("LicenseSummary | Type=PERSONAL | Email={EmailMasked} | Expiry={Expiry} | Valid=True | RequestId={RequestId}", MaskEmail(email), info.ExpiryDate, requestId);

            return info;
        }
        catch (Exception ex)
        {
            // Everything thrown above, including timeout, listener, token-endpoint and JSON
            // errors, ends here as an invalid Personal result with a mapped message and no email.
            _logger?.LogError(ex, "Failed personal PKCE flow. RequestId={RequestId}", requestId);
            string friendly = LicenseErrorMapper.Map(ex.Message);
            return new LicenseInfo { Type = LicenseType.Personal, IsValid = false, ErrorMessage = friendly };
        }
    }


    // ------------------------------------------------------------
    // Additional Helper Methods Required by ProcessPersonalLicenseAsync
    // ------------------------------------------------------------

    private static string CreateRandomString(int length)
    {
        // Used for the PKCE verifier. The returned string is longer than length: about four
        // characters for every three bytes, minus the padding.
        var bytes = new byte[length];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlNoPad(bytes);
    }

    private static string TruncateForLog(string value, int max)
    {
        // Cuts to max characters and adds an ellipsis. Example: with max 300, a 450-character body
        // becomes its first 300 characters plus the ellipsis.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length <= max ? value : value.Substring(0, max) + "…";
    }

    private static byte[] Sha256(string input)
    {
        // ASCII encoding is exact here, because the only input is the Base64url verifier.
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.ASCII.GetBytes(input));
    }

    private static string Base64UrlNoPad(byte[] bytes)
    {
        // Base64url without padding: + becomes -, / becomes _, and = is dropped. Example: ab+/cd==
        // becomes ab-_cd.
        string s = Convert.ToBase64String(bytes);
        return s.Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            // With UseShellExecute, the OS opens the URL in the default browser. A launch failure
            // is ignored, leaving the flow waiting for a callback until the 120-second timeout.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once and
    /// only the number is returned.
    /// </summary>
    private static int GetFreeTcpPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A Business license counts as headless. The full license is read on every call, and a
    /// database failure makes GetCurrentLicense report Personal, so this then returns false.
    /// </summary>
    public static bool IsHeadlessMode()
    {
        var license = GetCurrentLicense();
        return license.Type == LicenseType.Business;
    }

    /// <summary>
    /// Returns (OrgId/Tenant, LicenseKey, UserEmail) for telemetry headers & diagnostics.
    /// OrgId/Tenant uses the backend-assigned OrgId from license response (SEC-5).
    /// </summary>
    public static (string TenantId, string LicenseKey, string? UserEmail) GetTelemetryInfo()
    {
        // Reads the stored license and picks a tenant id by type. The key element of the tuple is
        // never null; the email element can be.
        var lic = GetCurrentLicense();
        string tenant;
        switch (lic.Type)
        {
            case LicenseType.Personal:
                // Personal tenant falls back from OrgId to the email and then to the literal
                // PERSONAL.
                tenant = !string.IsNullOrWhiteSpace(lic.OrgId) ? lic.OrgId! : (!string.IsNullOrWhiteSpace(lic.UserEmail) ? lic.UserEmail! : "PERSONAL");
                break;
            case LicenseType.Business:
                // Uses the stored OrgId when present and otherwise derives one from the key. With
                // no key, the text BUSINESS is used, which gives ORGP-BUSI-NESS.
                tenant = ExtractOrgIdFromLicense(lic);
                break;
            default:
                tenant = "PERSONAL";
                break;
        }
        string key = lic.Key ?? string.Empty;
        return (tenant, key, lic.UserEmail);
    }

    /// <summary>
    /// Falls through four sources in order: cloud-confirmed id, stored id, config override,
    /// generated id. A database error skips both metadata steps instead of failing the call.
    /// </summary>
    public static string GetDeviceIdFromMetadata()
    {
        try
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();

            // Priority 1: Cloud-confirmed DeviceId (set after successful enrollment).
            // This is the authoritative identity once Cloud saves the row.
            string? deviceId = MetaData.GetValue("ConfirmedDeviceId", connection).Item2;
            if (!string.IsNullOrEmpty(deviceId))
            {
                _logger?.LogDebug("Using Cloud-confirmed DeviceId from metadata: {DeviceId}", deviceId);
                return deviceId;
            }

            // Priority 2: Locally-persisted stable DeviceId.
            // Returned when Cloud hasn't confirmed yet (e.g. first enrollment flow).
            deviceId = MetaData.GetValue("DeviceId", connection).Item2;
            if (!string.IsNullOrEmpty(deviceId))
            {
                _logger?.LogDebug("Using locally-persisted DeviceId from metadata: {DeviceId}", deviceId);
                return deviceId;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to get DeviceId from metadata");
        }

        try
        {
            // The config override sits between the stored ids and generation, so it applies only
            // when metadata holds neither id.
            AppConfig.EnsureLoaded();
            var overrideId = AppConfig.DeviceId;
            if (!string.IsNullOrWhiteSpace(overrideId))
            {
                _logger?.LogDebug("Using test override DeviceId from AppConfig: {DeviceId}", overrideId);
                return overrideId;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "AppConfig DeviceId override not available");
        }

        // Priority 3: Generate a fresh stable DeviceId.
        string freshDeviceId = DeviceIdProvider.GetStableDeviceId(_logger);
        // This method returns the generated id without writing it to metadata, so keeping the same
        // value across calls is up to GetStableDeviceId.
        _logger?.LogDebug("Generated fresh DeviceId (not yet confirmed by Cloud): {DeviceId}", freshDeviceId);
        return freshDeviceId;
    }

    /// <summary>
    /// Reads UserEmail through plain MetaData, not SecureMetadata, and returns null on a database
    /// error.
    /// </summary>
    private static string GetUserEmailFromMetadata()
    {
        try
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            return MetaData.GetValue("UserEmail", connection).Item2;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to get UserEmail from metadata");
            return null;
        }
    }

    /// <summary>
    /// Feeds the User-Agent header; a missing row and a read error both give Unknown.
    /// </summary>
    private static string GetAppVersion()
    {
        try
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            return MetaData.GetValue("AppBuildVersion", connection).Item2 ?? "Unknown";
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to get AppBuildVersion from metadata");
            return "Unknown";
        }
    }


    /// <summary>
    /// Extract usable OrgId from stored license information.
    /// Uses the stored OrgId when present, otherwise derives one from the license key.
    /// </summary>
    private static string ExtractOrgIdFromLicense(LicenseInfo license)
    {
        // If OrgId is already set, use it
        if (!string.IsNullOrWhiteSpace(license.OrgId))
        {
            // A stored OrgId always wins over anything derived from the key.
            return license.OrgId;
        }

        // For business licenses, try to use license key as identifier
        string orgId = ExtractOrgIdFromLicense(license.Key ?? "BUSINESS");
        if (orgId != null)
        {
            return orgId;
        }

        // Fallback: use generic business identifier based on license key pattern
        return "ORGP-UNKN-OWNN";
    }

    /// <summary>
    /// Derive an OrgId from a license key (ORGP-first4-last4).
    /// </summary>
    private static string ExtractOrgIdFromLicense(string licenseKey)
    {
        try
        {
            // Blank keys, keys shorter than 8 characters after hyphens are removed, and any
            // exception all give the same fixed placeholder.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return "ORGP-UNKN-OWNN"; // Placeholder for unknown
            }

            // Key format after normalization: XXXX-XXXX-XXXX
            // Strip dashes, take first 4 and last 4 alphanumeric chars as OrgId components:
            // ORGP-XXXX-XXXX
            string stripped = licenseKey.Replace("-", "").ToUpperInvariant();
            // Example: AB12-CD34-EF56 strips to the 12 characters AB12CD34EF56 and gives
            // ORGP-AB12-EF56. With exactly 8 characters, the two parts are the two halves, so
            // BUSINESS gives ORGP-BUSI-NESS.
            if (stripped.Length < 8)
            {
                return "ORGP-UNKN-OWNN";
            }

            string prefix = stripped[..4];
            string suffix = stripped[^4..];
            return $"ORGP-{prefix}-{suffix}";
        }
        catch
        {
            // Fallback if extraction fails
            return "ORGP-UNKN-OWNN";
        }
    }

    /// <summary>
    /// Mask license key for logging (show first 4 and last 4 chars for 4-4-4 XXXX-XXXX-XXXX format, rest masked)
    /// </summary>
    public static string MaskLicenseKey(string? licenseKey)
    {
        // Keys of 8 characters or fewer are fully hidden, since showing 4 at each end would reveal
        // them whole. Example: AB12-CD34-EF56 logs as AB12****EF56, so the hyphens go with the
        // middle, which is always shown as four stars whatever its length. Personal OAuth tokens
        // stored as Key pass through here too.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return "[EMPTY]";
        
        if (licenseKey.Length <= 8)
            return "[MASKED]";
        
        // 4-4-4 format: XXXX-XXXX-XXXX (14 chars total)
        // Show first 4 and last 4 chars, mask middle
        var firstFour = licenseKey.Substring(0, 4);
        var lastFour = licenseKey.Substring(licenseKey.Length - 4, 4);
        var maskedMiddle = "****";
        return $"{firstFour}{maskedMiddle}{lastFour}";
    }

    /// <summary>
    /// Persist the OAuth refresh token for automatic re-registration after token expiry.
    /// SECURITY: Encrypts refresh token using DPAPI before storing in metadata table.
    /// </summary>
    private static void StoreRefreshToken(string refreshToken)
    {
        try
        {
            // A failure is logged and swallowed, so sign-in still succeeds without a stored
            // refresh token, and a later silent refresh then finds none.
            using var connection = DatabaseFactory.CreateApplicationConnection();
            
            // SECURITY: Encrypt refresh token using DPAPI (NEVER stored plaintext)
            SecureMetadata.UpdateValueSecure("OAuth_RefreshToken", connection, refreshToken);
            
            _logger?.LogDebug("OAuth refresh token encrypted and stored in metadata using DPAPI via SecureMetadata");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to store encrypted OAuth refresh token");
        }
    }

    /// <summary>
    /// Retrieve the stored OAuth refresh token from encrypted metadata.
    /// SECURITY: Decrypts refresh token using DPAPI (same account scope) before returning.
    /// </summary>
    private static string? GetStoredRefreshToken()
    {
        try
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            
            // This value is sent as-is as refresh_token by RefreshGoogleAccessTokenAsync; blank or
            // whitespace counts as no token.
            string encryptedRefreshToken = SecureMetadata.GetValueSecure("OAuth_RefreshToken", connection).Item2;
            
            if (string.IsNullOrWhiteSpace(encryptedRefreshToken))
            {
                _logger?.LogDebug("No OAuth refresh token found in metadata");
                return null;
            }
            
            _logger?.LogDebug("Successfully retrieved and decrypted OAuth refresh token via SecureMetadata");
            return encryptedRefreshToken;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to retrieve encrypted OAuth refresh token");
            return null;
        }
    }

    /// <summary>
    /// Attempt to refresh Google access token using stored refresh token.
    /// Returns new access token on success, null if refresh fails.
    /// SECURITY: Retrieves encrypted refresh token from storage and decrypts before use.
    /// </summary>
    private static async Task<string?> RefreshGoogleAccessTokenAsync()
    {
        string requestId = Guid.NewGuid().ToString("N")[..8];
        try
        {
            // No stored token returns null before any network call is made.
            var refreshToken = GetStoredRefreshToken();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                _logger?.LogWarning("No refresh token found for automatic token refresh. RequestId={RequestId}", requestId);
                return null;
            }

            // Indexer access, so a missing google entry throws, which the catch below turns into
            // null.
            var provider = OAuthConfig.Providers["google"];
            string tokenUrl = provider.TokenUrl;
            string clientId = provider.ClientId;

            // Refresh grant: no redirect_uri or code_verifier is sent, and the secret is added
            // under the same rule as in the sign-in flow.
            var tokenParams = new List<KeyValuePair<string, string>>
            {
                new("grant_type", "refresh_token"),
                new("refresh_token", refreshToken),
                new("client_id", clientId)
            };

            string? clientSecret = provider.GetClientSecret();
            if (!string.IsNullOrWhiteSpace(clientSecret))
            {
                tokenParams.Add(new("client_secret", clientSecret));
            }

            _logger?.LogInformation("Refreshing Google access token. RequestId={RequestId}", requestId);

            using var client = new HttpClient();
            var tokenResp = await client.PostAsync(tokenUrl, new FormUrlEncodedContent(tokenParams));
            string tokenContent = await tokenResp.Content.ReadAsStringAsync();

            // A refused refresh, such as a revoked or expired refresh token, gives null rather
            // than an exception; the body is logged cut to 300 characters.
            if (!tokenResp.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Token refresh failed: Status={StatusCode} Body={Body} RequestId={RequestId}",
                    (int)tokenResp.StatusCode, TruncateForLog(tokenContent, 300), requestId);
                return null;
            }

            using var tokenDoc = JsonDocument.Parse(tokenContent);
            var rootElem = tokenDoc.RootElement;

            // Only access_token is read. A new refresh_token in the response is not stored, so the
            // old stored token stays in use.
            if (rootElem.TryGetProperty("access_token", out var at))
            {
                var newAccessToken = at.GetString();
                if (!string.IsNullOrWhiteSpace(newAccessToken))
                {
                    _logger?.LogInformation("Successfully refreshed Google access token. RequestId={RequestId}", requestId);
                    return newAccessToken;
                }
            }

            _logger?.LogWarning("Token refresh response missing access_token. RequestId={RequestId}", requestId);
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh Google access token. RequestId={RequestId}", requestId);
            return null;
        }
    }

    /// <summary>
    /// Mask email for logging (show first 4 chars + masked marker + domain)
    /// </summary>
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return "[EMPTY]";

        int atIndex = email.IndexOf('@');
        // No @ (index -1) or a leading @ (index 0) gives [INVALID]. Otherwise the domain is always
        // shown in full.
        if (atIndex <= 0)
            return "[INVALID]";

        // Show first 4 chars (or fewer if email is shorter), then the masked marker, then the domain
        var prefix = email.Substring(0, Math.Min(4, atIndex));
        var maskedDomain = "****@";
        return $"{prefix}{maskedDomain}{email.Substring(atIndex + 1)}";
    }

    /// <summary>
    /// Validate Personal license with an existing OAuth token during re-registration.
    /// Skips the authorization flow and token exchange, and uses the token to request renewal.
    /// </summary>
    public static async Task<LicenseInfo> ValidatePersonalLicenseAsync(string email, string accessToken)
    {
        // Unlike the other validate paths, this one writes to storage on success, and it returns
        // backend and HTTP messages as they are instead of passing them through
        // LicenseErrorMapper.
        string requestId = Guid.NewGuid().ToString();
        try
        {
            _logger?.LogInformation("Validating Personal license for {Email} with existing token, RequestId={RequestId}",
                MaskEmail(email), requestId);

            string endpoint = $"{(AppConfig.ApiBase ?? CanonicalApiShortlinkBase).TrimEnd('/')}/api/v1/licenses/validate";

            // Smaller payload than the sign-in flow: no device name, MagiCode or region. The given
            // token is sent as googleToken and the given email as orgId.
            var validateReq = new
            {
                deviceId = GetDeviceIdFromMetadata(),
                licenseType = "Personal",
                googleToken = accessToken,
                orgId = email
            };

            string json = JsonSerializer.Serialize(validateReq, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            req.Headers.Add("X-Request-ID", requestId);
            req.Headers.Add("User-Agent", $"BrateTia-Engine/{GetAppVersion()}");

            var handle = await NetworkManager.SendAsync(req);
            if (!handle.Success)
            {
                _logger?.LogError("Personal license validation HTTP failure: Status={StatusCode} Error={Error}, RequestId={RequestId}",
                    handle.StatusCode, handle.Error, requestId);
                // Uses the same message prefix as the Business path, but the text is returned
                // unmapped.
                return new LicenseInfo { Type = LicenseType.Personal, IsValid = false, ErrorMessage = $"Backend validation HTTP failure: {handle.StatusCode} {handle.Error}" };
            }

            if (string.IsNullOrEmpty(handle.ResponseBody))
            {
                _logger?.LogError("Empty Personal license validation response, RequestId={RequestId}", requestId);
                return new LicenseInfo { Type = LicenseType.Personal, IsValid = false, ErrorMessage = "Empty validation response body" };
            }

            // A null parse and Success false share one failure result; a null data element is
            // checked separately below.
            var parsed = JsonSerializer.Deserialize<ApiResponse<LicenseValidationResponse>>(handle.ResponseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (parsed == null || !parsed.Success)
            {
                string serverMsg = parsed?.Message ?? "Unknown backend error";
                _logger?.LogError("Personal license validation failed: {Message}, RequestId={RequestId}", serverMsg, requestId);
                return new LicenseInfo { Type = LicenseType.Personal, IsValid = false, ErrorMessage = serverMsg };
            }

            // Extract data from ApiResponse wrapper
            var dataElement = parsed.Data;
            if (dataElement == null)
            {
                _logger?.LogError("Personal license validation response missing data, RequestId={RequestId}", requestId);
                return new LicenseInfo { Type = LicenseType.Personal, IsValid = false, ErrorMessage = "Validation response missing data" };
            }

            if (!dataElement.IsValid)
            {
                string reason = dataElement.Message ?? dataElement.Status ?? "License validation failed";
                _logger?.LogWarning("Personal license rejected: Status={Status}, Message={Message}, RequestId={RequestId}",
                    dataElement.Status, reason, requestId);
                return new LicenseInfo { Type = LicenseType.Personal, UserEmail = email, OrgId = email, IsValid = false, ErrorMessage = reason };
            }

            _logger?.LogInformation("Personal license validation succeeded: OrgId={OrgId}, RequestId={RequestId}", dataElement.OrgId, requestId);

            // Storage errors are only logged, and the method still returns a valid result. License
            // is written as Personal, which GetCurrentLicense parses case-insensitively, and
            // License_OrgId takes the backend's OrgId, not the email.
            try
            {
                using var connection = DatabaseFactory.CreateApplicationConnection();
                MetaData.UpdateValue("License", connection, null, "Personal");
                SecureMetadata.UpdateValueSecure("UserEmail", connection, email);
                MetaData.UpdateValue("License_OrgId", connection, null, dataElement.OrgId);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to persist Personal license metadata, RequestId={RequestId}", requestId);
            }

            // Key stays null and ExpiryDate unset, and AuthToken is returned to the caller without
            // being stored here.
            return new LicenseInfo
            {
                Type = LicenseType.Personal,
                Key = null,
                UserEmail = email,
                OrgId = dataElement.OrgId,
                OrgRegion = dataElement.OrgRegion,
                OrgProvisioningStatus = dataElement.OrgProvisioningStatus,
                IsValid = true,
                AuthToken = dataElement.AuthToken
            };
        }
        catch (Exception ex)
        {
            // Any exception not handled above, such as a JSON parse error, returns its raw message
            // unmapped.
            _logger?.LogError(ex, "Exception validating Personal license, RequestId={RequestId}", requestId);
            return new LicenseInfo { Type = LicenseType.Personal, IsValid = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Map common low-level/network/auth errors into user-friendly guidance without losing technical detail in logs.
    /// This is a display-layer concern only.
    /// </summary>
    private static class LicenseErrorMapper
    {
        /// <summary>
        /// Checked in array order, and the first match wins. The patterns are lower-case because
        /// the input is lower-cased before comparing. Example: Authorization code missing in
        /// callback matches the fifth entry.
        /// </summary>
        private static readonly (string Pattern, string Friendly)[] _mappings = new (string, string)[]
        {
            ("client_secret is missing", "OAuth application misconfigured: missing client secret. Use a Desktop OAuth client that does not require a secret."),
            ("unauthorized_client", "OAuth client not authorized for this grant. Ensure the Google OAuth client type is 'Desktop' and supports installed app PKCE flow."),
            ("invalid_grant", "Authorization code rejected (invalid or expired). Please re-authenticate."),
            ("timeout", "Operation timed out. Check network connectivity and retry."),
            ("authorization code missing", "Authorization code not returned. Complete the browser sign-in and grant permissions."),
            ("empty validation response", "License server returned an empty response. Retry after a moment."),
            ("backend validation http failure", "Could not reach license validation service. Verify Internet connectivity and proxy settings.")
        };

        public static string Map(string? raw)
        {
            // Null, empty or whitespace input gives the fixed Unknown error text.
            if (string.IsNullOrWhiteSpace(raw)) return "Unknown error";
            var lower = raw.ToLowerInvariant();
            // Unmatched text of up to 219 characters returns unchanged. From 220 characters on, it
            // becomes License error: followed by the first 200 characters and an ellipsis.
            foreach (var (pattern, friendly) in _mappings)
            {
                // A plain substring test, so a pattern matches anywhere in the message, including
                // inside a longer provider error body.
                if (lower.Contains(pattern)) return friendly;
            }
            // Fall back to original but truncated safeguard
            return raw.Length < 220 ? raw : "License error: " + raw.Substring(0, 200) + "…";
        }
    }

}
