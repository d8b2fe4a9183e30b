/*
 * Internal exception whose only constructor passes a required message to Exception.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecBitlockerException : Exception
    {
        public GalsatecBitlockerException(string message) : base(message)
        {
        }
    }
}
