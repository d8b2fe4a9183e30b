using System;
using System.Threading;

namespace Galsatec.Utils;

/// <summary>
/// A one-shot gate: created locked, a waiting thread goes on once another thread calls Unlock.
/// Unlocking more than once, or before the wait starts, is allowed.
/// </summary>
public class ThreadLock
{
    private readonly ManualResetEventSlim gate = new(false);

    public void Unlock()
    {
        gate.Set();
    }

    /// <summary>
    /// Returns true when unlocked within the timeout, false when the timeout ran out first.
    /// </summary>
    public bool WaitWithTimeout(TimeSpan timeout)
    {
        return gate.Wait(timeout);
    }
}
