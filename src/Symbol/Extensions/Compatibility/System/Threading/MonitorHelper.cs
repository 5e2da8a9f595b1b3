/*
 * Reports whether any thread holds an object's monitor, including the calling thread, by testing
 * the lock from a separate thread-pool task and waiting for it to finish.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics.Contracts;


namespace Symbol.Extensions.Compatibility.System.Threading
{
      public class MonitorHelper
        {
            public static bool IsEntered(Object syncRoot)
            {
                if (syncRoot == null)
                {
                    throw new ArgumentNullException("syncRoot");
                }

                bool isAlreadyEntered = false;

                // The test runs on another thread because monitors are reentrant: TryEnter would
                // succeed on a thread that already owns the lock. When the test does get the lock,
                // it releases it at once. LongRunning gives the test its own thread, so Wait
                // cannot run it inline on the calling thread.
                Task task = Task.Factory.StartNew(() =>
                {
                    isAlreadyEntered = !Monitor.TryEnter(syncRoot);
                    if (!isAlreadyEntered)
                    {
                        Monitor.Exit(syncRoot);
                    }
                }, TaskCreationOptions.LongRunning);
                task.Wait();

                return isAlreadyEntered;
            }
        }
    }
