/*
 * Drives both servers over loopback TCP. Server.Listen runs on a background thread on a port from
 * PortHelper and must answer "ok<EOF>" to each message ending in "<EOF>", including one whose mark
 * arrives late. It must close without answering when the client stops first. ServerSocket uses the
 * fixed port 8889 with UTF-8 text and no mark.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Port;
using SocketServer;
using Xunit;

public class SocketServerTests
{
    // Server's events are static: clients that send nothing must come before any message,
    // several, so that one has closed before the server accepts it.
    [Fact]
    public void ListenAnswersOkToEachMessageAfterAClientThatLeftWithoutSending()
    {
        int port = new PortHelper().GetAvaliablePort();
        new Thread(() => Server.Listen(port)) { IsBackground = true }.Start();
        for (int i = 0; i < 5; i++) Connect(port).Dispose();
        // ReadToEnd in Exchange returns only once the server closes, so this also checks that the
        // server closes after replying.
        Assert.Equal("ok<EOF>", Exchange(port, "XXXX.com"));
        Assert.Equal("ok<EOF>", Exchange(port, "second"));
        using (var client = Connect(port))
        {
            client.GetStream().Write(Encoding.Default.GetBytes("hi"));
            // The pause splits "hi" and the mark into separate reads, so the server must keep the
            // earlier chunk until the mark comes.
            Thread.Sleep(500);
            client.GetStream().Write(Encoding.Default.GetBytes("<EOF>"));
            Assert.Equal("ok<EOF>", new StreamReader(client.GetStream()).ReadToEnd());
        }
        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            stream.Write(Encoding.Default.GetBytes("partial"));
            // Shutting down the send side ends the stream with no mark; an empty read-back means
            // the server closed without replying.
            client.Client.Shutdown(SocketShutdown.Send);
            Assert.Equal("", new StreamReader(stream).ReadToEnd());
        }
    }

    [Fact]
    public void ServerSocketTakesPlainTextOn8889UntilTheClientCloses()
    {
        var serverSocket = new ServerSocket();
        var received = new BlockingCollection<string>();
        serverSocket.Access("127.0.0.1", () => serverSocket.Receive(received.Add));
        using (var peer = Connect(8889))
        {
            peer.GetStream().Write(Encoding.UTF8.GetBytes("hello 你好"));
            Assert.True(received.TryTake(out string message, 5000));
            Assert.Equal("hello 你好", message);
            serverSocket.Send("ok 好");
            byte[] expected = Encoding.UTF8.GetBytes("ok 好");
            byte[] answer = new byte[expected.Length];
            peer.GetStream().ReadExactly(answer);
            Assert.Equal(expected, answer);
            byte[] split = Encoding.UTF8.GetBytes("  spaced  你");
            // "你" is three UTF-8 bytes; holding back its last byte leaves an incomplete character
            // in the first read, and the joined result checks that nothing is lost or garbled
            // across the split.
            peer.GetStream().Write(split, 0, split.Length - 1);
            Assert.True(received.TryTake(out string first, 5000));
            peer.GetStream().Write(split, split.Length - 1, 1);
            Assert.True(received.TryTake(out string second, 5000));
            Assert.Equal("  spaced  你", first + second);
        }
        Assert.False(received.TryTake(out _, 500));
    }

    static TcpClient Connect(int port)
    {
        // Up to 50 refused attempts are retried 100 ms apart, about 5 seconds in all, which gives
        // a listener time to start; the 51st failure is thrown.
        for (int i = 0; ; i++)
        {
            try { return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 }; }
            catch (SocketException) when (i < 50) { Thread.Sleep(100); }
        }
    }

    static string Exchange(int port, string text)
    {
        using var client = Connect(port);
        client.GetStream().Write(Encoding.Default.GetBytes(text + "<EOF>"));
        return new StreamReader(client.GetStream(), Encoding.Default).ReadToEnd();
    }
}
