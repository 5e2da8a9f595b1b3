namespace Symbol.RFID1
{
    /// <summary>
    /// Raised by ReaderClient with the hex text of what arrived.
    /// </summary>
    public delegate void EvOnDataRead(object sender, string data);
}
