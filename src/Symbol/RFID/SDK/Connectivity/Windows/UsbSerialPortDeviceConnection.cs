/*
 * Serves USB-attached readers that appear as a serial port: it opens the port at 115200 baud,
 * gathers replies through the port's DataReceived event and queues them for GetNextResponse.
 * Connect and Disconnect also write a status string under a per-user registry key, using the
 * reader's ID as the value name. That is "4" after a successful open and "2" after a close, so the
 * key always holds the status of the most recent open or close for each reader. The event handler
 * drains the port until the text ends with "\r\n" or 100 consecutive empty reads pass, then queues
 * any non-blank text. Dispose disconnects an open port and then releases the queue.
 */
namespace Symbol.RFID.SDK.Connectivity.Windows
{
    using Microsoft.Win32;
    using Symbol.RFID.SDK.Domain.Reader;
    using Symbol.RFID.SDK.Domain.Reader.Infrastructure;
    using Symbol.RFID.SDK.Logger;
    using System;
    using System.Collections.Concurrent;
    using System.IO.Ports;

    /// <summary>
    /// IRemoteDeviceConnection implementation to reprsent Serial Port for Desktop
    /// This would be mainly used for desktop implementation, where System.Device.Net is not supported
    /// </summary>
    public class UsbSerialPortDeviceConnection : IRemoteDeviceConnection
    {
        /// <summary>
        /// The disposed
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The serial data access synchronize root
        /// </summary>
        private object serialDataAccessSyncRoot;

        /// <summary>
        /// The port
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// The serial data
        /// </summary>
        private BlockingCollection<String> serialMessageQ;

        /// <summary>
        /// The reader response format validator
        /// </summary>
        private ReaderResponseFormatValidator readerResponseFormatValidator;

        /// <summary>
        /// The readerInfo
        /// </summary>
        private IRfidReaderInfo readerInfo;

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
        /// The registry key path holding the device connection status
        /// </summary>
        private const string RegistryKeyPath = @"SOFTWARE\Contoso\Contoso Scanners\RfidSDK";

        /// <summary>
        /// The status connected
        /// </summary>
        private const string StatusConnected = "4";

        /// <summary>
        /// The status disconnected
        /// </summary>
        private const string StatusDisconnected = "2";

        /// <summary>
        /// Gets the information indicating if the port is accessible.
        /// </summary>
        private bool IsPortAccessible
        {
            // True only while a port object exists and has been opened and not yet closed.
            get { return this.port != null && this.port.IsOpen; }
        }

        /// <summary>
        /// Set a value indicating wether the connection has been esatblish or not.
        /// </summary>
        public bool IsConnected
        {
            // Connection state here means the serial port is open; nothing checks whether a reader
            // answers.
            get { return this.IsPortAccessible; }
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
            get { return this.serialMessageQ.IsCompleted; }
        }

        /// <summary>
        /// Gets the approximate count of the data queue to let the users know
        /// how many messages are pending to be read.
        /// </summary>
        public int PendingDataQueueCount
        {
            // Number of replies queued by DataReceivedEventHandler and not yet taken.
            get { return this.serialMessageQ.Count; }
        }

        /// <summary>
        /// Get the CurrentReaderResponseFormatValidator
        /// </summary>
        public ReaderResponseFormatValidator CurrentReaderResponseFormatValidator
        {
            get { return this.readerResponseFormatValidator; }
        }

        /// <summary>
        /// The error message connection exists
        /// </summary>
        private string errorMessage_ConnectionExists = "Connection already exists!";

        /// <summary>
        /// The error message device not connected
        /// </summary>
        private string errorMessage_DeviceNotConnected = "Device not connected";

        /// <summary>
        /// The error message message null or empty
        /// </summary>
        private string errorMessage_MessageNullOrEmpty = "Message is null or empty";

        /// <summary>
        /// The error message i rfid reader information null
        /// </summary>
        private string errorMessage_IRfidReaderInfoNull = "IRfidReaderInfo is null";

