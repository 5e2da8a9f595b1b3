/*
 * Runs a reader through one GRreader.UHFreader shared by every instance, created once and
 * thread-safely by the Lazy. Connect tries NetConnect and Reconnect and, on success, starts a
 * background thread that polls TagInfoReceive and routes each entry. Entries with a believable
 * gpio raise a status event when InputGPIO1Value is false, and entries with no EPC only refresh
 * LastTimeHeart. Tag reads go to ReadNotify, and a true result drives SetGPO. IsConnected derives
 * the state from LastTimeHeart while inventory runs and from a temperature query otherwise, and
 * the Connected property reads through it.
 */
using GRreader.Transport;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace Symbol.RFID1
{
    public class ReaderHighWay : ReaderBase,IReader
    {
        private bool _Connected;
        protected static GRreader.UHFreader UHFReader { get { return LazyUHFReader.Value; } }
        /// <summary>
        /// Reading Connected calls IsConnected every time, so it can query the device or throw.
        /// </summary>
        public override bool Connected { get => IsConnected(); protected set => _Connected = value; }
        protected DateTime LastTimeHeart { get; set; }
        protected DateTime LastTimeGPI { get; set; }
        protected bool InventoryStart { get; set; }
        private Thread _ThdReadTag = null;
        private static readonly Lazy<GRreader.UHFreader> LazyUHFReader =
     new Lazy<GRreader.UHFreader>(() => new GRreader.UHFreader(), true);
        public ReaderHighWay()
        {

            this.Events = new Events();
        }
        public ReaderHighWay(Config config)
        {
            _Connected = false;
            InventoryStart = false;
            this.Config = config;
            this.Events = new Events();

        }
        public bool Connect()
        {
            var reconnectCount = 0;
            // Up to 10 attempts. Stops early once connected or once inventory has started. Every
            // pass with _Connected true starts a new tag-read thread; a failed network connect
            // leaves it false.
            do
            {
                if (NetConnect())
                {
                    // NetConnect alone does not decide the result. Reconnect clears _Connected
                    // first and sets it only if reconnecting, stopping and restarting inventory
                    // all succeed, so both calls must pass.
                    if (Reconnect())
                    {
                        _Connected = true;
                    }
                }
                else
                {
                    _Connected = false;
                }
                if (_Connected)
                {
                    ReaderStart(true);
                }
                reconnectCount++;
            }
            while (!_Connected && !InventoryStart && reconnectCount < 10);
            return _Connected;
        }
        public bool NetConnect()
        {
            try
            {
                if (UHFReader.NetConnect(this.Config.HostName, this.Config.Port))
                {
                    _Connected = true;
                    
                    UHFReader.SetPower(this.Config.Power);
                    // A failed start changes the result only if it leads TagInventoryStart to call
                    // Reconnect, which rewrites _Connected.
                    TagInventoryStart();
                }
            }
            catch (Exception)
            {
                
                _Connected = false;
            }
            return _Connected;
        }
        public bool Reconnect()
        {
            try
            {
                _Connected =false;
                // The && chain stops at the first call that returns false, so the later steps are
                // skipped and _Connected stays false.
                if (UHFReader.ReNetConnection(this.Config.HostName, this.Config.Port)
                    && UHFReader.TagInventoryStop()
                    && UHFReader.TagInventoryStart())
                {
                    _Connected = true;
                    LastTimeHeart = DateTime.Now;
                }
            }
            catch (Exception)
            {

                _Connected = false;
            }
            return _Connected;
        }
        public void Disconnect()
        {
            if (_ThdReadTag != null && _ThdReadTag.IsAlive)
            {
                _ThdReadTag.Abort();
            }
            // TagInventoryStop also clears _Connected and InventoryStart. Because UHFReader is
            // static, the Disconnect below affects every ReaderHighWay instance.
            TagInventoryStop();
            UHFReader.Disconnect();
        }
        public bool TagInventoryStart()
        {
            LastTimeHeart = DateTime.Now;
            // Inventory is stopped before starting, and only the second start's result is kept in
            // InventoryStart.
            UHFReader.TagInventoryStop();
            InventoryStart = UHFReader.TagInventoryStart();
            InventoryStart = UHFReader.TagInventoryStart();
            if (!InventoryStart)
            {

                //使用上面的读取是否可用需要判断此处连接是否正常；
                if (UHFReader.ClientSocket.Poll(1, SelectMode.SelectRead))
                {
                    try
                    {
                        byte[] buff = new byte[1024];
                        int len = UHFReader.ClientSocket.Receive(buff);
                        if (len == 0)
                        {
                            UHFReader.Connect_Lable = 0;
                            Reconnect();
                        }
                    }
                    catch
                    {
                        UHFReader.Connect_Lable = 0;
                        Reconnect();
                    }
                }
            }
            return InventoryStart;
        }
        public bool TagInventoryStop()
        {
            // Clearing InventoryStart makes later IsConnected calls fall back to the temperature
            // query.
            _Connected = false;
            InventoryStart=false;
            return UHFReader.TagInventoryStop();
        }

        private bool ReaderStart(bool start)
        {
            // Waits 500 ms before the thread starts. start is passed as the thread argument and
            // returned unchanged, so false starts nothing.
            Thread.Sleep(500);
            if (start)
            {
                _ThdReadTag = new Thread(TagInfoReceive);
                _ThdReadTag.IsBackground = true;
                _ThdReadTag.Start(start);
            }
            return start;
        }
        private void TagInfoReceive(object start)
        {
            // start never changes inside the loop, so the thread ends only by abort.
            while (Convert.ToBoolean(start)) //读标签
            {
                try
                {

                    Thread.Sleep(10);
                    var taglist = UHFReader.TagInfoReceive();
                    if (taglist != null)
                    {
                        
                        foreach (var tag in taglist)
                        {
                            // Every received entry refreshes LastTimeHeart, which keeps
                            // IsConnected inside its 5-second window while inventory runs.
                            LastTimeHeart = DateTime.Now;
                            

                            if (tag.gpio.IsBelievable)
                            {
                                
                                if (!tag.gpio.InputGPIO1Value)
                                {
                                    // The 2.5 s wait runs on the read thread, so no further
                                    // entries are read until the status event has been raised.
                                    Thread.Sleep(2500);
                                    this.Events.OnStatusNotify(this, ReaderTagFactory.GetReaderTag(ReaderType.HighWay,tag));
                                }

                            }
                            else if (string.IsNullOrEmpty(tag.EPCstring))
                            {
                                LastTimeHeart = DateTime.Now;
                                
                            }
                            else
                            {
                                if(this.Events.OnReadNotify(this,ReaderTagFactory.GetReaderTag(ReaderType.HighWay, tag)))
                                {
                                    // SetGPO(2, 1, 200) is followed by a 2 s wait and then
                                    // SetGPO(2, 0, 200), and reading pauses for that time as well.
                                    UHFReader.SetGPO(2, 1, 200);
                                    Thread.Sleep(2000);
                                    UHFReader.SetGPO(2,0, 200);     
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed receive or a failing subscriber skips the rest of this list; the
                    // next pass reads on.
                }

            }
        }
        public bool IsConnected()
        {
            try
            {
                if (InventoryStart)
                {
                    // A read within the last 5 seconds counts as connected, and none as
                    // disconnected.
                    if (DateTime.Now.Subtract(LastTimeHeart).TotalSeconds < 5)
                    {
                        _Connected = true;
                    }
                    else
                    {
                        _Connected = false;
                    }
                }
                else
                {
                    var temperature = UHFReader.GetTemperature();
                    // Only a reading that is non-negative and not 555 sets _Connected true. Any
                    // other value leaves the previous value in place.
                    if (temperature >= 0 && temperature != 555)
                    {
                        _Connected = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from GetTemperature reach the caller, including code that reads the
                // Connected property.
                throw e;
            }
            return _Connected;
        }
    }
}
