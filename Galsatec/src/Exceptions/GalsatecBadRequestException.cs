/*
 * Serializable exception whose only constructor keeps the default message.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecBadRequestException : Exception
    {
        public GalsatecBadRequestException()
        {
        }
    }
}
