/*
 * Checks that a SignalSocket which closes itself with code 4000 gets that code through its third
 * Start callback, against a local server whose /signal endpoint echoes the close status.
 */
using Microsoft.AspNetCore.Builder;

namespace BrideDex.Tests;

public sealed class SignalSocketTests
{
    [Fact]
    public async Task CloseReportsTheServersCloseReply()
    {
        // Port 0 lets the operating system pick a free port, and server.Urls holds the real bound
        // address once StartAsync returns.
        await using var server = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        server.UseWebSockets();
        server.Map("/signal", async context =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var result = await socket.ReceiveAsync(new byte[64], default);
            await socket.CloseOutputAsync(result.CloseStatus!.Value, null, default);
        });
        await server.StartAsync();
        var closed = new TaskCompletionSource<int>();
        var client = new SignalSocket(server.Urls.First().Replace("http", "ws") + "/signal");
        client.Start(() => client.Close(4000), _ => { }, closed.SetResult);
        Assert.Equal(4000, await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
