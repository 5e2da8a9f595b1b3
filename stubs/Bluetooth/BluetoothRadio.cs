/*
 * Stand-in for the Bluetooth radio behind the 32feet.NET 3.x API. The devices in range are the
 * lines of the file that the RFID_BLUETOOTH_RADIO environment variable names, read afresh on each
 * call: address, name, state flags (BluetoothDeviceInfoProperties names joined by commas, or
 * empty) and optionally a serial-port service name and its RFCOMM channel, separated by tabs.
 * Empty lines and lines starting with '#' are skipped; a missing file means no devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    internal static class BluetoothRadio
    {
        public const string RadioFileVariable = "RFID_BLUETOOTH_RADIO";

        public static List<string[]> ReadDevices()
        {
            string path = Environment.GetEnvironmentVariable(RadioFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('\t'))
                .ToList();
        }

        public static BluetoothDeviceInfoProperties ParseState(string flags)
        {
            return flags.Trim().Length == 0
                ? BluetoothDeviceInfoProperties.None
                : (BluetoothDeviceInfoProperties)Enum.Parse(typeof(BluetoothDeviceInfoProperties), flags, true);
        }
    }

    public class BluetoothAddress
    {
        private readonly long address;

        private BluetoothAddress(long address)
        {
            this.address = address;
        }

        /// <summary>Reads 12 hex digits, with or without ':' or '-' between the bytes.</summary>
        public static BluetoothAddress Parse(string text)
        {
            string digits = text.Replace(":", string.Empty).Replace("-", string.Empty);
            if (digits.Length != 12)
            {
                throw new FormatException("Not a Bluetooth address: " + text);
            }
            return new BluetoothAddress(Convert.ToInt64(digits, 16));
        }

        public override string ToString()
        {
            return address.ToString("X12");
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
        {
            Address = address;
            Service = service;
            Port = port;
        }

        public BluetoothAddress Address { get; private set; }
        public Guid Service { get; private set; }
        public int Port { get; private set; }
    }
}
