/*
 * Serializable exception with only the default, message-free constructor.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecServerErrorException : Exception
    {
        public GalsatecServerErrorException()
        {
        }
    }
}
