using System;

namespace Symbol.RFID.SDK.Domain.Reader
{
    /// <summary>
    /// Carries the reader whose status a watcher reports.
    /// </summary>
    public class ReaderStatusChangedEventArgs : EventArgs
    {
        public IRfidReaderInfo ReaderInfo { get; private set; }

        public ReaderStatusChangedEventArgs(IRfidReaderInfo readerInfo)
        {
            this.ReaderInfo = readerInfo;
        }
    }
}
