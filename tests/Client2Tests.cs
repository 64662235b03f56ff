/*
 * Runs the built Client2.dll as a child process against a loopback listener on port 4530. It
 * checks that everything the client writes before closing, decoded as UTF-16, holds ten copies of
 * its message prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class Client2Tests
{
    [Fact]
    public void MainSendsTenUnicodeMessagesTo4530()
    {
        // The listener is started before the process so that the port is already open when the
        // client connects.
        var listener = new TcpListener(IPAddress.Loopback, 4530);
        listener.Start();
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Client2.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var client2 = Process.Start(start);
        try
        {
            using var peer = listener.AcceptTcpClient();
            // CopyTo returns only when the client closes; this timeout makes a read that is idle
            // for 10 seconds throw instead of hanging.
            peer.ReceiveTimeout = 10000;
            var received = new MemoryStream();
            // Main's Console.ReadKey throws on redirected input, so the process ends and closes the connection.
            peer.GetStream().CopyTo(received);
            string text = Encoding.Unicode.GetString(received.ToArray());
            Assert.Equal(10, Regex.Matches(text, "Message from client : ").Count);
        }
        finally
        {
            // Killing in finally stops a client that is still running after a failed read.
            client2.Kill();
            listener.Stop();
        }
    }
}
