/*
 * Serializable exception that carries an ApprovalCode string, which stays null until someone sets
 * it.
 */
using System;

namespace Galsatec.Exceptions
{
    [Serializable]
    internal class GalsatecDeviceNotApprovedException : Exception
    {
        public string ApprovalCode { get; set; }

        public GalsatecDeviceNotApprovedException()
        {
        }
    }
}
