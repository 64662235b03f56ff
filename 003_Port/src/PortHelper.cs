/*
 * Tests whether an IPv4 TCP port can be bound, and picks random ports until one passes that test;
 * GetAvaliablePort calls IsAvaliable on each candidate.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Port
{
    public class PortHelper
    {
        /// <summary>
        /// 指定端口是否可用
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool IsAvaliable(int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            var isAvaliable = false;
            try
            {
                // A successful bind on all interfaces is the test; any exception, such as the port
                // being in use, means not available.
                socket.Bind(new IPEndPoint(IPAddress.Any, port));
                isAvaliable = true;
            }
            catch
            {
                isAvaliable = false;
            }
            finally
            {
                socket.Close();
            }

            return isAvaliable;
        }

        /// <summary>
        /// 取得可用的端口
        /// </summary>
        /// <returns></returns>
        public int GetAvaliablePort()
        {
            var r = new Random();
            // Next excludes its upper bound, so candidates run from 1024 to 65534.
            var port = r.Next(1024, 65535);//一般port=1024-65535均为可用端口（0-1024为操作系统保留占用的端口）
            while (!IsAvaliable(port))
            {
                port = r.Next(1024, 65535);
            }
            return port;
        }
    }
}
