/*
 * Main creates a ServerSocket, hands its Access method a callback that starts a receive loop
 * printing each message through Receive, then blocks forever in Server.Listen on port 8888.
 */
using System;
using System.Net.Sockets;

namespace SocketServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var serverSocket = new ServerSocket();
            serverSocket.Access("0.0.0.0", () => serverSocket.Receive(new Program().Receive));
            // 服务器始终在监听8888端口
            Server.Listen(8888);
        }

        /// <summary>
        /// 接收客户端传递来的消息(Client -> Server)
        /// </summary>
        /// <param name="Msg">具体的消息</param>
        public void Receive(string Msg)
        {
            Console.WriteLine("Receive：" + Msg);
        }
    }
}
