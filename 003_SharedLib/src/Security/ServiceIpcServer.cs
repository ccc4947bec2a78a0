using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SharedLib.Security;

/// <summary>
/// Named-pipe server for the control IPC plane. Every caller is verified with
/// <see cref="IpcSecurity.TryResolveCaller"/>; unverified callers are answered with a generic
/// failure and the pipe is closed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceIpcServer : IAsyncDisposable
{
    /// <summary>Fixed control-plane pipe name.</summary>
    public const string DefaultPipeName = "Global\\BrateTia.Service.v1";

    // Message bodies are read in pieces of this size so memory follows the bytes actually
    // received rather than the length the peer announces.
    private const int ReadChunkSize = 64 * 1024;

    // Longest message either side takes; a longer announced length ends the connection unread.
    private const int MaxMessageSize = 1024 * 1024;

    private readonly string _pipeName;
    private readonly Func<IpcMessage, (IpcCommandCategory Category, string ScopeId)> _classify;
    private readonly Func<IpcMessage, IpcCallerIdentity, CancellationToken, Task<IpcResponse>> _handler;
    private readonly Func<string> _ownerSidProvider;
    private readonly ILogger _logger;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private int _started;

    /// <param name="pipeName">Pipe to host (<see cref="DefaultPipeName"/>).</param>
    /// <param name="classify">Maps a request to its command category and requested scope. The
    /// server still authorizes the CALLER; classification only describes the command.</param>
    /// <param name="handler">Dispatches an authorized request. Only invoked after the caller has
    /// been positively identified and the command authorized.</param>
    /// <param name="ownerSidProvider">Supplies the enrolled owner SID used during caller resolution.</param>
    /// <param name="logger">Logger.</param>
    public ServiceIpcServer(
        string pipeName,
        Func<IpcMessage, (IpcCommandCategory Category, string ScopeId)> classify,
        Func<IpcMessage, IpcCallerIdentity, CancellationToken, Task<IpcResponse>> handler,
        Func<string> ownerSidProvider,
        ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            throw new ArgumentException("Pipe name must be non-empty.", nameof(pipeName));
        }

        _pipeName = pipeName;
        _classify = classify ?? throw new ArgumentNullException(nameof(classify));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _ownerSidProvider = ownerSidProvider ?? throw new ArgumentNullException(nameof(ownerSidProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Starts the accept loop. Safe to call once; subsequent calls are ignored.</summary>
    public void Start(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        // One DACL-bearing pipe security descriptor per loop, not one per iteration.
        PipeSecurity pipeSecurity = IpcSecurity.BuildHardenedPipeSecurity();

        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? accepted = null;
            try
            {
                // Re-create the pipe instance per accepted connection (classic one-pipe-per-client
                // model).
                accepted = NamedPipeServerStreamAcl.Create(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity);

                // Closing the pending instance ends the wait where the runtime ignores the token.
                using (token.Register(() => accepted?.Dispose()))
                {
                    await accepted.WaitForConnectionAsync(token).ConfigureAwait(false);
                }

                // Handle each connection independently so a slow/hostile client never stalls
                // the accept loop or other callers.
                NamedPipeServerStream captured = accepted;
                accepted = null;  // ownership transfers to the connection task.
                _ = Task.Run(() => HandleConnectionAsync(captured, token), token);
            }
            catch (Exception ex) when (token.IsCancellationRequested && ex is OperationCanceledException or ObjectDisposedException)
            {
                accepted?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                accepted?.Dispose();
                _logger.LogError(ex, "Service IPC accept loop error; retrying shortly.");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken token)
    {
        try
        {
            string? requestJson = await ReadMessageAsync(server, token).ConfigureAwait(false);
            if (string.IsNullOrEmpty(requestJson))
            {
                return;
            }

            IpcMessage? request;
            try
            {
                request = JsonSerializer.Deserialize<IpcMessage>(requestJson);
            }
            catch (JsonException jsonEx)
            {
                _logger.LogWarning(jsonEx, "Malformed service IPC request payload.");
                await TryWriteResponseAsync(server, IpcResponse.Fail("Malformed request."), token).ConfigureAwait(false);
                return;
            }

            if (request is null)
            {
                await TryWriteResponseAsync(server, IpcResponse.Fail("Empty request."), token).ConfigureAwait(false);
                return;
            }

            // Verify the PEER, not the request body. A caller we cannot positively identify is
            // answered generically and never forwarded to the handler.
            if (!IpcSecurity.TryResolveCaller(
                    server,
                    _ownerSidProvider(),
                    out IpcCallerIdentity? caller,
                    out string? resolveError)
                || caller is null)
            {
                _logger.LogWarning("Service IPC caller resolution failed: {Error}", resolveError);
                await TryWriteResponseAsync(
                    server,
                    IpcResponse.Fail("Caller identity could not be verified."),
                    token).ConfigureAwait(false);
                return;
            }

            (IpcCommandCategory category, string scopeId) = _classify(request);
            IpcAuthorizationResult authz = ServiceIpcAuthorizer.Authorize(category, scopeId, caller);
            if (!authz.Allowed)
            {
                _logger.LogWarning(
                    "Service IPC command {Command} denied for scope {Scope}: {Reason}",
                    request.Command,
                    caller.UserScopeId,
                    authz.DenyReason);
                await TryWriteResponseAsync(
                    server,
                    IpcResponse.Fail(authz.DenyReason ?? "Access denied."),
                    token).ConfigureAwait(false);
                return;
            }

            IpcResponse response;
            try
            {
                response = await _handler(request, caller, token).ConfigureAwait(false)
                    ?? IpcResponse.Fail("Handler returned no response.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Service IPC handler faulted for command {Command}.", request.Command);
                response = IpcResponse.Fail("Handler error.");
            }

            await TryWriteResponseAsync(server, response, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutting down; drop the connection.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Service IPC connection handler terminated unexpectedly.");
        }
        finally
        {
            try
            {
                if (server.IsConnected)
                {
                    server.Disconnect();
                }
            }
            catch
            {
                // Disconnect can race with client teardown; disposal below releases the handle.
            }

            await server.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task TryWriteResponseAsync(NamedPipeServerStream server, IpcResponse response, CancellationToken token)
    {
        try
        {
            string responseJson = JsonSerializer.Serialize(response);
            await WriteMessageAsync(server, responseJson, token).ConfigureAwait(false);
            try
            {
                server.WaitForPipeDrain();
            }
            catch
            {
                // Client may have disconnected before draining; disconnect handles cleanup.
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write service IPC response.");
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed.
        }

        if (_acceptLoop is not null)
        {
            try
            {
                await _acceptLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Service IPC accept loop ended with an error during dispose.");
            }
        }

        _cts?.Dispose();
    }

    internal static async Task WriteMessageAsync(PipeStream pipe, string message, CancellationToken token)
    {
        byte[] messageBytes = Encoding.UTF8.GetBytes(message);
        byte[] lengthPrefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(messageBytes.Length));

        await pipe.WriteAsync(lengthPrefix.AsMemory(0, 4), token).ConfigureAwait(false);
        await pipe.WriteAsync(messageBytes.AsMemory(0, messageBytes.Length), token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }

    internal static async Task<string?> ReadMessageAsync(PipeStream pipe, CancellationToken token)
    {
        byte[] lengthBytes = await ReadExactAsync(pipe, 4, token).ConfigureAwait(false);
        if (lengthBytes.Length < 4)
        {
            return null;
        }

        int messageLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(lengthBytes, 0));
        if (messageLength <= 0 || messageLength > MaxMessageSize)
        {
            return null;
        }

        byte[] messageBytes = await ReadExactAsync(pipe, messageLength, token).ConfigureAwait(false);
        if (messageBytes.Length < messageLength)
        {
            return null;
        }

        return Encoding.UTF8.GetString(messageBytes);
    }

    private static async Task<byte[]> ReadExactAsync(
        PipeStream stream,
        int count,
        CancellationToken token)
    {
        byte[] chunk = new byte[Math.Min(count, ReadChunkSize)];
        using MemoryStream received = new MemoryStream(chunk.Length);
        while (received.Length < count)
        {
            int toRead = (int)Math.Min(chunk.Length, count - received.Length);
            int read = await stream.ReadAsync(chunk.AsMemory(0, toRead), token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            received.Write(chunk, 0, read);
        }

        return received.ToArray();
    }
}
