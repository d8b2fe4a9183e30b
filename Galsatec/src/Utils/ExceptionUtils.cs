/*
 * Follows the InnerException chain from the given exception and returns the last one, or the
 * exception itself when it has none.
 */
using System;

namespace Galsatec.Utils
{
    internal class ExceptionUtils
    {

        internal static Exception InnermostExceptionForException(Exception exception)
        {
            Exception innerException = exception;
            while (innerException.InnerException != null)
            {
                innerException = innerException.InnerException;
            }

            return innerException;
        }
    }
}
