/*
 * Thread utilities: a liveness check that does not block, and a sleep that reports success.
 */
using System;
using System.Threading;



namespace Symbol.Extensions.Compatibility.System.Threading
{
    public class ThreadHelper
    {
        public static Boolean IsThreadRunning(Thread thread)
        {
            Boolean isRunning = false;
            // Join(0) returns at once. A thread that was never started throws
            // ThreadStateException, which leaves the result false.
            try
            {
                // will only be false if the thread is still running
                isRunning = !(thread.Join(0));
            }
            catch (ThreadStateException)
            {
            }
            return isRunning;
        }

        public static Boolean Yield(Int32 milliseconds)
        {
            Thread.Sleep(milliseconds);
            return true;
        }
    }
}
