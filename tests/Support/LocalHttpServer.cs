using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrateTia.Tests.Support;

/// <summary>A local HTTP endpoint on 127.0.0.1 that answers each request with the handler's reply.</summary>
public sealed class LocalHttpServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);
    public sealed record Reply(int Status, string Body = "", IDictionary<string, string>? Headers = null, byte[]? Bytes = null);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, Reply> _handler;

    public LocalHttpServer(Func<Request, Reply> handler)
    {
        _handler = handler;
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A loopback port that nothing listens on at the moment of asking.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public ConcurrentQueue<Request> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, await reader.ReadToEndAsync(),
                (WebHeaderCollection)context.Request.Headers);
            Requests.Enqueue(request);
            var reply = _handler(request);
            context.Response.StatusCode = reply.Status;
            foreach (var header in reply.Headers ?? new Dictionary<string, string>())
            {
                context.Response.Headers[header.Key] = header.Value;
            }
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Body);
            if (request.Method != "HEAD")
            {
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
