/*
 * Links to a reader over Bluetooth RFCOMM using 32feet.NET and turns its byte stream into complete
 * text replies queued for callers. The constructor parses the reader's ID as a Bluetooth address.
 * Connect finds the reader's serial-port service record whose text contains "RFID Serial Port",
 * connects to that record's RFCOMM channel, checks that the stream can read and write, and starts
 * a background ReadStream thread. That thread appends decoded bytes to a buffer and queues it each
 * time it ends with "\r\n"; GetNextResponse takes from the same queue and blocks until a reply
 * arrives. SendMessage writes UTF-8 bytes to the stream. Disconnect aborts the thread, closes
 * the stream and then the client, and marks the queue complete, as the thread does when the link
 * ends; Dispose also releases the queue.
 */
namespace Symbol.RFID.SDK.Connectivity.Windows
{
    using InTheHand.Net;
    using InTheHand.Net.Bluetooth;
    using InTheHand.Net.Sockets;
    using Symbol.RFID.SDK.Domain.Reader;
    using Symbol.RFID.SDK.Domain.Reader.Infrastructure;
    using Symbol.RFID.SDK.Logger;
    using System;
    using System.Collections.Concurrent;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// IRemoteDeviceConnection implementation to reprsent Socket Device.
    /// This would be mainly used for desktop implementation, where System.Device.Net is not supported
    /// </summary>
    public class SocketDeviceConnection : IRemoteDeviceConnection
    {
        /// <summary>
        /// The service description to search the reader's Bluetooth port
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
        /// The bluetooth address object
        /// </summary>
        private BluetoothAddress bluetoothAddress;

        /// <summary>
        /// The bluetooth client
        /// </summary>
        private BluetoothClient bluetoothClient;

        /// <summary>
        /// The stream
        /// </summary>
        private NetworkStream stream;

        /// <summary>
        /// Gets or sets the reader response format validator.
        /// </summary>
        /// <value>
        /// The reader response format validator.
        /// </value>
        private ReaderResponseFormatValidator readerResponseFormatValidator;

        /// <summary>
        /// The stream message q
        /// </summary>
        private BlockingCollection<String> streamMessageQ;

        /// <summary>
        /// The response reader, reads the pending responses and being prepapared 
        /// for the next command to be posted.
        /// </summary>
        private Thread streamReader;

        /// <summary>
        /// The is disposed
        /// </summary>
        private Boolean isDisposed;

        /// <summary>
        /// Gets a information indicating if the socket is accessible
        /// </summary>
        private Boolean IsSocketAccessible
        {
            // Unlike the TCP connection, this does not consult isDisposed; the reader loop ends
            // only when Disconnect nulls the client or the client reports that it is no longer
            // connected.
            get { return this.bluetoothClient != null && this.bluetoothClient.Connected; }
        }

        /// <summary>
        /// Set a value indicating wether the connection has been esatblish or not.
        /// </summary>
        public bool IsConnected
        {
            // True while the Bluetooth client reports a live connection.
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
            // Returns whatever SetRemoteResponseFormatValidator last stored, or null after
            // Dispose.
            get { return this.readerResponseFormatValidator; }
        }

        /// <summary>
        /// The error message bluetooth address null or empty
        /// </summary>
        private string errorMessage_BluetoothAddressNullOrEmpty = "Bluetooth Address is null or empty";

        /// <summary>
        /// The error message can not find port number
        /// </summary>
        private string errorMessage_CannotFindPortNumber = "Cannot find the port number";

        /// <summary>
        /// The error message message null or empty
        /// </summary>
        private string errorMessage_MessageNullOrEmpty = "Message is null or empty";

        /// <summary>
        /// The error message can not write in the network stream
        /// </summary>
        private string errorMessage_NetworkStreamNotWritable = "NetworkStream is not writable";

        /// <summary>
        /// The error message can not read from the netowrk stream
        /// </summary>
        private string errorMessage_NetworkStreamNotReadable = "NetworkStream is not readable";

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketDeviceConnection" /> class.
        /// </summary>
        /// <param name="readerInfo">The Remote Bluetooth device.</param>
        /// <exception cref="ArgumentException">Bluetooth Address is null or empty - readerInfo</exception>
        public SocketDeviceConnection(IRfidReaderInfo readerInfo)
        {
            // Only the ID is checked; a null readerInfo fails here with NullReferenceException.
            if (String.IsNullOrEmpty(readerInfo.ID))
            {
                throw new ArgumentException(this.errorMessage_BluetoothAddressNullOrEmpty, readerInfo.ID);
            }

            // Parse throws for text it cannot read as a Bluetooth address, so bad input fails at
            // construction rather than at Connect.
            this.bluetoothAddress = BluetoothAddress.Parse(readerInfo.ID);
            // Created here; Connect renews it after the link ended, so any replies still in it
            // survive Disconnect and Connect cycles.
            this.streamMessageQ = new BlockingCollection<String>();
        }

