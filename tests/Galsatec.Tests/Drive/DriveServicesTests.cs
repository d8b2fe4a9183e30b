/*
 * Runs four services around the drive on their own or over a signed-in DriveSession. These are one
 * pass of CacheCleanerManager on a temporary folder, the process filter's deny check for a live
 * process, the icons and the local web server after sign-in, and the overlay pipe's answer to a
 * question. Private members are reached by reflection, so renaming PerformCleanup,
 * OverlayIconType, PipeVerdictHandler, GreenPipeHandler or OnConnectionEstablished fails these
 * tests at run time, not at build time. The class sits in the DriveSession collection because it
 * changes static state such as MountedShares, user settings and the Kestrel port.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web;
using Galsatec.IconHandlerPipe;
using Galsatec.Managers.Cache;
using Galsatec.Managers.DesktopIni;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Process;
using Galsatec.Managers.WebServer;
using Galsatec.Models;
using Galsatec.Settings;

namespace Galsatec.Tests.Drive;

/// <summary>
/// The services around the drive: the cache cleaner, the process filter, the local web server and
/// the overlay pipes.
/// </summary>
[Collection(nameof(DriveSession))]
public class DriveServicesTests
{
    [Fact]
    public async Task CacheCleanerRemovesFilesUnusedForTheExpiryTime()
    {
        var cache = Directory.CreateTempSubdirectory("galsatec-cache-");
        var expired = Path.Combine(cache.FullName, "expired");
        File.WriteAllText(expired, "old");
        // The access time is set one minute beyond Configuration.CacheFileExpiry. That margin
        // keeps the file expired even after the delay before the cleanup takes its own
        // DateTime.Now.
        File.SetLastAccessTime(expired, DateTime.Now - Configuration.CacheFileExpiry - TimeSpan.FromMinutes(1));
        var recent = Path.Combine(cache.FullName, "recent");
        File.WriteAllText(recent, "new");

        // One pass of the cleaner's loop over the cache folder.
        var cleanup = typeof(CacheCleanerManager).GetMethod("PerformCleanup", BindingFlags.NonPublic | BindingFlags.Static)!;
        // PerformCleanup is static and takes the folder and the current time. Invoke returns
        // object, so the result is cast to Task<long> before it is awaited.
        long sizeKept = await (Task<long>)cleanup.Invoke(null, [cache, DateTime.Now])!;

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));
        // Both files hold three bytes ("old" and "new"), so 3 shows that only the surviving file's
        // size is counted.
        Assert.Equal(3, sizeKept);
        cache.Delete(true);
    }

    [Fact]
    public void ProcessFilterDeniesTheUserBlacklistWithoutAnApplianceConfiguration()
    {
        // Adding the process id makes the executable name unique, so the blacklist entry matches
        // only the process started here.
        var name = "deny" + Environment.ProcessId;
        var exe = Path.Combine(Directory.CreateTempSubdirectory("galsatec-filter-").FullName, name);
        // A copied /bin/sleep gives a real process whose name is the copied file's name; the
        // argument 60 keeps it alive for the check.
        File.Copy("/bin/sleep", exe);
        using var process = System.Diagnostics.Process.Start(exe, "60");
        Properties.Settings.Default.UserProcessBlacklist = name;

        // A profile without a process filter: the appliance enables none, and the user's list applies.
        ProcessFilterManager.Invalidate();
        // Invalidate comes first so the filter is rebuilt from this call, with no dictionary and
        // the user's list in force.
        ProcessFilterManager.ApplyApplianceConfigurationWithDictionary(null!, true);

        Assert.True(ProcessFilterManager.ShouldDenyAccessForPid(process.Id));
        process.Kill();
        // Clearing the blacklist keeps later tests from denying a process by this name.
        Properties.Settings.Default.UserProcessBlacklist = "";
    }

    [Fact]
    public async Task ShareFoldersGetTheBundledFolderIcon()
    {
        // Mounting the shares, as the sign-in does, provisions their icons in the background.
        using var session = await DriveSession.SignIn();
        var share = FileSystemManager.MountedShares.Single(s => s.Name == "Documents");

        // Both the icon and desktop.ini are looked for in the share root's local cache folder.
        var shareCachePath = DesktopIniFileItem.GetShareRootCachePath(share.ShareId)!;
        var icon = Path.Combine(shareCachePath, DesktopIniUtils.CustomIconFileName);
        var desktopIni = Path.Combine(shareCachePath, DesktopIniManager.DesktopIniFileName);
        await DriveSession.WaitUntil(() => File.Exists(icon) && File.Exists(desktopIni));
        // desktop.ini must point IconFile at the full path of the cached icon.
        Assert.Contains("IconFile=" + icon, File.ReadAllText(desktopIni));
    }

    [Fact]
    public async Task LocalWebServerRedirectsAPagesPathToTheServer()
    {
        using var session = await DriveSession.SignIn();
        File.WriteAllText(session.ServerFile("page.html"), "<p>page</p>");
        // A share whose web pages the server shows in the browser.
        var documents = FileSystemManager.MountedShares.Single();
        // The share is rebuilt with the same id and name, so drive paths still resolve, but with
        // render_web_content set in its extra data.
        FileSystemManager.MountedShares = [new GalsatecShare(new Dictionary<string, object>
        {
            ["id"] = documents.ShareId, ["name"] = documents.Name, ["writable"] = true,
            ["extra"] = new Dictionary<string, object> { ["render_web_content"] = true }
        }, DateTime.Now)];
        // Clearing the cache drops items built from the old share object.
        FileSystemCache.ClearAll();

        int port;
        // Binding a listener to port 0 lets the system pick a free port, which is read and then
        // released for Kestrel.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        // The port is set before Start so the server listens on it.
        WindowsRegistrySettings.KestrelPortNumber = port;
        KestrelServer.Manager.Start();
        try
        {
            // Redirects are not followed, so the 302 and its Location header are seen as the
            // server sends them.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var url = $"http://127.0.0.1:{port}/render/html?path={WebUtility.UrlEncode(DriveSession.Documents + DriveSession.Separator + "page.html")}";
            HttpResponseMessage response = null!;
            await DriveSession.WaitUntil(() =>
            {
                // The server starts in the background; until it accepts connections, .Result
                // throws an AggregateException and the poll tries again.
                try { response = http.GetAsync(url).Result; return true; } catch (AggregateException) { return false; }
            });

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            var location = response.Headers.Location!.ToString();
            Assert.StartsWith($"https://{session.Server.Address}/", location);
            Assert.Contains("token=", location);
            Assert.Contains("redirect_uri=", location);
            // The location must carry the server-side path /files/{shareId}/page.html,
            // URL-encoded.
            Assert.Contains(HttpUtility.UrlEncode($"/files/{documents.ShareId}/page.html"), location);
        }
        finally
        {
            KestrelServer.Manager.Stop();
        }
    }

    [Fact]
    public async Task IconOverlayPipeAnswersWhichDriveIsGalsatecs()
    {
        // The overlay pipes are made with an access list, which only Windows has; their
        // conversation runs here over a plain pipe.
        var name = "galsatec-icons-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut);
        var pipe = typeof(GalsatecIconPipe);
        // Enum.Parse on the private nested enum yields a boxed Green value to pass through Invoke.
        var green = Enum.Parse(pipe.GetNestedType("OverlayIconType", BindingFlags.NonPublic)!, "Green");
        // CreateDelegate needs GreenPipeHandler's signature to match the private
        // PipeVerdictHandler type exactly.
        var verdict = Delegate.CreateDelegate(pipe.GetNestedType("PipeVerdictHandler", BindingFlags.NonPublic)!, pipe.GetMethod("GreenPipeHandler", BindingFlags.NonPublic | BindingFlags.Static)!);
        // WaitForConnection blocks, so the server side runs on a pool thread while the client
        // connects.
        var serving = Task.Run(() =>
        {
            server.WaitForConnection();
            pipe.GetMethod("OnConnectionEstablished", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [server, green, verdict]);
        });

        using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            await client.ConnectAsync(10_000);
            // Both sides use the pipe encoding; AutoFlush sends each line at once, which the
            // server's read-line needs before it answers.
            var writer = new StreamWriter(client, SystemSettings.IconHandler.PipeEncoding) { AutoFlush = true };
            var reader = new StreamReader(client, SystemSettings.IconHandler.PipeEncoding);
            await writer.WriteLineAsync("__GALSATEC_DRIVE__");
            Assert.Equal(Configuration.DriveLetter, await reader.ReadLineAsync());
        }
        // Awaiting the serving task raises any exception the handler threw, and fails the test
        // after ten seconds.
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
