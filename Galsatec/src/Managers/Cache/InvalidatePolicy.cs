namespace Galsatec.Managers.Cache
{
    /// <summary>
    /// Middleware for cache policies so that implementations can be changed
    /// </summary>
    public enum InvalidatePolicy
    {
        /// <summary>
        /// ExpireLocal is the default value 0 for an unset policy.
        /// </summary>
        ExpireLocal,
        ForceRefresh,
        ForceRefreshExpireRemote
    }
}
