/*
 * A loopback TcpListener on a system-chosen port takes the server's place. One test reads what
 * Client.Send writes; the other feeds Client.Receive a message in two pieces and collects each
 * SendCompleted text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ScoketClient;
using Xunit;

public class ScoketClientTests
{
    [Fact]
    public void SendWritesTheTextFollowedByTheEndMark()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Send can run before AcceptTcpClient because the started listener queues the connection
        // until it is accepted.
        new Client().Send("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "XXXX.com 你好");
        using var peer = listener.AcceptTcpClient();
        peer.ReceiveTimeout = 5000;
        // On .NET, Encoding.Default is UTF-8, so each Chinese character adds three bytes to the
        // expected array.
        byte[] expected = Encoding.Default.GetBytes("XXXX.com 你好<EOF>");
        byte[] received = new byte[expected.Length];
        peer.GetStream().ReadExactly(received);
        Assert.Equal(expected, received);
        listener.Stop();
    }

    [Fact]
    public async Task ReceiveRaisesSendCompletedOnceWhenTheEndMarkArrives()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new Client();
        var messages = new List<string>();
        client.SendCompleted += messages.Add;
        // A second Receive on the same client must wait for its own message.
        for (int i = 0; i < 2; i++)
        {
            // Receive blocks until the mark arrives, so it runs on the thread pool; WaitAsync
            // fails the test after 5 seconds instead of hanging.
            var receive = Task.Run(() => client.Receive("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, ""));
            using var peer = listener.AcceptTcpClient();
            var stream = peer.GetStream();
            stream.Write(Encoding.Default.GetBytes("hello "));
            // The pause makes the two writes likely arrive as separate reads, so Receive must join
            // chunks before finding the mark and must drop the mark itself.
            Thread.Sleep(100);
            stream.Write(Encoding.Default.GetBytes("world 你好<EOF>"));
            await receive.WaitAsync(TimeSpan.FromSeconds(5));
        }
        Assert.Equal(new[] { "hello world 你好", "hello world 你好" }, messages);
        listener.Stop();
    }
}
