/*
 * Streams an upload body in fixed-size chunks while reporting progress, and lets the progress
 * callback or a cancellation token stop it. GalsatecCancelToken adds a sequential Identifier to a
 * CancellationTokenSource. ProgressHttpContent passes that source's Token to every write, and it
 * takes ownership of the source stream and disposes it.
 */
using Galsatec.Logging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System;
using Galsatec.Net.Client;

namespace Galsatec.Net;

internal class GalsatecCancelToken : CancellationTokenSource
{
    private static int Count { get; set; }
    public int Identifier { get; }

    public GalsatecCancelToken()
    {
        // Identifiers come from a static counter that starts at 0 and grows by one per instance.
        this.Identifier = Count++;
    }
}

internal class ProgressHttpContent : StreamContent
{
    private const int defaultBufferSize = 4096;
    private Stream content;
    private long contentLength;
    private bool contentConsumed;
    private int bufferSize;
    private cbUploadProgress progressHandler;
    private GalsatecCancelToken cancelToken;

    public ProgressHttpContent(Stream content, long contentLength, GalsatecCancelToken cancelToken, cbUploadProgress progressHandler)
        : this(content, contentLength, defaultBufferSize, cancelToken, progressHandler)
    {
    }

    public ProgressHttpContent(Stream content, long contentLength, int bufferSize, GalsatecCancelToken cancelToken, cbUploadProgress progressHandler)
        : base(content)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferSize, nameof(bufferSize));

        ArgumentNullException.ThrowIfNull(content);

        this.content = content;
        this.contentLength = contentLength;
        this.cancelToken = cancelToken;
        this.bufferSize = bufferSize;

        this.progressHandler = progressHandler;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        this.PrepareContent();

        var buffer = new byte[this.bufferSize];
        long uploaded = 0;

        try
        {
            while (true)
            {
                // With a 10000-byte stream and the 4096-byte default buffer, reads return 4096,
                // 4096 and 1808. The handler sees 4096, 8192 and 10000 out of 10000 before a
                // zero-length read ends the loop.
                var length = await content.ReadAsync(buffer, 0, buffer.Length);
                if (length <= 0)
                {
                    break;
                }

                await stream.WriteAsync(buffer.AsMemory(0, length), this.cancelToken.Token);

                uploaded += length;

                var allow = this.progressHandler?.Invoke(uploaded, this.contentLength);
                // A callback returning false cancels the upload, while a null handler never does.
                // If this exception is later wrapped in a GalsatecError, MapToException classifies
                // it as GalsatecTimeoutException.
                if (allow is not null && allow.Value == false)
                {
                    throw new TaskCanceledException("Cancelled");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.e($"Failed to synchronise stream. Reason:\n{ex}");
            // The bare throw rethrows with the original stack trace after logging.
            throw;
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // The length reported for the request is the caller's contentLength, not measured from the
        // stream, so it must match the bytes actually read.
        length = this.contentLength;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.content.Dispose();
        }

        base.Dispose(disposing);
    }


    private void PrepareContent()
    {
        if (this.contentConsumed)
        {
            if (this.content.CanSeek)
            {
                // A second serialization, such as a resend of the same content, rewinds a seekable
                // stream. A non-seekable stream cannot be replayed, so it throws instead.
                this.content.Position = 0;
            }
            else
            {
                throw new InvalidOperationException("ProgressHttpContent - non seekable and consumed");
            }
        }

        this.contentConsumed = true;
    }
}
