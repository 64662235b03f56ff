/*
 * Abstract base for one connected socket, with UTF-8 sending, a self-repeating receive loop and an
 * Access method that subclasses must supply. Receive posts a 1024-byte read, decodes the bytes,
 * hands the text to the caller's action, then posts the next read.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace SocketServer
{
    public abstract class SocketFunc
    {
        public Socket communicateSocket = null;
        /// <summary>
        /// A Decoder keeps leftover bytes between calls, so a UTF-8 character split across two
        /// reads is completed on the next chunk.
        /// </summary>
        private Decoder decoder = Encoding.UTF8.GetDecoder();

        #region access存取网络函数
        /// <summary>
        /// 设置ip,pot后要执行的动作
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="AccessAciton"></param>
        public abstract void Access(string IP, Action AccessAciton);
        #endregion

        #region send发送函数
        /// <summary>
        /// 发送消息给其他节点
        /// </summary>
        /// <param name="message"></param>
        public void Send(string message)
        {
            // Sending before a connection exists throws instead of starting a send.
            if(!communicateSocket.Connected)
            {
                throw new Exception("还没有建立连接, 不能发送消息");
            }

            byte[] sendBytes = Encoding.UTF8.GetBytes(message);
            communicateSocket.BeginSend(sendBytes, 0, sendBytes.Length, SocketFlags.None, ar => 
            {
                //Send回调函数
            }, null);
        }
        #endregion

        #region receive接受函数
        /// <summary>
        /// 接受消息
        /// </summary>
        public void Receive(Action<string> ReceiveAction)
        {
            // Each call allocates its own buffer, so a pending read never shares storage with
            // another.
            byte[] msg = new byte[1024];
            communicateSocket.BeginReceive(msg, 0, msg.Length, SocketFlags.None, ar =>
            {
                //Receive回调
                int read = communicateSocket.EndReceive(ar);
                // A zero-byte read means the peer closed the connection. Returning without
                // reposting ends the loop.
                if (read == 0) return;
                char[] chars = new char[decoder.GetCharCount(msg, 0, read)];
                decoder.GetChars(msg, 0, read, chars, 0);
                ReceiveAction(new string(chars));
                // The next read is posted only after the action returns, so chunks reach it in
                // order.
                Receive(ReceiveAction);
            }, null);
        }
        #endregion
    }
}
