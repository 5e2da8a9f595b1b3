/*
 * Network reader search that ignores the option and returns a new, empty list on every call.
 */
using System.Collections.Generic;

namespace Symbol.RFID.SDK.Domain.Reader.Infrastructure.Management
{
    public class IPReaderManagement : IRemoteReaderManagement
    {
        public List<IRfidReaderInfo> GetReaders(ReaderSearchOptions option)
        {
            return new List<IRfidReaderInfo>();
        }
    }
}
