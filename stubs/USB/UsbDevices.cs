/*
 * Stand-in for the reader's USB driver layer (Symbol.RFID.SDK.USB). The attached devices are the
 * lines of the file that the RFID_USB_DEVICES environment variable names, read afresh on each
 * call: name, identifier, COM port and status (a UsbDeviceStatus name), separated by tabs. Empty
 * lines and lines starting with '#' are skipped; a missing file means no devices.
 */
using System;
using System.IO;
using System.Linq;

namespace Symbol.RFID.SDK.USB
{
    public enum UsbDeviceStatus
    {
        Configured,
        AvailableNotOpen,
        ARRIVING,
        REMOVING,
        CONNECTED,
        DISCONNECTED
    }

    public class UsbDeviceInfo
    {
        public string DeviceName { get; set; }
        public string DeviceIdentifier { get; set; }
        public string COMPort { get; set; }
        public UsbDeviceStatus Status { get; set; }
    }

    public class UsbDeviceClient
    {
        public const string DeviceFileVariable = "RFID_USB_DEVICES";

        public UsbDeviceInfo[] DiscoverDevices()
        {
            string path = Environment.GetEnvironmentVariable(DeviceFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new UsbDeviceInfo[0];
            }
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('\t'))
                .Select(fields => new UsbDeviceInfo
                {
                    DeviceName = fields[0],
                    DeviceIdentifier = fields[1],
                    COMPort = fields[2],
                    Status = (UsbDeviceStatus)Enum.Parse(typeof(UsbDeviceStatus), fields[3].Trim())
                })
                .ToArray();
        }

        public void Close()
        {
        }
    }
}
