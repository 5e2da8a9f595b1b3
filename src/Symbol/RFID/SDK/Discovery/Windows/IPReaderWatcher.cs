/*
 * Exposes the same four reader status events as the Bluetooth and USB watchers, along with a
 * lazily created instance that is started on first request. In this class, StartWatcher and both
 * Dispose methods have empty bodies, so starting and disposing do no work.
 */
using System;
using System.Net.Sockets;
using Symbol.RFID.SDK.Domain.Reader;


namespace Symbol.RFID.SDK.Discovery.Windows
{
    public class IPReaderWatcher : IRemoteReaderWatcher
    {
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderAppeared;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderDisappeared;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderConnected;
        public event EventHandler<ReaderStatusChangedEventArgs> ReaderDisconnected;

        private volatile IPReaderWatcher readerWatcher;
        private static object syncLock = new object();

        public IPReaderWatcher()
        {
        }

        /// <summary>
        /// The first call on a given object builds a new IPReaderWatcher under the shared lock and
        /// starts it. Later calls on that object return the one it stored.
        /// </summary>
        public IRemoteReaderWatcher GetInstance()
        {
            if (readerWatcher == null)
            {
                lock (syncLock)
                {
                    if (readerWatcher == null)
                    {
                        readerWatcher = new IPReaderWatcher();
                        readerWatcher.StartWatcher();
                    }
                }
            }
            return readerWatcher;
        }

        private void StartWatcher()
        {
        }


        #region IDisposable Support
        bool disposedValue = false;
        public void Dispose()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
    }
}
