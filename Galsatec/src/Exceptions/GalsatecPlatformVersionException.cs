/*
 * Serializable internal exception with only a parameterless constructor and no state.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecPlatformVersionException : Exception
    {
        public GalsatecPlatformVersionException()
        {
        }
    }
}
