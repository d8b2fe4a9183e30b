/*
 * Declares the reachability callback, which carries a single availability flag.
 */
namespace Galsatec.Net.Reachability
{
    public delegate void ReachabilityCallback(bool isAvailable);
}
