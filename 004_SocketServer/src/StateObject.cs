/*
 * Per-connection receive state: the socket, a reused read buffer and the accumulated bytes.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace SocketServer
{
    public class StateObject
    {
        public Socket workSocket = null;
        public byte[] buffer = new byte[1024];
        public List<byte> data = new List<byte>();
    }
}
