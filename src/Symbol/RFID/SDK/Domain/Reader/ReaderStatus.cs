namespace Symbol.RFID.SDK.Domain.Reader
{
    /// <summary>
    /// Connected and Available come from the reader lists; the others from the watchers.
    /// </summary>
    public enum ReaderStatus
    {
        Connected,
        Available,
        READY_TO_PAIR,
        GONE,
        CONNECTED,
        DISCONNECTED
    }
}
