using System;
using GRreader.Transport;

namespace Symbol.RFID1
{
    /// <summary>
    /// Turns an entry of a reader SDK's tag list into an IReaderTag.
    /// </summary>
    public static class ReaderTagFactory
    {
        public static IReaderTag GetReaderTag(ReaderType readerType, TagInfo tag)
        {
            switch (readerType)
            {
                case ReaderType.HighWay:
                    return new ReaderTag(tag.EPCstring);
                default:
                    throw new NotSupportedException(readerType.ToString());
            }
        }
    }
}
