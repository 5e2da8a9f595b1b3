/*
 * A reader as the lists, watchers and connections hand it out: its name, its address or device
 * identifier (ID), its serial or network port, its status and how it is linked.
 */
namespace Symbol.RFID.SDK.Domain.Reader
{
    public interface IRfidReaderInfo
    {
        string Name { get; }
        string ID { get; }
        string PortNumber { get; }
        ReaderStatus Status { get; }
        ReaderCommunicationMode CommunicationMode { get; }
    }
}