        /// <summary>
        /// Connect to the remote device
        /// </summary>
        /// <exception cref="ApplicationException">Cannot find the port number</exception>
        /// <exception cref="ApplicationException">NetworkStream is not writable</exception>
        /// <exception cref="ApplicationException">NetworkStream is not readable</exception>
        public void Connect()
        {
            Log.WriteLine("cnn", "device", "SocketDeviceConnection");
            if (this.streamMessageQ.IsAddingCompleted)
            {
                this.streamMessageQ = new BlockingCollection<String>(new ConcurrentQueue<String>(this.streamMessageQ));
            }
            // A new client is made on every Connect. It is stored before the service lookup, so if
            // the lookup throws, the unconnected client stays in the field until Disconnect closes
            // it.
            this.bluetoothClient = new BluetoothClient();
            // The service search runs on every Connect, so the channel is always read from the
            // reader's current service records.
            int portNumber = this.GetPortNumber(this.bluetoothAddress);
            // Pairs the parsed address with the RFCOMM protocol and the channel that GetPortNumber
            // found.
            BluetoothEndPoint remoteEndPoint = new BluetoothEndPoint(this.bluetoothAddress, BluetoothService.RFCommProtocol, portNumber);

            // Blocks until the RFCOMM link is established or throws; on failure no stream is
            // fetched and no reader thread is started.
            this.bluetoothClient.Connect(remoteEndPoint);

            // SendMessage and ReadStream both work through this stream rather than through the
            // client.
            this.stream = this.bluetoothClient.GetStream();
            // In both checks the client is closed before throwing, so a link that cannot carry
            // traffic in both directions is not left open.
            if (!this.stream.CanWrite)
            {
                this.bluetoothClient.Close();
                throw new ApplicationException(this.errorMessage_NetworkStreamNotWritable);
            }

            if (!this.stream.CanRead)
            {
                this.bluetoothClient.Close();
                throw new ApplicationException(this.errorMessage_NetworkStreamNotReadable);
            }

            // Started last, so ReadStream's first loop check sees a connected client and a usable
            // stream.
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
            // Teardown order is reader thread, then stream, then client. Each step logs its own
            // failure so that the later steps still run.
            if (this.streamReader != null)
            {
                try
                {
                    // Abort raises ThreadAbortException inside ReadStream; clearing the field
                    // makes a second Disconnect skip this block.
                    this.streamReader.Abort();
                    this.streamReader = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
            }

            if (this.stream != null)
            {
                try
                {
                    this.stream.Flush();
                    // Stream and client are both cleared, so a later Connect starts from nothing
                    // and SendMessage cannot reach the old stream.
                    this.stream.Close();
                    this.stream = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                }
            }

            if (this.bluetoothClient != null)
            {
                try
                {
                    // Nulling the client makes IsSocketAccessible false, which ends ReadStream's
                    // loop if the thread is still running.
                    this.bluetoothClient.Close();
                    this.bluetoothClient = null;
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
            // Encoded exactly as given; no terminator is appended.
            var sendBuffer = Encoding.UTF8.GetBytes(message);
            // Writes to the stream that Connect opened; before Connect or after Disconnect the
            // field is null and this throws NullReferenceException.
            this.stream.Write(sendBuffer, 0, sendBuffer.Length);
        }

        /// <summary>
        /// Sets the remote response format validator.
        /// </summary>
        /// <param name="responseFormatValidator">The reader response format validator.</param>
        public void SetRemoteResponseFormatValidator(ReaderResponseFormatValidator responseFormatValidator)
        {
            // Stored only so that CurrentReaderResponseFormatValidator can return it; Dispose
            // clears it.
            this.readerResponseFormatValidator = responseFormatValidator;
        }

        /// <summary>
        /// Takes the next complete response from the queue, waiting until one is available.
        /// </summary>
        /// <returns>The next response received from the device.</returns>
        public string GetNextResponse()
        {
            // Take blocks with no timeout while the queue is empty and returns replies in arrival
            // order.
            return this.streamMessageQ.Take();
        }

        /// <summary>
        /// Read the data asynchronous from the socket.
        /// In case of a sudden network disconnect the Exceptions will be logged into Logs
        /// </summary>
        public void ReadStream()
        {
            // Kept across iterations so a reply split over several reads is joined before it is
            // queued.
            String responseMessage = String.Empty;
            while (this.IsSocketAccessible)
            {
                try
                {
                    byte[] readBuffer = new byte[1024];
                    // Read blocks until at least one byte arrives and returns 0 at end of stream,
                    // which ends the loop.
                    if (this.stream.Read(readBuffer, 0, readBuffer.Length) > 0)
                    {
                        // Decodes all 1024 bytes of the fresh, zero-filled buffer and trims NUL
                        // characters from both ends; 4 received bytes "OK\r\n" leave 1020 NULs
                        // that the trim removes.
                        var receivedData = System.Text.Encoding.UTF8.GetString(readBuffer, 0, readBuffer.Length).Trim('\0');
                        Log.WriteLine("cnn", "data read", receivedData);
                        responseMessage += receivedData;

                        // Verify if the response received is completely
                        if (!string.IsNullOrEmpty(responseMessage.Trim()) && (responseMessage.EndsWith(responseDelimitter) || responseMessage.EndsWith(responseLineDelimitter)))
                        {
                            // Reached whenever non-blank text ends in "\r\n", because the
                            // "\r\n\r\n" test is covered by that case; "A\r\nB" keeps waiting,
                            // while "A\r\nB\r\n" is queued as one entry.
                            Log.WriteLine("cnn", "response", responseMessage);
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
                    // These two exception types are logged and end the loop, because a closed or
                    // failed stream fails every later read too.
                    Log.WriteLine("cnn", "Exception", e.Message);
                    break;
                }
                catch (System.IO.IOException e)
                {
                    Log.WriteLine("cnn", "Exception", e.Message);
                    break;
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
        /// Gets the port number.
        /// </summary>
        /// <param name="bluetoothAddress">The bluetooth address.</param>
        /// <returns>returns the port number on which the device is connected.</returns>
        /// <exception cref="ApplicationException">Cannot find the port number</exception>
        private int GetPortNumber(BluetoothAddress bluetoothAddress)
        {
            // This method needs to iterate through all the services that has been there in the
            // remote Bluetooth device and identify the reader's serial port service
            try
            {
                // -1 means no matching record; real RFCOMM channels are 1 to 30, so the value
                // cannot be mistaken for a found channel.
                int rfCommStreamChannel = -1;
                // Queries the remote device for its Serial Port service records, which requires
                // the device to be reachable at that moment.
                var serviceRecords = new BluetoothDeviceInfo(bluetoothAddress).GetServiceRecords(BluetoothService.SerialPort);
                for (int ctr = 0; ctr < serviceRecords.Length; ctr++)
                {
                    var serviceRecord = serviceRecords[ctr];
                    // Dump renders the whole record as text, so the description may match anywhere
                    // in it; the first matching record wins.
                    if (ServiceRecordUtilities.Dump(serviceRecord).Contains(serviceDescription))
                    {
                        // Reads the channel from the matching record's protocol information.
                        rfCommStreamChannel = serviceRecord.GetRfcommChannelNumber();
                        break;
                    }
                }

                // Reached when the device returned no records or none contained the description.
                if (rfCommStreamChannel == -1)
                {
                    throw new ApplicationException(this.errorMessage_CannotFindPortNumber);
                }

                return rfCommStreamChannel;
            }
            catch (Exception e)
            {
                // Every failure, including the ApplicationException above, reaches Connect's
                // caller, and Connect then stops before opening any link.
                throw e;
            }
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

            // Set on both paths; here it only prevents a second cleanup, since IsSocketAccessible
            // does not read it.
            this.isDisposed = true;
        }

        /// <summary>
        /// SocketDeviceConnection destructor
        /// Will be called by the Garbagecollector.
        /// Here calls Dispose() method but passes false to eliminate double dispose calls.
        /// https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        /// </summary>
        ~SocketDeviceConnection()
        {
            // Passing false skips Disconnect and the queue release, so the finalizer only sets the
            // flag.
            this.Dispose(false);
        }
    }
}
