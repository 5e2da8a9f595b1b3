using System;
using System.Linq;
using System.Net.Sockets;

namespace Symbol.RFID1
{
    /// <summary>
    /// Socket and hex-text helpers used by ReaderClient.
    /// </summary>
    public class SocketExtensions
    {
        /// <summary>
        /// Turns TCP keep-alive on: the first probe after keepAliveTime ms of silence, then one
        /// every keepAliveInterval ms.
        /// </summary>
        public void SetKeepAlive(Socket socket, uint keepAliveTime, uint keepAliveInterval)
        {
            byte[] values = new byte[12];
            BitConverter.GetBytes(1u).CopyTo(values, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(values, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(values, 8);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.IOControl(IOControlCode.KeepAliveValues, values, null);
        }

        /// <summary>
        /// "00041D02" gives the bytes 00 04 1D 02.
        /// </summary>
        public byte[] ToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// Upper-case hex pairs joined by the separator.
        /// </summary>
        public string ToHexSeparatorString(byte[] bytes, string separator)
        {
            return string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// False once the peer has closed the link: the socket reads as readable with nothing
        /// available.
        /// </summary>
        public bool SocketConnected(Socket socket)
        {
            return !(socket.Poll(1000, SelectMode.SelectRead) && socket.Available == 0);
        }
    }
}
