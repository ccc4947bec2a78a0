using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using BrateTia.Tests.Support;
using SharedLib;
using SharedLib.Security;

namespace BrateTia.Tests.SharedLib;

public class IpcTests
{
    private static string UniquePipe() => "BrateTia.Test." + Guid.NewGuid().ToString("N");

    [Fact] // S19
    public async Task ServiceIpc_RequestReachesTheHandlerAndTheAnswerComesBack()
    {
        var pipe = UniquePipe();
        IpcCallerIdentity? seen = null;
        await using var server = new ServiceIpcServer(pipe,
            _ => (IpcCommandCategory.Read, string.Empty),
            (message, caller, _) =>
            {
                seen = caller;
                return Task.FromResult(new IpcResponse { Success = true, Payload = JsonSerializer.Serialize(new DeviceContextPayload { DeviceId = message.Parameter }) });
            },
            () => string.Empty,
            TestEnvironment.Logger);
        server.Start(default);

        var response = await new ServiceIpcClient(TestEnvironment.Logger, pipe)
            .SendAsync(new IpcMessage { Command = IpcCommand.GetClientDeviceContext, Parameter = "dev-9" }, TimeSpan.FromSeconds(10), default);

        Assert.True(response.Success, response.Error);
        Assert.Equal("dev-9", JsonSerializer.Deserialize<DeviceContextPayload>(response.Payload!)!.DeviceId);
        Assert.True(seen!.IsOwner);
        Assert.StartsWith("u-", seen.UserScopeId);
    }

    [Fact]
    public async Task ServiceIpc_DeniedCommandAndMissingServerFailCleanly()
    {
        var pipe = UniquePipe();
        var handled = false;
        await using var server = new ServiceIpcServer(pipe,
            _ => (IpcCommandCategory.LicenseWrite, string.Empty),
            (_, _, _) => { handled = true; return Task.FromResult(new IpcResponse { Success = true }); },
            () => "S-1-5-21-someone-else",
            TestEnvironment.Logger);
        server.Start(default);
        var client = new ServiceIpcClient(TestEnvironment.Logger, pipe);

        using (var raw = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await raw.ConnectAsync(5000);
            await raw.WriteAsync(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(int.MaxValue)), 0, 4);
            // A length past the server's limit closes the connection without waiting for the body.
            Assert.Equal(0, await raw.ReadAsync(new byte[1], 0, 1).WaitAsync(TimeSpan.FromSeconds(10)));
        }

        var denied = await client.SendAsync(new IpcMessage { Command = IpcCommand.AssertLicense }, TimeSpan.FromSeconds(10), default);
        var isRoot = Environment.UserName == "root";
        Assert.Equal(isRoot, denied.Success); // an administrator may always write the licence
        Assert.Equal(isRoot, handled);

        var unreachable = await new ServiceIpcClient(TestEnvironment.Logger, UniquePipe())
            .SendAsync(new IpcMessage { Command = IpcCommand.GetMachineLicenseInfo }, TimeSpan.FromMilliseconds(300), default);
        Assert.False(unreachable.Success);
    }

    [Fact]
    public void ServiceIpcAuthorizer_Rules()
    {
        var user = new IpcCallerIdentity("S-1", "u-1", IsOwner: false, IsAdministrator: false);
        var owner = user with { IsOwner = true };
        var admin = user with { IsAdministrator = true };
        Assert.True(ServiceIpcAuthorizer.Authorize(IpcCommandCategory.Read, null, user).Allowed);
        Assert.True(ServiceIpcAuthorizer.Authorize(IpcCommandCategory.UserScoped, "U-1", user).Allowed);
        Assert.False(ServiceIpcAuthorizer.Authorize(IpcCommandCategory.UserScoped, "u-2", user).Allowed);
        Assert.True(ServiceIpcAuthorizer.Authorize(IpcCommandCategory.UserScoped, "u-2", admin).Allowed);
        Assert.NotNull(ServiceIpcAuthorizer.Authorize(IpcCommandCategory.LicenseWrite, null, user).DenyReason);
        Assert.True(ServiceIpcAuthorizer.Authorize(IpcCommandCategory.LicenseWrite, null, owner).Allowed);
    }

    [Fact] // S18: when the client goes, the server ends that connection and the next client gets the next message.
    public async Task IpcManager_ServerExchangesFramedMessagesWithAClient()
    {
        var pipe = UniquePipe();
        var received = new BlockingCollection<IpcMessage>();
        using var cts = new CancellationTokenSource();
        _ = IpcManager.StartAsync(m => { received.Add(m); return Task.CompletedTask; }, cts.Token, TestEnvironment.Logger, isServer: true, pipeName: pipe);
        var inventory = JsonSerializer.Serialize(new IpcMessage { Command = IpcCommand.ProcessInventory, Parameter = "{}" });
        try
        {
            using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                await client.ConnectAsync(5000);
                await PipeFrames.WriteFrameAsync(client, inventory);
                Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(10)));
                Assert.Equal(IpcCommand.ProcessInventory, message.Command);

                Assert.True(IpcManager.IsConnected);
                Assert.True(await IpcManager.SendAsync(new IpcMessage { Command = IpcCommand.Shutdown }));
                var reply = JsonSerializer.Deserialize<IpcMessage>(await PipeFrames.ReadFrameAsync(client))!;
                Assert.Equal(IpcCommand.Shutdown, reply.Command);
            }

            // The next client reconnects as the engine does until the server waits again.
            NamedPipeClientStream? next = null;
            IpcMessage? taken = null;
            for (var attempt = 0; attempt < 10 && taken is null; attempt++)
            {
                next?.Dispose();
                next = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await next.ConnectAsync(5000);
                    await PipeFrames.WriteFrameAsync(next, inventory);
                }
                catch (IOException)
                {
                }
                received.TryTake(out taken, TimeSpan.FromSeconds(2));
            }
            using var connected = next!;
            Assert.True(taken is not null, "the server did not take the next client");
            Assert.True(await IpcManager.SendAsync(new IpcMessage { Command = IpcCommand.GetDatabaseInfo }));
            Assert.Equal(IpcCommand.GetDatabaseInfo, JsonSerializer.Deserialize<IpcMessage>(await PipeFrames.ReadFrameAsync(next!))!.Command);
        }
        finally
        {
            IpcManager.Stop();
            cts.Cancel();
        }
    }
}
