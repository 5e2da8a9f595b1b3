/*
 * Connects to a reader over TCP and turns its incoming bytes into complete text replies that
 * callers take one at a time. The constructor parses the reader's ID as an IP address and its
 * PortNumber as an int, and creates the reply queue. Connect opens the socket and starts a
 * background thread running ReadStream. That thread appends received text to a buffer and queues
 * the buffer each time it ends with "\r\n", so GetNextResponse blocks until the thread has
 * produced a reply. SendMessage writes UTF-8 bytes straight to the socket. Disconnect stops the
 * reader thread before closing the socket and marks the queue complete, as the thread does when
 * the link ends, and Dispose runs Disconnect and then releases the queue.
 */
namespace Symbol.RFID.SDK.Connectivity.Windows
{
    using Symbol.RFID.SDK.Domain.Reader;
    using Symbol.RFID.SDK.Domain.Reader.Infrastructure;
    using Symbol.RFID.SDK.Logger;
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// IRemoteDeviceConnection implementation to reprsent Socket Device.
    /// This would be mainly used for desktop implementation, where System.Device.Net is not supported
    /// </summary>
    public class IPSocketDeviceConnection : IRemoteDeviceConnection
    {
        /// <summary>
        /// The service description
        /// </summary>
        private const string serviceDescription = "RFID Serial Port";

        /// <summary>
        /// The response line delimitter. 
        /// It is very important to put "\r\n" instead of Environment.NewLine.
        /// If NewLine is used then it fails in Windows & Mac systems
        /// </summary>
        private const string responseLineDelimitter = "\r\n";

        /// <summary>
        /// The response delimitter.
        /// It is very important to put "\r\n\r\n" instead of Environment.NewLine + Environment.NewLine.
        /// If NewLine is used combined that fails in Windows & Mac systems
        /// </summary>
        private const string responseDelimitter = "\r\n\r\n";

        /// <summary>
        /// Fixed by the constructor and combined into a new endpoint on every Connect, so the same
        /// instance reconnects to the same address and port.
        /// </summary>
        private IPAddress ipAddress;
        /// <summary>
        /// Created anew by each Connect and set to null by Disconnect; its Connected flag is what
        /// keeps the ReadStream loop alive.
        /// </summary>
        private Socket socketClient;
        private int portNumber;
        private NetworkStream stream;
        private ReaderResponseFormatValidator readerResponseFormatValidator;
        /// <summary>
        /// Handoff between the reader thread, which calls Add, and callers of GetNextResponse,
        /// which call Take; created in the constructor, marked complete when the link ends and
        /// renewed with its untaken replies by the next Connect, and disposed only by Dispose.
        /// </summary>
        private BlockingCollection<string> streamMessageQ;
        /// <summary>
        /// Runs ReadStream; marked as a background thread in Connect so it does not keep the
        /// process alive on exit.
        /// </summary>
        private Thread streamReader;

        /// <summary>
        /// Set by Dispose(bool) and also read by IsSocketAccessible, so the reader loop ends after
        /// disposal even if the socket still reports connected.
        /// </summary>
        private Boolean isDisposed;

        /// <summary>
        /// Gets a information indicating if the socket is accessible
        /// </summary>
        private Boolean IsSocketAccessible
        {
            // The null check matters because Disconnect sets socketClient to null while the reader
            // thread may still be evaluating this property.
            get { return !isDisposed && socketClient != null && socketClient.Connected; }
        }

        /// <summary>
        /// Set a value indicating wether the connection has been esatblish or not.
        /// </summary>
        public bool IsConnected
        {
            get { return this.IsSocketAccessible; }
        }

        /// <summary>
        /// Gets a value indicating if the return message queue is completed.
        /// This is being used to by the RfidResponseContext to understand if the message queue has been completed.
        /// This knowledge will help the client to act accordingly.
        /// </summary>
        public Boolean IsMessageQueueCompleted
        {
            // Mirrors BlockingCollection.IsCompleted, which is true only once adding has been
            // marked complete and every queued item has been taken.
            get { return this.streamMessageQ.IsCompleted; }
        }

        /// <summary>
        /// Gets the approximate count of the data queue to let the users know
        /// how many messages are pending to be read.
        /// </summary>
        public int PendingDataQueueCount
        {
            // Number of complete replies queued by ReadStream and not yet taken through
            // GetNextResponse.
            get { return this.streamMessageQ.Count; }
        }

        /// <summary>
        /// Get the CurrentReaderResponseFormatValidator
        /// </summary>
        public ReaderResponseFormatValidator CurrentReaderResponseFormatValidator
        {
            get { return this.readerResponseFormatValidator; }
        }

