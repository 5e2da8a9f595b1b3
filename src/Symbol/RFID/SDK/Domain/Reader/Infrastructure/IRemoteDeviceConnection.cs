using System;

namespace Symbol.RFID.SDK.Domain.Reader.Infrastructure
{
    /// <summary>
    /// A link to one reader: commands go out through SendMessage, and complete replies come back
    /// one at a time through GetNextResponse.
    /// </summary>
    public interface IRemoteDeviceConnection : IDisposable
    {
        bool IsConnected { get; }
        Boolean IsMessageQueueCompleted { get; }
        int PendingDataQueueCount { get; }
        ReaderResponseFormatValidator CurrentReaderResponseFormatValidator { get; }

        void Connect();
        void Disconnect();
        void SendMessage(String message);
        void SetRemoteResponseFormatValidator(ReaderResponseFormatValidator responseFormatValidator);
        string GetNextResponse();
    }
}
