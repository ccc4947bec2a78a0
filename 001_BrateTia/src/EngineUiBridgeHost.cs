/*
 * Runs a loopback HTTP and WebSocket bridge that lets browser pages exchange messages with the
 * engine over IPC. RunAsync binds the first candidate port that works, starts the accept loop,
 * starts IpcManager with HandleIpcMessageAsync as its inbound handler, and arms the status timer.
 * WebSocket clients with an allowlisted Origin are registered in _clients and sent a ready frame,
 * the device context and a forced status frame. After that they may ask to start the engine or
 * forward allowlisted status commands, and IPC messages are broadcast back to every open client.
 * Device and license data come from blocking one-shot service requests, and every socket write
 * passes through a per-socket lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SharedLib;

internal sealed class EngineUiBridgeHost : IDisposable
{
    /// <summary>
    /// Read on each access, so the next URL built picks up a config change; a missing setting falls
    /// back to the fixed page address.
    /// </summary>
    private static string ClientDevicePageUrl => SharedLib.Config.AppConfig.Get("DeviceHubPageUrl") ?? "https://console.bratetia.example/device-hub.html";
    /// <summary>
    /// Tried in order by RunAsync, and the first one the listener can start on is used.
    /// </summary>
    private static readonly int[] CandidatePorts = [58439, 58440, 58441, 58442, 58443, 58444, 58445, 58446, 58447, 58448];

    // Origins explicitly allowed to open the bridge WebSocket. We intentionally do
    // NOT trust HttpListener's own prefix matching because a browser tab on any
    // host could connect to ws://127.0.0.1:<port>/bridge/. The Origin check is
    // what guards the upgrade.
    private static readonly HashSet<string> AllowedOrigins = new(StringComparer.OrdinalIgnoreCase)
    {
        "https://bratetia.example",
        "https://console.bratetia.example",
        "http://localhost:8080",
        "http://127.0.0.1:8080"
    };

    // Web UI clients are only permitted to request status-style operations.
    private static readonly HashSet<IpcCommand> AllowedClientCommands = new()
    {
        IpcCommand.GetDatabaseInfo,
        IpcCommand.GetHeartbeatInterval,
        IpcCommand.GetBaselineMode,
        IpcCommand.GetModeTransitionStatus,
        IpcCommand.HealthStatus,
        IpcCommand.UeipStatus,
        IpcCommand.AsrRuleList,
        IpcCommand.QuarantineList
    };

    private readonly ILogger _logger;
    private readonly int[] _candidatePorts;
    /// <summary>
    /// Open sockets keyed by a per-connection id. A socket is added when its upgrade is accepted
    /// and removed by its handler's finally block, or by BroadcastAsync once it is no longer open
    /// or a send to it fails.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new();
    /// <summary>
    /// Static and weakly keyed, so each socket gets one lock created on its first send, and the
    /// entry does not keep the socket alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WebSocket, SemaphoreSlim> SendLocks = new();
    /// <summary>
    /// Created stopped in the constructor; RunAsync arms it and Dispose stops it.
    /// </summary>
    private readonly System.Threading.Timer _statusTimer;
    private HttpListener? _listener;
    /// <summary>
    /// UTC ticks written with Interlocked by MarkActivity and read with Interlocked.Read, so
    /// readers on other threads never see a torn 64-bit value.
    /// </summary>
    private long _lastActivityUtcTicks;
    /// <summary>
    /// Null until the first status broadcast, so the first timer tick always publishes; after that
    /// only a change in IPC state, or a forced call, publishes.
    /// </summary>
    private bool? _lastBroadcastIpcConnected;
    /// <summary>
    /// Zero until RunAsync binds a port. RunAsync treats zero as every candidate having failed, and
    /// BuildClientDeviceUrl embeds whatever value is here.
    /// </summary>
    private int _chosenPort;

    /// <summary>
    /// Raised from HandleIpcMessageAsync when the service sends Shutdown; a handler that throws is
    /// logged and ignored.
    /// </summary>
    public event Action? ServiceShutdownRequested;

    public EngineUiBridgeHost(ILogger logger)
        : this(logger, CandidatePorts)
    {
    }

    internal EngineUiBridgeHost(ILogger logger, IEnumerable<int> candidatePorts)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        // Duplicates are dropped so no port is tried twice, for example [58439, 58439, 58440]
        // becomes [58439, 58440]. A null sequence throws here, and an empty one is rejected just
        // below.
        _candidatePorts = candidatePorts?.Distinct().ToArray() ?? throw new ArgumentNullException(nameof(candidatePorts));
        if (_candidatePorts.Length == 0)
        {
            throw new ArgumentException("At least one candidate port is required.", nameof(candidatePorts));
        }
        // Due time and period are both infinite, so no tick fires until RunAsync arms the timer;
        // errors in the callback are caught inside PublishBridgeStatusIfChangedAsync.
        _statusTimer = new System.Threading.Timer(async _ => await PublishBridgeStatusIfChangedAsync(), null, Timeout.Infinite, Timeout.Infinite);
        // Seeds the activity clock, so LastActivityUtc reports construction time until something
        // else marks activity.
        MarkActivity();
    }

    /// <summary>
    /// Binds synchronously and returns an already completed task, while the accept loop runs on a
    /// background task tied to the token. Throws InvalidOperationException, carrying the last bind
    /// error, when no candidate port can be started.
    /// </summary>
    public Task RunAsync(CancellationToken token)
    {
        Exception? lastException = null;
        foreach (var port in _candidatePorts)
        {
            // Only the loopback address is bound, so only local connections reach the listener.
            var prefix = $"http://127.0.0.1:{port}/bridge/";
            var listener = new HttpListener();
            try
            {
                // Both Add and Start can throw, for example when the port is in use; either way
                // the listener is closed and the next candidate is tried. With [58439, 58440] and
                // 58439 taken, the bridge ends up on 58440.
                listener.Prefixes.Add(prefix);
                listener.Start();
                _listener = listener;
                _chosenPort = port;
                _logger.LogInformation("[EngineUiBridge] HTTP bridge listening on {Prefix}", prefix);
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "[EngineUiBridge] Port {Port} unavailable; trying next candidate", port);
                try { listener.Close(); } catch { }
                continue;
            }
            // Reached only after a successful Start, which stops the search at the first port that
            // binds.
            break;
        }

        if (_chosenPort == 0)
        {
            throw new InvalidOperationException(
                $"No bridge port available in range {_candidatePorts[0]}..{_candidatePorts[^1]}",
                lastException);
        }

        // Not awaited: the loop handles its own accept errors, and the token or disposing the
        // listener ends it.
        _ = Task.Run(() => AcceptLoopAsync(token), token);
        IpcManager.StartAsync(
            HandleIpcMessageAsync,
            token,
            _logger,
            publishActiveTrustRecord: false,
            trustedClientApplicationId: "8fb7dd3d-dccc-4182-8e20-b21b3bfea341");
        // First status check after 2 seconds, then one every 3 seconds; only a change in IPC
        // connectivity is broadcast.
        _statusTimer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
        return Task.CompletedTask;
    }

    public string GetClientPageUrl()
    {
        return BuildClientDeviceUrl();
    }

    /// <summary>
    /// Makes one blocking service request through GetDeviceContext; on failure it returns empty ids
    /// with both flags false.
    /// </summary>
    public (bool IsLicensed, string OrgId, string DeviceId, bool NeedsLicenseRegistration) GetLicenseSnapshot()
    {
        var context = GetDeviceContext();
        return (context.IsLicensed, context.OrgId, context.DeviceId, context.NeedsLicenseRegistration);
    }

    public (bool IsLicensed, string OrgId, string DeviceId, string Token) GetDeviceContextSnapshot()
    {
        var context = GetDeviceContext();
        return (context.IsLicensed, context.OrgId, context.DeviceId, context.Token);
    }

    /// <summary>
    /// Makes two blocking service requests, device context first and then license info; if the
    /// license request yields nothing, OrgId and IsLicensed come from the context.
    /// </summary>
    public LicenseInfoSnapshot GetLicenseInfoSnapshot()
    {
        var context = GetDeviceContext();
        return BuildLicenseInfoSnapshot(context);
    }

    public Task<(bool Success, int Attempt, string Message)> StartServerWithRetriesAsync(int maxRetries, int retryDelaySeconds, CancellationToken token)
        => StartEngineWithRetriesAsync(maxRetries, retryDelaySeconds, token);

    public int ActiveClientCount => _clients.Count;

    public bool IsEngineIpcConnected => IpcManager.IsConnected;

    public DateTimeOffset LastActivityUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastActivityUtcTicks);
            // Zero is treated as no recorded activity and reports the current time, so a caller
            // measuring idle time would see none.
            return ticks > 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Applies the same checks as the msec-client-command path of HandleClientMessageAsync, for
    /// callers in the same process, and returns the result instead of sending an ack.
    /// </summary>
    public async Task<(bool Success, string Message, string CommandId)> ForwardClientCommandAsync(string? commandText, string? parameter)
    {
        try
        {
            // Parsing ignores case and also accepts numeric text, so the allowlist is what rejects
            // anything outside the status commands. For example "healthstatus" parses to
            // HealthStatus, is accepted and is returned as "HealthStatus"; a rejected request
            // echoes the raw text back.
            if (string.IsNullOrWhiteSpace(commandText) ||
                !Enum.TryParse<IpcCommand>(commandText, true, out var command) ||
                !AllowedClientCommands.Contains(command))
            {
                return (false, "Command is not allowed.", commandText ?? string.Empty);
            }

            var message = new IpcMessage
            {
                Command = command,
                Parameter = parameter ?? string.Empty
            };
            // False means the IPC send did not go through, and it is reported as not connected
            // rather than as an error.
            var sent = await IpcManager.SendAsync(message);
            return sent
                ? (true, "Request sent.", command.ToString())
                : (false, "BrateTia is not connected right now.", command.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EngineUiBridge] Failed forwarding command from host form");
            return (false, "Command forwarding failed.", commandText ?? string.Empty);
        }
    }

    /// <summary>
    /// Runs until the token is cancelled or the listener is disposed; any other accept error is
    /// logged and the loop keeps serving.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken token)
    {
        var listener = _listener ?? throw new InvalidOperationException("Bridge listener is not started.");
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext? context = null;
            try
            {
                // WaitAsync lets cancellation end the wait without closing the listener; the
                // pending GetContextAsync is left for Dispose to end.
                context = await listener.GetContextAsync().WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[EngineUiBridge] Accept loop error");
                continue;
            }

            if (context is null)
            {
                continue;
            }

            if (context.Request.IsWebSocketRequest)
            {
                // Enforce Origin on the HTTP upgrade. Browsers always send Origin on cross-origin
                // WebSocket upgrades; a missing Origin implies a non-browser caller, which we also
                // reject for the bridge endpoint.
                var origin = context.Request.Headers["Origin"];
                if (string.IsNullOrEmpty(origin) || !AllowedOrigins.Contains(origin))
                {
                    _logger.LogWarning(
                        "[EngineUiBridge] Rejecting WebSocket upgrade: Origin '{Origin}' not in allowlist",
                        origin ?? "<missing>");
                    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    context.Response.Close();
                    continue;
                }

                MarkActivity();
                // Each connection gets its own task, so the loop can accept the next request while
                // this one runs.
                _ = Task.Run(() => HandleWebSocketClientAsync(context, token), token);
            }
            else
            {
                // Plain HTTP requests get a status reply with CORS headers. The request's Origin
                // is echoed back, or "*" when none is sent, so page scripts can read this probe
                // response without opening the socket.
                var origin = context.Request.Headers["Origin"];
                context.Response.Headers["Access-Control-Allow-Origin"] = string.IsNullOrEmpty(origin) ? "*" : origin;
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] = "*";
                context.Response.Headers["Access-Control-Max-Age"] = "3600";
                // A preflight request ends here with 204 and no body.
                if (string.Equals(context.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    continue;
                }

                // Every other method and path under the prefix gets the same fixed JSON body.
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes("{\"success\":true,\"service\":\"bratetia-device-hub\"}");
                try
                {
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length, token);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "[EngineUiBridge] HTTP client left before its status was written");
                }
            }
        }
    }

    /// <summary>
    /// Handles one accepted upgrade from registration to teardown. The client receives, in order,
    /// the ready frame, the device context with license details, and a forced status frame. Each
    /// text message is then handled in turn until the socket closes, an empty message arrives or
    /// the token is cancelled.
    /// </summary>
    private async Task HandleWebSocketClientAsync(HttpListenerContext context, CancellationToken token)
    {
        WebSocket? socket = null;
        // Stays empty until the socket is registered, so the finally block only removes and logs a
        // client that was actually added.
        Guid clientId = Guid.Empty;
        try
        {
            var webSocketContext = await context.AcceptWebSocketAsync(subProtocol: null);
            socket = webSocketContext.WebSocket;
            clientId = Guid.NewGuid();
            _clients[clientId] = socket;
            MarkActivity();
            _logger.LogInformation("[EngineUiBridge] WebSocket client connected. Active clients: {ClientCount}", _clients.Count);

            await SendJsonAsync(socket, new
            {
                type = "msec-bridge-ready",
                now = DateTimeOffset.UtcNow
            }, token);

            // Blocks this task on synchronous service requests: the device context here, then
            // license info inside BuildLicenseInfoPayload. On failure the client gets empty ids
            // and isLicensed false.
            var contextInfo = GetDeviceContext();
            // Only presence flags and the token length are logged, never the values themselves.
            _logger.LogInformation(
                "[EngineUiBridge] Sending device context to client. OrgIdPresent={HasOrgId}, DeviceIdPresent={HasDeviceId}, TokenLength={TokenLength}, Licensed={IsLicensed}",
                !string.IsNullOrWhiteSpace(contextInfo.OrgId),
                !string.IsNullOrWhiteSpace(contextInfo.DeviceId),
                contextInfo.Token?.Length ?? 0,
                contextInfo.IsLicensed);
            await SendJsonAsync(socket, new
            {
                type = "msec-device-context",
                orgId = contextInfo.OrgId,
                deviceId = contextInfo.DeviceId,
                token = contextInfo.Token,
                isLicensed = contextInfo.IsLicensed,
                licenseInfo = BuildLicenseInfoPayload(contextInfo),
                now = DateTimeOffset.UtcNow
            }, token);
            // Forced so the new client learns the current IPC state even when it hasn't changed;
            // the frame goes to every other client as well.
            await PublishBridgeStatusIfChangedAsync(force: true);

            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var message = await ReceiveTextMessageAsync(socket, token);
                // Both a Close frame, which returns null, and an empty text message end the loop.
                if (string.IsNullOrWhiteSpace(message))
                {
                    break;
                }

                MarkActivity();
                await HandleClientMessageAsync(socket, message, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EngineUiBridge] WebSocket client error");
        }
        finally
        {
            if (clientId != Guid.Empty)
            {
                _clients.TryRemove(clientId, out _);
                MarkActivity();
                _logger.LogInformation("[EngineUiBridge] WebSocket client disconnected. Active clients: {ClientCount}", _clients.Count);
            }

            if (socket is not null)
            {
                try
                {
                    if (socket.State == WebSocketState.Open)
                    {
                        // CancellationToken.None lets the close handshake still be tried after the
                        // service token is cancelled. Close errors are ignored because the socket
                        // is disposed regardless.
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
                    }
                }
                catch
                {
                }

                socket.Dispose();
            }
        }
    }

    /// <summary>
    /// Only two message types do anything, msec-start-server and msec-client-command; any other
    /// type, or a message without a type, is ignored without a reply. Invalid JSON, or a type that
    /// isn't a JSON string, throws into the catch and is only logged, so the sender gets no ack.
    /// </summary>
    private async Task HandleClientMessageAsync(WebSocket socket, string message, CancellationToken token)
    {
        try
        {
            // Previews are cut at 500 characters, so a 600-character message logs its first 500
            // followed by "...".
            _logger.LogInformation(
                "[EngineUiBridge] Client message received. Length={Length}, Preview={Preview}",
                message.Length,
                message.Length > 500 ? message[..500] + "..." : message);

            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;

            if (string.Equals(type, "msec-start-server", StringComparison.OrdinalIgnoreCase))
            {
                // Messages are handled one at a time, so this can hold the connection's receive
                // loop for about 30 seconds (3 attempts with 10 seconds of polling each) before
                // the ack is sent.
                var started = await StartEngineWithRetriesAsync(maxRetries: 3, retryDelaySeconds: 10, token);
                await SendJsonAsync(socket, new
                {
                    type = "msec-start-server-ack",
                    success = started.Success,
                    attempt = started.Attempt,
                    message = started.Message,
                    now = DateTimeOffset.UtcNow
                }, token);
                // Forced so every client sees the state after the start attempt, whether or not
                // the engine came up.
                await PublishBridgeStatusIfChangedAsync(force: true);
                return;
            }

            if (!string.Equals(type, "msec-client-command", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var commandText = root.TryGetProperty("command", out var commandElement)
                ? commandElement.GetString()
                : null;
            // A missing or JSON-null parameter becomes an empty string; a non-string value makes
            // GetString throw into the catch below.
            var parameterText = root.TryGetProperty("parameter", out var parameterElement)
                ? parameterElement.GetString() ?? string.Empty
                : string.Empty;

            // Same allowlist rule as ForwardClientCommandAsync; a rejected command is acknowledged
            // with success false and the raw text.
            if (string.IsNullOrWhiteSpace(commandText) ||
                !Enum.TryParse<IpcCommand>(commandText, true, out var command) ||
                !AllowedClientCommands.Contains(command))
            {
                await SendJsonAsync(socket, new
                {
                    type = "msec-client-command-ack",
                    command = commandText ?? string.Empty,
                    success = false,
                    message = "Command is not allowed.",
                    now = DateTimeOffset.UtcNow
                }, token);
                return;
            }

            // The ack only reports whether the request was handed to IPC; any reply from the
            // engine arrives later through HandleIpcMessageAsync as a broadcast notification.
            var sent = await IpcManager.SendAsync(new IpcMessage
            {
                Command = command,
                Parameter = parameterText
            });
            await SendJsonAsync(socket, new
            {
                type = "msec-client-command-ack",
                command = command.ToString(),
                success = sent,
                message = sent ? "Request sent." : "BrateTia is not connected right now.",
                now = DateTimeOffset.UtcNow
            }, token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EngineUiBridge] Failed to handle bridge command message");
        }
    }

    /// <summary>
    /// Runs for each inbound IPC message. Broadcasts are started without awaiting so slow sockets
    /// don't hold up the IPC side, and the method always returns a completed task.
    /// </summary>
    private Task HandleIpcMessageAsync(IpcMessage message)
    {
        if (message.Command == IpcCommand.Shutdown)
        {
            // The service is shutting down. Relay a terminate frame to any open
            // device-hub tabs, then signal that this process should close.
            _logger.LogInformation(
                "[EngineUiBridge] Service sent Shutdown; relaying terminate to UI and exiting.");
            // Not awaited, so ServiceShutdownRequested may run before the terminate frame has
            // reached every client.
            _ = BroadcastAsync(new
            {
                type = "msec-engine-terminate",
                reason = "service-shutdown",
                now = DateTimeOffset.UtcNow
            });
            try
            {
                ServiceShutdownRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[EngineUiBridge] ServiceShutdownRequested handler threw (non-fatal).");
            }
            return Task.CompletedTask;
        }

        // Every other command is forwarded to all clients as a notification carrying its name and
        // parameter.
        _ = BroadcastAsync(new
        {
            type = "msec-engine-notification",
            command = message.Command.ToString(),
            parameter = message.Parameter,
            now = DateTimeOffset.UtcNow
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from the timer with force false, and after a connect or start request with force
    /// true. For example, if the last broadcast was true and IPC is still connected, an unforced
    /// call returns without sending. If IPC has dropped, it records false and broadcasts the
    /// reconnecting message.
    /// </summary>
    private async Task PublishBridgeStatusIfChangedAsync(bool force = false)
    {
        try
        {
            var ipcConnected = IpcManager.IsConnected;
            if (!force && _lastBroadcastIpcConnected.HasValue && _lastBroadcastIpcConnected.Value == ipcConnected)
            {
                return;
            }

            // Recorded before broadcasting, so a failed broadcast is not retried until the state
            // changes again or a forced call comes in.
            _lastBroadcastIpcConnected = ipcConnected;
            await BroadcastAsync(new
            {
                type = "msec-bridge-status",
                ipcConnected,
                message = ipcConnected ? "BrateTia is ready." : "BrateTia is reconnecting.",
                now = DateTimeOffset.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[EngineUiBridge] Failed to publish bridge status");
        }
    }

    /// <summary>
    /// Sends to clients one after another over a snapshot, so entries can be removed during the
    /// loop. A socket that isn't open, or whose send throws, is dropped from _clients but not
    /// disposed here.
    /// </summary>
    private async Task BroadcastAsync(object payload)
    {
        if (_clients.IsEmpty)
        {
            return;
        }

        foreach (var item in _clients.ToArray())
        {
            var socket = item.Value;
            if (socket.State != WebSocketState.Open)
            {
                _clients.TryRemove(item.Key, out _);
                continue;
            }

            try
            {
                // CancellationToken.None because broadcasts come from the timer and from IPC
                // callbacks, neither of which has a token.
                await SendJsonAsync(socket, payload, CancellationToken.None);
            }
            catch
            {
                _clients.TryRemove(item.Key, out _);
            }
        }
    }

    /// <summary>
    /// Collects frames into one message until EndOfMessage, reading 8 KB at a time, so longer
    /// messages are joined across reads; a Close frame returns null. Frames are decoded as UTF-8
    /// whatever their message type.
    /// </summary>
    private static async Task<string?> ReceiveTextMessageAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            var segment = new ArraySegment<byte>(buffer);
            var result = await socket.ReceiveAsync(segment, token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            if (result.Count > 0)
            {
                ms.Write(buffer, 0, result.Count);
            }

            if (result.EndOfMessage)
            {
                break;
            }
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static async Task SendJsonAsync(WebSocket socket, object payload, CancellationToken token)
    {
        // Serialized with default options, so anonymous property names are written exactly as
        // declared, for example isLicensed stays camel case.
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        // A WebSocket takes one send at a time; acks, broadcasts and notifications share the socket.
        var sendLock = SendLocks.GetValue(socket, _ => new SemaphoreSlim(1, 1));
        // The wait honours the token; if it is cancelled, the send never happens and the lock is
        // never taken.
        await sendLock.WaitAsync(token);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, token);
        }
        finally
        {
            sendLock.Release();
        }
    }

    private string BuildClientDeviceUrl()
    {
        try
        {
            var wsTarget = $"ws://127.0.0.1:{_chosenPort}/bridge/";
            var escapedWs = Uri.EscapeDataString(wsTarget);
            return $"{ClientDevicePageUrl}?bridgeWs={escapedWs}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EngineUiBridge] Failed to build client device URL. Falling back to bridge-less URL.");
            return ClientDevicePageUrl;
        }
    }

    /// <summary>
    /// A missing payload or any exception yields empty ids and token, with IsLicensed and
    /// NeedsLicenseRegistration both false.
    /// </summary>
    private DeviceContextInfo GetDeviceContext()
    {
        try
        {
            var payload = RequestServicePayload<SharedLib.Security.DeviceContextPayload>(IpcCommand.GetClientDeviceContext);
            if (payload is null)
            {
                return new DeviceContextInfo(string.Empty, string.Empty, string.Empty, false, false);
            }

            _logger.LogInformation(
                "[EngineUiBridge] Device context resolved via service pipe. Licensed={IsLicensed}, OrgIdPresent={HasOrgId}, DeviceIdPresent={HasDeviceId}, AuthTokenPresent={HasToken}, NeedsLicenseRegistration={NeedsLicense}",
                payload.IsLicensed,
                !string.IsNullOrWhiteSpace(payload.OrgId),
                !string.IsNullOrWhiteSpace(payload.DeviceId),
                !string.IsNullOrWhiteSpace(payload.Token),
                payload.NeedsLicenseRegistration);

            return new DeviceContextInfo(payload.OrgId, payload.DeviceId, payload.Token, payload.IsLicensed, payload.NeedsLicenseRegistration);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[EngineUiBridge] Failed to resolve device context from service pipe.");
            return new DeviceContextInfo(string.Empty, string.Empty, string.Empty, false, false);
        }
    }

    /// <summary>
    /// Opens a new service client on each call and blocks the calling thread until the reply
    /// arrives or the 5-second timeout ends. Returns null when the call fails or the payload is
    /// blank; deserialization errors propagate to the caller, whose catch handles them.
    /// </summary>
    private T? RequestServicePayload<T>(IpcCommand command) where T : class
    {
        var client = new SharedLib.Security.ServiceIpcClient(_logger);
        var response = client.SendAsync(new IpcMessage { Command = command }, TimeSpan.FromSeconds(5), CancellationToken.None).GetAwaiter().GetResult();
        if (!response.Success || string.IsNullOrWhiteSpace(response.Payload))
        {
            _logger.LogWarning(
                "[EngineUiBridge] Service request {Command} did not return data. Error={Error}",
                command,
                response.Error ?? "(none)");
            return null;
        }

        return JsonSerializer.Deserialize<T>(response.Payload);
    }

    /// <summary>
    /// Launches a new instance of the current executable, then polls IpcManager.IsConnected once
    /// per second for retryDelaySeconds after each launch. Returns attempt 0 when IPC is already
    /// connected or the executable is missing, the attempt number that connected, or maxRetries on
    /// failure. With 3 and 10 that means up to three launches and about 30 seconds of polling.
    /// </summary>
    private async Task<(bool Success, int Attempt, string Message)> StartEngineWithRetriesAsync(int maxRetries, int retryDelaySeconds, CancellationToken token)
    {
        if (IpcManager.IsConnected)
        {
            return (true, 0, "BrateTia is already running.");
        }

        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return (false, 0, "Engine executable path not found.");
        }

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // The returned Process, if any, is disposed at once; only the IPC connection is
                // watched, not the process itself.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = Program.SelfLaunchArguments(exePath, string.Empty),
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath)!
                })?.Dispose();
                _logger.LogInformation("[EngineUiBridge] Start engine attempt {Attempt}/{MaxAttempts}", attempt, maxRetries);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[EngineUiBridge] Start engine attempt {Attempt} failed", attempt);
            }

            var waitUntil = DateTimeOffset.UtcNow.AddSeconds(retryDelaySeconds);
            while (DateTimeOffset.UtcNow < waitUntil && !token.IsCancellationRequested)
            {
                if (IpcManager.IsConnected)
                {
                    return (true, attempt, "BrateTia is ready.");
                }

                // Cancellation makes Task.Delay throw OperationCanceledException, which propagates
                // to the caller.
                await Task.Delay(1000, token);
            }
        }

        return (false, maxRetries, "BrateTia could not reconnect after retries.");
    }

    /// <summary>
    /// Turns the snapshot into camel-case properties for the device-context frame, making a license
    /// service request of its own.
    /// </summary>
    private object BuildLicenseInfoPayload(DeviceContextInfo contextInfo)
    {
        var snapshot = BuildLicenseInfoSnapshot(contextInfo);
        return new
        {
            orgId = snapshot.OrgId,
            licenseOrgId = snapshot.LicenseOrgId,
            licenseType = snapshot.LicenseType,
            licenseEmail = snapshot.LicenseEmail,
            licenseKeyMasked = snapshot.LicenseKeyMasked,
            isLicensed = snapshot.IsLicensed
        };
    }

    /// <summary>
    /// The null-payload path and the exception path both fall back to the context's OrgId and
    /// IsLicensed, with every other field blank.
    /// </summary>
    private LicenseInfoSnapshot BuildLicenseInfoSnapshot(DeviceContextInfo contextInfo)
    {
        try
        {
            var payload = RequestServicePayload<SharedLib.Security.LicenseInfoPayload>(IpcCommand.GetMachineLicenseInfo);
            if (payload is null)
            {
                return new LicenseInfoSnapshot(
                    contextInfo.OrgId,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    contextInfo.IsLicensed);
            }

            return new LicenseInfoSnapshot(
                payload.OrgId,
                payload.LicenseOrgId,
                payload.LicenseType,
                payload.LicenseEmail,
                payload.LicenseKeyMasked,
                payload.IsLicensed);
        }
        catch
        {
            return new LicenseInfoSnapshot(
                contextInfo.OrgId,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                contextInfo.IsLicensed);
        }
    }

    /// <summary>
    /// Carries the device-context reply inside this class; Token is sent to WebSocket clients,
    /// while the logs record only its length.
    /// </summary>
    private readonly record struct DeviceContextInfo(
        string OrgId,
        string DeviceId,
        string Token,
        bool IsLicensed,
        bool NeedsLicenseRegistration);

    public readonly record struct LicenseInfoSnapshot(
        string OrgId,
        string LicenseOrgId,
        string LicenseType,
        string LicenseEmail,
        string LicenseKeyMasked,
        bool IsLicensed);

    /// <summary>
    /// Called on construction, on each allowlisted upgrade, on connect and disconnect, and on each
    /// received message.
    /// </summary>
    private void MarkActivity()
    {
        Interlocked.Exchange(ref _lastActivityUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    /// <summary>
    /// Stops the timer so no status broadcast starts, then stops IPC so no notifications arrive,
    /// then disposes the client sockets, and finally stops and closes the listener. Each step
    /// catches its own errors so the later steps still run.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _statusTimer.Dispose();
        }
        catch { }

        try
        {
            IpcManager.Stop();
        }
        catch { }

        // Sockets are disposed without a close handshake.
        foreach (var client in _clients.Values)
        {
            try { client.Dispose(); } catch { }
        }
        _clients.Clear();

        try
        {
            _listener?.Stop();
            _listener?.Close();
            _listener = null;
        }
        catch { }
    }
}
