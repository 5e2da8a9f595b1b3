/*
 * Stand-in for the HighWay UHF reader's SDK (GRreader.UHFreader). It speaks one text line per
 * message over TCP, so a local listener plays the reader: commands go out as "POWER n", "START",
 * "STOP", "GPO port value ms" and "TEMP"; the reader answers with "EPC <hex>", "GPI <0|1>",
 * "HEART" and "TEMP <n>" lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GRreader.Transport;

namespace GRreader
{
    public class UHFreader
    {
        private readonly object sync = new object();
        private readonly List<string> lines = new List<string>();
        private string partial = string.Empty;

        /// <summary>
        /// 1 while linked; the caller sets it to 0 when it finds the link dead.
        /// </summary>
        public int Connect_Lable { get; set; }
        public Socket ClientSocket { get; private set; }

        public bool NetConnect(string host, int port)
        {
            Disconnect();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, port);
            lock (sync)
            {
                lines.Clear();
                partial = string.Empty;
            }
            ClientSocket = socket;
            Connect_Lable = 1;
            return true;
        }

        public bool ReNetConnection(string host, int port)
        {
            if (Connect_Lable == 1 && ClientSocket != null && ClientSocket.Connected)
            {
                return true;
            }
            return NetConnect(host, port);
        }

        public void Disconnect()
        {
            Connect_Lable = 0;
            if (ClientSocket != null)
            {
                ClientSocket.Close();
                ClientSocket = null;
            }
        }

        public bool SetPower(uint power)
        {
            return SendLine("POWER " + power);
        }

        public bool TagInventoryStart()
        {
            return SendLine("START");
        }

        public bool TagInventoryStop()
        {
            return SendLine("STOP");
        }

        public bool SetGPO(int port, int value, int milliseconds)
        {
            return SendLine("GPO " + port + " " + value + " " + milliseconds);
        }

        /// <summary>
        /// Entries for the lines received so far, or null when there are none. Never blocks or
        /// throws.
        /// </summary>
        public List<TagInfo> TagInfoReceive()
        {
            List<TagInfo> tags = new List<TagInfo>();
            lock (sync)
            {
                ReadAvailable();
                foreach (string line in lines)
                {
                    string[] parts = line.Split(' ');
                    if (parts[0] == "EPC" && parts.Length > 1)
                        tags.Add(new TagInfo { EPCstring = parts[1] });
                    else if (parts[0] == "GPI" && parts.Length > 1)
                        tags.Add(new TagInfo { gpio = new GpioInfo { IsBelievable = true, InputGPIO1Value = parts[1] == "1" } });
                    else if (parts[0] == "HEART")
                        tags.Add(new TagInfo());
                }
                lines.Clear();
            }
            return tags.Count > 0 ? tags : null;
        }

        /// <summary>
        /// Asks for the temperature and waits up to a second for the "TEMP n" answer; -1 when none
        /// comes or the link is down.
        /// </summary>
        public int GetTemperature()
        {
            if (!SendLine("TEMP"))
            {
                return -1;
            }
            DateTime end = DateTime.Now.AddSeconds(1);
            while (DateTime.Now < end)
            {
                lock (sync)
                {
                    ReadAvailable();
                    string answer = lines.FirstOrDefault(o => o.StartsWith("TEMP "));
                    int temperature;
                    if (answer != null)
                    {
                        lines.Remove(answer);
                        if (int.TryParse(answer.Substring(5), out temperature))
                            return temperature;
                    }
                }
                Thread.Sleep(10);
            }
            return -1;
        }

        private bool SendLine(string line)
        {
            try
            {
                ClientSocket.Send(Encoding.ASCII.GetBytes(line + "\n"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReadAvailable()
        {
            try
            {
                Socket socket = ClientSocket;
                while (socket != null && socket.Available > 0)
                {
                    byte[] buffer = new byte[socket.Available];
                    int length = socket.Receive(buffer);
                    partial += Encoding.ASCII.GetString(buffer, 0, length);
                }
            }
            catch (Exception)
            {
            }
            string[] parts = partial.Split('\n');
            partial = parts[parts.Length - 1];
            lines.AddRange(parts.Take(parts.Length - 1).Select(o => o.Trim()).Where(o => o.Length > 0));
        }
    }
}
