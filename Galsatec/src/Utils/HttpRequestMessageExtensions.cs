using System;
using System.Net.Http;

namespace Galsatec.Utils;

public static class HttpRequestMessageExtensions
{
    private static readonly HttpRequestOptionsKey<TimeSpan?> TimeoutKey = new("RequestTimeout");

    /// <summary>
    /// The timeout stored in the request's options under "RequestTimeout", or null when the
    /// request has none, so the handler's default applies.
    /// </summary>
    public static TimeSpan? GetTimeout(this HttpRequestMessage request)
    {
        return request.Options.TryGetValue(TimeoutKey, out TimeSpan? timeout) ? timeout : null;
    }
}
