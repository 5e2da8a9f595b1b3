/*
 * The reader kinds ReaderTagFactory knows; HighWay is the only member.
 */
namespace Symbol.RFID1
{
    public enum ReaderType
    {
        HighWay
    }
}
