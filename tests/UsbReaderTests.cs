/*
 * Tests point USB reader discovery at a temp file through the RFID_USB_DEVICES variable. Each line
 * of that file gives a device's name, ID, port and status, separated by tabs. Attach rewrites the
 * file to mimic devices coming and going. UsbReaderManagement answers queries from it, and the
 * watcher from UsbReaderWatcher raises events when it changes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Symbol.RFID.SDK.Discovery.Windows;
using Symbol.RFID.SDK.Domain.Reader;
using Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management;
using Xunit;

namespace Symbol.RFID.SDK.Tests
{
    public class UsbReaderTests : IDisposable
    {
        private readonly string deviceFile = Path.GetTempFileName();

        public UsbReaderTests()
        {
            // xUnit builds a new instance per test, so each test gets its own file, but the
            // variable is process wide.
            Environment.SetEnvironmentVariable("RFID_USB_DEVICES", deviceFile);
        }

        public void Dispose()
        {
            File.Delete(deviceFile);
        }

        private void Attach(params string[] devices)
        {
            // Written aside and renamed into place, so the polling stand-in never reads it half written.
            File.WriteAllLines(deviceFile + ".new", devices);
            // File.Replace needs an existing target, so Move is used when the file is absent.
            if (File.Exists(deviceFile)) File.Replace(deviceFile + ".new", deviceFile, null);
            else File.Move(deviceFile + ".new", deviceFile);
        }

        [Fact]
        public void UsbReaderListFiltersByStatusAndName()
        {
            // Expected mapping: Configured is Connected, AvailableNotOpen is Unconnected, and
            // ARRIVING shows up as Available only under All. The Mouse line is left out of every
            // result.
            Attach("USB RFD8500\tid-1\tCOM7\tConfigured", "USB RFD40\tid-2\tCOM8\tAvailableNotOpen",
                "USB RFD90\tid-3\tCOM9\tARRIVING", "Mouse\tid-4\tCOM10\tConfigured");
            var management = new UsbReaderManagement();

            IRfidReaderInfo connected = Assert.Single(management.GetReaders(ReaderSearchOptions.Connected));
            Assert.Equal(new object[] { "USB RFD8500", "id-1", "COM7", ReaderStatus.Connected, ReaderCommunicationMode.USB },
                new object[] { connected.Name, connected.ID, connected.PortNumber, connected.Status, connected.CommunicationMode });
            Assert.Equal("id-2", Assert.Single(management.GetReaders(ReaderSearchOptions.Unconnected)).ID);
            var all = management.GetReaders(ReaderSearchOptions.All);
            // All keeps the order of the file's lines.
            Assert.Equal(new[] { "id-1", "id-2", "id-3" }, all.Select(o => o.ID));
            Assert.Equal(ReaderStatus.Available, all[2].Status);
        }

        [Fact]
        public void UsbWatcherReportsArrivalAndConnect()
        {
            // Starting from an empty list means the watcher knows no readers before the first
            // change.
            Attach();
            IRemoteReaderWatcher watcher = new UsbReaderWatcher().GetInstance();
            var events = new BlockingCollection<string>();
            watcher.ReaderAppeared += (sender, e) => events.Add("appeared " + e.ReaderInfo.ID + " " + e.ReaderInfo.PortNumber + " " + e.ReaderInfo.Status + " " + e.ReaderInfo.CommunicationMode);
            watcher.ReaderConnected += (sender, e) => events.Add("connected " + e.ReaderInfo.ID + " " + e.ReaderInfo.Status);
            watcher.ReaderDisappeared += (sender, e) => events.Add("disappeared " + e.ReaderInfo.ID);
            watcher.ReaderDisconnected += (sender, e) => events.Add("disconnected " + e.ReaderInfo.ID);
            string seen;

            Attach("Mouse\tid-9\tCOM3\tAvailableNotOpen", "USB RFD8500\tid-1\tCOM7\tAvailableNotOpen");
            // The Mouse entry raises nothing, so the first event taken must belong to id-1.
            Assert.True(events.TryTake(out seen, 5000));
            Assert.Equal("appeared id-1 COM7 READY_TO_PAIR RNDIS", seen);
            // Moving a known reader to Configured raises ReaderConnected rather than a second
            // appearance.
            Attach("Mouse\tid-9\tCOM3\tConfigured", "USB RFD8500\tid-1\tCOM7\tConfigured");
            Assert.True(events.TryTake(out seen, 5000));
            Assert.Equal("connected id-1 CONNECTED", seen);

            watcher.Dispose();
            Attach();
            // After Dispose, removing every device must raise no event within a second.
            Assert.False(events.TryTake(out seen, 1000));
            IRemoteReaderWatcher next = new UsbReaderWatcher().GetInstance();
            // A disposed watcher is not handed out again, and GetInstance must build a new one.
            Assert.NotSame(watcher, next);
            next.Dispose();
        }
    }
}
