/*
 * Holds reader settings. ReaderHighWay connects with HostName and Port and passes Power to
 * SetPower.
 */
namespace Symbol.RFID1
{
    public class Config
    {
        public ReaderType ReaderType { get; set; }
        public int BusinessType { get; set; }
        public string HostName { get; set; }
        public int Port { get; set; }

        public uint Power { get; set; }
        public uint AntiShake { get; set; }
    }
}
