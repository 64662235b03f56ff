/*
 * Binds a TCP listener to port 8889 on the given IPv4 address and accepts exactly one client
 * asynchronously. The accepted socket is stored in the inherited communicateSocket before the
 * callback runs, so the callback can already use it.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SocketServer
{
    public class ServerSocket : SocketFunc
    {
        /// <summary>
        /// 在IP的8889端口监听，接受一个客户端后执行AccessAciton
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="AccessAciton"></param>
        public override void Access(string IP, Action AccessAciton)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Parse(IP), 8889));
            listener.Listen(1);
            listener.BeginAccept(ar =>
            {
                communicateSocket = listener.EndAccept(ar);
                AccessAciton();
            }, null);
        }
    }
}
