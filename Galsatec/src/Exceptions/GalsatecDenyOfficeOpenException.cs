using System;

namespace Galsatec.Exceptions
{
    /// <summary>
    /// Thrown while a file is being opened through the drive to refuse the open to an Office app.
    /// </summary>
    [Serializable]
    internal class GalsatecDenyOfficeOpenException : Exception
    {
        public GalsatecDenyOfficeOpenException(string message) : base(message)
        {
        }
    }
}
