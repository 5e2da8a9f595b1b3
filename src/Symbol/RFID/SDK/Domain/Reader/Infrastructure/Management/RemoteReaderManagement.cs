/*
 * Finds Bluetooth RFID readers and pairs each one with the serial port Windows assigned to it.
 * GetReaders runs a 32feet discovery, filters the devices by connection state and by the RFD name
 * prefix, then asks GetRFIDPortNumber for each reader's port. GetRFIDPortNumber calls
 * GetPortNumbersFromBTAddress again while it returns the COM0 sentinel, sleeping one second
 * between tries. That lookup walks WMI serial-port entities and pulls a Bluetooth address out of
 * each PnP device ID with GetBluetoothAddressFromDevicePath. It then confirms the match through
 * the BTHPORT registry keys before taking the COM name. Calls share no state beyond constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using InTheHand.Net.Sockets;
using Microsoft.Win32;

namespace Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management
{
    public class RemoteReaderManagement : IRemoteReaderManagement
    {    
        /// <summary>
        /// Default device name prefix 
        /// </summary>
        private const string DEVICE_NAME_PREFIX = "RFD";

        /// <summary>
        /// Default com port name, in case of failure, while getting the correct port number
        /// </summary>
        private const string DEFAULT_COM_PORT = "COM0";

        /// <summary>
        /// Prefix that the service name read from the registry must have for a serial port to count
        /// as a reader port.
        /// </summary>
        private const string COM_SERVICE_PREFIX = "RFID";

        /// <summary>
        /// maximum number of device could be discovered during a Bluetooth discovery request
        /// </summary>
        private const int MAX_DEVICE_COUNT = 100;

        /// <summary>
        /// Discovery blocks during the radio scan, and each matching reader can add up to two
        /// one-second retries in the port lookup, so a call may take several seconds.
        /// </summary>
        public List<IRfidReaderInfo> GetReaders(ReaderSearchOptions option)
        {   
            List<IRfidReaderInfo> deviceList = new List<IRfidReaderInfo>();
            // Create RFID client.
            BluetoothClient bluetoothClient = new BluetoothClient();
            try
            {
            

                // Discover bluetooth reader devices.
                BluetoothDeviceInfo[] devices = bluetoothClient.DiscoverDevices(MAX_DEVICE_COUNT, true, true, false);

                // The discovery above asks for at most 100 devices, including authenticated and
                // remembered ones but not unknown ones. This switch keeps only devices whose
                // Connected flag matches the option, and any other option keeps them all.
                switch (option)
                {
                    case ReaderSearchOptions.Connected:
                        devices = devices.Where(o => o.Connected).ToArray();
                        break;
                    case ReaderSearchOptions.Unconnected:
                        devices = devices.Where(o => !o.Connected).ToArray();
                        break;
                    default:
                        break;
                }
                // Add discovered devices to devices list.
                foreach (BluetoothDeviceInfo device in devices)
                {                
                    // Only devices whose name begins with RFD are reported, and this StartsWith is
                    // case-sensitive.
                    if (device.DeviceName.StartsWith(DEVICE_NAME_PREFIX))
                    {
                        // The address text from 32feet must equal the text cut from the PnP device
                        // ID for the lookup to succeed; otherwise the reader is listed with COM0.
                        string comPortName = GetRFIDPortNumber(device.DeviceAddress.ToString());
                        // A connected device maps to ReaderStatus.Connected and any other to
                        // Available; this overload is given no communication mode.
                        ReaderInfo newRFIDReader = new ReaderInfo(device.DeviceName, device.DeviceAddress.ToString(),
                            comPortName,
                            device.Connected ? ReaderStatus.Connected : ReaderStatus.Available);
                        deviceList.Add(newRFIDReader);
                    }
                }

                // Close client.
                bluetoothClient.Close();            
            
            }
            catch(Exception ex)
            {
                // Any failure from discovery, WMI or the registry closes the client and reaches the
                // caller, and the readers collected so far are discarded.
                bluetoothClient.Close();
                throw ex;
            }

            return deviceList;
        }

        /// <summary>
        /// Get RFID reader's port number. 
        /// </summary>
        /// <param name="bluetoothAddress">Bluetooth address of the desired RFID reader</param>
        /// <returns>Returns port name; "COM3". If it couldn't get port number, it returns, "COM0"</returns>
        private string GetRFIDPortNumber(string bluetoothAddress)
        {
            // COM0 from this first lookup means no matching port was found.
            string portName = GetPortNumbersFromBTAddress(bluetoothAddress);

            int numberOfTrial = 0;

            // numberOfTrial rises twice per pass and reads 0, 2, then 4 at the check, so the loop
            // breaks on the third check: at most three lookups and two seconds of sleep.
            while (portName == DEFAULT_COM_PORT)
            {
                if (numberOfTrial++ > 3)
                {
                    break;
                }

                System.Threading.Thread.Sleep(1000);

                portName = GetPortNumbersFromBTAddress(bluetoothAddress);

                numberOfTrial++;
            }

            // Still COM0 if every attempt failed.
            return portName;
        }

        /// <summary>
        /// Get port number of desired RFID reader. 
        /// </summary>
        /// <param name="bluetoothAddress">Bluetooth address of the desired RFID reader</param>
        private string GetPortNumbersFromBTAddress(string bluetoothAddress)
        {
            // Stays COM0 unless a matching port with an RFID service name is found.
            string comPortNumber = DEFAULT_COM_PORT;

            // Captures the COM name, e.g. "COM5" from a Name ending in "(COM5)".
            Regex regex = new Regex(@"(COM\d+)");

            // Reads only working devices (ConfigManagerErrorCode 0) whose caption starts with
            // Standard Serial; ports not tied to the wanted address are skipped by the checks
            // below.
            ManagementObjectSearcher mos =
                            new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity " +
                                "WHERE ConfigManagerErrorCode = 0 " +
                                "AND Caption Like \"Standard Serial%\"");

            // Results are copied into a list before the searcher is disposed.
            List<ManagementObject> deviceList = mos.Get().Cast<ManagementObject>().ToList();
            mos.Dispose();

            foreach (ManagementObject bluetoothDevice in deviceList)
            {
                string deviceId = bluetoothDevice["PNPDeviceID"].ToString();

                // Device IDs that are not Bluetooth yield "0", which parses to 0 and is skipped by
                // the check below.
                string deviceAddress = GetBluetoothAddressFromDevicePath(deviceId);

                long deviceAddressLong = long.Parse(deviceAddress, NumberStyles.HexNumber);

                if (deviceAddressLong != long.MinValue && deviceAddressLong != 0)
                {
                    // This is a plain string comparison, so case and leading zeros of both
                    // addresses must agree.
                    if (bluetoothAddress == deviceAddress)
                    {
                        // x12 writes the parsed address as 12 lowercase hex digits to name the
                        // BTHPORT device key, e.g. 0x1A2B becomes 000000001a2b.
                        RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\" + deviceAddressLong.ToString("x12"));

                        if (registryKey != null)
                        {
                            // Each ServicesFor subkey is searched for the service GUID and port
                            // instance taken from the device ID. Key names are matched without
                            // regard to case, as the registry does; Mono lists them in lower case.
                            foreach (string entryName in registryKey.GetSubKeyNames().Where(o => o.StartsWith("ServicesFor", StringComparison.OrdinalIgnoreCase)).ToList())
                            {
                                RegistryKey serviceGuidStorageKey = registryKey.OpenSubKey(entryName);
                                // The GUID, braces included, runs from the first '{' to the first
                                // '}' of the device ID.
                                int guidStart = deviceId.IndexOf("{");
                                string serviceGuid = deviceId.Substring(guidStart, deviceId.IndexOf("}") - guidStart + 1);
                                RegistryKey serviceGuidKey = serviceGuidStorageKey.OpenSubKey(serviceGuid);

                                // The text after the last underscore names the per-port subkey
                                // that holds PriLangServiceName. A ServicesFor key without this
                                // GUID or port gives no name, and the next one is tried.
                                string portKeyName = deviceId.Substring(deviceId.LastIndexOf("_") + 1);
                                RegistryKey portKey = serviceGuidKey?.OpenSubKey(portKeyName);
                                object nameEntry = portKey?.GetValue("PriLangServiceName");
                                portKey?.Close();
                                serviceGuidKey?.Close();
                                serviceGuidStorageKey.Close();

                                if (nameEntry != null)
                                {
                                    byte[] serviceNameBytes = nameEntry as byte[];

                                    // The name is stored as bytes, so NULs and padding are
                                    // stripped before the RFID prefix test.
                                    if (Encoding.UTF8.GetString(serviceNameBytes).Replace("\0", string.Empty).Trim().StartsWith(COM_SERVICE_PREFIX))
                                    {
                                        string entityName = bluetoothDevice["Name"].ToString();
                                        Match m = regex.Match(entityName);

                                        if (m.Success)
                                        {
                                            // Group 1 is the whole COM name, and breaking here
                                            // ends the ServicesFor scan.
                                            comPortNumber = m.Groups[1].ToString();
                                            break;
                                        }
                                    }
                                }
                            }
                            registryKey.Close();
                            // Once a port is found, no further WMI entities are scanned; otherwise
                            // the next entity is tried.
                            if (comPortNumber != DEFAULT_COM_PORT)
                                break;
                        }                        
                    }
                }
            }

            return comPortNumber;
        }

        /// <summary>
        ///  Get bluetooth address of the device from the bluetooth device path.
        /// </summary>
        /// <param name="path">Bluetooth device path</param>
        /// <returns>If it-s successful, Bluetooth address. Else, 0</returns>
        private string GetBluetoothAddressFromDevicePath(string path)
        {
            string DEVICE_PATH_PREFIX = "BTHENUM";

            // Only Bluetooth-enumerated IDs are parsed: the address is the text between the last
            // '&' and the last '_', so "...&0&AABBCCDDEEFF_1" gives "AABBCCDDEEFF".
            if (path.StartsWith(DEVICE_PATH_PREFIX))
            {
                int first = path.LastIndexOf('&');
                int last = path.LastIndexOf('_');
                string address = path.Substring(first + 1, last - first - 1);
                return address;
            }
            // Any other device ID yields "0", which the caller treats as having no address.
            return "0";
        }
    }
}
