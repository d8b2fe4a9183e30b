/*
 * Serializable exception whose message is "Cancelled" unless the caller passes one.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecCancelException : Exception
    {
        public GalsatecCancelException(string message = "Cancelled") : base(message)
        {
        }
    }
}
