/*
 * Example console program: calls the library the way a user of it would. Each reader-facing part
 * adds one command; no or an unknown command prints the usage line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Reader.Helper;
using Symbol.RFID.SDK.Connectivity.Windows;
using Symbol.RFID.SDK.Discovery.Windows;
using Symbol.RFID.SDK.Domain.Reader;
using Symbol.RFID.SDK.Domain.Reader.Infrastructure;
using Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management;
using Symbol.RFID1;

namespace Example
{
    public static class Program
    {
        private const string Usage = "usage: Example.exe list ip|usb|bluetooth [connected|unconnected|all]"
            + " | watch usb|bluetooth <seconds>"
            + " | send ip <address> <port> <message> | send bluetooth <address> <message> | client <host> <port> <seconds>"
            + " | highway <host> <port> <seconds>";

        /// <summary>
        /// Exit code is 0 when a command ran and 1 whenever the usage line is printed, including
        /// from List for an unknown search option.
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than two arguments the command is empty and matches no case; otherwise
            // the first two words are joined, so "list usb connected" selects "list usb".
            string command = args.Length > 1 ? args[0] + " " + args[1] : string.Empty;
            int seconds = 0;
            // Only exactly four arguments with a whole number last count as timed; seconds keeps
            // that number for HighWay and Client.
            bool timed = args.Length == 4 && int.TryParse(args[3], out seconds);
            // highway and client are picked by the first word only when timed; "client host 4001"
            // has three arguments, becomes "client host" and falls through to usage.
            switch (timed && (args[0] == "highway" || args[0] == "client") ? args[0] : command)
            {
                case "highway":
                    return HighWay(args[1], int.Parse(args[2]), seconds);
                case "client":
                    return Client(args[1], int.Parse(args[2]), seconds);
                case "list ip":
                    return List(new IPReaderManagement(), args);
                case "list usb":
                    return List(new UsbReaderManagement(), args);
                case "list bluetooth":
                    return List(new RemoteReaderManagement(), args);
                case "watch usb":
                    // A missing or non-numeric duration breaks out of the switch, so the usage
                    // line follows.
                    if (args.Length < 3 || !int.TryParse(args[2], out seconds)) break;
                    return Watch(new UsbReaderWatcher().GetInstance(), seconds);
                case "watch bluetooth":
                    if (args.Length < 3 || !int.TryParse(args[2], out seconds)) break;
                    return Watch(new ReaderWatcher().GetInstance(), seconds);
                case "send ip":
                    if (args.Length < 5) break;
                    // The address becomes the reader's ID and the port its PortNumber; arguments
                    // after the message are ignored, so a message with spaces must be one quoted
                    // argument.
                    return Send(new IPSocketDeviceConnection(new ReaderInfo("ip", args[2], args[3], ReaderStatus.Available)), args[4]);
                case "send bluetooth":
                    if (args.Length < 4) break;
                    // Bluetooth readers are addressed by ID alone here; PortNumber is fixed at
                    // COM0.
                    return Send(new SocketDeviceConnection(new ReaderInfo("bluetooth", args[2], "COM0", ReaderStatus.Available)), args[3]);
            }
            Console.WriteLine(Usage);
            return 1;
        }

        private static int List(IRemoteReaderManagement management, string[] args)
        {
            var option = ReaderSearchOptions.All;
            // Matching ignores case, so "connected" gives Connected; Enum.TryParse also accepts
            // numeric text such as "1".
            if (args.Length > 2 && !Enum.TryParse(args[2], true, out option))
            {
                Console.WriteLine(Usage);
                return 1;
            }
            List<IRfidReaderInfo> readers = management.GetReaders(option);
            Console.WriteLine(readers.Count + " reader(s)");
            foreach (IRfidReaderInfo reader in readers)
            {
                Print(reader);
            }
            return 0;
        }

        private static int Watch(IRemoteReaderWatcher watcher, int seconds)
        {
            watcher.ReaderAppeared += (sender, e) => Print(e.ReaderInfo);
            watcher.ReaderDisappeared += (sender, e) => Print(e.ReaderInfo);
            watcher.ReaderConnected += (sender, e) => Print(e.ReaderInfo);
            watcher.ReaderDisconnected += (sender, e) => Print(e.ReaderInfo);
            // seconds is multiplied unchecked: 3000000 overflows to a negative count and
            // Thread.Sleep throws ArgumentOutOfRangeException; 0 returns at once.
            Thread.Sleep(seconds * 1000);
            watcher.Dispose();
            return 0;
        }

        private static void Print(IRfidReaderInfo reader)
        {
            Console.WriteLine(reader.Name + " " + reader.ID + " " + reader.PortNumber + " " + reader.Status + " " + reader.CommunicationMode);
        }

        private static int HighWay(string host, int port, int seconds)
        {
            var reader = new ReaderHighWay(new Config { HostName = host, Port = port, Power = 30 });
            // Returning true asks the reader to pulse its output, as ReadNotifyHandler describes,
            // so every tag read triggers a pulse.
            reader.Events.ReadNotify += (sender, tag) => { Console.WriteLine("tag " + tag.EPC); return true; };
            reader.Events.StatusNotify += (sender, tag) => Console.WriteLine("status notice");
            // The wait runs whether or not Connect succeeded; Connected after it shows whether the
            // link is still up.
            Console.WriteLine("Connect " + reader.Connect());
            Thread.Sleep(seconds * 1000);
            Console.WriteLine("Connected " + reader.Connected);
            reader.Disconnect();
            return 0;
        }

        private static int Client(string host, int port, int seconds)
        {
            var client = new ReaderClient(host, port);
            var heartBeat = new HeartBeatManage<HeartBeat>().InitHearBeat(2, 3);
            // Every chunk of received data refreshes the heartbeat, not just replies to HEARTBEAT.
            client.MyEvOnDataRead += (sender, data) => { heartBeat.UpdateOneHeat(); Console.WriteLine("data " + data); };
            client.Connect();
            Console.WriteLine("Connected " + client.Connected);
            // The first callback sends the heartbeat line; the second, for a lost link, stops the
            // timer and prints the client's own connection check.
            heartBeat.InitTimerEvent(() => client.Send("HEARTBEAT\r\n"), () =>
            {
                heartBeat.StopTimer();
                Console.WriteLine("connection lost, still connected: " + client.IsConnected());
            }).StartTimer();
            Thread.Sleep(seconds * 1000);
            // The heartbeat goes before QuitConnection so its timer is not left sending on a
            // closed client.
            heartBeat.Dispose();
            client.QuitConnection();
            Console.WriteLine("Connected " + client.Connected);
            return 0;
        }

        private static int Send(IRemoteDeviceConnection connection, string message)
        {
            // using disposes the connection even when Connect, SendMessage or GetNextResponse
            // throws; only the first reply is read and printed.
            using (connection)
            {
                connection.Connect();
                connection.SendMessage(message + "\r\n");
                Console.Write(connection.GetNextResponse());
            }
            return 0;
        }
    }
}
