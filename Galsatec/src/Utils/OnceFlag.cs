/*
 * The first TrySet call returns true and every later call returns false; the lock makes the
 * check-and-set atomic across threads.
 */
using System;

namespace Galsatec.Utils;

public class OnceFlag
{
    private bool _set = false;

    private readonly Object _lock = new();

    public Boolean TrySet()
    {
        lock(_lock)
        {
            if(_set)
                return false;

            _set = true;
            return true;
        }
    }
}
