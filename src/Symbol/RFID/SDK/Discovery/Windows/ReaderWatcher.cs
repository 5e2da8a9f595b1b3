/*
 * Turns 32feet.NET Bluetooth in-range notifications for devices named with the "RFD" prefix into
 * reader status events. GetInstance creates and starts one shared instance. StartWatcher starts a
 * background consumer thread over a blocking queue and then subscribes to
 * BluetoothWin32Events.InRange. The subscription handler only filters and enqueues.
 * ProcessBTRadioEvents logs each queued notification, classifies it from the device's
 * Authenticated, Connected and Remembered flags and the gained or lost states, and raises events
 * on the thread pool with "COM0" as the port. Dispose removes the handler, aborts the consumer
 * thread and then disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using InTheHand.Net.Bluetooth;
using Symbol.RFID.SDK.Domain.Reader;
using Log = Symbol.RFID.SDK.Logger.Log;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.ComTypes;

namespace Symbol.RFID.SDK.Discovery.Windows
{
    public class ReaderWatcher : IRemoteReaderWatcher
    {
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderAppeared;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderDisappeared;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderConnected;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderDisconnected;
       
        /// <summary>
        /// Matching is a case-sensitive StartsWith, so a device named "RFD8500 123" is queued and
        /// one named "rfd..." is dropped.
        /// </summary>
        private const string DEVICE_NAME_PREFIX = "RFD";
        /// <summary>
        /// The field is static, so every ReaderWatcher shares one started instance. It is volatile
        /// so the unlocked null check in GetInstance reads a fully published reference.
        /// </summary>
        private static volatile ReaderWatcher _readerWatcher;
        private static object _syncLock = new object();
        

        /// <summary>
        /// This queue hands notifications from the Bluetooth event thread to btRadioEventProcessor.
        /// It has no bound, so a slow consumer lets it grow.
        /// </summary>
        private BlockingCollection<BluetoothWin32RadioInRangeEventArgs> btRadioEventsQ;
        private BluetoothWin32Events btEvents;
        private Thread btRadioEventProcessor;

        public ReaderWatcher()
        {
        }

        /// <summary>
        /// This uses a double-checked lock. The first caller creates, starts and stores the static
        /// instance, and every later call, on any object, returns that same instance until it is
        /// disposed.
        /// </summary>
        public IRemoteReaderWatcher GetInstance()
        {
            if (_readerWatcher == null)
            {
                lock (_syncLock)
                {
                    if (_readerWatcher == null)
                    {
                        _readerWatcher = new ReaderWatcher();
                        _readerWatcher.StartWatcher();
                    }
                }
            }
            return _readerWatcher;
        }

        private void StartWatcher()
        {
            try
            {
                // The queue and consumer thread are created before the InRange subscription, so
                // the handler never adds to a null queue.
                btRadioEventsQ = new BlockingCollection<BluetoothWin32RadioInRangeEventArgs>();
                btRadioEventProcessor = new Thread(new ThreadStart(ProcessBTRadioEvents));
                // As a background thread, the processor does not keep the process alive at exit.
                btRadioEventProcessor.IsBackground = true;
                btRadioEventProcessor.Start();

                btEvents = BluetoothWin32Events.GetInstance();
                btEvents.InRange += new EventHandler<BluetoothWin32RadioInRangeEventArgs>(ReaderInRangeHandler);          
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void ReaderInRangeHandler(Object sender, BluetoothWin32RadioInRangeEventArgs e)
        {
            // Entries are filtered here, on the event thread, so devices not named with the prefix
            // never reach the queue or the log.
            if (e.Device.DeviceName.StartsWith(DEVICE_NAME_PREFIX))
            {
                btRadioEventsQ.Add(e);
            }
        }

        private void ProcessBTRadioEvents()
        {
            while (!btRadioEventsQ.IsCompleted)
            {
                // Take blocks until an entry arrives, so entries are handled one at a time in
                // arrival order.
                var e = btRadioEventsQ.Take();
                string message = "Friendly Name: " + e.Device.DeviceName + ", Authenticated: " + e.Device.Authenticated + ", Connected: " + e.Device.Connected + ", Remembered: " + e.Device.Remembered + ", GainedStates: " + e.GainedStates + ", LostStates: " + e.LostStates + ", CurrentState: " + e.CurrentState + ", PreviousState: " + e.PreviousState;
                Log.WriteLine("dsc", "watcher", message);

                // Reader Appeared (Ready to Pair)
                if (!e.Device.Authenticated && e.Device.Connected && !e.Device.Remembered)
                {
                    // Copying the delegate first means a subscriber removed after the null check
                    // cannot make the invocation fail.
                    var handler = ReaderAppeared;
                    if (handler !=null)
                    {
                        ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceAddress.ToString(), "COM0", ReaderStatus.READY_TO_PAIR);
                        // Running the handler on the thread pool keeps a slow subscriber from
                        // stalling the queue. As a result, events for successive notifications may
                        // reach subscribers in any order.
                        Task.Run(() => handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                    }      
                }

                // Reader Disappeared
                if (!e.Device.Authenticated && !e.Device.Connected && !e.Device.Remembered)
                {
                    var handler = ReaderDisappeared;
                    if (handler != null)
                    {
                        ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceAddress.ToString(), "COM0", ReaderStatus.GONE);
                        Task.Run(()=>handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                    }
                }

                // Reader Connected (Normal Paired/Connected Mode)
                if (e.Device.Authenticated && e.Device.Connected && e.Device.Remembered) 
                {
                    // GainedStates must equal one of these two flag values exactly. For example,
                    // gaining Connected together with any flag other than Visible raises no
                    // CONNECTED event.
                    if (e.GainedStates == BluetoothDeviceInfoProperties.Connected || e.GainedStates == (BluetoothDeviceInfoProperties.Connected | BluetoothDeviceInfoProperties.Visible))
                    {
                        var handler = ReaderConnected;
                        if (handler != null)
                        {
                            ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceAddress.ToString(), "COM0", ReaderStatus.CONNECTED);
                            Task.Run(() => handler(this, new ReaderStatusChangedEventArgs(readerInfo)));
                        }
                    }
                }

                // Reader Disconnected (Paired, no longer connected)
                if (e.Device.Authenticated && !e.Device.Connected && e.Device.Remembered && e.LostStates == BluetoothDeviceInfoProperties.Connected)
                {
                    var handler = ReaderDisconnected;
                    if (handler != null)
                    {
                        ReaderInfo readerInfo = new ReaderInfo(e.Device.DeviceName, e.Device.DeviceAddress.ToString(), "COM0", ReaderStatus.DISCONNECTED);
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
        /// disposedValue makes repeated calls do nothing. Any exception raised during teardown is
        /// swallowed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    lock (_syncLock)
                    {
                        // The next GetInstance creates and starts a new watcher.
                        if (_readerWatcher == this)
                        {
                            _readerWatcher = null;
                        }
                    }
                    try
                    {
                        // No notification is queued once the handler is removed.
                        btEvents.InRange -= new EventHandler<BluetoothWin32RadioInRangeEventArgs>(ReaderInRangeHandler);
                        // Abort ends the processor thread even while it is blocked in Take.
                        btRadioEventProcessor.Abort();
                        // The two-second pause gives the aborted thread time to leave the queue
                        // before the queue is disposed.
                        Thread.Sleep(2000);
                        btRadioEventsQ.Dispose();
                        btRadioEventsQ = null;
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
