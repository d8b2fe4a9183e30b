/*
 * Carries the outcome of a redirect: either a target URL with the default OK status, or an error
 * message with a chosen status code.
 */
using System.Net;

namespace Galsatec.Managers.WebServer
{
    public class RedirectResult
    {
        public string? RedirectUrl { get; set; }
        public string? Message { get; set; }
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        /// <summary>
        /// Both conditions are needed, so a result with a message is never a success even if a URL
        /// is set.
        /// </summary>
        public bool IsSuccess => RedirectUrl != null && Message == null;

        public static RedirectResult Success(string url)
        {
            return new RedirectResult {RedirectUrl = url};
        }

        public static RedirectResult Failure(HttpStatusCode statusCode, string errorMessage)
        {
            return new RedirectResult {Message = errorMessage, StatusCode = statusCode};
        }
    }
}
