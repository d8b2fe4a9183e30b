/*
 * Hosts a local HTTP server on a background thread that answers /render/html requests by
 * redirecting the browser to the appliance page for a drive file, using RenderWebContentManager to
 * resolve the address. Start spawns the thread, which reads the port from the registry, checks it
 * is free on loopback and then blocks inside WebHost.Run until Stop shuts the host down. When
 * startup throws, PortNumber becomes -1, and RenderWebContentManager.PopulateCache reads that to
 * know the server is unavailable. Each request passes a concurrency gate and is then routed by
 * ProcessRequest, and every error path goes through WriteErrorResponse, which also counts errors
 * for the support bundle.
 */
#nullable enable

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Galsatec.Utils;
using System;
using Microsoft.AspNetCore.Http;
using Galsatec.Models;

namespace Galsatec.Managers.WebServer
{
    // KestrelServer.Manager.Start() KestrelServer.Manager.Stop()
    public class KestrelServer
    {
        // API

        public static KestrelServer Manager { get { return Singleton.Value; } }

        /// <summary>
        /// Holds the default until StartWebHost replaces it with the registry value, and becomes -1
        /// if startup fails, so readers treat -1 as no server.
        /// </summary>
        public int PortNumber { get; private set; } = SystemSettings.KestrelServer.DefaultPortNumber;

        /// <summary>
        /// Returns at once because the host is built and run on the new thread; a port conflict or
        /// build failure reaches the caller only through the log and PortNumber, never as an
        /// exception.
        /// </summary>
        public void Start()
        {
            ServerThread = new Thread(() =>
            {
                try
                {
                    // Start web server.
                    Logger.i("Kestrel[START] Starting server");
                    StartWebHost();
                }
                catch (Exception e)
                {
                    Logger.e($"Kestrel[START] Failed to start server. Reason:\n{e}");
                    PortNumber = -1;
                }
            });
            // A background thread doesn't keep the process alive, so app exit is not held up by
            // WebHost.Run still blocking on it.
            ServerThread.IsBackground = true;
            ServerThread.Name = "KestrelServer";
            ServerThread.Start();
        }

        /// <summary>
        /// Stops in three bounded steps: it asks the host to stop for up to 5 seconds, disposes it
        /// whether or not that finished, then waits up to 2 seconds for the server thread to leave
        /// WebHost.Run. All failures are logged and swallowed.
        /// </summary>
        public void Stop()
        {
            Logger.i("Kestrel[STOP] Stopping server");
            try
            {
                // Wait returns false rather than throwing when the 5 seconds pass, which leads to
                // the warning below.
                bool stopped = Task.Run(() => WebHost?.StopAsync()).Wait(TimeSpan.FromSeconds(5));
                if (!stopped)
                {
                    Logger.w("Kestrel[STOP] Timed out!");
                }
                WebHost?.Dispose();
                if (ServerThread?.IsAlive ?? false)
                {
                    ServerThread.Join(2_000);
                }
            }
            catch (Exception e)
            {
                Logger.e($"Kestrel[STOP] Failed. Reason:\n{e}");
            }
        }

        // Private

        private void StartWebHost()
        {
            // The registry value replaces the default before the availability check, so the check,
            // the log and the listening URL all use the configured port.
            PortNumber = WindowsRegistrySettings.KestrelPortNumber;
            // Throwing here lands in Start's catch, which sets PortNumber to -1.
            if (!IsPortAvailable(PortNumber))
            {
                throw new InvalidOperationException($"Port {PortNumber} is already in use.");
            }

            Logger.i($"Kestrel[START] Using port {PortNumber}");
            WebHost = new WebHostBuilder()
                .UseKestrel()

                // Listen on only the localhost interface (127.0.0.1)
                .UseUrls($"http://localhost:{PortNumber}")

                .Configure(app =>
                {
                    // Run async handler for each request
                    app.Run(async context =>
                    {
                        try
                        {
                            // The counter is incremented before the limit check, so the decrement
                            // in finally always balances it, rejected requests included. For
                            // example, with a limit of 10 and ten requests in flight, the eleventh
                            // sees 11 and gets a 503.
                            Interlocked.Increment(ref RequestsInProgress);
                            if (RequestsInProgress > SystemSettings.KestrelServer.MaxConcurrentRequests)
                            {
                                await WriteErrorResponse(context, HttpStatusCode.ServiceUnavailable,
                                    "The server is currently handling too many requests. Please try again later.");
                                return;
                            }

                            await ProcessRequest(context);
                        }
                        catch (Exception e)
                        {
                            // Any exception from routing or handling becomes a 500 whose body
                            // carries the exception message, HTML-encoded by WriteErrorResponse.
                            await WriteErrorResponse(context, HttpStatusCode.InternalServerError,
                                $"An internal server error occurred: {e.Message}");
                        }
                        finally
                        {
                            Interlocked.Decrement(ref RequestsInProgress);
                        }
                    });
                })
                .Build();

            // Blocks the server thread until the host is stopped, which is why Start runs it on
            // its own thread.
            WebHost.Run();
        }

