/*
 * Runs a TCP listener that takes one message per connection: bytes are gathered until they end
 * with the end-mark sequence, the text before the mark is printed, "ok" plus the mark is sent
 * back, and the socket is closed. Control runs Listen, BeginAccept, EndAccept, BeginReceive,
 * EndReceive (repeated until the mark arrives), BeginSend, then EndSend. Three shared static
 * ManualResetEvents chain these steps. acceptDone lets the listen loop post the next accept.
 * EndAccept then blocks on receiveDone, and EndReceive blocks on sendDone until the reply has gone
 * out.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketServer
{
    public static class Server
    {
        /// <summary>
        /// The same encoding decodes incoming text and encodes the reply, so clients must use it
        /// too.
        /// </summary>
        private static Encoding encode = Encoding.Default;
        private static ManualResetEvent acceptDone = new ManualResetEvent(false);
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        private static ManualResetEvent sendDone = new ManualResetEvent(false);
        /// <summary>
        /// AddEndMark appends this sequence and IsEnd looks for it at the tail. Its length is
        /// subtracted when the text is decoded.
        /// </summary>
        private static byte[] endmark = new byte[] { 0x3C, 0x45, 0x4F, 0x46, 0x3E };

        public static void Listen(int port)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(100);
            Console.WriteLine("Listen " + port + " ...");
            while (true)
            {
                // Reset before each accept so WaitOne blocks until EndAccept signals that a
                // connection has been taken.
                acceptDone.Reset();
                listener.BeginAccept(new AsyncCallback(EndAccept), listener);
                acceptDone.WaitOne();
            }
        }
        private static void EndAccept(IAsyncResult ar)
        {
            Socket listener = (Socket)ar.AsyncState;
            Socket handler = listener.EndAccept(ar);
            StateObject state = new StateObject();
            state.workSocket = handler;
            handler.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(EndReceive), state);
            // Lets the listen loop post the next accept as soon as reading has started. This
            // callback thread then waits until EndReceive finishes the message or sees the peer
            // close.
            acceptDone.Set();
            receiveDone.WaitOne();
        }
        private static void EndReceive(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;
            int read = handler.EndReceive(ar);
            // Zero bytes means the peer closed the connection. The socket is destroyed and
            // receiveDone is set, so the waiting EndAccept is released.
            if (read == 0)
            {
                DestroySocket(handler);
                receiveDone.Set();
                return;
            }
            // Only the first read bytes are valid, because the buffer is reused for every read.
            for (int i = 0; i < read; i++)
                state.data.Add(state.buffer[i]);
            // The whole accumulated list is checked, so a mark split across reads (three bytes in
            // one, two in the next) is still found.
            if (!IsEnd(state.data.ToArray()))
                handler.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(EndReceive), state);
            else
            {
                // IsEnd is only true once at least the mark's length has arrived, so Count is
                // never below five here.
                if (state.data.Count > 0)
                {
                    // Drops the trailing mark. For example, 8 received bytes decode only the first
                    // 3.
                    string content = encode.GetString(state.data.ToArray(), 0, state.data.Count - endmark.Length);
                    Console.WriteLine("Receive：" + content);
                    byte[] data = AddEndMark("ok");
                    handler.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(EndSend), handler);
                    // Blocks until EndSend has closed the socket.
                    sendDone.WaitOne();
                }
                receiveDone.Set();
            }
        }
        private static void EndSend(IAsyncResult ar)
        {
            Socket handler = (Socket)ar.AsyncState;
            handler.EndSend(ar);
            // The connection is closed right after the reply, so each connection carries one
            // message.
            DestroySocket(handler);
            sendDone.Set();
        }
        private static void DestroySocket(Socket socket)
        {
            if (socket != null)
            {
                // Shutdown is skipped on a socket that is no longer connected, but Close always
                // runs.
                if (socket.Connected)
                    socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
        }
        public static byte[] AddEndMark(string data)
        {
            byte[] temp = encode.GetBytes(data);
            // Sized to the encoded text length plus the mark's five bytes.
            byte[] retval = new byte[temp.Length + endmark.Length];
            Array.Copy(temp, 0, retval, 0, temp.Length);
            Array.Copy(endmark, 0, retval, temp.Length, endmark.Length);
            return retval;
        }
        public static bool IsEnd(byte[] data)
        {
            // Data shorter than the mark returns false. Otherwise the bytes are compared from the
            // last one backwards, and any mismatch clears the result.
            bool isEnd = data.Length >= endmark.Length;
            if (data.Length >= endmark.Length)
            {
                for (int i = 0; i < endmark.Length; i++)
                {
                    if (data[data.Length - 1 - i] != endmark[endmark.Length - 1 - i])
                    {
                        isEnd = false;
                        break;
                    }
                }
            }
            return isEnd;
        }
    }
}
