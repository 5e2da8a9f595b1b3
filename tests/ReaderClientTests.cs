/*
 * Tests play the reader side of a ReaderClient over a loopback TcpListener and drive
 * HeartBeatManage with counting callbacks. Client events go into a BlockingCollection so each
 * assertion can wait with a timeout, and ReadText and WaitFor keep the other waits complete or
 * bounded.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Reader.Helper;
using Symbol.RFID1;
using Xunit;

namespace Symbol.RFID.SDK.Tests
{
    public class ReaderClientTests
    {
        /// <summary>
        /// Read can return fewer bytes than asked for, so the loop keeps reading into the rest of
        /// the buffer until exactly length bytes have arrived.
        /// </summary>
        private static string ReadText(NetworkStream stream, int length)
        {
            byte[] buffer = new byte[length];
            int count = 0;
            while (count < length) count += stream.Read(buffer, count, length - count);
            return Encoding.ASCII.GetString(buffer);
        }

        /// <summary>
        /// Polls up to 100 times with 50 ms sleeps, about five seconds, then checks once more so
        /// the result reflects the final state.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void ClientGreetsReportsDataSendsAndNoticesThePeerClosing()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var client = new ReaderClient("127.0.0.1", port);
            var data = new BlockingCollection<string>();
            client.MyEvOnDataRead += (sender, text) => data.Add(text);
            client.Connect();
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                Assert.True(client.Connected);
                // The first eight bytes the client sends after connecting must equal this fixed
                // greeting.
                Assert.Equal("00041D02", ReadText(stream, 8));

                string hex;
                // The expected values show that each report is 12 bytes as 24 uppercase hex
                // digits. These 14 bytes yield only the first 12, and the three bytes below are
                // padded with 18 zeros.
                stream.Write(Enumerable.Repeat((byte)0x11, 14).ToArray(), 0, 14);
                Assert.True(data.TryTake(out hex, 5000));
                Assert.Equal(new string('1', 24), hex);
                stream.Write(new byte[] { 0xAB, 0x01, 0xFF }, 0, 3);
                Assert.True(data.TryTake(out hex, 5000));
                Assert.Equal("AB01FF" + new string('0', 18), hex);

                client.Send("abc");
                Assert.Equal("abc", ReadText(stream, 3));
            }
            // Disposing the peer closes the socket. The client sees this only through IsConnected,
            // so the check is polled.
            Assert.True(WaitFor(() => !client.IsConnected()));
            Assert.False(client.Connected);
            client.QuitConnection();
            listener.Stop();

            // The listener has stopped, so this connection is refused. Connect must return without
            // throwing and leave Connected false.
            var refused = new ReaderClient("127.0.0.1", port);
            refused.Connect();
            Assert.False(refused.Connected);
        }

        [Fact]
        public void QuitConnectionClosesTheLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new ReaderClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            client.Connect();
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                ReadText(stream, 8);
                client.QuitConnection();
                Assert.False(client.IsConnected());
                stream.ReadTimeout = 5000;
                // A zero-byte read means the client closed its end. The read timeout stops a
                // hanging read from blocking the test.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            listener.Stop();
        }

        [Fact]
        public void HeartBeatManagerSendsAndReportsLossOnlyWithoutHeartbeats()
        {
            int sent = 0, lost = 0;
            var manager = new HeartBeatManage<HeartBeat>().InitHearBeat(0.2, 2)
                .InitTimerEvent(() => Interlocked.Increment(ref sent), () => Interlocked.Increment(ref lost), 50, 50)
                .StartTimer();
            // A heartbeat is recorded every 20 ms for about 800 ms, and no loss may be reported
            // meanwhile. Once they stop, a loss must follow within WaitFor's window.
            for (int i = 0; i < 40; i++)
            {
                manager.UpdateOneHeat();
                Thread.Sleep(20);
            }
            Assert.Equal(0, lost);
            Assert.True(sent > 0);
            Assert.True(WaitFor(() => lost > 0));
            manager.StopTimer();
            // The first pause lets any callback already running finish. After that, sent must stay
            // fixed for 300 ms.
            Thread.Sleep(200);
            int afterStop = sent;
            Thread.Sleep(300);
            Assert.Equal(afterStop, sent);
            manager.Dispose();
        }
    }
}