        private async Task ProcessRequest(HttpContext context)
        {
            string? path = context.Request.Path.Value;

            // Favicon requests get an empty 204 before a trace identifier is assigned, so they are
            // not logged and count as neither successes nor errors.
            if (string.Equals(path, "/favicon.ico", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 204;
                return;
            }

            // Set before logging, so every later log line and error response for this request
            // carries the same REQUEST-#n tag, with n counting from 1.
            context.TraceIdentifier = $"REQUEST-#{++RequestCounter}";
            Logger.i($"Kestrel[{context.TraceIdentifier}] Request {path}{context.Request.QueryString}");

            if (string.Equals(path, "/render/html", StringComparison.OrdinalIgnoreCase))
            {
                // Only a completed redirect counts as a success; when HandleRenderHtml returns
                // false it has already written its own error response.
                if (await HandleRenderHtml(context))
                {
                    RenderHtmlSuccesses++;
                }
            }
            else
            {
                // Everything else is not found
                await WriteErrorResponse(context, HttpStatusCode.NotFound, "The requested resource was not found.");
            }
        }

        /// <summary>
        /// Handles the /render/html endpoint for a GET request
        /// </summary>
        private async Task<bool> HandleRenderHtml(HttpContext context)
        {
            // A missing or blank path query parameter gets a 400 before any lookup.
            if (!context.Request.Query.TryGetValue("path", out var encodedPath) || string.IsNullOrWhiteSpace(encodedPath))
            {
                await WriteErrorResponse(context, HttpStatusCode.BadRequest, "The request is malformed.");
                return false;
            }

            string drivePath = Uri.UnescapeDataString(encodedPath.ToString());
            if (string.IsNullOrWhiteSpace(drivePath))
            {
                await WriteErrorResponse(context, HttpStatusCode.BadRequest, "Cannot determine path for file.");
                return false;
            }

            var redirect = await RenderWebContentManager.RedirectToAppliance(drivePath);
            if (!redirect.IsSuccess)
            {
                // Failures keep the status chosen by RedirectToAppliance, such as 404 for an
                // unknown file or 415 for a non-HTML one.
                HttpStatusCode statusCode = redirect.StatusCode;
                string message = redirect.Message ?? "An unknown error occurred";
                await WriteErrorResponse(context, statusCode, message);
                return false;
            }

            if (redirect.RedirectUrl == null)
            {
                await WriteErrorResponse(context, HttpStatusCode.InternalServerError, "The redirect address was unexpectedly empty");
                return false;
            }

            // Response.Redirect sends a 302 with the appliance URL in the Location header, so the
            // browser follows it directly.
            context.Response.Redirect(redirect.RedirectUrl);
            Logger.i($"Kestrel[{context.TraceIdentifier}] Complete");
            return true;
        }

        private async Task WriteErrorResponse(HttpContext context, HttpStatusCode statusCode, string message)
        {
            // Every error response adds to the count in the support bundle: 404s, 503s, 500s and
            // relayed lookup failures alike.
            RequestErrors++;
            Logger.w($"Kestrel[{context.TraceIdentifier}] Http Status {statusCode} - {message}");
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "text/html";
            
            // The reason phrase comes from the status code alone, so a 503 renders as 'Error 503 -
            // Service Unavailable'. Only the message is HTML-encoded, because the title is built
            // from the code and that phrase.
            string? reasonPhrase = new HttpResponseMessage(statusCode).ReasonPhrase;
            string errorTitle = $"Error {(int)statusCode} - {reasonPhrase}";
            string content = $@"
        <html>
            <head>
                <title>{errorTitle}</title>
                <style>
                    body {{ font-family: Arial, sans-serif; background-color: #f8f8f8; padding: 20px; }}
                    .error-container {{ max-width: 600px; margin: auto; background-color: #fff; padding: 20px; border-radius: 8px; box-shadow: 0 0 10px rgba(0,0,0,0.1); }}
                    h1 {{ color: #d9534f; }}
                </style>
            </head>
            <body>
                <div class='error-container'>
                    <h1>{errorTitle}</h1>
                    <p>{WebUtility.HtmlEncode(message)}</p>
                </div>
            </body>
        </html>";
            await context.Response.WriteAsync(content);
        }

        private static bool IsPortAvailable(int port)
        {
            try
            {
                // Binds the loopback address briefly and releases it at once; a SocketException
                // from Start means another listener already owns the port.
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // Support bundle

        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            // ServerThread is null until Start runs, and in that case these thread lines print
            // empty values.
            await streamWriter.WriteLineAsync($"Thread Alive: {Manager.ServerThread?.IsAlive}");
            await streamWriter.WriteLineAsync($"Thread State: {Manager.ServerThread?.ThreadState}");
            await streamWriter.WriteLineAsync($"Thread Priority: {Manager.ServerThread?.Priority}");
            await streamWriter.WriteLineAsync($"Port Number:  {Manager.PortNumber}");
            
            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync("Requests:");
            await streamWriter.WriteLineAsync($"  - Successes: {Manager.RenderHtmlSuccesses}");
            await streamWriter.WriteLineAsync($"  - Errors:    {Manager.RequestErrors}");

            await streamWriter.WriteLineAsync();
        }

        // Private

        private static readonly Lazy<KestrelServer> Singleton = new Lazy<KestrelServer>(() =>
        {
            // Lazy<T> in its default mode creates exactly one instance, even if Manager is first
            // read from several threads at once.
            return new KestrelServer();
        });

        // Private state

        private Thread? ServerThread;
        /// <summary>
        /// Null until StartWebHost builds it, hence the null-conditional calls in Stop.
        /// </summary>
        private IWebHost? WebHost;

        /// <summary>
        /// Changed only through Interlocked, because request handlers run concurrently.
        /// </summary>
        private int RequestsInProgress;
        private long RequestCounter;

        // Local statistics
        private int RenderHtmlSuccesses { get; set; }
        private int RequestErrors { get; set; }
    }
}
