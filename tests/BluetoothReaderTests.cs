using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Symbol.RFID.SDK.Connectivity.Windows;
using Symbol.RFID.SDK.Discovery.Windows;
using Symbol.RFID.SDK.Domain.Reader;
using Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management;
using Xunit;

namespace Symbol.RFID.SDK.Tests
{
    public class BluetoothReaderTests : IDisposable
    {
        /// <summary>
        /// Holds one subkey per paired device, named by its address as 12 lowercase hex digits. The
        /// listing test writes its service entries beneath it.
        /// </summary>
        private const string DevicesKey = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\";
        /// <summary>
        /// The Bluetooth Serial Port Profile service class UUID, used in PnP device IDs and as a
        /// registry subkey name.
        /// </summary>
        private const string SerialPort = "{00001101-0000-1000-8000-00805F9B34FB}";
        private readonly string radioFile = Path.GetTempFileName();
        private readonly string wmiFile = Path.GetTempFileName();

        public BluetoothReaderTests()
        {
            Environment.SetEnvironmentVariable("RFID_BLUETOOTH_RADIO", radioFile);
            Environment.SetEnvironmentVariable("RFID_WMI_PNP_ENTITIES", wmiFile);
        }

        public void Dispose()
        {
            File.Delete(radioFile);
            File.Delete(wmiFile);
        }

        /// <summary>
        /// Each line is one device: address, name, comma-separated flags and, for the link tests, a
        /// service name and a channel. Calling it with no arguments means no devices. Replace needs
        /// an existing target, which GetTempFileName has already created.
        /// </summary>
        private void Radio(params string[] devices)
        {
            // Written aside and renamed into place, so the polling stand-in never reads it half written.
            File.WriteAllLines(radioFile + ".new", devices);
            if (File.Exists(radioFile)) File.Replace(radioFile + ".new", radioFile, null);
            else File.Move(radioFile + ".new", radioFile);
        }

