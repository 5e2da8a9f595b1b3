/*
 * Stand-in for 32feet.NET 3.x's Windows radio notifications (InTheHand.Net.Bluetooth). One
 * instance polls the radio file and raises InRange for each device whose states changed, that
 * appeared (previous state empty) or that left the file (current state empty, all its flags
 * false), with the gained and lost states computed from the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothWin32RadioInRangeEventArgs : EventArgs
    {
        public BluetoothDeviceInfo Device { get; internal set; }
        public BluetoothDeviceInfoProperties CurrentState { get; internal set; }
        public BluetoothDeviceInfoProperties PreviousState { get; internal set; }
        public BluetoothDeviceInfoProperties GainedStates { get { return CurrentState & ~PreviousState; } }
        public BluetoothDeviceInfoProperties LostStates { get { return PreviousState & ~CurrentState; } }
    }

    public class BluetoothWin32Events
    {
        private const int PollMilliseconds = 200;
        private static readonly object syncLock = new object();
        private static BluetoothWin32Events instance;

        public event EventHandler<BluetoothWin32RadioInRangeEventArgs> InRange;

        public static BluetoothWin32Events GetInstance()
        {
            lock (syncLock)
            {
                if (instance == null)
                {
                    instance = new BluetoothWin32Events();
                    var watcher = new Thread(instance.Watch);
                    watcher.IsBackground = true;
                    watcher.Start(Snapshot());
                }
                return instance;
            }
        }

        private static Dictionary<string, BluetoothDeviceInfo> Snapshot()
        {
            try
            {
                return new BluetoothClient().DiscoverDevices(int.MaxValue, true, true, true)
                    .ToDictionary(o => o.DeviceAddress.ToString());
            }
            catch (Exception)
            {
                // A file caught half-written is read again on the next poll.
                return null;
            }
        }

        private void Watch(object state)
        {
            var known = (Dictionary<string, BluetoothDeviceInfo>)state ?? new Dictionary<string, BluetoothDeviceInfo>();
            while (true)
            {
                // Changes surface only at each 200 ms poll of the file, whereas 32feet.NET relays
                // the radio notifications Windows sends.
                Thread.Sleep(PollMilliseconds);
                var current = Snapshot();
                if (current == null)
                {
                    continue;
                }
                foreach (BluetoothDeviceInfo device in current.Values)
                {
                    BluetoothDeviceInfo before;
                    var previous = known.TryGetValue(device.DeviceAddress.ToString(), out before) ? before.State : BluetoothDeviceInfoProperties.None;
                    if (before == null || previous != device.State)
                    {
                        Raise(device, previous);
                    }
                }
                foreach (BluetoothDeviceInfo device in known.Values.Where(o => !current.ContainsKey(o.DeviceAddress.ToString())))
                {
                    Raise(new BluetoothDeviceInfo(device, BluetoothDeviceInfoProperties.None), device.State);
                }
                known = current;
            }
        }

        private void Raise(BluetoothDeviceInfo device, BluetoothDeviceInfoProperties previous)
        {
            var handler = InRange;
            if (handler != null)
            {
                try
                {
                    handler(this, new BluetoothWin32RadioInRangeEventArgs { Device = device, CurrentState = device.State, PreviousState = previous });
                }
                catch (Exception)
                {
                    // A failing subscriber must not end the radio's notifications.
                }
            }
        }
    }
}
