/*
 * A read tag, exposing only its EPC as text.
 */
namespace Symbol.RFID1
{
    public interface IReaderTag
    {
        string EPC { get; }
    }
}
