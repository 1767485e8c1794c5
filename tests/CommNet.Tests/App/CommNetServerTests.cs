/*
 * Checks that a CommNetServer on a free loopback port hands a JSON request sent over TCP to its
 * RECEIVED_MESSAGE event, with the server as sender and the text unchanged, and that after Stop
 * the port refuses connections.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Comm.Net.CommNetCoreServer;
using Xunit;

namespace CommNet.Tests.App;

/// <summary>
/// The loopback TCP server the web app sends its requests to.
/// </summary>
public class CommNetServerTests
{
    [Fact]
    public async Task A_request_sent_over_tcp_reaches_RECEIVED_MESSAGE()
    {
        // Port 0 makes the OS pick a free port. The probe is stopped at once so that the server
        // can bind that port next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var server = new CommNetServer(IPAddress.Loopback, port);
        // TrySetResult keeps only the first message, so a second event does not throw inside the
        // server's handler.
        var received = new TaskCompletionSource<(object, string)>();
        server.RECEIVED_MESSAGE += (sender, e) => received.TrySetResult((sender, e.Message));
        Assert.True(server.Start());

        const string request = "{\"requestType\":1,\"payload\":{\"callType\":0}}";
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(request));

            // WaitAsync turns a message that never arrives into a TimeoutException after 10
            // seconds, so the test fails instead of hanging.
            var (sender, message) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Same(server, sender);
            Assert.Equal(request, message);
        }

        Assert.True(server.Stop());
        // Stopped, the port no longer takes connections.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }
}
