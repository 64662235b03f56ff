/*
 * Connects over TCP to port 4530 on the local machine, prints each received chunk as UTF-16 text
 * and sends ten timestamped UTF-16 messages. ReceiveMessage rearms itself after each read, reusing
 * the static buffer, until the server closes the connection.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace Client2 {
    class Program {
        static byte[] buffer = new byte[1024];
        static void Main(string[] args) {
            //准备工作：
            //建立socket，建立EndPoint，建立Connection，如果connect成功，需要一个循环来发送message，然后结束进程
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var ipAddress = IPAddress.Parse("127.0.0.1");
            client.Connect(ipAddress, 4530);
            Console.WriteLine("connect to the server");
            // Started before sending so replies are caught; the socket rides along as callback
            // state.
            client.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ReceiveMessage, client);

            int i = 0;
            while (i < 10) {
                i++;
                string message = "Message from client : " + DateTime.Now;
                var data = Encoding.Unicode.GetBytes(message);
                client.BeginSend(data, 0, data.Length, SocketFlags.None, null, null);
            }
            // Blocks Main so the receive callbacks keep running.
            Console.ReadKey();
        }

        public static void ReceiveMessage(IAsyncResult ar) {
            try {
                var client = ar.AsyncState as Socket;
                int length = client.EndReceive(ar);
                // Zero bytes means the server closed; returning without rearming ends the receive
                // loop.
                if (length == 0) return;
                string message = Encoding.Unicode.GetString(buffer, 0, length);
                Console.WriteLine(message);
                client.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ReceiveMessage, client);
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }
    }
}
