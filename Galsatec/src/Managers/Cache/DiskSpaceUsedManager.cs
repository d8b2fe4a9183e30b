/*
 * Declares the callback reporting success, a cache size and any exception.
 */
using System;

namespace Galsatec.Managers.Cache
{
    public delegate void DiskSpaceUsedCallback(bool success, long cacheSize, Exception ex);
}
