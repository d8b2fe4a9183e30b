/*
 * Runs a local named pipe that Office add-ins connect to, answering each request line of the form
 * "KEY:value" with one response line. Start registers the Word, Excel and PowerPoint add-ins
 * according to configuration and launches the accept loop on a background task. StopAsync cancels
 * the shared token, unregisters the add-ins and waits briefly for that loop to end. Each accepted
 * client gets its own handler task, which reads lines, routes them through ProcessRequest to
 * string lookup, cloud-document path mapping or opening the settings window, and writes back the
 * reply.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.UI;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Galsatec.Managers.OfficeAddIns
{
    // <summary>
    //
    // Local named pipe server for receiving document requests from the office addins.
    //
    // </summary>
    internal class Server : IDisposable
    {
        /// <summary>
        /// Created on first access to Manager, so one instance and one pipe listener are shared by
        /// all callers.
        /// </summary>
        private static readonly Lazy<Server> Singleton = new(() => new Server());

        public static Server Manager => Singleton.Value;

        private readonly string PipeName = "GalsatecOfficeAddin";
        private readonly CancellationTokenSource CancellationTokenSource = new();

        private Task? ListenerTask;

        public Server() { }

        #region Public Methods

        public void Start()
        {
            Logger.i("OfficeAddin[Start] Starting...");
            AddIns.Word.Registration(Configuration.UseOfficeAssistWord);
            AddIns.Excel.Registration(Configuration.UseOfficeAssistExcel);
            AddIns.PowerPoint.Registration(Configuration.UseOfficeAssistPowerPoint);
            // The task is kept so StopAsync can wait for the accept loop to finish.
            ListenerTask = Task.Run(() => ListenAsync(CancellationTokenSource.Token));
        }

        public async Task StopAsync()
        {
            Logger.shutdown("OfficeAddin[Stop] Stopping server...");
            // Cancelling first makes the pending WaitForConnectionAsync in ListenAsync throw
            // OperationCanceledException, which ends the loop; client handlers share the same
            // token and stop between requests.
            CancellationTokenSource.Cancel();
            AddIns.Word.Registration(false);
            AddIns.Excel.Registration(false);
            AddIns.PowerPoint.Registration(false);
            try
            {
                // If the loop has not ended within two seconds, WaitAsync throws a
                // TimeoutException, which is logged by the general catch below and leaves
                // ListenerTask set.
                if (ListenerTask != null)
                    await ListenerTask.WaitAsync(TimeSpan.FromSeconds(2));

                ListenerTask?.Dispose();
                ListenerTask = null;
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                // NO OP
            }
            catch (Exception ex)
            {
                Logger.shutdown($"OfficeAddin[Stop] *** Failed to disconnect the pipe. ***\nReason:\n{ex}");
            }
            Logger.shutdown("OfficeAddin[Stop] Completed");
            return;
        }

        public void Dispose()
        {
            // StopAsync is started without waiting for its result.
            _ = ThreadUtils.FireAsync(() => StopAsync(), "Server.Stop");
            CancellationTokenSource.Dispose();
        }

        private async Task ListenAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // A fresh server instance is created on every pass; MaxAllowedServerInstances lets
                // earlier instances stay connected to their clients while this one waits for the
                // next. Once connected, the stream belongs to HandleClientAsync, which disposes
                // it; on any failure here it is disposed in the catch.
                NamedPipeServerStream serverStream = new(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                try
                {
                   await serverStream.WaitForConnectionAsync(token);

                   // Not awaited, so the loop can go straight back to accepting the next client.
                   _ = Task.Run(() => HandleClientAsync(serverStream, token), token);
                }
                catch (OperationCanceledException)
                {
                    serverStream.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.w($"OfficeAddin[Listen] Error accepting client connection. Reason:\n{ex}");
                    serverStream.Dispose();
                }
            }
            Logger.shutdown("OfficeAddin[Listen] Server listener stopped.");
        }

        #endregion

        private static async Task HandleClientAsync(NamedPipeServerStream stream, CancellationToken token)
        {
            try
            {
                Logger.i("OfficeAddin[Query] Client connected...");
                using var reader = new StreamReader(stream, Encoding.UTF8);
                using var writer = new StreamWriter(stream, Encoding.UTF8);

                // One request line gets one response line, repeated until the client closes the
                // pipe, which makes ReadLineAsync return null, or the token is cancelled.
                while (!token.IsCancellationRequested && stream.IsConnected)
                {
                    string? message = await reader.ReadLineAsync(token);
                    if (message == null)
                    {
                        Logger.i("OfficeAddin[Query] Client disconnected.");
                        break;
                    }
                    Logger.i("OfficeAddin[Query] Received: " + message);

                    // Process the request
                    string response = await ProcessRequest(message) ?? "ERROR:Empty response";
                    await writer.WriteLineAsync(response);
                    // StreamWriter buffers, so without this flush the reply would not reach the
                    // add-in, which waits for it before sending its next line.
                    await writer.FlushAsync(token);
                    Logger.i("OfficeAddin[Query] Responded: " + response);
                }
            }
            catch (Exception ex)
            {
                Logger.e($"OfficeAddin[Query] Failed to handle client. Reason:\n{ex}");
            }
            finally
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// Keys are compared case-sensitively. For example "FILE:C:\Docs\a.docx" takes the FILE
        /// branch with value "C:\Docs\a.docx" and answers with the mapped address, or "NONE" when
        /// none is found.
        /// </summary>
        private static async Task<string> ProcessRequest(string request)
        {
            Logger.i($"OfficeAddIn[Request] Processing {request}");
            string[]? keyValue = GetKeyValue(request);
            if (keyValue == null)
            {
                Logger.w("OfficeAddin[Request] Failed to parse request");
                return "ERROR:Corrupt request";
            }
            string result;
            string key = keyValue[0];
            if (string.Equals(key, "I18N"))
            {
                // Unknown resource names come back unchanged, so the add-in can show the raw token
                // as its text.
                result = ProcessI18NToken(keyValue[1]);
            }
            else if (string.Equals(key, "FILE"))
            {
                string? actualPath = await ProcessFileNameRequest(keyValue[1]);
                if(string.IsNullOrEmpty(actualPath))
                {
                    result = "NONE";
                }
                else
                {
                    result = actualPath;
                }
            }
            else if (string.Equals(key, "OFFICE_SETTINGS"))
            {
                result = ProcessShowOfficeSettings();
            }
            else
            {
                Logger.w("OfficeAddin[Request] Failed to unknown request");
                result = "ERROR:Unknown request";
            }
            return result;
        }

        private static string ProcessShowOfficeSettings()
        {
            UIManager.ShowSettings(Galsatec.UI.SettingsWindowItem.OfficeTab);
            return "OK";
        }

        private static string ProcessI18NToken(string token)
        {
            string? str = Strings.ResourceManager.GetString(token, Strings.Culture);
            if(string.IsNullOrEmpty(str))
            {
                return token;
            }
            return str;
        }

        private static async Task<string?> ProcessFileNameRequest(string absolutePath)
        {
            // The requested path is first resolved to its real form, then turned from a drive path
            // into the path used by FileSystemCache; a null result or a missing file ends with
            // null, which the caller reports as "NONE".
            string actualPath = NativeMethods.GetRealPath(absolutePath);

            string? drivePath = DriveUtils.PathForDrivePath(actualPath, false);
            if (drivePath == null
                || FileSystemCache.GetFile(drivePath, null) is not GalsatecFile file)
            {
                Logger.w("OfficeAddin[Request] Could not find " + drivePath);
                return null;
            }
            // Only files marked as cloud documents are mapped; local-only files get null.
            if (!(file.OneDriveLink?.IsCloudDocument ?? false))
            {
                Logger.w("OfficeAddin[Request] Not a cloud document " + drivePath);
                return null;
            }
            Logger.i("OfficeAddin[Request] Retrieving " + drivePath);
            string? metadata = null;
            // The callbacks only fill or log; if the error callback runs, metadata stays null and
            // ExtractWebdavUrlFromMetadata returns null.
            await GalsatecClient.GetFileMetadata(file, result =>
            {
                metadata = result;
            }, error =>
            {
                Logger.w($"Office[WEBDAV] Cannot get metadata for '{drivePath}'. Reason={error}");
            });

            string? mappedPath = ExtractWebdavUrlFromMetadata(metadata);

            if (mappedPath == null)
            {
                return null;
            }
            Logger.i("OfficeAddin[Request] Mapped to: " +  mappedPath);
            return mappedPath;

        }

        private static string? ExtractWebdavUrlFromMetadata(string? metadata)
        {
            if(metadata == null)
            {
                return null;
            }
            try
            {
                // Expects JSON shaped like {"extra":{"onedrive":{"webdav_url":"..."}}}; a missing
                // level throws, which is caught below, logged with the raw metadata, and turned
                // into null.
                var json = JSONUtils.DictionaryForJSON(metadata) ?? throw new Exception("Failed to parse JSON");
                var extraDict = DictUtils.GetDictionary(json, "extra") ?? throw new Exception("Failed to find 'extra' in JSON");
                var oneDriveDict = DictUtils.GetDictionary(extraDict, "onedrive") ?? throw new Exception("Failed to find 'onedrive' in JSON");
                return DictUtils.GetString(oneDriveDict, "webdav_url");
            }
            catch(Exception)
            {
                Logger.w("OfficeAddin[Request] Failed to parse metadata\n" + metadata);
                return null;
            }

        }

        private static string[]? GetKeyValue(string keyValue)
        {
            if (string.IsNullOrEmpty(keyValue))
                return null;
            // Splits at the first colon only, so a value may itself hold colons; "FILE:C:\a.docx"
            // gives key "FILE" and value "C:\a.docx". Input without a colon yields null, which
            // ProcessRequest answers with "ERROR:Corrupt request".
            int index = keyValue.IndexOf(':');
            if (index < 0)
                return null;
            string key = keyValue.Substring(0, index).Trim();
            string value = keyValue[(index + 1)..].Trim();
            return [key, value];

        }

    }
}
