namespace Symbol.RFID1
{
    /// <summary>
    /// What every reader holds: its settings, its events and its link state.
    /// </summary>
    public abstract class ReaderBase
    {
        public Config Config { get; set; }
        public Events Events { get; set; }
        public abstract bool Connected { get; protected set; }
    }
}
