using System.Collections.Generic;

namespace Symbol.RFID.SDK.Domain.Reader
{
    /// <summary>
    /// Lists the readers of one kind of link, filtered by the search option.
    /// </summary>
    public interface IRemoteReaderManagement
    {
        List<IRfidReaderInfo> GetReaders(ReaderSearchOptions option);
    }
}