        private string errorMessage_BluetoothAddressNullOrEmpty = "Bluetooth Address is null or empty";
        private string errorMessage_CannotFindPortNumber = "Cannot find the port number";
        private string errorMessage_MessageNullOrEmpty = "message is null or empty";
        private string errorMessage_NetworkStreamNotWritable = "NetworkStream is not writable";
        private string errorMessage_NetworkStreamNotReadable = "NetworkStream is not readable";

        /// <summary>
        /// Initializes a new instance of the <see cref="IPSocketDeviceConnection" /> class.
        /// </summary>
        /// <param name="readerInfo">The remote reader information holding the IP address and port number.</param>
        /// <exception cref="ArgumentException">Bluetooth Address is null or empty - readerInfo</exception>
        public IPSocketDeviceConnection(IRfidReaderInfo readerInfo)
        {
            // Only the ID is checked; a null readerInfo fails here with NullReferenceException
            // before this test can run.
            if (String.IsNullOrEmpty(readerInfo.ID))
            {
                throw new ArgumentException(this.errorMessage_BluetoothAddressNullOrEmpty, readerInfo.ID);
            }

            // IPAddress.Parse throws FormatException for text that is not an address.
            // Convert.ToInt32 turns a null PortNumber into 0 and throws FormatException for
            // non-numeric text, so bad input fails at construction rather than at Connect.
            this.ipAddress = IPAddress.Parse(readerInfo.ID);
            this.portNumber = Convert.ToInt32(readerInfo.PortNumber);
            // The queue is created here rather than in Connect, so replies left over from an
            // earlier link remain queued after a reconnect.
            this.streamMessageQ = new BlockingCollection<String>();
        }

