/*
 * Serializable exception carrying no message, data or inner exception.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecInvalidRequestSignatureException : Exception
    {
        public GalsatecInvalidRequestSignatureException()
        {
        }
    }
}
