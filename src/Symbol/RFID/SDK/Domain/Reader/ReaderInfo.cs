/*
 * Plain reader description. The four-argument constructor is used for Bluetooth readers and
 * leaves CommunicationMode at its first member, BLUETOOTH.
 */
namespace Symbol.RFID.SDK.Domain.Reader
{
    public class ReaderInfo : IRfidReaderInfo
    {
        public string Name { get; private set; }
        public string ID { get; private set; }
        public string PortNumber { get; private set; }
        public ReaderStatus Status { get; private set; }
        public ReaderCommunicationMode CommunicationMode { get; private set; }

        public ReaderInfo(string name, string id, string portNumber, ReaderStatus status)
        {
            this.Name = name;
            this.ID = id;
            this.PortNumber = portNumber;
            this.Status = status;
        }

        public ReaderInfo(string name, string id, string portNumber, ReaderStatus status, ReaderCommunicationMode communicationMode)
            : this(name, id, portNumber, status)
        {
            this.CommunicationMode = communicationMode;
        }
    }
}
