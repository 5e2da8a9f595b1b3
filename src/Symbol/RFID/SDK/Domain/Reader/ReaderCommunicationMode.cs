/*
 * Kinds of reader link; BLUETOOTH, the first member, is the default value.
 */
namespace Symbol.RFID.SDK.Domain.Reader
{
    public enum ReaderCommunicationMode
    {
        BLUETOOTH,
        USB,
        RNDIS
    }
}
