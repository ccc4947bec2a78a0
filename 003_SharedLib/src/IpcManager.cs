/*
 * Carries JSON-serialized IpcMessage objects both ways over one named pipe, with this process
 * acting as either the single-instance server or a client. StartAsync stores the role, pipe name
 * and handler in static fields and runs RunIpcLoopAsync in the background. That loop connects,
 * runs RunConnectedLoopAsync until the connection ends, then reconnects. Each connection has a
 * receive loop that reads length-prefixed frames and awaits the handler, and a send loop that
 * drains the queue filled by SendAsync. _writeLock keeps frames from SendShutdownNotice and the
 * send loop from interleaving, and Stop cancels the shared token and disposes the streams.
 */
using Microsoft.Extensions.Logging;
using SharedLib.Security;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;

namespace SharedLib
{
    public static class IpcManager
    {
        /// <summary>
        /// Only one of _server and _client is used, as picked by _isServer; each is replaced on
        /// every reconnect and set to null by Stop.
        /// </summary>
        private static NamedPipeServerStream? _server;
        private static NamedPipeClientStream? _client;
        private static Func<IpcMessage, Task>? _messageHandler;
        private static ILogger? _logger;
        private static bool _isServer;
        /// <summary>
        /// Default pipe name, overwritten by StartAsync before any connection is made.
        /// </summary>
        private static string _pipeName = "8fb7dd3d-dccc-4182-8e20-b21b3bfea341";
        /// <summary>
        /// Set true only after a connect succeeds and false when a connection ends or fails;
        /// SendAsync refuses to queue anything while it is false.
        /// </summary>
        private static bool _isConnected;

        private static readonly ConcurrentQueue<string> _sendQueue = new(); // Queue for outbound messages
        /// <summary>
        /// Released once per enqueued message, but one wake of the send loop may drain several
        /// messages, so later wakes can find the queue already empty.
        /// </summary>
        private static readonly SemaphoreSlim _sendSignal = new(0);         // Signal for sending thread
        /// <summary>
        /// Shared by WriteMessageAsync and SendShutdownNotice so that another writer's frame can
        /// never land between a length prefix and its body.
        /// </summary>
        private static readonly SemaphoreSlim _writeLock = new(1, 1);       // One frame on the pipe at a time
        public static bool IsConnected => _isConnected;

        // Track background tasks for proper shutdown
        private static CancellationTokenSource? _cts;
        /// <summary>
        /// The task handed back by StartAsync; it completes when RunIpcLoopAsync exits after
        /// cancellation.
        /// </summary>
        private static Task? _backgroundTask;

        /// <summary>
        /// Returns the background task without awaiting it, so the caller continues while the
        /// connection loop runs until cancellationToken or Stop cancels it.
        /// </summary>
        public static Task StartAsync(
            Func<IpcMessage, Task> onMessageReceived,
            CancellationToken cancellationToken,
            ILogger logger,
            bool isServer = true,
            string pipeName = "8fb7dd3d-dccc-4182-8e20-b21b3bfea341",
            bool publishActiveTrustRecord = false,
            string? trustedClientApplicationId = null)
        {
            // A non-null trustedClientApplicationId replaces pipeName, so both sides must pass the
            // same value to meet on one pipe.
            pipeName = trustedClientApplicationId ?? pipeName;
            ArgumentNullException.ThrowIfNull(onMessageReceived);
            ArgumentNullException.ThrowIfNull(logger);
            if (string.IsNullOrWhiteSpace(pipeName))
                throw new ArgumentException("Pipe name must be non-empty.", nameof(pipeName));

            // The static state is set before the background task starts, so the loop and SendAsync
            // see the chosen role, pipe and handler from the first iteration.
            _isServer = isServer;
            _logger = logger;
            _pipeName = pipeName;
            _messageHandler = onMessageReceived;

            // Create linked token source that combines external cancellation with internal shutdown
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _backgroundTask = Task.Run(() => RunIpcLoopAsync(_cts.Token));

            return _backgroundTask;
        }