        /// <summary>
        /// The error message com port number null or empty
        /// </summary>
        private string errorMessage_ComPortNumberNullOrEmpty = "ComPort Number is null or empty";

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbSerialPortDeviceConnection"/> class.
        /// </summary>
        /// <param name="readerInfo">The reader information.</param>
        /// <exception cref="ArgumentException">
        /// IRfidReaderInfo is null - readerInfo
        /// or
        /// ComPort Number is null or empty - PortNumber
        /// </exception>
        public UsbSerialPortDeviceConnection(IRfidReaderInfo readerInfo)
        {
            // Kept because UpdateStatus uses readerInfo.ID as the registry value name on every
            // status write.
            this.readerInfo = readerInfo;
            if (readerInfo == null)
            {
                throw new ArgumentException(this.errorMessage_IRfidReaderInfoNull);
            }

            // Only emptiness is checked; whether the named port exists is not known until Connect
            // calls Open.
            if (String.IsNullOrEmpty(readerInfo.PortNumber))
            {
                throw new ArgumentException(this.errorMessage_ComPortNumberNullOrEmpty, readerInfo.PortNumber);
            }

            // 115200 baud; the other line settings keep SerialPort's defaults of 8 data bits, no
            // parity and one stop bit.
            this.port = new SerialPort(readerInfo.PortNumber, 115200);
            // Subscribed once here rather than in Connect, so reopening never adds a second
            // handler.
            this.port.DataReceived += new SerialDataReceivedEventHandler(this.DataReceivedEventHandler);

            this.serialDataAccessSyncRoot = new Object();
            // Disconnect marks it complete and Connect renews it with the replies not yet taken,
            // so queued replies survive Disconnect and Connect cycles.
            this.serialMessageQ = new BlockingCollection<string>();
        }

        /// <summary>
        /// Open the Serial Port
        /// </summary>
        /// <exception cref="InvalidOperationException">Connection already exists!</exception>
        public void Connect()
        {
            Log.WriteLine("cnn", "device", "SerialPortDeviceConnection");
            // Calling Connect on an already open port throws before the registry is touched.
            if (this.port.IsOpen)
            {
                throw new InvalidOperationException(this.errorMessage_ConnectionExists);
            }

            if (this.serialMessageQ.IsAddingCompleted)
            {
                this.serialMessageQ = new BlockingCollection<string>(new ConcurrentQueue<string>(this.serialMessageQ));
            }
            // If Open throws, the connected status is never written.
            this.port.Open();
            // A registry failure throws ApplicationException after the port has already opened, so
            // Connect can throw while IsConnected reports true.
            this.UpdateStatus(StatusConnected); //Updates device status after connection is done
            Log.WriteLine("cnn", "device", "port opened");
        }

        /// <summary>
        /// Close the Serial Port
        /// </summary>
        /// <exception cref="InvalidOperationException">Device not connected</exception>
        public void Disconnect()
        {
            // Calling Disconnect on a port that is not open throws, and the disconnected status is
            // then not written.
            if (this.IsPortAccessible)
            {
                // The lock waits out a read of the receive handler. Callers waiting in
                // GetNextResponse are woken once the queued replies are taken.
                lock (this.serialDataAccessSyncRoot)
                {
                    this.port.Close();
                    this.serialMessageQ.CompleteAdding();
                }
            }
            else
            {
                throw new InvalidOperationException(this.errorMessage_DeviceNotConnected);
            }
            // Reached only after a real Close, so "2" is recorded only for a port that was
            // actually open.
            this.UpdateStatus(StatusDisconnected);//Updates device status after diconnection is done
            Log.WriteLine("cnn", "device", "port closed");
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <exception cref="ArgumentNullException">Message is null or empty</exception>
        /// <exception cref="InvalidOperationException">Device not connected</exception>
        public void SendMessage(String message)
        {
            // Null and empty strings both raise ArgumentNullException.
            if (String.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException(this.errorMessage_MessageNullOrEmpty);
            }

            // The send is refused before Connect or after Disconnect.
            if (!this.IsPortAccessible)
            {
                throw new InvalidOperationException(this.errorMessage_DeviceNotConnected);
            }

            Log.WriteLine("cnn", "command", message);
            // Write(string) encodes with the port's Encoding, which is ASCII by default, and
            // appends no line ending.
            this.port.Write(message);
        }

        /// <summary>
        /// Sets the remote response format validator.
        /// </summary>
        /// <param name="responseFormatValidator">The reader response format validator.</param>
        public void SetRemoteResponseFormatValidator(ReaderResponseFormatValidator responseFormatValidator)
        {
            this.readerResponseFormatValidator = responseFormatValidator;
        }

        /// <summary>
        /// Takes the next complete response from the queue, waiting until one is available.
        /// </summary>
        /// <returns>The next response received from the device.</returns>
        public string GetNextResponse()
        {
            // Take blocks with no timeout while the queue is empty.
            return this.serialMessageQ.Take();
        }

        /// <summary>
        /// Reads from port.
        /// There could be possibilities of a parsing error.
        /// For the parsing errors, the protocol client needs to take care of it.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event parameter to avoid the null.</param>
        /// <remarks>
        /// This is the internal management of event, hence leaving it as void
        /// </remarks>
        private void DataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Counts consecutive empty reads; any data resets it, so only an unbroken run of 100
            // ends the loop.
            int emptyReads = 0;
            // Local to one event invocation; text arriving after this invocation returns starts a
            // new message.
            string responseMessage = String.Empty;
            while (this.IsPortAccessible)
            {
                // ReadExisting returns only what is buffered right now, so each empty read is
                // followed by a short wait.
                string serialData;
                // Disconnect closes the port under the same lock, so it stays open for this read.
                lock (this.serialDataAccessSyncRoot)
                {
                    serialData = this.IsPortAccessible ? this.port.ReadExisting() : String.Empty;
                }
                Log.WriteLine("cnn", "data read", serialData);
                if (!String.IsNullOrEmpty(serialData))
                {
                    responseMessage += serialData;
                    emptyReads = 0;
                    // Equivalent to ending in "\r\n"; lines that arrive together are queued as a
                    // single entry.
                    if (responseMessage.EndsWith(responseDelimitter) || responseMessage.EndsWith(responseLineDelimitter))
                    {
                        break;
                    }
                }
                else
                {
                    emptyReads++;
                    // A short wait gives the next bytes of a reply time to arrive.
                    System.Threading.Thread.Sleep(1);
                }

                // For example, "OK" followed by silence is queued without its line ending after
                // 100 empty reads in a row.
                if (emptyReads >= 100)
                {
                    Log.WriteLine("cnn", "port read", "Quitting empty reads: " + serialData);
                    break;
                }
            }

            // Blank or whitespace-only text, such as a lone "\r\n", is dropped instead of queued,
            // and so is text whose port Disconnect closed meanwhile.
            lock (this.serialDataAccessSyncRoot)
            {
                if (!string.IsNullOrEmpty(responseMessage.Trim()) && this.IsPortAccessible)
                {
                    Log.WriteLine("cnn", "response", responseMessage);
                    this.serialMessageQ.Add(responseMessage);
                }
            }
        }