        [Fact]
        public void BluetoothReaderListFindsComPortsAndFilters()
        {
            // The headset is connected too, yet exactly one connected reader is expected, so the
            // headset must be left out.
            Radio("0123456789AB\tRFD8500 1\tAuthenticated,Remembered,Connected",
                "A1B2C3D4E5F6\tRFD8500 2\tAuthenticated,Remembered",
                "0A0B0C0D0E0F\tRFD8500 3\tAuthenticated,Remembered",
                "00A0C6112233\tHeadset\tAuthenticated,Connected");
            string instance = @"BTHENUM\" + SerialPort + @"_LOCALMFG&0002\7&1A2B&0&";
            // Each PnP ID ends with the device address. The expected lists show unconnected
            // readers reporting COM0, whatever port their row names.
            File.WriteAllLines(wmiFile, new[] {
                "PNPDeviceID\tCaption\tName\tConfigManagerErrorCode",
                instance + "A1B2C3D4E5F6_C00000000\tStandard Serial over Bluetooth link (COM4)\tStandard Serial over Bluetooth link (COM4)\t22",
                instance + "0123456789AB_C00000000\tStandard Serial over Bluetooth link (COM5)\tStandard Serial over Bluetooth link (COM5)\t0",
                instance + "0A0B0C0D0E0F_C00000000\tStandard Serial over Bluetooth link (COM6)\tStandard Serial over Bluetooth link (COM6)\t0" });
            // 0x0123456789AB formatted with x12 gives 0123456789ab, the connected reader's key
            // name.
            string deviceKey = DevicesKey + 0x0123456789ABL.ToString("x12");
            // The third reader gets a services key with no serial port entry beneath it, yet must
            // still be listed as unconnected.
            Registry.LocalMachine.CreateSubKey(DevicesKey + @"0a0b0c0d0e0f\ServicesFor0001").Close();
            using (RegistryKey port = Registry.LocalMachine.CreateSubKey(deviceKey + @"\ServicesFor0001\" + SerialPort + @"\C00000000"))
            {
                port.SetValue("PriLangServiceName", Encoding.UTF8.GetBytes("RFID Serial Port\0"), RegistryValueKind.Binary);
            }
            try
            {
                var management = new RemoteReaderManagement();
                IRfidReaderInfo connected = Assert.Single(management.GetReaders(ReaderSearchOptions.Connected));
                Assert.Equal(new object[] { "RFD8500 1", "0123456789AB", "COM5", ReaderStatus.Connected },
                    new object[] { connected.Name, connected.ID, connected.PortNumber, connected.Status });
                // Assert.Equal compares sequences in order, so the unconnected readers must come
                // in the radio file's order.
                Assert.Equal(new[] { "A1B2C3D4E5F6 COM0 Available", "0A0B0C0D0E0F COM0 Available" },
                    management.GetReaders(ReaderSearchOptions.Unconnected).Select(o => o.ID + " " + o.PortNumber + " " + o.Status));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(deviceKey);
                Registry.LocalMachine.DeleteSubKeyTree(DevicesKey + "0a0b0c0d0e0f");
            }
        }

        [Fact]
        public void BluetoothWatcherReportsAppearAndConnect()
        {
            Radio();
            IRemoteReaderWatcher watcher = new ReaderWatcher().GetInstance();
            Assert.Same(watcher, new ReaderWatcher().GetInstance());
            var events = new BlockingCollection<string>();
            watcher.ReaderAppeared += (sender, e) => events.Add("appeared " + e.ReaderInfo.ID + " " + e.ReaderInfo.Status);
            watcher.ReaderConnected += (sender, e) => events.Add("connected " + e.ReaderInfo.ID + " " + e.ReaderInfo.Status);
            watcher.ReaderDisappeared += (sender, e) => events.Add("gone " + e.ReaderInfo.ID);
            string seen;

            // The first event must be the reader's appearance as READY_TO_PAIR. Anything raised
            // for the headset ahead of it would fail the test.
            Radio("00A0C6112233\tHeadset\tConnected", "0123456789AB\tRFD8500 1\tConnected");
            Assert.True(events.TryTake(out seen, 5000));
            Assert.Equal("appeared 0123456789AB READY_TO_PAIR", seen);
            // Dropping the headset and the reader's Connected flag must raise none of the three
            // events, or the next take would see it. The pause lets the watcher poll this state
            // before the reader connects again.
            Radio("0123456789AB\tRFD8500 1\tAuthenticated,Remembered");
            System.Threading.Thread.Sleep(1000);
            Radio("0123456789AB\tRFD8500 1\tAuthenticated,Remembered,Connected");
            Assert.True(events.TryTake(out seen, 5000));
            Assert.Equal("connected 0123456789AB CONNECTED", seen);
            watcher.Dispose();
            // Disposing clears the shared instance, so the next request builds a new one.
            IRemoteReaderWatcher next = new ReaderWatcher().GetInstance();
            Assert.NotSame(watcher, next);
            next.Dispose();
        }

        [Fact]
        public void BluetoothLinkExchangesRepliesOnTheReaderSerialPortChannel()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int channel = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener's port serves as the channel, placed after the service name the link
            // looks for.
            Radio("0123456789AB\tRFD8500 1\tAuthenticated,Remembered,Connected\tRFID Serial Port\t" + channel);
            // The address carries colons here but not in the radio file, and the two must still
            // match.
            var connection = new SocketDeviceConnection(new ReaderInfo("RFD8500 1", "01:23:45:67:89:AB", "COM0", ReaderStatus.Connected));
            connection.Connect();
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                var reader = new StreamReader(peer.GetStream());
                connection.SendMessage("hello\r\n");
                Assert.Equal("hello", reader.ReadLine());
                peer.GetStream().Write(Encoding.UTF8.GetBytes("OK\r\n"), 0, 4);
                Assert.Equal("OK\r\n", connection.GetNextResponse());
                // Shutting down the peer's sending half ends the stream. The loop gives the queue
                // up to 100 polls of 50 ms, 5 s in all, to be marked complete.
                peer.Client.Shutdown(SocketShutdown.Send);
                for (int i = 0; i < 100 && !connection.IsMessageQueueCompleted; i++) System.Threading.Thread.Sleep(50);
                Assert.True(connection.IsMessageQueueCompleted);
                connection.Disconnect();
                Assert.Null(reader.ReadLine());
            }
            listener.Stop();
        }

        [Fact]
        public void BluetoothLinkNeedsAnAddressAndTheReaderService()
        {
            // With a service name other than RFID Serial Port, no channel is found even though one
            // is listed.
            Radio("0123456789AB\tRFD8500 1\tAuthenticated,Remembered,Connected\tOther Serial Port\t3");
            var connection = new SocketDeviceConnection(new ReaderInfo("RFD8500 1", "0123456789AB", "COM0", ReaderStatus.Connected));
            Assert.Equal("Cannot find the port number", Assert.Throws<ApplicationException>(() => connection.Connect()).Message);
            connection.Dispose();
            Assert.Throws<ArgumentException>(() => new SocketDeviceConnection(new ReaderInfo("RFD8500 1", "", "COM0", ReaderStatus.Connected)));
        }
    }
}
