/*
 * Lists USB-attached RFID readers through the SDK's UsbDeviceClient, which each call creates, asks
 * to discover devices, and then closes. Devices are filtered by status and kept only if their name
 * starts with USB. Each one left is turned into a ReaderInfo marked with the USB communication
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Symbol.RFID.SDK.USB;

namespace Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management
{
    public class UsbReaderManagement : IRemoteReaderManagement
    {
        private const string DEVICE_NAME_PREFIX = "USB";
        public List<IRfidReaderInfo> GetReaders(ReaderSearchOptions option)
        {
            List<IRfidReaderInfo> deviceList = new List<IRfidReaderInfo>();
            // Create USB client.
            UsbDeviceClient usbClient = new UsbDeviceClient();
            try
            {

                // Discover usb reader devices.
                UsbDeviceInfo[] devices = usbClient.DiscoverDevices();

                // Connected keeps Configured devices and Unconnected keeps AvailableNotOpen ones,
                // so a device in any other status appears only under another option.
                switch (option)
                {
                    case ReaderSearchOptions.Connected:
                        devices = devices.Where(o => o.Status == UsbDeviceStatus.Configured).ToArray();
                        break;
                    case ReaderSearchOptions.Unconnected:
                        devices = devices.Where(o => o.Status == UsbDeviceStatus.AvailableNotOpen).ToArray();
                        break;
                    default:
                        break;
                }

                // Add discovered devices to devices list.
                foreach (UsbDeviceInfo device in devices)
                {
                    // Case-sensitive name test; devices whose name does not begin with USB are
                    // ignored.
                    if (device.DeviceName.StartsWith(DEVICE_NAME_PREFIX))
                    {
                        // The device identifier fills the address slot and COMPort fills the port
                        // slot; any status other than Configured is reported as Available.
                        ReaderInfo newRFIDReader = new ReaderInfo(device.DeviceName, device.DeviceIdentifier.ToString(),
                            device.COMPort.ToString(),
                            device.Status == UsbDeviceStatus.Configured ? ReaderStatus.Connected : ReaderStatus.Available,
                            ReaderCommunicationMode.USB
                           );
                        deviceList.Add(newRFIDReader);
                    }
                }

                // Close client.
                usbClient.Close();

            }
            catch (Exception ex)
            {
                // Failures close the client and reach the caller, and no partial list is returned.
                usbClient.Close();
                throw ex;
            }

            return deviceList;
        }
    }
}
