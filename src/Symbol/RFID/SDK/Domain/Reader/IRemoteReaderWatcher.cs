using System;

namespace Symbol.RFID.SDK.Domain.Reader
{
    /// <summary>
    /// Reports readers appearing, disappearing, connecting and disconnecting. GetInstance hands
    /// out the started watcher.
    /// </summary>
    public interface IRemoteReaderWatcher : IDisposable
    {
        event EventHandler<ReaderStatusChangedEventArgs> ReaderAppeared;
        event EventHandler<ReaderStatusChangedEventArgs> ReaderDisappeared;
        event EventHandler<ReaderStatusChangedEventArgs> ReaderConnected;
        event EventHandler<ReaderStatusChangedEventArgs> ReaderDisconnected;

        IRemoteReaderWatcher GetInstance();
    }
}
