using System.Collections.Generic;
using System.Threading;

namespace LibreViewMASMonitor.Helpers
{
    /// <summary>
    /// Keeps the named mutexes that the service process holds, so that stopping the service frees
    /// them for the software they guard.
    /// </summary>
    internal static class MutexHelper
    {
        private static readonly List<Mutex> Mutexes = new List<Mutex>();

        public static void ReleaseMutexes()
        {
            lock (Mutexes)
            {
                foreach (var mutex in Mutexes)
                {
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }

                Mutexes.Clear();
            }
        }
    }
}
