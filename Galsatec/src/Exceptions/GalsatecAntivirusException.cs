/*
 * Serializable exception that needs a caller-supplied message and adds no fields.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecAntivirusException : Exception
    {
        public GalsatecAntivirusException(string message) : base(message)
        {
        }
    }
}
