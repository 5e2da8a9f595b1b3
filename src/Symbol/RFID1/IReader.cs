/*
 * Reader contract: connect, check the link, start and stop tag inventory.
 */
namespace Symbol.RFID1
{
    public interface IReader
    {
        bool Connect();
        void Disconnect();
        bool IsConnected();
        bool TagInventoryStart();
        bool TagInventoryStop();
    }
}
