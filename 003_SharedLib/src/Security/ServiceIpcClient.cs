using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SharedLib.Security;

/// <summary>
/// Sends one request to <see cref="ServiceIpcServer"/> and reads its one response, framed by the
/// server's own message reader and writer.
/// </summary>
public sealed class ServiceIpcClient
{
    private readonly ILogger _logger;
    private readonly string _pipeName;

    public ServiceIpcClient(ILogger logger, string pipeName = ServiceIpcServer.DefaultPipeName)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pipeName = pipeName;
    }

    /// <summary>Never throws for transport problems: they come back as a failed response.</summary>
    public async Task<IpcResponse> SendAsync(IpcMessage message, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(timeout);
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cts.Token).ConfigureAwait(false);

            await ServiceIpcServer.WriteMessageAsync(pipe, JsonSerializer.Serialize(message), cts.Token).ConfigureAwait(false);
            var json = await ServiceIpcServer.ReadMessageAsync(pipe, cts.Token).ConfigureAwait(false)
                ?? throw new EndOfStreamException("The service closed the pipe.");
            return JsonSerializer.Deserialize<IpcResponse>(json) ?? IpcResponse.Fail("Empty response.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("[ServiceIpcClient] {Command} failed: {Error}", message.Command, ex.Message);
            return IpcResponse.Fail($"Service unreachable: {ex.Message}");
        }
    }
}

/// <summary>Answer to <see cref="IpcCommand.GetClientDeviceContext"/>.</summary>
public sealed class DeviceContextPayload
{
    public string OrgId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public bool IsLicensed { get; set; }
    public bool NeedsLicenseRegistration { get; set; }
}

/// <summary>Answer to <see cref="IpcCommand.GetMachineLicenseInfo"/>; key and e-mail come masked.</summary>
public sealed class LicenseInfoPayload
{
    public string OrgId { get; set; } = string.Empty;
    public string LicenseOrgId { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public string LicenseEmail { get; set; } = string.Empty;
    public string LicenseKeyMasked { get; set; } = string.Empty;
    public bool IsLicensed { get; set; }
}
