/*
 * Stand-in for the 32feet.NET 3.x device and service types (InTheHand.Net.Bluetooth and
 * InTheHand.Net.Sockets), over the radio file that BluetoothRadio reads. BluetoothClient.Connect
 * opens a TCP link to 127.0.0.1 with the endpoint's channel as the port, so a local listener
 * plays the reader.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Bluetooth
{
    [Flags]
    public enum BluetoothDeviceInfoProperties
    {
        None = 0,
        Connected = 1,
        Remembered = 2,
        Authenticated = 4,
        Visible = 8
    }

    public static class BluetoothService
    {
        public static readonly Guid RFCommProtocol = new Guid("00000003-0000-1000-8000-00805F9B34FB");
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public class ServiceRecord
    {
        internal ServiceRecord(string serviceName, int channel)
        {
            ServiceName = serviceName;
            Channel = channel;
        }

        internal string ServiceName { get; private set; }
        internal int Channel { get; private set; }

        public int GetRfcommChannelNumber()
        {
            return Channel;
        }
    }

    public static class ServiceRecordUtilities
    {
        public static string Dump(ServiceRecord record)
        {
            return "ServiceClass: " + BluetoothService.SerialPort + "\r\nServiceName: " + record.ServiceName
                + "\r\nRFCOMM channel: " + record.Channel + "\r\n";
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        private readonly ServiceRecord[] serialPortRecords;

        /// <summary>The device as the radio file lists it now; an absent device has no states.</summary>
        public BluetoothDeviceInfo(BluetoothAddress address)
            : this(BluetoothRadio.ReadDevices().FirstOrDefault(o => BluetoothAddress.Parse(o[0]).ToString() == address.ToString())
                  ?? new[] { address.ToString(), address.ToString(), string.Empty })
        {
        }

        internal BluetoothDeviceInfo(string[] fields)
        {
            DeviceAddress = BluetoothAddress.Parse(fields[0]);
            DeviceName = fields[1];
            State = BluetoothRadio.ParseState(fields[2]);
            serialPortRecords = fields.Length > 4
                ? new[] { new ServiceRecord(fields[3], int.Parse(fields[4])) }
                : new ServiceRecord[0];
        }

        internal BluetoothDeviceInfo(BluetoothDeviceInfo device, BluetoothDeviceInfoProperties state)
        {
            DeviceAddress = device.DeviceAddress;
            DeviceName = device.DeviceName;
            State = state;
            serialPortRecords = device.serialPortRecords;
        }

        internal BluetoothDeviceInfoProperties State { get; private set; }
        public string DeviceName { get; private set; }
        public BluetoothAddress DeviceAddress { get; private set; }
        public bool Connected { get { return (State & BluetoothDeviceInfoProperties.Connected) != 0; } }
        public bool Authenticated { get { return (State & BluetoothDeviceInfoProperties.Authenticated) != 0; } }
        public bool Remembered { get { return (State & BluetoothDeviceInfoProperties.Remembered) != 0; } }

        /// <summary>
        /// Only the SerialPort class yields records here, at most one, taken from the radio file;
        /// 32feet.NET instead queries the device's service records over the radio.
        /// </summary>
        public ServiceRecord[] GetServiceRecords(Guid service)
        {
            return service == BluetoothService.SerialPort ? serialPortRecords : new ServiceRecord[0];
        }
    }

    public class BluetoothClient
    {
        private TcpClient client;

        /// <summary>Unknown devices are those neither authenticated nor remembered.</summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            return BluetoothRadio.ReadDevices()
                .Select(fields => new BluetoothDeviceInfo(fields))
                .Where(o => (authenticated && o.Authenticated) || (remembered && o.Remembered)
                    || (unknown && !o.Authenticated && !o.Remembered))
                .Take(maxDevices)
                .ToArray();
        }

        /// <summary>
        /// The endpoint's address and service are ignored in this stub; 32feet.NET connects to that
        /// device over RFCOMM.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, remoteEP.Port);
        }

        public bool Connected
        {
            get { return client != null && client.Connected; }
        }

        public NetworkStream GetStream()
        {
            return client.GetStream();
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
            }
        }
    }
}
