using System.Text.Json;

using Microsoft.Extensions.Logging;

using SharedLib.Database;
using SharedLib.Platform;
using SharedLib.Security;

namespace SharedLib.License
{
    /// <summary>
    /// Hands an activation to the service through the <c>AssertLicense</c>
    /// IPC method. The UI flow validates the server response (auth, status,
    /// device) exactly once; this packages the already-validated values into
    /// an assertion the service re-validates at its trust boundary and then
    /// persists — the service is the single writer of the license envelope.
    /// </summary>
    public static class LicenseBootstrapRelay
    {
        /// <summary>
        /// Builds the wire assertion from a fully validated
        /// <see cref="LicenseManager.LicenseInfo"/> — exactly the values the
        /// UI flow stored. Key-based pairings carry the key; personal
        /// bootstrap activations carry the account instead.
        /// </summary>
        public static LicenseBootstrapAssertion BuildAssertion(LicenseManager.LicenseInfo info)
        {
            ArgumentNullException.ThrowIfNull(info);
            var personal = info.Type == LicenseManager.LicenseType.Personal;

            return new LicenseBootstrapAssertion
            {
                // Personal activations carry the account, not the key.
                LicenseKey = personal ? null : info.Key,
                UserEmail = personal ? info.UserEmail : null,
                ExpiryUtc = info.ExpiryDate,
                OrgId = info.OrgId,
                AuthToken = info.AuthToken,
            };
        }

        /// <summary>
        /// Sends a validated activation to the service. Returns (true, null)
        /// when the service accepted and persisted it; (false, reason)
        /// otherwise — timeout, rejection, or an unvalidatable artifact —
        /// so the caller keeps its UI-local note as a fallback and the
        /// service converges on its next heartbeat.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static Task<(bool Success, string? Error)> SendAsync(
            LicenseManager.LicenseInfo info,
            ILogger logger,
            CancellationToken token,
            Func<IpcMessage, CancellationToken, Task<IpcResponse>>? sender = null)
        {
            ArgumentNullException.ThrowIfNull(logger);
            sender ??= (msg, ct) => new ServiceIpcClient(logger).SendAsync(
                msg, TimeSpan.FromSeconds(10), ct);

            return SendCoreAsync(info, logger, token, sender);
        }

        private static async Task<(bool Success, string? Error)> SendCoreAsync(
            LicenseManager.LicenseInfo info,
            ILogger logger,
            CancellationToken token,
            Func<IpcMessage, CancellationToken, Task<IpcResponse>> sender)
        {
            var assertion = BuildAssertion(info);

            var check = assertion.Validate();
            if (!check.Valid)
            {
                logger.LogWarning(
                    "[LicenseBootstrap] Activation artifact invalid: {Reason}", check.Reason);
                return (false, check.Reason);
            }

            var message = new IpcMessage
            {
                Command = IpcCommand.AssertLicense,
                Parameter = JsonSerializer.Serialize(assertion),
            };

            var response = await sender(message, token).ConfigureAwait(false);

            if (!response.Success)
            {
                logger.LogWarning(
                    "[LicenseBootstrap] Service rejected activation: {Error}", response.Error);
                return (false, response.Error ?? "The service rejected the activation.");
            }

            logger.LogInformation(
                "[LicenseBootstrap] License activation persisted by the service.");
            return (true, null);
        }
    }
}
