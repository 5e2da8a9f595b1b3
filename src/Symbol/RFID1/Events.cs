/*
 * Lets callers raise the read and status events without null checks. OnReadNotify returns false
 * when nobody subscribes.
 */
namespace Symbol.RFID1
{
    public class Events
    {
        public event ReadNotifyHandler ReadNotify;
        public event StatusNotifyHandler StatusNotify;
        public bool OnReadNotify(object sender, IReaderTag readerTag)
        {
            return ReadNotify?.Invoke(sender, readerTag) ?? false;
        }

        public void OnStatusNotify(object sender, IReaderTag readerTag)
        {
            StatusNotify?.Invoke(sender, readerTag);
        }   
    }
}
