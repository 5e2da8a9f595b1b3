/*
 * Connects to a reader over TCP and turns incoming bytes into tag strings. Connect opens the
 * socket with keep-alive, starts a background thread running Receive, then sends a fixed command.
 * Receive polls for available bytes, reads them, converts the buffer to hex text and passes its
 * first 24 characters to MyEvOnDataRead through OnDataRead. Connected is the shared state: Send
 * writes only while it is true, and a failure in Connect, Receive or Send sets it false and closes
 * the socket through CloseSocket. QuitConnection aborts the receive thread before closing.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Timers;
using System.Threading;

namespace Symbol.RFID1
{
    public class ReaderClient
    {
        int _ServerPort;
        private Thread _ThdReceive = null;
        private SocketExtensions IPHelper = new SocketExtensions();
        public int ServerPort { get => _ServerPort; set => _ServerPort = value; }
        private string _ServerIPAddress;
        public string ServerIPAddress { get => _ServerIPAddress; set => _ServerIPAddress = value; }
        private bool _Connected;
        public bool Connected { get => _Connected;private set  => _Connected = value; }
        private TcpClient _ClientSocket;
        public TcpClient ClientSocket { get => _ClientSocket; private set => _ClientSocket = value; }

        private NetworkStream NetworkStream { get; set; }
        private StreamReader StreamReader { get; set; }
        public event EvOnDataRead MyEvOnDataRead;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serverIPAddress">服务器IP地址</param>
        /// <param name="serverPort">绑定端口</param>
        public ReaderClient(string serverIPAddress, int serverPort)
        {
            this.ServerIPAddress = serverIPAddress;
            this.ServerPort = serverPort;
            this.Connected = false;


        }
        /// <summary>
        /// Each dispose has its own try, so a null or failing stream, as when Connect never ran,
        /// does not stop the reader from being disposed.
        /// </summary>
        ~ReaderClient()
        {
            try
            {
                this.NetworkStream.Dispose();
            }
            catch (Exception ) { }
            try
            {
                this.StreamReader.Dispose();
            }
            catch (Exception ) { }

        }
        /// <summary>
        /// 连接
        /// </summary>
        public void Connect()
        {
            try
            {
                this.ClientSocket = new TcpClient();
                this.ClientSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
                this.ClientSocket.Connect(ServerIPAddress, ServerPort);
                IPHelper.SetKeepAlive(this.ClientSocket.Client, 1000, 1000);
                this.NetworkStream = this.ClientSocket.GetStream();
                this.StreamReader = new StreamReader(this.NetworkStream);
                // Connected is set before the command below is sent, because Send writes nothing
                // while it is false. The receive thread also relies on the stream set just above.
                this.Connected = true;
         
                _ThdReceive = new Thread(Receive);
                _ThdReceive.Name = string.Format("ReaderClient Thread:({0})", ClientSocket.Client.RemoteEndPoint);
                _ThdReceive.IsBackground = true;
                _ThdReceive.Start();

                // The command text goes to bytes and back to text through the helper. Send then
                // writes each character as one byte.
                Send(IPHelper.ToHexSeparatorString(IPHelper.ToByteArray("00041D02"),string.Empty));
                
            }
            catch (Exception)
            {
                // Any failure closes what was opened and leaves Connected false. Callers get no
                // exception and must check Connected.
                CloseSocket();
                this.Connected = false;
            }

        }
        /// <summary>
        /// 接收
        /// </summary>
        public void Receive()
        {
            bool receiving = true;
            var buff = new byte[1024];

            do
            {
                try
                {
                    // Reading only when Available is above zero keeps Read from blocking, and the
                    // count passed is capped at 1024, the buffer size. For example, with 1500
                    // bytes waiting, 1024 are read now and the rest on the next pass.
                    if (ClientSocket.Client.Available > 0)
                    {
                        int length = this.NetworkStream.Read(buff,0, Math.Min(buff.Length, ClientSocket.Client.Available));
                        // Bytes past this read are zeroed, so a shorter read reports no bytes left
                        // over from an earlier, longer one.
                        Array.Clear(buff, length, buff.Length - length);

                        // Only the first 24 characters of the hex text go to subscribers, whatever
                        // the number of bytes read.
                        OnDataRead(IPHelper.ToHexSeparatorString(buff, "").Substring(0, 24));
                    }
                    else
                    {
                       
                        // With nothing to read, the helper checks that the socket is still up. A
                        // dead connection throws into the catch below, which ends the loop. The 2
                        // ms sleep keeps the idle loop from spinning.
                        if (!IPHelper.SocketConnected(this.ClientSocket.Client))throw new Exception("Connection not found");
                        Thread.Sleep(2);
                    }
                }
                catch (SocketException)
                {
                    receiving = false;
                    this.Connected = false;
        
                    CloseSocket();
                }
                catch (Exception)
                {
                    receiving = false;
                    this.Connected = false;
                    CloseSocket();
                }

            }
            while (receiving);
        }
        public void OnDataRead(string tagId)
        {
            // Nothing is raised for an empty string or when no handler is attached.
            if (MyEvOnDataRead != null && !string.IsNullOrEmpty(tagId))
            {
                MyEvOnDataRead(this, tagId);
            }
        }
        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="data">发送的数据string类型</param>
        public void Send(string data)
        {
            if (this.Connected)
            {
                try
                {
                    // Each char is cast to a byte, which keeps only its low 8 bits, so only
                    // characters up to U+00FF arrive unchanged. The data is written as is, with no
                    // length prefix or terminator added.
                    char[] chars = data.ToCharArray();
                    byte[] bytes = new byte[chars.Length];
                    for (int i = 0; i < chars.Length; i++)
                    {
                        bytes[i] = (byte)chars[i];
                    }
                    this.NetworkStream.Write(bytes, 0, bytes.Length);

                }
                catch (Exception)
                {
                    this.Connected = false;
                    CloseSocket();
                    // A failed write also ends the receive thread, since the socket it reads is
                    // now closed.
                    if (_ThdReceive != null && _ThdReceive.IsAlive) _ThdReceive.Abort();
                }
            }
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        public void QuitConnection()
        {
            #region 关闭接收线程
            try
            {
                if (_ThdReceive != null && _ThdReceive.IsAlive)
                {
                    _ThdReceive.Abort();
                }
            }
            catch (Exception) { }
            #endregion

            // The socket is closed here only while Connected is still true. After a receive or
            // send failure, CloseSocket has already run.
            if (this.Connected)
            {
                try
                {
                    CloseSocket();
                }
                catch (Exception)
                {

                }
                finally
                {
                    this.Connected = false;
                }

            }
        }

        private void CloseSocket()
        {
            // All steps share one try, so an exception ends the method silently and skips the
            // later steps, including clearing ClientSocket.
            try
            {
                if (NetworkStream != null) NetworkStream.Close();
                if (ClientSocket != null)
                {
                    ClientSocket.Client.Close();
                    ClientSocket.Close();

                }
                this.StreamReader.Dispose();

                this.NetworkStream.Dispose();
                ClientSocket = null;
            }
            catch (Exception)
            {

                
            }
        }
        /// <summary>
        /// Returns the stored flag without checking the network. The flag changes only when
        /// Connect, Receive, Send or QuitConnection sets it.
        /// </summary>
        public bool IsConnected()
        {
            return Connected;
        }
    }
}
