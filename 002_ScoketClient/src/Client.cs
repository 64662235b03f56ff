/*
 * Sends and receives text over TCP, appending a fixed byte sequence to each message as its end
 * marker. Send and Receive each open a new socket, begin an asynchronous connect, and block on a
 * ManualResetEvent until the callback sets it, then do the same for sending or receiving.
 * EndReceive re-arms itself, collecting chunks in a StateObject, until the bytes end with the
 * marker or the peer closes. It then hands the decoded text, without the marker, to SendCompleted
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;


namespace ScoketClient
{
    /// <summary>
    /// Carries one receive across callbacks: the socket, a 1024-byte buffer reused for each read,
    /// and data, which accumulates every byte read so far.
    /// </summary>
    public class StateObject
    {
        public Socket workSocket = null;
        public byte[] buffer = new byte[1024];
        public List<byte> data = new List<byte>();
    }

    public class Client
    {
        //定义结束标记
        private static byte[] endmark = new byte[] { 0x3c, 0x45, 0x4f, 0x46, 0x3e };

        //声明编码方式编码
        private Encoding encode = Encoding.Default;

        //数据收发全部完成通知类
        private ManualResetEvent connectDone = new ManualResetEvent(false);
        /// <summary>
        /// Calls on one instance share these events, so each method resets the ones it waits on
        /// before starting; otherwise an earlier Set would let WaitOne return at once.
        /// </summary>
        private ManualResetEvent receiveDone = new ManualResetEvent(false);
        private ManualResetEvent sendDone = new ManualResetEvent(false);

        public delegate void SendCompletedEventHandler(string message);

        private SendCompletedEventHandler eventHandlers;
        public event SendCompletedEventHandler SendCompleted
        {
            add
            {
                SendCompletedEventHandler eventHandlerOld;
                SendCompletedEventHandler eventHandlerNew;

                // Combines from a snapshot and publishes only if the field still holds it; if
                // another thread changed it meanwhile, the loop retries so no subscription is
                // lost.
                do
                {
                    eventHandlerOld = this.eventHandlers;
                    eventHandlerNew = (SendCompletedEventHandler)Delegate.Combine(eventHandlerOld, value);
                }
                while (Interlocked.CompareExchange<SendCompletedEventHandler>(ref this.eventHandlers, eventHandlerNew, eventHandlerOld) != eventHandlerOld);

            }
            remove
            {
                SendCompletedEventHandler eventhandlerOld;
                SendCompletedEventHandler eventHandlerNew;

                // Same retry loop as add; Delegate.Remove leaves the list unchanged if value is
                // absent, and yields null once the last handler is removed.
                do
                {
                    eventhandlerOld = this.eventHandlers;
                    eventHandlerNew = (SendCompletedEventHandler)Delegate.Remove(eventhandlerOld, value);
                }
                while (
                    Interlocked.CompareExchange<SendCompletedEventHandler>(
                    ref this.eventHandlers, eventHandlerNew, eventhandlerOld) != eventhandlerOld
                );
            }

        }

        /// <summary>
        /// Called from EndReceive, so handlers run on the socket callback thread, not on the thread
        /// that called Receive.
        /// </summary>
        private void OnSendCompleted(string message)
        {
            if (eventHandlers != null)
            {
                //激发事件，传入消息
                eventHandlers(message);
            }

        }
        //发送命令,host：ip地址，port:端口号，data：具体数据
        public void Send(string host, int port, string data)
        {
            //创建Socket对象
            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            connectDone.Reset();
            sendDone.Reset();
            //开始连接服务器
            clientSocket.BeginConnect(host, port, new AsyncCallback(EndConnect), clientSocket);
            // The send is begun only after EndConnect has finished the connection and signalled.
            connectDone.WaitOne();

            //把数据编码成字节数组
            byte[] buffer = AddEndMark(data);
            //开始发送数据
            clientSocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None,
                new AsyncCallback(EndSend), clientSocket);
            sendDone.WaitOne();

            Console.WriteLine("XX");

        }

        //接收返回数据
        public void Receive(string host, int port, string data)
        {
            //创建Socket对象
            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            connectDone.Reset();
            receiveDone.Reset();
            //开始连接服务器
            clientSocket.BeginConnect(host, port, new AsyncCallback(EndConnect), clientSocket);
            connectDone.WaitOne();
            //StateObject状态对象，其中封装了Socket对象。
            StateObject state = new StateObject();
            //设置状态对象中的Socket中的对象
            state.workSocket = clientSocket;

            //开始接受数据
            clientSocket.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None,
                new AsyncCallback(EndReceive), state);
            // Returns once EndReceive has seen the marker or a zero-byte read; the socket is then
            // shut down and closed.
            receiveDone.WaitOne();
            //销毁Socket对象

            DestroySocket(clientSocket);

        }
        /// <summary>
        /// 结束连接
        /// </summary>
        private void EndConnect(IAsyncResult ar)
        {
            // The socket travels in AsyncState, so this one callback serves both Send and Receive.
            Socket socket = (Socket)ar.AsyncState;
            socket.EndConnect(ar);
            connectDone.Set();
        }
        /// <summary>
        /// 结束发送
        /// </summary>
        private void EndSend(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            socket.EndSend(ar);
            sendDone.Set();

        }
        /// <summary>
        /// 结束接受
        /// </summary>
        private void EndReceive(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket socket = state.workSocket;
            int read = socket.EndReceive(ar);
            // Zero bytes means the peer closed; the wait is released without raising
            // SendCompleted, and bytes gathered without a marker are dropped.
            if (read == 0)
            {
                receiveDone.Set();
                return;
            }
            for (int i = 0; i < read; i++)
            {
                state.data.Add(state.buffer[i]);
            }
            //判断是否接受到数据。如果是NO即，未接收完整代码。那么
            //数据添加到data末尾，使数据接收完全。
            if (!IsEnd(state.data.ToArray()))
            {
                // Re-arms with the same state so chunks keep appending to data; the marker may
                // arrive split across reads, which is why the whole list is checked each time.
                socket.BeginReceive(state.buffer, 0, state.buffer.Length,
                    SocketFlags.None, new AsyncCallback(EndReceive), state);
            }
            //已找到结束标记符
            else
            {
                if (state.data.Count > 0)
                {
                    //编码返回数据
                    string message = encode.GetString(state.data.ToArray(), 0,
                        state.data.Count - endmark.Length);
                    // Subtracting the marker length strips it: of 12 bytes received, the first 7
                    // are decoded.
                    OnSendCompleted(message);
                }
                // Releases Receive from its wait; set once the marker is seen, or above when the peer
                // closes first, so a peer that stays open without it keeps Receive blocked.
                receiveDone.Set();
            }

        }
        //销毁Socket对象
        private void DestroySocket(Socket socket)
        {
            if (socket != null)
            {
                // Shutdown is attempted only on a connected socket; Close runs either way.
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);

                }
                socket.Close();
            }

        }
        //添加终结符
        private byte[] AddEndMark(string data)
        {
            byte[] sendbuffer = encode.GetBytes(data);
            // The result is the encoded text followed by the marker: 7 encoded bytes give a
            // 12-byte buffer with the marker at indices 7 to 11.
            byte[] buffer = new byte[sendbuffer.Length + endmark.Length];
            Array.Copy(sendbuffer, 0, buffer, 0, sendbuffer.Length);
            Array.Copy(endmark, 0, buffer, sendbuffer.Length, endmark.Length);
            return buffer;
        }
        /// <summary>
        /// 判断结束终结符
        /// </summary>
        private bool IsEnd(byte[] data)
        {
            // Starts true only when data can hold the marker; shorter input, including empty,
            // returns false.
            bool isEnd = data.Length >= endmark.Length;
            if (data.Length >= endmark.Length)
            {
                for (int i = 0; i < endmark.Length; i++)
                {
                    // Compares from the last byte backwards and stops at the first mismatch; only
                    // the tail counts, so a marker mid-data does not end the message.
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
