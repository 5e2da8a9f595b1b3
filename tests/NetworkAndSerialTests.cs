/*
 * Tests the network reader listing and watcher, the TCP link to a reader, and the argument checks
 * of the TCP, serial and USB serial links. The TCP tests play the reader with a loopback listener,
 * checking the bytes sent, how received data is cut into queued replies, and how the link's end
 * completes the queue until Connect renews it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Symbol.RFID.SDK.Connectivity.Windows;
using Symbol.RFID.SDK.Discovery.Windows;
using Symbol.RFID.SDK.Domain.Reader;
using Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management;
using Xunit;

namespace Symbol.RFID.SDK.Tests
{
    public class NetworkAndSerialTests
    {
        /// <summary>
        /// The ID holds the address, and the port holds the TCP port number or the serial device
        /// path, depending on the link.
        /// </summary>
        private static ReaderInfo Reader(string id, string port)
        {
            return new ReaderInfo("reader", id, port, ReaderStatus.Available);
        }

        [Fact]
        public void NetworkReaderListIsEmptyForEveryOption()
        {
            foreach (ReaderSearchOptions option in Enum.GetValues(typeof(ReaderSearchOptions)))
            {
                Assert.Empty(new IPReaderManagement().GetReaders(option));
            }
        }

        [Fact]
        public void NetworkWatcherHandsOutOneStartedInstance()
        {
            var watcher = new IPReaderWatcher();
            IRemoteReaderWatcher instance = watcher.GetInstance();
            Assert.Same(instance, watcher.GetInstance());
            instance.Dispose();
        }

        [Fact]
        public void TcpLinkSendsAndQueuesCompleteReplies()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            var connection = new IPSocketDeviceConnection(Reader("127.0.0.1", port));
            connection.Connect();
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                // The text goes out as UTF-8: é takes two bytes, so six characters become seven
                // bytes.
                connection.SendMessage("état\r\n");
                byte[] expected = Encoding.UTF8.GetBytes("état\r\n");
                byte[] received = new byte[expected.Length];
                // Read may return fewer bytes than asked for, so the loop gathers until all seven
                // are in.
                int count = 0;
                while (count < received.Length) count += stream.Read(received, count, received.Length - count);
                Assert.Equal(expected, received);

                // Each part arrives on its own after a 300 ms pause, and part.Length works as a
                // byte count because the parts are ASCII. A\r\n forms one reply. The bare \r\n
                // forms none but stays at the front of the next reply, and B waits for C\r\n.
                foreach (string part in new[] { "A\r\n", "\r\n", "B", "C\r\n" })
                {
                    stream.Write(Encoding.UTF8.GetBytes(part), 0, part.Length);
                    Thread.Sleep(300);
                }
                Assert.Equal(2, connection.PendingDataQueueCount);
                Assert.Equal("A\r\n", connection.GetNextResponse());
                Assert.Equal("\r\nBC\r\n", connection.GetNextResponse());
                Assert.True(connection.IsConnected);

                connection.Dispose();
                Assert.False(connection.IsConnected);
                // A zero-byte read means Dispose closed the link. The timeout turns a hang into an
                // IOException.
                stream.ReadTimeout = 5000;
                Assert.Equal(0, stream.Read(received, 0, received.Length));
            }
            listener.Stop();
        }

        [Fact]
        public void TcpLinkEndingCompletesTheQueueAndConnectRenewsIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connection = new IPSocketDeviceConnection(Reader("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString()));
            // Each round ends the link differently: the peer closes, the peer resets, or the link
            // disconnects itself. The same object then reconnects, so Connect must give it a fresh
            // queue.
            foreach (string end in new[] { "close", "reset", "disconnect" })
            {
                connection.Connect();
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    peer.GetStream().Write(Encoding.ASCII.GetBytes("OK\r\n"), 0, 4);
                    Assert.Equal("OK\r\n", connection.GetNextResponse());
                    var waiter = System.Threading.Tasks.Task.Run(() => connection.GetNextResponse());
                    // A zero linger time makes Close reset the connection rather than end it
                    // gracefully.
                    if (end == "reset") peer.Client.LingerState = new LingerOption(true, 0);
                    if (end == "disconnect") connection.Disconnect();
                    else peer.Close();
                    // Task.Wait wraps the waiter's InvalidOperationException in an
                    // AggregateException. Had the wait timed out after 5 s, it would return false
                    // without throwing and fail the assertion.
                    Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => waiter.Wait(5000)).InnerException);
                    Assert.True(connection.IsMessageQueueCompleted);
                }
                // In the disconnect round this is a second Disconnect, which must not throw.
                connection.Disconnect();
            }
            connection.Dispose();
            listener.Stop();
        }

        [Fact]
        public void ConnectionsCheckTheirArguments()
        {
            Assert.Throws<ArgumentException>(() => new IPSocketDeviceConnection(Reader("", "1")));
            // A host name is expected to fail with FormatException, so the address must be given
            // as an IP literal.
            Assert.Throws<FormatException>(() => new IPSocketDeviceConnection(Reader("no.such.address", "1")));
            // The empty message is refused before any connection check, since this link was never
            // connected.
            Assert.Throws<ArgumentException>(() => new IPSocketDeviceConnection(Reader("127.0.0.1", "1")).SendMessage(""));
            Assert.Throws<ArgumentException>(() => new SerialPortDeviceConnection(null));
            Assert.Throws<ArgumentException>(() => new SerialPortDeviceConnection(Reader("id", "")));
            Assert.Throws<ArgumentException>(() => new UsbSerialPortDeviceConnection(null));
            Assert.Throws<ArgumentException>(() => new UsbSerialPortDeviceConnection(Reader("id", "")));
        }

        [Fact]
        public void SerialLinksRefuseUseBeforeConnect()
        {
            var serial = new SerialPortDeviceConnection(Reader("id", "/dev/ttyNoSuchPort"));
            var usbSerial = new UsbSerialPortDeviceConnection(Reader("id", "/dev/ttyNoSuchPort"));
            foreach (var connection in new Symbol.RFID.SDK.Domain.Reader.Infrastructure.IRemoteDeviceConnection[] { serial, usbSerial })
            {
                Assert.Throws<IOException>(() => connection.Connect());
                Assert.Throws<InvalidOperationException>(() => connection.SendMessage("x"));
                Assert.Throws<InvalidOperationException>(() => connection.Disconnect());
                // Assert.Throws checks the exact type. The serial links must raise
                // ArgumentNullException for an empty message, where the TCP link raises plain
                // ArgumentException.
                Assert.Throws<ArgumentNullException>(() => connection.SendMessage(""));
                connection.Dispose();
            }
        }
    }
}