        /// <summary>
        /// Returns true once the message is queued, not once it is written, so a queued frame can
        /// still be lost if the pipe closes first. Returns false for a null message, while
        /// disconnected, or if serialization throws; the task is always already completed.
        /// </summary>
        public static Task<bool> SendAsync(IpcMessage message)
        {
            try
            {
                if (message is null)
                {
                    _logger?.LogWarning("Cannot send IPC message because message was null.");
                    return Task.FromResult(false);
                }

                // Messages sent while disconnected are dropped here rather than held for the next
                // connection.
                if (!_isConnected)
                {
                    // Downgrade logging in headless mode to reduce noise
                    if (IsHeadlessLicense())
                    {
                        _logger?.LogDebug("Cannot send message {Command} - IPC not connected (headless mode)", message.Command);
                    }
                    else
                    {
                        _logger?.LogWarning("Cannot send message {Command} - IPC not connected", message.Command);
                    }
                    return Task.FromResult(false);
                }

                // Serialize and enqueue - the send loop writes it on its own background task
                var json = JsonSerializer.Serialize(message);
                _sendQueue.Enqueue(json);
                _sendSignal.Release(); // Signal sending thread that a new message is available

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to queue message for sending: {Command}", message.Command);
                return Task.FromResult(false);
            }
        }

        // Keep synchronous wrapper for backward compatibility
        public static bool Send(IpcMessage message)
        {
            // SendAsync returns an already completed task, so blocking on it here waits on no pipe
            // I/O.
            try
            {
                // Run async version and block until completed
                return SendAsync(message).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Synchronous send failed.");
                return false;
            }
        }

