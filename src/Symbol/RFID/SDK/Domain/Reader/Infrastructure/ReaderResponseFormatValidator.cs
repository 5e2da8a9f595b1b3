namespace Symbol.RFID.SDK.Domain.Reader.Infrastructure
{
    /// <summary>
    /// Handed to a connection, which stores it and hands it back.
    /// </summary>
    public class ReaderResponseFormatValidator
    {
    }
}
