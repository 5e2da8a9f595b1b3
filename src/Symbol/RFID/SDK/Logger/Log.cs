using System.Diagnostics;

namespace Symbol.RFID.SDK.Logger
{
    /// <summary>
    /// Writes one trace line per call: "category/subCategory: message".
    /// </summary>
    public static class Log
    {
        public static void WriteLine(string category, string subCategory, string message)
        {
            Trace.WriteLine(category + "/" + subCategory + ": " + message);
        }
    }
}
