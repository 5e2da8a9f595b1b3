/*
 * Stand-in for the HighWay reader SDK's tag list entries (GRreader.Transport): what
 * UHFreader.TagInfoReceive hands back for one line that the reader sent.
 */
namespace GRreader.Transport
{
    public class TagInfo
    {
        /// <summary>
        /// The EPC in hex; empty for a heartbeat or a GPI entry.
        /// </summary>
        public string EPCstring { get; set; } = string.Empty;
        public GpioInfo gpio { get; set; } = new GpioInfo();
    }

    public class GpioInfo
    {
        /// <summary>
        /// True when the entry carries a GPI reading.
        /// </summary>
        public bool IsBelievable { get; set; }
        public bool InputGPIO1Value { get; set; }
    }
}
