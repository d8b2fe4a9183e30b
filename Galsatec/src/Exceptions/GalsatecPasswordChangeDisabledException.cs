/*
 * Serializable exception; its parameterless constructor sets no custom message.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecPasswordChangeDisabledException : Exception
    {
        public GalsatecPasswordChangeDisabledException()
        {
        }
    }
}
