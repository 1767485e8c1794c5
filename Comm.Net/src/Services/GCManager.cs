/*
 * Forces a full garbage collection on a fixed period, from construction until StopGCTimer is
 * called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alpha.Logging;
using Sharp.Janus.Client;

namespace Comm.Net.Services;

public class GCManager
{
    private readonly Timer _gcTimer;
    private readonly int _gcIntervalInMilliseconds;

    public GCManager(int gcIntervalInMilliseconds = 60000) // Default interval 60 seconds
    {
        _gcIntervalInMilliseconds = gcIntervalInMilliseconds;
        // Due time and period are both the interval, so the first collection runs one interval
        // after construction, for example 60 seconds with the default.
        _gcTimer = new Timer(ForceGC, null, _gcIntervalInMilliseconds, _gcIntervalInMilliseconds);
    }

    private void ForceGC(object state)
    {
        // The collection is queued to the thread pool so the timer callback returns at once;
        // failures are only logged.
        Task.Run(() =>
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                Log.Information("Error during garbage collection: " + ex.Message,"ForceGC");
            }
        });
    }

    public void StopGCTimer()
    {
        // The timer is stopped before it is disposed so that no further ticks are scheduled.
        _gcTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _gcTimer?.Dispose();
    }
}
