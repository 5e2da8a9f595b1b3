namespace Symbol.RFID1
{
    /// <summary>
    /// Raised for a tag read; returning true asks the reader to pulse its output.
    /// </summary>
    public delegate bool ReadNotifyHandler(object sender, IReaderTag readerTag);

    /// <summary>
    /// Raised for a reader status notice, such as a GPI input.
    /// </summary>
    public delegate void StatusNotifyHandler(object sender, IReaderTag readerTag);
}
