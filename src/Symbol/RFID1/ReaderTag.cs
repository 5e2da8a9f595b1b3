/*
 * Holds one tag's EPC, fixed at construction; ReaderTagFactory builds these.
 */
namespace Symbol.RFID1
{
    public class ReaderTag : IReaderTag
    {
        public string EPC { get; private set; }

        public ReaderTag(string epc)
        {
            this.EPC = epc;
        }
    }
}