        /// <summary>
        /// Connect to the remote device
        /// </summary>
        public void Connect()
        {
            Log.WriteLine("cnn", "device", "IPSocketDeviceConnection");
            if (this.streamMessageQ.IsAddingCompleted)
            {
                this.streamMessageQ = new BlockingCollection<String>(new ConcurrentQueue<String>(this.streamMessageQ));
            }
            this.socketClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint remoteEndPoint = new IPEndPoint(this.ipAddress, this.portNumber);
            // Blocks until the TCP link is established or throws; on failure no reader thread is
            // started.
            this.socketClient.Connect(remoteEndPoint);

            // The thread starts only after the socket is connected, because ReadStream tests
            // IsSocketAccessible on entry and would return at once otherwise.
            this.streamReader = new Thread(this.ReadStream);
            this.streamReader.IsBackground = true;
            this.streamReader.Start();
            Log.WriteLine("cnn", "device", "stream opened");
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            // Teardown order is reader thread, then stream, then socket. Each step has its own
            // try/catch that only logs, so a failure in one step still lets the later ones run.
            if (this.streamReader != null)
            {
                try
                {
                    // Abort raises ThreadAbortException inside ReadStream. Clearing the field
                    // makes a second Disconnect skip this block.
                    this.streamReader.Abort();
                    this.streamReader = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
            }

            // Closed and cleared only when set, so repeated Disconnect calls pass through this
            // block harmlessly.
            if (this.stream != null)
            {
                try
                {
                    this.stream.Flush();
                    this.stream.Close();
                    this.stream = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
            }

            if (this.socketClient != null)
            {
                try
                {
                    // Shutdown(Both) ends sending and receiving of a connected socket before
                    // Close releases it. Nulling the field turns IsSocketAccessible false.
                    if (this.socketClient.Connected)
                    {
                        this.socketClient.Shutdown(SocketShutdown.Both);
                    }
                    this.socketClient.Close();
                    this.socketClient = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
            }

            try
            {
                // Wakes callers waiting in GetNextResponse once the queued replies are taken.
                this.streamMessageQ.CompleteAdding();
            }
            catch (Exception e)
            {
                Log.WriteLine("cnn", "Exception", e.Message);
            }

            Log.WriteLine("cnn", "device", "stream closed");
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <exception cref="ArgumentException">Message is null or empty - message</exception>
        public void SendMessage(String message)
        {
            // Empty strings are rejected as well as null.
            if (String.IsNullOrEmpty(message))
            {
                throw new ArgumentException(this.errorMessage_MessageNullOrEmpty, message);
            }

            Log.WriteLine("cnn", "command", message);
            // The text is encoded exactly as given; no line ending is appended, so callers must
            // include any terminator the reader expects.
            var sendBuffer = Encoding.UTF8.GetBytes(message);
            // Uses socketClient directly, so calling this before Connect or after Disconnect
            // throws NullReferenceException.
            this.socketClient.Send(sendBuffer);
        }

        /// <summary>
        /// Sets the remote response format validator.
        /// </summary>
        /// <param name="responseFormatValidator">The reader response format validator.</param>
        public void SetRemoteResponseFormatValidator(ReaderResponseFormatValidator responseFormatValidator)
        {
            // Stored only so that CurrentReaderResponseFormatValidator can hand it back; Dispose
            // clears it.
            this.readerResponseFormatValidator = responseFormatValidator;
        }

        /// <summary>
        /// Read the data asynchronous from the socket.
        /// In case of a sudden network disconnect the Exceptions will be logged into Logs
        /// </summary>
        public void ReadStream()
        {
            // Kept across loop iterations so a reply split over several Receive calls is joined
            // before it is queued.
            String responseMessage = String.Empty;
            // Re-checked before each Receive; the loop ends once the socket is disconnected,
            // nulled or disposed.
            while (this.IsSocketAccessible)
            {
                try
                {
                    // A fresh buffer is zero-filled on every pass, which is what makes the NUL
                    // trim below strip the unused tail.
                    byte[] readBuffer = new byte[1024];
                    // Receive blocks until data arrives. It returns 0 when the peer closes, which
                    // ends the loop.
                    if (this.socketClient.Receive(readBuffer) > 0)
                    {
                        // Decodes all 1024 bytes and trims NUL characters from both ends. For
                        // example, 4 received bytes "OK\r\n" decode to "OK\r\n" followed by 1020
                        // NULs, which trims to "OK\r\n".
                        var receivedData = System.Text.Encoding.UTF8.GetString(readBuffer, 0, readBuffer.Length).Trim('\0');
                        Log.WriteLine("cnn", "data read", receivedData);
                        responseMessage += receivedData;

                        // Verify if the response received is completely
                        if (!string.IsNullOrEmpty(responseMessage.Trim()) && (responseMessage.EndsWith(responseDelimitter) || responseMessage.EndsWith(responseLineDelimitter)))
                        {
                            // Blank text is never queued, and otherwise the condition reduces to
                            // EndsWith("\r\n"), because text ending in "\r\n\r\n" also ends in
                            // "\r\n". For example, "ID:1\r\nID:2" keeps waiting, while
                            // "ID:1\r\nID:2\r\n" is queued as a single entry holding both lines.
                            Log.WriteLine("cnn", "response", responseMessage);
                            // Add runs on this thread; once Dispose has released the queue it
                            // throws ObjectDisposedException, which the catch below logs.
                            this.streamMessageQ.Add(responseMessage);
                            responseMessage = String.Empty;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // These exception types are logged and the loop continues until
                    // IsSocketAccessible turns false, as it does after the network error that
                    // makes Receive raise SocketException.
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
                catch (System.IO.IOException e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
                catch (SocketException e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
            }

            try
            {
                // No more replies come from this link; a queue that Dispose released needs none.
                this.streamMessageQ.CompleteAdding();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Takes the next complete response from the queue, waiting until one is available.
        /// </summary>
        /// <returns>The next response received from the device.</returns>
        public string GetNextResponse()
        {
            // Take blocks with no timeout while the queue is empty and returns replies in the
            // order ReadStream added them.
            return this.streamMessageQ.Take();
        }

        /// <summary>
        /// Dispose the object first and than suppress the finalizer so that finalizers can run
        /// https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        /// </summary>
        public void Dispose()
        {
            // Runs the full cleanup and then suppresses the finalizer, so the finalizer pass does
            // not run afterwards.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnects and releases the message queue when called from Dispose().
        /// </summary>
        /// <param name="disposing">true when called from Dispose(), false when called from the finalizer.</param>
        /// <remarks>
        /// https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        /// </remarks>
        private void Dispose(bool disposing)
        {
            // Cleanup
            if (!this.isDisposed & disposing)
            {
                // Call the disconnect Directly instead of invoking the IRfidDevice.Disconect()
                // DNRFID-11041, 
                this.Disconnect();

                // Null out the readerResponseFormatValidator;
                this.readerResponseFormatValidator = null;
                try
                {
                    // Failures while releasing the queue are swallowed, so isDisposed is still set
                    // below.
                    this.streamMessageQ.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // Set on both the Dispose and the finalizer paths; from here on IsSocketAccessible
            // reports false.
            this.isDisposed = true;
        }

        /// <summary>
        /// IPSocketDeviceConnection destructor
        /// Will be called by the Garbagecollector.
        /// Here calls Dispose() method but passes false to eliminate double dispose calls.
        /// https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        /// </summary>
        ~IPSocketDeviceConnection()
        {
            // Passing false skips Disconnect and the queue release, so the finalizer only sets the
            // flag.
            this.Dispose(false);
        }
    }
}
