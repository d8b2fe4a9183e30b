using Galsatec.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Galsatec.Net.Client
{
    /// <summary>
    /// An http request handler that aborts requests that take longer than they should.
    /// </summary>
    public class TimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Gets or sets the default timeout. The default value is 100 seconds.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>
        /// A cancellation raised by the timer becomes a TimeoutException, while a cancellation from
        /// the caller's own token still propagates as OperationCanceledException.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (CancellationTokenSource cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    // If no cts was created then don't linit the request
                    return await base.SendAsync(request, cts?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// The per-request timeout takes precedence over DefaultTimeout. The returned source is
        /// linked, so caller cancellation still applies, and it is null for an infinite timeout.
        /// </summary>
        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan timeout;
            timeout = request.GetTimeout() ?? DefaultTimeout;
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                // No need to create a CTS if there's no timeout
                return null;
            }

            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            return cts;
        }
    }
}