        /// <summary>
        /// Updates the device connection status 
        /// </summary>
        private void UpdateStatus(string status)
        {
            // Any failure in opening, creating or writing the key is logged and rethrown as
            // ApplicationException whose message includes the original one.
            try
            {
                //Open or Create RegistryKey.
                RegistryKey deviceConnectionStatusKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath,
                                                                                RegistryKeyPermissionCheck.ReadWriteSubTree);
                // OpenSubKey returns null when the key does not exist yet; CreateSubKey then
                // creates it together with any missing parent keys under the current user. The
                // value named by the reader ID is then overwritten, for example "4" on Connect and
                // "2" on the next Disconnect.
                if (deviceConnectionStatusKey == null)
                    deviceConnectionStatusKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath,
                                                                                RegistryKeyPermissionCheck.ReadWriteSubTree);
                //Set key with device id and status as value
                deviceConnectionStatusKey.SetValue(readerInfo.ID, status);
                //Close RegistryKey
                deviceConnectionStatusKey.Close();
            }
            catch (Exception ex)
            {
                string message = "Failed to update the device status in the system. Ex:" + ex.Message;
                Log.WriteLine("cnn", "registry", message);
                // The original exception is not attached as InnerException, so only its message
                // text survives.
                throw new ApplicationException(message);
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
            if (!this.disposed & disposing)
            {
                // Call the disconnect Directly instead of invoking the IRfidDevice.Disconect()
                // DNRFID-11041, 
                // Only an open port is disconnected, because Disconnect throws for a closed one.
                if (this.IsPortAccessible)
                {
                    this.Disconnect();
                }

                // Null out the readerResponseFormatValidator;
                this.readerResponseFormatValidator = null;
                try
                {
                    // Failures while releasing the queue are swallowed, so the disposed flag is
                    // still set below.
                    this.serialMessageQ.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // Set on both paths; it only prevents a second cleanup and is not read by
            // IsPortAccessible.
            this.disposed = true;
        }

        /// <summary>
        /// UsbSerialPortDeviceConnection destructor
        /// Will be called by the Garbagecollector.
        /// Here calls Dispose() method but passes false to eliminate double dispose calls.
        /// https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        /// </summary>
        ~UsbSerialPortDeviceConnection()
        {
            // Passing false skips Disconnect, so neither the port nor the registry is touched from
            // the finalizer.
            this.Dispose(false);
        }
    }
}
