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
        Assert.Equal("ok<EOF>", Exchange(port, "XXXX.com"));
        Assert.Equal("ok<EOF>", Exchange(port, "second"));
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
        }
        Assert.False(received.TryTake(out _, 500));
    }

    static TcpClient Connect(int port)
    {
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
