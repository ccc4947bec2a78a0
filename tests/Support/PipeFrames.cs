using System.Net;
using System.Text;

namespace BrateTia.Tests.Support;

/// <summary>The IPC pipes' framing (4-byte big-endian length, UTF-8 JSON), for a test playing the peer.</summary>
public static class PipeFrames
{
    public static async Task WriteFrameAsync(Stream stream, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        await stream.WriteAsync(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)), 0, 4);
        await stream.WriteAsync(body, 0, body.Length);
        await stream.FlushAsync();
    }

    public static async Task<string> ReadFrameAsync(Stream stream)
    {
        async Task<byte[]> ReadExact(int count)
        {
            var buffer = new byte[count];
            for (var offset = 0; offset < count;)
            {
                offset += await stream.ReadAsync(buffer, offset, count - offset).WaitAsync(TimeSpan.FromSeconds(10));
            }
            return buffer;
        }
        var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(await ReadExact(4), 0));
        return Encoding.UTF8.GetString(await ReadExact(length));
    }
}

/// <summary>A host lifetime that never signals, for an orchestrator built outside a host.</summary>
public sealed class NoLifetime : Microsoft.Extensions.Hosting.IHostApplicationLifetime
{
    public CancellationToken ApplicationStarted => CancellationToken.None;
    public CancellationToken ApplicationStopping => CancellationToken.None;
    public CancellationToken ApplicationStopped => CancellationToken.None;
    public void StopApplication() { }
}
