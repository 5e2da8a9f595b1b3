/*
 * Drives ReaderHighWay against FakeReader, a loopback listener that reads the link's command lines
 * and answers with EPC and GPI lines. The tests cover the start sequence, the GPO pulse after an
 * accepted read, Connected turning false after silence, refused and failing reads, GPI status
 * events and an unreachable reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Symbol.RFID1;
using Xunit;

namespace Symbol.RFID.SDK.Tests
{
    public class HighWayReaderTests
    {
        /// <summary>
        /// Plays the reader: accepts the link and reads the command lines it receives.
        /// </summary>
        private sealed class FakeReader : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private TcpClient peer;
            private StreamReader reader;
            private StreamWriter writer;
            public readonly List<string> Received = new List<string>();

            public ReaderHighWay Connect()
            {
                listener.Start();
                var highWay = new ReaderHighWay(new Config { HostName = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, Power = 30 });
                // Connect can succeed before the accept, because the listener's backlog completes
                // the TCP handshake on its own.
                Assert.True(highWay.Connect());
                peer = listener.AcceptTcpClient();
                // Reads give up after 6 s with an IOException, instead of hanging, when the link
                // neither sends nor closes.
                peer.ReceiveTimeout = 6000;
                reader = new StreamReader(peer.GetStream());
                writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
                return highWay;
            }

            public void Send(string line)
            {
                writer.Write(line + "\n");
            }

            /// <summary>
            /// Reads lines until the wanted one, or returns false when the link closes.
            /// </summary>
            public bool ReadUntil(string wanted)
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Received.Add(line);
                    if (line == wanted) return true;
                }
                return false;
            }

            public void Dispose()
            {
                peer?.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void ConnectReadPulseAndDisconnect()
        {
            using (var fake = new FakeReader())
            {
                ReaderHighWay highWay = fake.Connect();
                var epcs = new BlockingCollection<string>();
                highWay.Events.ReadNotify += (sender, tag) => { epcs.Add(tag.EPC); return true; };
                Assert.True(fake.ReadUntil("START"));
                // POWER 30, taken from the Config, must have arrived before START.
                Assert.Contains("POWER 30", fake.Received);

                fake.Send("EPC E2001234");
                string epc;
                Assert.True(epcs.TryTake(out epc, 5000));
                Assert.Equal("E2001234", epc);
                // Accepting the tag (the handler returns true) must set GPO 2 high and then low,
                // with the low command coming 1.5 to 4 s after the high one.
                Assert.True(fake.ReadUntil("GPO 2 1 200"));
                var pulse = Stopwatch.StartNew();
                Assert.True(fake.ReadUntil("GPO 2 0 200"));
                Assert.InRange(pulse.ElapsedMilliseconds, 1500, 4000);
                Assert.True(highWay.Connected);
                // After 5.5 s with no line from the reader, Connected must turn false.
                Thread.Sleep(5500);
                Assert.False(highWay.Connected);

                highWay.Disconnect();
                Assert.True(fake.ReadUntil("STOP"));
                // The link must close after STOP. ReadUntil returns false only at end of stream,
                // since no such line is ever sent.
                Assert.False(fake.ReadUntil("no more lines"));
            }
        }

        [Fact]
        public void RefusedReadSendsNoPulseAndOnlyGpiZeroRaisesStatus()
        {
            using (var fake = new FakeReader())
            {
                ReaderHighWay highWay = fake.Connect();
                int reads = 0;
                var statuses = new BlockingCollection<IReaderTag>();
                // Every read is refused, and the BAD one throws. The throw must not stop the next
                // tag from being handled, which the count of two checks.
                highWay.Events.ReadNotify += (sender, tag) => { Interlocked.Increment(ref reads); if (tag.EPC == "BAD") throw new InvalidOperationException(); return false; };
                highWay.Events.StatusNotify += (sender, tag) => statuses.Add(tag);
                Assert.True(fake.ReadUntil("START"));

                fake.Send("EPC BAD");
                Thread.Sleep(300);
                fake.Send("EPC E2005678");
                // GPI 1 must raise no status. GPI 0 must raise exactly one within 6 s, and none
                // may follow in the next 3 s.
                fake.Send("GPI 1");
                fake.Send("GPI 0");
                IReaderTag status;
                Assert.True(statuses.TryTake(out status, 6000));
                Assert.False(statuses.TryTake(out status, 3000));
                Assert.Equal(2, reads);

                highWay.Disconnect();
                fake.ReadUntil("no more lines");
                // With every read refused or failed, no GPO command may ever have been sent.
                Assert.DoesNotContain(fake.Received, line => line.StartsWith("GPO"));
            }
        }

        [Fact]
        public void ConnectFailsWhenTheReaderCannotBeReached()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves a port with nothing behind it, so Connect must return
            // false rather than throw.
            listener.Stop();
            Assert.False(new ReaderHighWay(new Config { HostName = "127.0.0.1", Port = port, Power = 30 }).Connect());
        }

        [Fact]
        public void ReadNotifyWithoutSubscriberReturnsFalse()
        {
            Assert.False(new Events().OnReadNotify(this, new ReaderTag("E200")));
        }
    }
}
