using System;
using System.IO;
using System.Net;

namespace Galsatec.Utils
{
    /// <summary>
    /// This class provides Async-with-Timeout versions of 
    /// HttpWebRequest's GetRequestStream and GetResponse methods.
    /// </summary>
    public static class WebRequestExtensions
    {
        /// <summary>
        /// Like WebRequest.GetRequestStream(), but with a timeout.  If a 
        /// TimeoutException is not thrown, the API is the same as WebRequest.GetRequestStream().
        /// </summary>
        public static Stream GetRequestStreamWithTimeout(this WebRequest request, int? millisecondsTimeout = null)
        {
            // Falls back to request.Timeout; that is -1 (infinite) when it has been set that way.
            return AsyncToSyncWithTimeout(request.BeginGetRequestStream, request.EndGetRequestStream, millisecondsTimeout ?? request.Timeout);
        }

        /// <summary>
        /// Like HttpWebRequest.GetResponse(), but with a timeout.  If a 
        /// TimeoutException is not thrown, the API is the same as HttpWebRequest.GetResponse().
        /// </summary>
        public static WebResponse GetResponseWithTimeout(this HttpWebRequest request, int? millisecondsTimeout = null)
        {
            return AsyncToSyncWithTimeout(request.BeginGetResponse, request.EndGetResponse, millisecondsTimeout ?? request.Timeout);
        }

        private static T AsyncToSyncWithTimeout<T>(Func<AsyncCallback, object, IAsyncResult> begin, Func<IAsyncResult, T> end, int millisecondsTimeout)
        {
            var asyncResult = begin(null, null);

            // On timeout the request is aborted, so the pending operation does not keep running.
            if (!asyncResult.AsyncWaitHandle.WaitOne(millisecondsTimeout))
            {
                var pendingRequest = begin.Target as WebRequest;
                if (pendingRequest != null)
                    pendingRequest.Abort();
                var timeoutEx = new TimeoutException();
                // Wrapped as WebException with status Timeout, so callers can handle it like a
                // native WebRequest timeout.
                throw new WebException(timeoutEx.Message, timeoutEx, WebExceptionStatus.Timeout, null);
            }

            return end(asyncResult);
        }
    }
}
