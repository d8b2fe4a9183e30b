/*
 * Declares the per-share callback that is given a share and its drive path.
 */
using Galsatec.Models;

namespace Galsatec.Managers.Cache
{
    delegate void InvalidatingShareCallback(GalsatecShare share, string drivePath);
}
