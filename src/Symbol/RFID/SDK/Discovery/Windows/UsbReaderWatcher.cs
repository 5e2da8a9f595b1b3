/*
 * Turns USB device notifications for devices named with the "USB" prefix into reader status
 * events, using the same queue-and-thread design as the Bluetooth watcher. GetInstance creates and
 * starts one shared instance. StartWatcher starts a background consumer thread and then subscribes
 * to UsbDeviceEvent.UsbDeviceEvents. The subscription handler filters by name and enqueues.
 * ProcessUsbEvents logs each device and maps its single UsbDeviceStatus to one event, carrying the
 * device identifier, COM port and the RNDIS communication mode.
 */
using System;
using System.Threading;

using Symbol.RFID.SDK.Domain.Reader;
using Symbol.RFID.SDK.USB;


using System.Collections.Concurrent;
using Symbol.RFID.SDK.Logger;
using System.Threading.Tasks;

namespace Symbol.RFID.SDK.Discovery.Windows
{
    public class UsbReaderWatcher : IRemoteReaderWatcher
    {
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderAppeared;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderDisappeared;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderConnected;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderDisconnected;
        
        /// <summary>
        /// Matching is a case-sensitive StartsWith on the device name, so only names beginning
        /// exactly with "USB" are queued.
        /// </summary>
        private const string DEVICE_NAME_PREFIX = "USB";
        /// <summary>
        /// The field is static and volatile, so all UsbReaderWatcher objects share one started
        /// instance through GetInstance.
        /// </summary>
        private static volatile UsbReaderWatcher readerWatcher;
        private static object syncLock = new object();

        private BlockingCollection<UsbDeviceEventArgs> usbEventsQ;
        private UsbDeviceEvent usbDeviceEvent;
        private Thread usbEventProcessor;


        public UsbReaderWatcher()
        {
        }

        /// <summary>
        /// The first caller creates and starts the instance under syncLock. The inner null check
        /// stops a second thread that was waiting on the lock from creating another.
        /// </summary>
        public IRemoteReaderWatcher GetInstance()
        {
            if (readerWatcher == null)
            {
                lock (syncLock)
                {
                    if (readerWatcher == null)
                    {
                        readerWatcher = new UsbReaderWatcher();
                        readerWatcher.StartWatcher();
                    }
                }
            }
            return readerWatcher;
        }

        private void StartWatcher()
        {
            try
            {
                // The queue and its consumer thread exist before the USB subscription is made, so
                // the handler always has a queue to add to.
                usbEventsQ = new BlockingCollection<UsbDeviceEventArgs>();
                usbEventProcessor = new Thread(new ThreadStart(ProcessUsbEvents));
                usbEventProcessor.IsBackground = true;
                usbEventProcessor.Start();

                usbDeviceEvent = UsbDeviceEvent.GetInstance();
                usbDeviceEvent.UsbDeviceEvents += new UsbDeviceEventDelegate(UsbDeviceEvent_UsbDeviceEvents);          
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void UsbDeviceEvent_UsbDeviceEvents(object sender, UsbDeviceEventArgs args)
        {
            // Non-matching devices are dropped on the notifying thread and are never logged.
            if (args.Device.DeviceName.StartsWith(DEVICE_NAME_PREFIX))
            {
                usbEventsQ.Add(args);
            }
        }

        private void ProcessUsbEvents()
        {
            while (!usbEventsQ.IsCompleted)
            {
                // Take blocks until a notification is queued. Notifications are processed one at a
                // time in arrival order.
                var e = usbEventsQ.Take();
                string message = "Friendly Name: " + e.Device.DeviceName + ", DeviceIdentifier: " + e.Device.DeviceIdentifier 
                    + ", Status: " + e.Device.Status.ToString() + ", COM Port: " + e.Device.COMPort;
                Log.WriteLine("dsc", "watcher", message);

                // Reader Appeared (Ready to Pair)
                if (e.Device.Status == UsbDeviceStatus.ARRIVING)
                {
                    var handler = ReaderAppeared;
                    if (handler != null)
                    {
                        // The device identifier takes the slot that holds the Bluetooth address in
                        // ReaderWatcher. Unlike ReaderWatcher, the real COM port is passed here.
                        ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceIdentifier, e.Device.COMPort,
                            ReaderStatus.READY_TO_PAIR, ReaderCommunicationMode.RNDIS);

                        // Handlers run on the thread pool, so the processor thread moves on at
                        // once. Events from successive notifications are not guaranteed to arrive
                        // in order.
                        Task.Run(() => handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                    }
                }

                // Reader Disappeared
                if (e.Device.Status == UsbDeviceStatus.REMOVING)
                {
                    var handler = ReaderDisappeared;
                    if (handler != null)
                    {
                        ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceIdentifier, e.Device.COMPort, ReaderStatus.GONE, ReaderCommunicationMode.RNDIS);
                        Task.Run(() => handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                    }
                }

                // Reader Connected
                if (e.Device.Status == UsbDeviceStatus.CONNECTED)
                {
                    var handler = ReaderConnected;
                    if (handler != null)
                    {
                        ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceIdentifier, e.Device.COMPort, ReaderStatus.CONNECTED, ReaderCommunicationMode.RNDIS);
                        Task.Run(() => handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                    }
                }
 
                // Reader Disconnected
                if (e.Device.Status == UsbDeviceStatus.DISCONNECTED)
                {
                    var handler = ReaderDisconnected;
                    if (handler != null)
                    {
                       ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceIdentifier, e.Device.COMPort, ReaderStatus.DISCONNECTED, ReaderCommunicationMode.RNDIS);
                       Task.Run(() => handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                    }
                }
            }
        }

        #region IDisposable Support
        bool disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Teardown first frees the shared instance slot for the next GetInstance, then disposes
        /// the USB event source and waits one second so no further notifications are added. It
        /// then aborts the processor, waits two seconds and disposes the queue. Errors are
        /// swallowed, and disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    lock (syncLock)
                    {
                        // The next GetInstance creates and starts a new watcher.
                        if (readerWatcher == this)
                        {
                            readerWatcher = null;
                        }
                    }
                    try
                    {
                        usbDeviceEvent.Dispose();
                        Thread.Sleep(1000);
                        usbEventProcessor.Abort();
                        Thread.Sleep(2000);
                        usbEventsQ.Dispose();
                        usbEventsQ = null;
                    }
                    catch
                    {
                    }
                }
                disposedValue = true;
            }
        }
        #endregion
    }
}
