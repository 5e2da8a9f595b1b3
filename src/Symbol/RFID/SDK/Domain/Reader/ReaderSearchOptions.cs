namespace Symbol.RFID.SDK.Domain.Reader
{
    /// <summary>
    /// Which readers GetReaders keeps; All falls to the lists' default branch and keeps every one.
    /// </summary>
    public enum ReaderSearchOptions
    {
        Connected,
        Unconnected,
        All
    }
}
