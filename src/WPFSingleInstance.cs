using System;
using System.Threading;
using System.Windows.Threading;

namespace norsaRen
{
    /// <summary>
    /// Keeps one instance of the program per user: a second start wakes the first and ends.
    /// </summary>
    public static class WPFSingleInstance
    {
        /// <summary>
        /// Held by the first instance for the life of the process.
        /// </summary>
        private static EventWaitHandle instanceHandle;

        /// <summary>
        /// The first instance takes the per-user named handle and waits on it; callback then runs
        /// on the calling (UI) thread each time a later start signals it. A later start signals the
        /// handle and ends its process.
        /// </summary>
        public static void Make(Action<object> callback)
        {
            bool createdNew;
            instanceHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "norsaRen.SingleInstance." + Environment.UserName, out createdNew);
            if (!createdNew)
            {
                instanceHandle.Set();
                Environment.Exit(0);
            }
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            ThreadPool.RegisterWaitForSingleObject(instanceHandle,
                (state, timedOut) => dispatcher.BeginInvoke(callback, (object)null),
                null, Timeout.Infinite, false);
        }
    }
}
