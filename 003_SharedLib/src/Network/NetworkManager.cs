/*
 * Sends outbound HTTP requests through one static, process-wide manager and keeps running totals
 * of attempts, failures and declared byte counts, which GetUsageStats snapshots. The Get, Head,
 * HeadWithoutRedirect, Post and GetBytes helpers only build a request message and hand it to one
 * of three send loops: SendAsync, SendAsyncBytes, or SendWithoutRedirectAsync, which uses its own
 * short-lived client. The first two buffer the request body once so CloneRequest can rebuild a
 * fresh message for each retry, and they share the transient-status list and ComputeRetryDelay.
 * Configure sets the logger and retry count that every loop reads; until it runs, logging is
 * skipped and the count is 2.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SharedLib.Network
{
    /// <summary>
    /// Centralized HTTP wrapper to record bytes sent/received and provide consistent request handling.
    /// Uses a single shared HttpClient for all outbound requests.
    /// </summary>
    public static class NetworkManager
    {
        /// <summary>
        /// Shared by SendAsync and SendAsyncBytes for the whole process; SendWithoutRedirectAsync
        /// builds its own client because it needs redirects turned off.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private static ILogger? _logger;
        /// <summary>
        /// Retries after the first attempt: the default 2 allows up to 3 attempts, 0 allows one,
        /// and a negative value makes every send loop skip sending and return a failed result.
        /// </summary>
        private static int _maxRetries = 2;
        /// <summary>
        /// Sum of declared request Content-Length values; changed together with _bytesReceived
        /// under _lock.
        /// </summary>
        private static long _bytesSent;
        private static long _bytesReceived;
        /// <summary>
        /// Both counters count attempts, not calls: a call that gets a 503 and then succeeds on the
        /// retry adds 2 requests and 1 failure.
        /// </summary>
        private static int _totalRequests;
        private static int _totalFailures;
        /// <summary>
        /// Guards the two byte totals so a stats snapshot never sees one updated without the other;
        /// the request and failure counters use Interlocked instead.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Set once during type initialization and reported as the start of the usage window.
        /// </summary>
        private static readonly DateTime _startTime;

        /// <summary>
        /// Runs once, before the class is first used, so every SendAsync and SendAsyncBytes call
        /// gets this User-Agent and timeout.
        /// </summary>
        static NetworkManager()
        {
            _startTime = DateTime.UtcNow;
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "BrateTia-Security-Tool/2.0 (+https://console.securitytool.example)");
            // A client timeout raises TaskCanceledException without the caller's token being
            // cancelled, so SendAsync and SendAsyncBytes treat it as an ordinary exception and
            // retry it.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Configures the NetworkManager with a logger instance
        /// </summary>
        /// <param name="logger">Logger instance to use for network operations</param>
        public static void Configure(ILogger logger, int maxRetries = 2)
        {
            // The send loops read _maxRetries on each pass of their while condition, so changing
            // it here while a call is running changes how many attempts that call has left.
            _logger = logger;
            _maxRetries = maxRetries;
        }

        /// <summary>
        /// Builds a GET message and returns SendAsync's result, including its retry behavior.
        /// </summary>
        public static async Task<NetworkResult> GetAsync(string url, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            return await SendAsync(req, ct);
        }

        /// <summary>
        /// Same as GetAsync with HEAD; the result body is normally empty.
        /// </summary>
        public static async Task<NetworkResult> HeadAsync(string url, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Head, url);
            return await SendAsync(req, ct);
        }

        /// <summary>
        /// Issue a HEAD request that does NOT auto-follow redirects.
        /// </summary>
        public static async Task<NetworkResult> HeadWithoutRedirectAsync(string url, CancellationToken ct = default)
        {
            // This message is never sent itself; SendWithoutRedirectAsync copies it into a fresh
            // message on every attempt.
            var req = new HttpRequestMessage(HttpMethod.Head, url);
            return await SendWithoutRedirectAsync(req, ct);
        }

        public static async Task<NetworkResult> PostAsync(string url, HttpContent content, CancellationToken ct = default)
        {
            // The caller's content becomes the prototype body that SendAsync reads into a buffer
            // before the first attempt.
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            return await SendAsync(req, ct);
        }

        /// <summary>
        /// Returns a NetworkResult instead of throwing for HTTP errors and network exceptions; only
        /// cancellation of ct escapes. The first attempt sends the caller's own message, later
        /// attempts send clones, and this method never disposes the caller's message.
        /// </summary>
        public static async Task<NetworkResult> SendAsync(HttpRequestMessage request, CancellationToken ct = default)
        {
            int attempt = 0;
            Exception? lastEx = null;

            // Buffer the request body ONCE up front so every attempt & retry
            // can rebuild the outbound message without losing bytes.
            byte[]? bodyBytes = null;
            Dictionary<string, IEnumerable<string>>? contentHeaders = null;
            // Snapshots the body and its content headers, such as Content-Type, so CloneRequest
            // can rebuild both for each retry.
            if (request.Content is not null)
            {
                try
                {
                    bodyBytes = await request.Content.ReadAsByteArrayAsync(ct);
                    contentHeaders = new Dictionary<string, IEnumerable<string>>();
                    foreach (var h in request.Content.Headers)
                        contentHeaders[h.Key] = h.Value;
                }
                catch
                {
                    // Body read failed — leave bodyBytes null and reuse the original message (cannot retry safely)
                    bodyBytes = null;
                    contentHeaders = null;
                }
            }

            var current = request;
            // False only when a body exists but could not be read; such a request gets a single
            // attempt, even on transient statuses or exceptions.
            bool canRetry = request.Content is null || bodyBytes is not null;

            // With _maxRetries = 2 the loop runs for attempts 1, 2 and 3; attempt is incremented
            // at the top of the try, so the catch sees the number of the attempt that failed.
            while (attempt <= _maxRetries)
            {
                try
                {
                    attempt++;
                    _logger?.LogDebug("NetworkManager: Sending request to {Url}, attempt {Attempt}", current.RequestUri, attempt);
                    Interlocked.Increment(ref _totalRequests);

                    // Declared Content-Length of the outgoing body, or 0 when there is no body or
                    // no length; counted whatever the outcome.
                    long reqBytes = current.Content?.Headers.ContentLength ?? 0;

                    var response = await _httpClient.SendAsync(current, ct);
                    // Uses the declared length, not the bytes read below, so a response without
                    // Content-Length adds 0 to the totals.
                    long respBytes = response.Content.Headers.ContentLength ?? 0;
                    // The default send buffers the whole response, so reading it as a string and
                    // then as bytes both see the full body.
                    var body = await response.Content.ReadAsStringAsync(ct);
                    var bodyBytesResp = await response.Content.ReadAsByteArrayAsync(ct);

                    // Response and content headers are merged into one map; a key present in both
                    // keeps the content header's value, and multiple values are joined with
                    // commas, so two Vary values become "Accept,Origin".
                    var headers = new Dictionary<string, string>();
                    foreach (var h in response.Headers)
                    {
                        headers[h.Key] = string.Join(",", h.Value);
                    }
                    foreach (var h in response.Content.Headers)
                    {
                        headers[h.Key] = string.Join(",", h.Value);
                    }

                    lock (_lock)
                    {
                        _bytesSent += reqBytes;
                        _bytesReceived += respBytes;
                    }

                    // Any 2xx status; FinalUri comes from the response's request message, which
                    // differs from the requested URL when the shared client followed a redirect.
                    if (response.IsSuccessStatusCode)
                    {
                        return new NetworkResult
                        {
                            Success = true,
                            StatusCode = (int)response.StatusCode,
                            ResponseBody = body,
                            ResponseBytes = bodyBytesResp,
                            BytesSent = reqBytes,
                            BytesReceived = respBytes,
                            Headers = headers,
                            FinalUri = response.RequestMessage?.RequestUri?.ToString()
                        };
                    }

                    var statusCode = (int)response.StatusCode;
                    // Counted for every non-2xx attempt, including ones that are then retried.
                    Interlocked.Increment(ref _totalFailures);

                    // Retry only on TRANSIENT HTTP statuses.
                    // Fail-fast (no retry): 4xx - these won't change between attempts:
                    //   401/403  AUTH_FAILURE   — bad/expired credentials
                    //   404      CLIENT_NOT_FOUND — target doesn't exist
                    //   410, 413, 415, 422 — request shape problems
                    // Retry: 408/425/429/502/503/504 — those have a realistic chance of recovery.
                    bool isTransient = statusCode is 408 or 425 or 429 or 502 or 503 or 504;
                    // attempt <= _maxRetries means another attempt is still allowed: with the
                    // default 2, a 503 on attempts 1 and 2 is retried, while a 503 on attempt 3 is
                    // returned as a failure.
                    if (isTransient && attempt <= _maxRetries && canRetry)
                    {
                        // Without Retry-After, a 503 on attempt 1 waits 1000 ms plus 0–249 ms of
                        // jitter, and one on attempt 2 waits 2000 ms plus jitter.
                        var delay = ComputeRetryDelay(attempt, response, statusCode);

                        _logger?.LogWarning(
                            "NetworkManager: Request to {Url} returned {Status}; retrying in {Delay}ms (attempt {Attempt}/{Max})",
                            current.RequestUri, statusCode, (int)delay.TotalMilliseconds, attempt, _maxRetries + 1);

                        // Releases the response before waiting; only clones created by this loop
                        // are disposed, leaving the caller's message to the caller.
                        try { response.Dispose(); } catch { }
                        if (!ReferenceEquals(current, request))
                        {
                            try { current.Dispose(); } catch { }
                        }
                        // Cancellation during this wait raises OperationCanceledException with ct
                        // cancelled, which the first catch below rethrows to the caller.
                        await Task.Delay(delay, ct);
                        // Clones are always built from the caller's original message, so each
                        // retry carries the same headers and body as the first attempt.
                        current = CloneRequest(request, bodyBytes, contentHeaders);
                        continue;
                    }

                    // Reached for non-transient statuses such as 404, and for a transient status
                    // once retries are used up or canRetry is false; the body and headers are
                    // still returned.
                    _logger?.LogWarning("NetworkManager: Request to {Url} failed with status {Status}", current.RequestUri, response.StatusCode);
                    return new NetworkResult
                    {
                        Success = false,
                        StatusCode = statusCode,
                        Error = $"HTTP {statusCode} {response.ReasonPhrase}",
                        ResponseBody = body,
                        ResponseBytes = bodyBytesResp,
                        BytesSent = reqBytes,
                        BytesReceived = respBytes,
                        Headers = headers,
                        FinalUri = response.RequestMessage?.RequestUri?.ToString()
                    };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only the caller's own cancellation propagates; a client timeout falls to the
                    // next handler and is retried like any other exception.
                    throw;
                }
                catch (Exception ex)
                {
                    // Also catches failures while reading the response body after a send, which
                    // then repeat the whole request.
                    lastEx = ex;
                    _logger?.LogError(ex, "NetworkManager: Exception on request to {Url}, attempt {Attempt}", current.RequestUri, attempt);
                    Interlocked.Increment(ref _totalFailures);
                    // With the default 2, an exception on attempt 3 ends the call; the byte fields
                    // of the result are 0 whatever was sent.
                    if (attempt > _maxRetries || !canRetry)
                    {
                        return new NetworkResult
                        {
                            Success = false,
                            Error = ex.Message,
                            StatusCode = 0,
                            BytesSent = 0,
                            BytesReceived = 0,
                            Headers = new Dictionary<string, string>()
                        };
                    }
                    if (!ReferenceEquals(current, request))
                    {
                        try { current.Dispose(); } catch { }
                    }
                    // Waits grow linearly after exceptions, 500 ms after attempt 1 and 1000 ms
                    // after attempt 2, with no jitter and no Retry-After.
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct);
                    current = CloneRequest(request, bodyBytes, contentHeaders);
                }
            }

            // Reached only when the loop body never runs, that is when _maxRetries is negative;
            // otherwise every pass either returns or loops again with attempt still in range.
            return new NetworkResult
            {
                Success = false,
                Error = lastEx?.Message ?? "Unknown error",
                Headers = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// Build a fresh HttpRequestMessage from a prototype, reusing the
        /// already-buffered body bytes. HttpRequestMessage instances can only
        /// be sent once, so retries must construct a new one each time.
        /// </summary>
        private static HttpRequestMessage CloneRequest(
            HttpRequestMessage original,
            byte[]? bodyBytes,
            Dictionary<string, IEnumerable<string>>? contentHeaders)
        {
            // Copies the method, URI, request headers and body only; no other property of the
            // original message is carried over.
            var clone = new HttpRequestMessage(original.Method, original.RequestUri);

            // Copy request-level headers (Authorization, User-Agent override, etc.)
            foreach (var h in original.Headers)
                clone.Headers.TryAddWithoutValidation(h.Key, h.Value);

            // A null body yields a message without content, which matches a prototype that had
            // none, because SendAsync never retries when a body existed but bodyBytes is null.
            if (bodyBytes is not null)
            {
                // Content headers come from the snapshot taken before the first send, since a new
                // ByteArrayContent starts without the original Content-Type.
                clone.Content = new System.Net.Http.ByteArrayContent(bodyBytes);
                if (contentHeaders is not null)
                    foreach (var h in contentHeaders)
                        clone.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            return clone;
        }

        /// <summary>
        /// Compute an exponential-backoff-with-jitter delay for the next retry.
        /// Honors a server-provided <c>Retry-After</c> header when present (capped at 60s).
        /// Base = 500ms × 2^attempt, capped at 8s, plus 0-250ms random jitter to
        /// avoid synchronized retry storms across many concurrent telemetry pushes.
        /// </summary>
        private static TimeSpan ComputeRetryDelay(int attempt, HttpResponseMessage response, int status)
        {
            // Caps only the server-provided waits; the computed backoff below has its own 8000 ms
            // ceiling.
            static TimeSpan Cap(TimeSpan t) => t > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : t;

            // Server-hinted backoff wins when parseable.
            RetryConditionHeaderValue? ra = response.Headers.RetryAfter;
            // Retry-After carries either seconds (Delta) or an HTTP date (Date); "Retry-After:
            // 120" gives a Delta of 120 s, which Cap reduces to 60 s.
            if (ra is not null)
            {
                if (ra.Delta.HasValue && ra.Delta.Value > TimeSpan.Zero)
                    return Cap(ra.Delta.Value);
                // A zero delta or a date already in the past gives no positive wait and falls
                // through to the computed backoff.
                if (ra.Date.HasValue)
                {
                    var delta = ra.Date.Value - DateTimeOffset.UtcNow;
                    if (delta > TimeSpan.Zero) return Cap(delta);
                }
            }

            // attempt 1 gives 1000 ms, 2 gives 2000, 3 gives 4000, 4 gives 8000, and every later
            // attempt stays at 8000.
            int baseMs = (int)Math.Min(8000, 500 * Math.Pow(2, attempt));
            // The upper bound of Next is exclusive, so the jitter is 0–249 ms.
            int jitter = Random.Shared.Next(0, 250);
            return TimeSpan.FromMilliseconds(baseMs + jitter);
        }

        /// <summary>
        /// Sends a request without automatically following redirects.
        /// Redirect (3xx) responses are reported as success.
        /// </summary>
        public static async Task<NetworkResult> SendWithoutRedirectAsync(HttpRequestMessage request, CancellationToken ct = default)
        {
            // Retries only after exceptions: every HTTP status, including 429 or 503, is returned
            // from the first response. Each attempt builds its own handler, client and copy of the
            // request, so the caller's message itself is never sent.
            int attempt = 0;
            Exception? lastEx = null;

            while (attempt <= _maxRetries)
            {
                try
                {
                    attempt++;
                    _logger?.LogDebug("NetworkManager: Sending request (no redirect) to {Url}, attempt {Attempt}", request.RequestUri, attempt);
                    Interlocked.Increment(ref _totalRequests);

                    // Taken from the caller's content rather than the copy, so it is the caller's
                    // declared length or 0.
                    long reqBytes = request.Content?.Headers.ContentLength ?? 0;

                    // Create HttpClient WITHOUT auto-redirect handler
                    using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                    // The handler and client are disposed when the try block exits, after the
                    // response body has been read into body.
                    using var noRedirectClient = new HttpClient(handler);
                    noRedirectClient.DefaultRequestHeaders.Add("User-Agent", "BrateTia-Security-Tool/2.0 (+https://console.securitytool.example)");
                    // Allows 15 seconds per attempt instead of the shared client's 10 minutes; a
                    // timeout here is caught below and retried.
                    noRedirectClient.Timeout = TimeSpan.FromSeconds(15); // Keep a short timeout for redirect validation

                    // Clone request to avoid disposed object access
                    var requestClone = new HttpRequestMessage(request.Method, request.RequestUri);
                    if (request.Content != null)
                    {
                        // The caller's content is read again on every attempt to build the copy;
                        // this read does not take ct.
                        var contentBytes = await request.Content.ReadAsByteArrayAsync();
                        requestClone.Content = new ByteArrayContent(contentBytes);
                        foreach (var h in request.Content.Headers)
                        {
                            requestClone.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                    foreach (var h in request.Headers)
                    {
                        requestClone.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }

                    // ResponseHeadersRead returns as soon as the headers arrive; the string read
                    // below then fetches the body, which can be empty for a 3xx or a HEAD
                    // response.
                    var response = await noRedirectClient.SendAsync(requestClone, HttpCompletionOption.ResponseHeadersRead, ct);
                    long respBytes = response.Content.Headers.ContentLength ?? 0;
                    var body = await response.Content.ReadAsStringAsync();

                    var headers = new Dictionary<string, string>();
                    foreach (var h in response.Headers)
                    {
                        headers[h.Key] = string.Join(",", h.Value);
                    }
                    foreach (var h in response.Content.Headers)
                    {
                        headers[h.Key] = string.Join(",", h.Value);
                    }

                    lock (_lock)
                    {
                        _bytesSent += reqBytes;
                        _bytesReceived += respBytes;
                    }

                    // Accept both direct success (200) and redirects (3xx) as success for registry URLs
                    if (response.IsSuccessStatusCode || ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400))
                    {
                        // For a 3xx, FinalUri is the requested URL because no redirect was
                        // followed, and the target appears in the Location entry of Headers;
                        // ResponseBytes is left unset on this path.
                        return new NetworkResult
                        {
                            Success = true,
                            StatusCode = (int)response.StatusCode,
                            ResponseBody = body,
                            BytesSent = reqBytes,
                            BytesReceived = respBytes,
                            Headers = headers,
                            FinalUri = response.RequestMessage?.RequestUri?.ToString()
                        };
                    }

                    // Any other status, such as 404 or 503, fails without a retry.
                    _logger?.LogWarning("NetworkManager: Request (no redirect) to {Url} failed with status {Status}", request.RequestUri, response.StatusCode);
                    Interlocked.Increment(ref _totalFailures);
                    return new NetworkResult
                    {
                        Success = false,
                        StatusCode = (int)response.StatusCode,
                        Error = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                        BytesSent = reqBytes,
                        BytesReceived = respBytes,
                        Headers = headers,
                        FinalUri = response.RequestMessage?.RequestUri?.ToString()
                    };
                }
                catch (Exception ex)
                {
                    // Cancellation of ct is caught here too: before the last attempt the
                    // Task.Delay below throws it to the caller, but on the last attempt it comes
                    // back as a failed result.
                    lastEx = ex;
                    _logger?.LogError(ex, "NetworkManager: Exception on request (no redirect) to {Url}, attempt {Attempt}", request.RequestUri, attempt);
                    Interlocked.Increment(ref _totalFailures);
                    if (attempt > _maxRetries)
                    {
                        return new NetworkResult
                        {
                            Success = false,
                            Error = ex.Message,
                            StatusCode = 0,
                            BytesSent = 0,
                            BytesReceived = 0,
                            Headers = new Dictionary<string, string>()
                        };
                    }
                    // Same linear wait of 500 ms times attempt as the exception path of SendAsync,
                    // with no jitter.
                    await Task.Delay(500 * attempt, ct);
                }
            }

            // As in SendAsync, reached only when _maxRetries is negative and no attempt runs.
            return new NetworkResult
            {
                Success = false,
                Error = lastEx?.Message ?? "Unknown error",
                Headers = new Dictionary<string, string>()
            };
        }

        public static async Task<NetworkResult> GetBytesAsync(string url, CancellationToken ct = default)
        {
            // Like GetAsync, but the result carries only ResponseBytes and leaves ResponseBody
            // unset.
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            return await SendAsyncBytes(req, ct);
        }

        /// <summary>
        /// Same transient-status and exception retry policy as SendAsync, but the response is never
        /// read as a string.
        /// </summary>
        public static async Task<NetworkResult> SendAsyncBytes(HttpRequestMessage request, CancellationToken ct = default)
        {
            int attempt = 0;
            Exception? lastEx = null;

            // Buffer the request body ONCE up front. Without this snapshot, the first send
            // marks the HttpRequestMessage.Content as "already sent" and a retry causes
            // "The request message was already sent" — silently breaking retry behavior.
            byte[]? bodyBytes = null;
            Dictionary<string, IEnumerable<string>>? contentHeaders = null;
            // Unlike SendAsync, this body read is not wrapped in try, so a failure propagates to
            // the caller before any attempt, and every request that reaches the loop can be
            // retried.
            if (request.Content is not null)
            {
                bodyBytes = await request.Content.ReadAsByteArrayAsync(ct);
                contentHeaders = new Dictionary<string, IEnumerable<string>>();
                foreach (var h in request.Content.Headers)
                    contentHeaders[h.Key] = h.Value;
            }

            var current = request;

            while (attempt <= _maxRetries)
            {
                try
                {
                    attempt++;
                    _logger?.LogDebug("NetworkManager: Sending (bytes) request to {Url}, attempt {Attempt}", current.RequestUri, attempt);
                    Interlocked.Increment(ref _totalRequests);

                    long reqBytes = current.Content?.Headers.ContentLength ?? 0;

                    var response = await _httpClient.SendAsync(current, ct);
                    long respBytes = response.Content.Headers.ContentLength ?? 0;
                    // The body is read in full before the status check, so failed responses also
                    // return their bytes.
                    var responseBytes = await response.Content.ReadAsByteArrayAsync(ct);

                    var headers = new Dictionary<string, string>();
                    foreach (var h in response.Headers)
                    {
                        headers[h.Key] = string.Join(",", h.Value);
                    }
                    foreach (var h in response.Content.Headers)
                    {
                        headers[h.Key] = string.Join(",", h.Value);
                    }

                    lock (_lock)
                    {
                        _bytesSent += reqBytes;
                        _bytesReceived += respBytes;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return new NetworkResult
                        {
                            Success = true,
                            StatusCode = (int)response.StatusCode,
                            ResponseBytes = responseBytes,
                            BytesSent = reqBytes,
                            BytesReceived = respBytes,
                            Headers = headers,
                            FinalUri = response.RequestMessage?.RequestUri?.ToString()
                        };
                    }

                    var statusCode = (int)response.StatusCode;
                    Interlocked.Increment(ref _totalFailures);

                    // Retry only on TRANSIENT statuses — auth/4xx failures fail fast.
                    // See SendAsync above for the same policy; keeping status sets in sync.
                    bool isTransient = statusCode is 408 or 425 or 429 or 502 or 503 or 504;
                    // No canRetry check is needed because a failed body read has already left the
                    // method before the loop.
                    if (isTransient && attempt <= _maxRetries)
                    {
                        var delay = ComputeRetryDelay(attempt, response, statusCode);

                        _logger?.LogWarning(
                            "NetworkManager: Bytes request to {Url} returned {Status}; retrying in {Delay}ms (attempt {Attempt}/{Max})",
                            current.RequestUri, statusCode, (int)delay.TotalMilliseconds, attempt, _maxRetries + 1);

                        try { response.Dispose(); } catch { }
                        if (!ReferenceEquals(current, request))
                        {
                            try { current.Dispose(); } catch { }
                        }
                        await Task.Delay(delay, ct);
                        current = CloneRequest(request, bodyBytes, contentHeaders);
                        continue;
                    }

                    _logger?.LogWarning("NetworkManager: Bytes request to {Url} failed with status {Status}", current.RequestUri, response.StatusCode);
                    return new NetworkResult
                    {
                        Success = false,
                        StatusCode = statusCode,
                        Error = $"HTTP {statusCode} {response.ReasonPhrase}",
                        ResponseBytes = responseBytes,
                        BytesSent = reqBytes,
                        BytesReceived = respBytes,
                        Headers = headers,
                        FinalUri = response.RequestMessage?.RequestUri?.ToString()
                    };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    _logger?.LogError(ex, "NetworkManager: Exception on (bytes) request to {Url}, attempt {Attempt}", current.RequestUri, attempt);
                    Interlocked.Increment(ref _totalFailures);
                    // Same limit as SendAsync: with the default 2, an exception on attempt 3 ends
                    // the call.
                    if (attempt > _maxRetries)
                    {
                        return new NetworkResult
                        {
                            Success = false,
                            Error = ex.Message,
                            StatusCode = 0,
                            ResponseBytes = null,
                            BytesSent = 0,
                            BytesReceived = 0,
                            Headers = new Dictionary<string, string>()
                        };
                    }
                    if (!ReferenceEquals(current, request))
                    {
                        try { current.Dispose(); } catch { }
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct);
                    current = CloneRequest(request, bodyBytes, contentHeaders);
                }
            }

            // Reached only when _maxRetries is negative and no attempt runs.
            return new NetworkResult
            {
                Success = false,
                Error = lastEx?.Message ?? "Unknown error",
                Headers = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// The counters can include attempts still in flight, whose bytes are added to the totals
        /// only after their response arrives.
        /// </summary>
        public static NetworkUsageStats GetUsageStats()
        {
            lock (_lock)
            {
                return new NetworkUsageStats
                {
                    TotalBytesSent = _bytesSent,
                    TotalBytesReceived = _bytesReceived,
                    TotalRequests = _totalRequests,
                    TotalFailures = _totalFailures,
                    StartTime = _startTime
                };
            }
        }
    }
}