        /// <summary>
        /// Stops IPC communication and cleans up resources
        /// </summary>
        public static void Stop()
        {
            try
            {
                // Cancelling first ends both connection loops and any retry delay before the pipe
                // handles are released.
                _cts?.Cancel();

                _server?.Dispose();
                _client?.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error during IPC shutdown.");
            }
            finally
            {
                _server = null;
                _client = null;
                // The background task is not awaited here; callers that need it finished can await
                // the task returned by StartAsync.
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Sends an IPC Shutdown notice to whichever side is currently connected.
        /// Best-effort: silently ignored if the peer is already gone.
        /// Call this before exiting from either the tray or the service so the other side
        /// can respond immediately rather than waiting for a pipe timeout.
        /// </summary>
        public static void SendShutdownNotice()
        {
            try
            {
                // On the server side (tray) - notify the connected service client
                // On the client side (service) - notify the connected tray server
                PipeStream? stream = _isServer ? _server : _client;
                // Nothing is sent when this role has no stream or the stream is no longer
                // connected.
                if (stream is null || !stream.IsConnected)
                    return;

                var msg = new IpcMessage { Command = IpcCommand.Shutdown };
                var json = System.Text.Json.JsonSerializer.Serialize(msg);
                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(json);
                // Uses the same frame format as WriteMessageAsync, a 4-byte big-endian length
                // followed by UTF-8 JSON, but writes straight to the pipe instead of going through
                // the send queue.
                byte[] lengthBytes = System.BitConverter.GetBytes(
                    System.Net.IPAddress.HostToNetworkOrder(dataBytes.Length));

                // Write synchronously — we are about to exit anyway
                _writeLock.Wait();
                try
                {
                    stream.Write(lengthBytes, 0, 4);
                    stream.Write(dataBytes, 0, dataBytes.Length);
                    stream.Flush();
                }
                finally
                {
                    _writeLock.Release();
                }

                _logger?.LogInformation(
                    "Sent IPC Shutdown notice to connected peer on pipe {PipeName}.", _pipeName);
            }
            catch (Exception ex)
            {
                // Non-fatal — peer may already be gone or pipe already closed
                _logger?.LogDebug(ex, "Failed to send IPC Shutdown notice (non-fatal).");
            }
        }

        // --- Core connection loop ---

        private static async Task RunIpcLoopAsync(CancellationToken token)
        {
            // Keep trying to maintain connection until cancelled - essential for persistence
            while (!token.IsCancellationRequested)
            {
                // A connection that ends normally, for example when the peer closes, loops
                // straight back to a new connection; only exceptions trigger the 1 s pause below.
                try
                {
                    if (_isServer)
                    {
                        // Recreate server instance for each new connection
                        _server?.Dispose();
                        // The old instance is disposed first because the pipe allows a single
                        // server instance, so a second one could not be created while the first
                        // still exists.
                        _server = CreateServerStream(_pipeName);

                        _logger?.LogInformation("Waiting for client connection on pipe {PipeName}", _pipeName);
                        // Waits until a client connects or the token is cancelled; cancellation
                        // surfaces as OperationCanceledException and ends the loop.
                        await _server.WaitForConnectionAsync(token);
                        _logger?.LogInformation("Client connected on pipe {PipeName}", _pipeName);

                        // Set only once a client is attached, so messages sent while waiting are
                        // rejected by SendAsync.
                        _isConnected = true;
                        await RunConnectedLoopAsync(_server, token);
                    }
                    else
                    {
                        // Create fresh client connection
                        _client?.Dispose();
                        _client = new NamedPipeClientStream(
                            ".",
                            _pipeName,
                            PipeDirection.InOut,
                            PipeOptions.Asynchronous);

                        _logger?.LogInformation("Connecting to server on pipe {PipeName}", _pipeName);
                        // Waits up to 3000 ms for a server. A timeout throws, which the general
                        // catch below logs before retrying after 1 s.
                        await _client.ConnectAsync(3000, token);
                        _logger?.LogInformation("Connected to server on pipe {PipeName}", _pipeName);

                        _isConnected = true;
                        await RunConnectedLoopAsync(_client, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger?.LogInformation("IPC loop cancelled.");
                    break; // Exit only on explicit cancellation
                }
                catch (Exception ex)
                {
                    // Any failure while connecting or during the connection clears the flag so
                    // SendAsync stops queueing.
                    _isConnected = false;
                    _logger?.LogError(ex, "IPC connection error, retrying in 1s...");
                    try
                    {
                        // The delay observes the token, so a Stop during the pause exits the loop
                        // at once instead of retrying.
                        await Task.Delay(1000, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// On Windows the pipe gets the access rules from IpcSecurity.BuildHardenedPipeSecurity and
        /// a handle that child processes do not inherit. Elsewhere a plain server stream is created
        /// with the same direction, instance limit and async option.
        /// </summary>
        private static NamedPipeServerStream CreateServerStream(string pipeName)
        {
            if (OperatingSystem.IsWindows())
            {
                return NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    IpcSecurity.BuildHardenedPipeSecurity(),
                    System.IO.HandleInheritability.None);
            }

            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        private static async Task RunConnectedLoopAsync(PipeStream pipe, CancellationToken token)
        {
            // Both loops belong to this connection and end with it.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(token);
            // From here on token is the per-connection token, so cancelling connection stops both
            // loops of this connection without cancelling the outer reconnect loop.
            token = connection.Token;

            // Spawn concurrent tasks for receive and send - enables persistent back-and-forth communication
            // These tasks run until the pipe disconnects or operations error out
            var receiveTask = Task.Run(async () =>
            {
                try
                {
                    // Each handler call is awaited before the next frame is read, so messages are
                    // handled one at a time in arrival order.
                    while (pipe.IsConnected && !token.IsCancellationRequested)
                    {
                        // Always listen - this enables bidirectional communication
                        var msg = await ReadMessageAsync(pipe, token);
                        // Null covers a short read at end of stream and a non-positive length
                        // prefix; either one ends this connection.
                        if (msg is null)
                        {
                            _logger?.LogInformation("IPC peer closed pipe {PipeName}", _pipeName);
                            break;
                        }

                        // Bad JSON or a throwing handler is logged below and the loop keeps
                        // reading; neither ends the connection.
                        if (!string.IsNullOrEmpty(msg) && _messageHandler != null)
                        {
                            try
                            {
                                var parsed = JsonSerializer.Deserialize<IpcMessage>(msg);
                                if (parsed != null)
                                {
                                    _logger?.LogDebug("Received message: {Message}", msg);
                                    await _messageHandler(parsed);
                                }
                                else
                                {
                                    _logger?.LogWarning("Received invalid IPC message: {Message}", msg);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "Failed to deserialize or handle IPC message: {Message}", msg);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The filters keep cancellation or disposal caused by shutdown at debug level;
                    // the same exceptions without a cancelled token fall through to the warning.
                    _logger?.LogDebug("Receive loop canceled during IPC shutdown.");
                }
                catch (ObjectDisposedException) when (token.IsCancellationRequested)
                {
                    _logger?.LogDebug("Receive loop pipe disposed during IPC shutdown.");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Receive loop terminated unexpectedly.");
                }
            }, token);

            var sendTask = Task.Run(async () =>
            {
                try
                {
                    // Wait for messages to send - this enables callback responses
                    while (pipe.IsConnected && !token.IsCancellationRequested)
                    {
                        // Waits for a release from SendAsync, then drains every queued message
                        // before waiting again.
                        await _sendSignal.WaitAsync(token);

                        // Process all queued messages
                        while (_sendQueue.TryDequeue(out var msg))
                        {
                            try
                            {
                                await WriteMessageAsync(pipe, msg, token);
                                _logger?.LogDebug("Sent message: {Message}", msg);
                            }
                            catch (ObjectDisposedException)
                            {
                                // The dequeued message is dropped, not requeued, and the drain
                                // loop is left.
                                _logger?.LogWarning("Pipe closed during send, message will be lost: {Message}", msg);
                                break;
                            }
                            catch (OperationCanceledException) when (token.IsCancellationRequested)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other write failure puts the message back at the end of the
                                // queue and rethrows, which ends the send loop and with it this
                                // connection, so the message stays queued for a later connection.
                                _logger?.LogWarning(ex, "Send failed, requeueing message.");
                                _sendQueue.Enqueue(msg);
                                throw;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    _logger?.LogDebug("Send loop canceled during IPC shutdown.");
                }
                catch (ObjectDisposedException) when (token.IsCancellationRequested)
                {
                    _logger?.LogDebug("Send loop pipe disposed during IPC shutdown.");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Send loop terminated unexpectedly.");
                }
            }, token);

            // Wait for either task to finish (error or cancel) - then clean up and reconnect
            await Task.WhenAny(receiveTask, sendTask);
            // Whichever loop finished first, cancelling the connection token stops the other one.
            connection.Cancel();
            await sendTask; // no send loop of this connection is left to take the next one's messages

            // Cleared only after the send loop has stopped; RunIpcLoopAsync then opens a new
            // connection.
            _isConnected = false;
            _logger?.LogDebug("Connection loop ended, connection state cleared");
        }

        // --- Message framing: length-prefixed UTF8 messages ---
        private static async Task WriteMessageAsync(PipeStream pipe, string message, CancellationToken token)
        {
            // For the message {} the body is 2 bytes and the prefix is 00 00 00 02, because
            // HostToNetworkOrder puts the int into big-endian order before BitConverter copies out
            // its bytes.
            var messageBytes = Encoding.UTF8.GetBytes(message);
            var lengthBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(messageBytes.Length));

            // Waiting for the lock with the token lets shutdown abandon a write that is stuck
            // behind another frame.
            await _writeLock.WaitAsync(token);
            try
            {
                await pipe.WriteAsync(lengthBytes, 0, 4, token);
                await pipe.WriteAsync(messageBytes, 0, messageBytes.Length, token);
                await pipe.FlushAsync(token);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private static async Task<string?> ReadMessageAsync(PipeStream pipe, CancellationToken token)
        {
            // A prefix shorter than 4 bytes means the stream ended, and that is reported as null
            // so the receive loop treats it as the peer closing.
            var lengthBuffer = await ReadExactAsync(pipe, 4, token);
            if (lengthBuffer.Length < 4) return null;

            var messageLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(lengthBuffer, 0));
            // A zero or negative length returns null before any body is read.
            if (messageLength <= 0) return null;

            var messageBuffer = await ReadExactAsync(pipe, messageLength, token);
            if (messageBuffer.Length < messageLength) return null;

            return Encoding.UTF8.GetString(messageBuffer);
        }

        /// <summary>
        /// Returns count bytes, or fewer only when a read returns 0 at end of stream.
        /// </summary>
        private static async Task<byte[]> ReadExactAsync(PipeStream stream, int count, CancellationToken token)
        {
            // Grow the buffer as data actually arrives instead of trusting the announced length up front
            var chunk = new byte[Math.Min(count, 81920)];
            using var received = new MemoryStream(chunk.Length);
            int offset = 0;

            while (offset < count)
            {
                int bytesRead = await stream.ReadAsync(chunk, 0, Math.Min(chunk.Length, count - offset), token);
                if (bytesRead == 0) break;
                received.Write(chunk, 0, bytesRead);
                offset += bytesRead;
            }

            return received.ToArray();
        }

        private static bool IsHeadlessLicense()
        {
            try
            {
                // Any failure of the license check counts as not headless, which keeps the
                // not-connected log in SendAsync at warning level.
                return License.LicenseManager.IsHeadlessMode();
            }
            catch
            {
                return false;
            }
        }


    }
}
