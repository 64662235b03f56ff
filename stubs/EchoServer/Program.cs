// Stand-in for the server that 001_Client2 talks to: listens on 127.0.0.1:4530 and sends back every chunk each client sends, until that client closes.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EchoServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 4530));
            listener.Listen(100);
            Console.WriteLine("Echo 127.0.0.1:4530 ...");
            while (true)
            {
                var client = listener.Accept();
                new Thread(() => Echo(client)) { IsBackground = true }.Start();
            }
        }

        static void Echo(Socket client)
        {
            var buffer = new byte[1024];
            try
            {
                int read;
                while ((read = client.Receive(buffer)) > 0)
                    client.Send(buffer, 0, read, SocketFlags.None);
            }
            catch (SocketException) { }
            client.Close();
        }
    }
}
