/*
 * Stand-in for the USB driver layer's device notifications (Symbol.RFID.SDK.USB). It polls the
 * device file that UsbDeviceClient reads and raises one event per change, the device's Status
 * telling which: a new line ARRIVING, a gone line REMOVING, a status turned Configured CONNECTED,
 * a status turned from Configured to another DISCONNECTED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Symbol.RFID.SDK.USB
{
    public delegate void UsbDeviceEventDelegate(object sender, UsbDeviceEventArgs args);

    public class UsbDeviceEventArgs : EventArgs
    {
        public UsbDeviceInfo Device { get; set; }
    }

    public class UsbDeviceEvent : IDisposable
    {
        private const int PollMilliseconds = 200;
        private static readonly object syncLock = new object();
        private static UsbDeviceEvent instance;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public event UsbDeviceEventDelegate UsbDeviceEvents;

        public static UsbDeviceEvent GetInstance()
        {
            lock (syncLock)
            {
                if (instance == null)
                {
                    instance = new UsbDeviceEvent();
                    var watcher = new Thread(instance.Watch);
                    watcher.IsBackground = true;
                    watcher.Start(Snapshot());
                }
                return instance;
            }
        }

        private static Dictionary<string, UsbDeviceInfo> Snapshot()
        {
            try
            {
                return new UsbDeviceClient().DiscoverDevices().ToDictionary(o => o.DeviceIdentifier);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Watch(object state)
        {
            var known = (Dictionary<string, UsbDeviceInfo>)state ?? new Dictionary<string, UsbDeviceInfo>();
            while (!stopped.WaitOne(PollMilliseconds))
            {
                var current = Snapshot();
                if (current == null)
                {
                    continue;
                }
                foreach (UsbDeviceInfo device in current.Values)
                {
                    UsbDeviceInfo before;
                    if (!known.TryGetValue(device.DeviceIdentifier, out before))
                        Raise(device, UsbDeviceStatus.ARRIVING);
                    else if (device.Status == UsbDeviceStatus.Configured && before.Status != UsbDeviceStatus.Configured)
                        Raise(device, UsbDeviceStatus.CONNECTED);
                    else if (device.Status != UsbDeviceStatus.Configured && before.Status == UsbDeviceStatus.Configured)
                        Raise(device, UsbDeviceStatus.DISCONNECTED);
                }
                foreach (UsbDeviceInfo device in known.Values.Where(o => !current.ContainsKey(o.DeviceIdentifier)))
                {
                    Raise(device, UsbDeviceStatus.REMOVING);
                }
                known = current;
            }
        }

        private void Raise(UsbDeviceInfo device, UsbDeviceStatus status)
        {
            var handler = UsbDeviceEvents;
            if (handler != null)
            {
                handler(this, new UsbDeviceEventArgs
                {
                    Device = new UsbDeviceInfo { DeviceName = device.DeviceName, DeviceIdentifier = device.DeviceIdentifier, COMPort = device.COMPort, Status = status }
                });
            }
        }

        public void Dispose()
        {
            lock (syncLock)
            {
                stopped.Set();
                if (instance == this)
                {
                    instance = null;
                }
            }
        }
    }
}
