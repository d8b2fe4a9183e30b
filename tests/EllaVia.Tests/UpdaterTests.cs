/*
 * Checks the process-wide update manager end to end. Each test publishes an appcast and an
 * installer on its own loopback feed server, starts a check, and waits until one of the events the
 * manager raises ends it. The static constructor attaches every handler once, and each handler
 * writes into whatever Seen object `current` holds at that moment. Check therefore has to swap in
 * a fresh Seen before it starts a check, and the tests must not overlap. Publish signs the
 * installer with the same RSA key whose public half is given to Start, and points AppCastUrl at
 * the test's server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EllaVia.Utilities;
using Xunit;

namespace EllaVia.Tests;

// Updater.Manager is one per process: the tests share it and run one at a time, each against its own feed on 127.0.0.1.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// One key for the whole run. Its public half goes to Start and its private half signs every
    /// published installer, so a signature only verifies against this same instance.
    /// </summary>
    static readonly RSA Key = RSA.Create(2048);
    /// <summary>
    /// Every published item is tagged with this value by default. The appcast test expects the
    /// reader to pick the item carrying it.
    /// </summary>
    static readonly string OS = OSUtils.SparkleStringForCurrentOS;
    /// <summary>
    /// This is static because the handlers attached in the static constructor read it. Replacing it
    /// keeps the events of one check out of the next check's record.
    /// </summary>
    static Seen current = new();
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own listener on a new
    /// port, which Dispose stops.
    /// </summary>
    readonly FeedServer server = new();

    /// <summary>
    /// Runs once before the first test, so the shared manager is given each handler exactly once
    /// however many tests run.
    /// </summary>
    static UpdaterTests()
    {
        Updater m = Updater.Manager;
        // end: false leaves Done open, because a check goes on to a found, up-to-date or error
        // event.
        m.CheckingForUpdate += () => current.Add("Checking", end: false);
        m.CheckingForUpdateFound += (_, required, byUser) =>
        {
            // required true is recorded as Found and does not end the check, since the download
            // follows. Otherwise the name tells a user-started check from a timer-driven one, and
            // the check ends: Check's calls record UpToDate, while the interval test records
            // UpToDate(auto).
            current.Add(required ? "Found" : byUser ? "UpToDate" : "UpToDate(auto)", end: !required);
            return true;
        };
        m.CheckingForUpdateError += e => current.Add("CheckError", e);
        m.DownloadedUpdate += (appcast, path) =>
        {
            current.Add("Downloaded", end: false);
            // The answer comes from the test's own callback, or false when a test gives none.
            return current.OnDownloaded(appcast, path);
        };
        m.DownloadUpdateError += e => current.Add("DownloadError", e);
        m.DownloadUpdateCancelled += _ => current.Add("DownloadCancelled");
        m.InstallUpdateCancelled += _ => current.Add("InstallCancelled");
        m.InstallUpdateError += e => current.Add("InstallError", e);
        m.InstallerShutdownRequest += _ => current.Add("ShutdownRequest");
        // The feed's sparkle:version is compared with this: 2.0.0 is offered as newer, and 1.0.0,
        // being equal, is reported up to date.
        m.AppVersion = "1.0.0";
        // The handlers are attached before Start, so no event raised after starting is lost. The
        // first argument is the settings path where, on Windows, SkipVersion is kept.
        m.Start(@"Software\EllaVia.Tests", Key.ExportSubjectPublicKeyInfoPem(), null);
    }

    public void Dispose() => server.Dispose();

    [Fact]
    public async Task NewerVersionIsFoundDownloadedVerifiedAndHandedOver()
    {
        // The bytes served are returned so they can be compared with what was downloaded.
        byte[] installer = Publish("2.0.0");
        byte[] downloaded = null;
        // Starts as a non-null exception, so if the handler never ran, the null assertion below
        // fails.
        Exception verifyError = new("not called");

        Seen seen = await Check(onDownloaded: (appcast, path) =>
        {
            downloaded = File.ReadAllBytes(path);
            // Returns null when the file passes verification against the appcast item, as the
            // assertion expects.
            verifyError = Updater.Manager.VerifyImageAtPath(path, appcast);
            if (!OperatingSystem.IsWindows())
            {
                // The handler returns true, after which the manager raises the shutdown request
                // for the started installer. On Unix the downloaded file needs the execute bit for
                // that start.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            }
            return true;
        });

        // ShutdownRequest is added with the default end: true, so it is the event that completes
        // this check.
        Assert.Equal(["Checking", "Found", "Downloaded", "ShutdownRequest"], seen.Events);
        Assert.Equal(installer, downloaded);
        Assert.Null(verifyError);
    }

    [Fact]
    public async Task StartedInstallerIsLeftInPlace()
    {
        Publish("2.0.0");
        string path = null;

        Seen seen = await Check(onDownloaded: (_, downloaded) =>
        {
            path = downloaded;
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            }
            return true;
        });

        // The check tidies up right after the shutdown request: give it the time to.
        SpinWait.SpinUntil(() => !File.Exists(path), TimeSpan.FromSeconds(2));
        Assert.Equal(["Checking", "Found", "Downloaded", "ShutdownRequest"], seen.Events);
        Assert.True(File.Exists(path)); // the installer may open its own file after it starts
        // The check leaves the started installer's file behind, so the test deletes it itself.
        File.Delete(path);
    }

    [Fact]
    public async Task VersionThatIsNotNewerIsNotOffered()
    {
        // The published version equals AppVersion, so it is not newer.
        Publish("1.0.0");
        Assert.Equal(["Checking", "UpToDate"], (await Check()).Events);
    }

    [WindowsFact]
    public async Task SkippedVersionIsNotOffered()
    {
        Publish("2.0.0");
        // Set through the manager and reset in finally, so later tests that publish 2.0.0 still
        // see it offered.
        Updater.Manager.SkipVersion = "2.0.0";
        try
        {
            // With skip passed to the check and 2.0.0 marked as skipped, the newer item is
            // reported as up to date, not found.
            Assert.Equal(["Checking", "UpToDate"], (await Check(skip: true)).Events);
        }
        finally
        {
            Updater.Manager.SkipVersion = "None";
        }
    }

    [Fact]
    public async Task FeedWithNoItemForThisOSRaisesAbsentEnclosureException()
    {
        // The only item is tagged macos instead of this process's OS string, so the check ends
        // with an error and nothing is downloaded.
        Publish("2.0.0", os: "macos");
        Seen seen = await Check();
        Assert.Equal(["Checking", "CheckError"], seen.Events);
        // Seen keeps only the first exception passed to Add.
        Assert.IsType<Appcast.AbsentEnclosureException>(seen.Error);
    }

    [Theory]
    [InlineData("signature", "Invalid signature")]
    [InlineData("length", "Wrong file size")]
    public async Task DownloadThatFailsVerificationRaisesDownloadUpdateError(string wrong, string reason)
    {
        // The wrong values are built from the same bytes that Publish will serve.
        byte[] installer = File.ReadAllBytes(InstallerSource);
        // A signature of the file itself, not of its SHA256, is not what the code verifies.
        Publish("2.0.0",
            signature: wrong == "signature" ? Convert.ToBase64String(Key.SignData(installer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) : null,
            length: wrong == "length" ? installer.Length + 1 : null);

        Seen seen = await Check();

        // The update is found, but the download fails verification and ends the check, so no
        // shutdown request follows.
        Assert.Equal(["Checking", "Found", "DownloadError"], seen.Events);
        Assert.Contains(reason, seen.Error.Message);
    }

    [Fact]
    public async Task ProxySettingCarriesTheRequests()
    {
        Publish("1.0.0");
        // Serve looks files up by the last path segment whatever host the target names, so the
        // feed server can answer as a proxy too.
        Updater.Manager.Proxy = server.Url; // the feed server answers as the proxy as well
        try
        {
            Assert.Equal(["Checking", "UpToDate"], (await Check()).Events);
        }
        finally
        {
            // Reset in finally, so later tests request the feed directly.
            Updater.Manager.Proxy = null;
        }
        // Single also shows that only the appcast was fetched, since nothing newer was offered.
        Assert.StartsWith("http://", Assert.Single(server.Targets)); // a proxy is sent the whole URL
    }

    [Fact]
    public async Task AutomaticCheckRunsOnceCheckIntervalHasPassed()
    {
        Publish("1.0.0");
        // An interval of zero makes the next automatic pass due at once.
        Updater.Manager.CheckInterval = TimeSpan.Zero;
        // A fresh Seen with no Check call, so every event recorded here comes from the automatic
        // checker.
        current = new Seen();
        try
        {
            // The auto-checker looks once a minute.
            await current.Done.Task.WaitAsync(TimeSpan.FromSeconds(90));
        }
        finally
        {
            // Put back to a day so the automatic checker stays quiet during later tests.
            Updater.Manager.CheckInterval = TimeSpan.FromDays(1);
        }
        Assert.Equal(["Checking", "UpToDate(auto)"], current.Events);
    }

    [Fact]
    public void AppcastReadsTheItemForThisOS()
    {
        // AppcastFromXML reads from a path, so the XML goes to a temporary file that is deleted
        // once it is parsed.
        string path = Path.GetTempFileName();
        // The first item targets macos with a higher version. The assertions expect the second
        // item, which is tagged with this process's OS string.
        File.WriteAllText(path, $"""
            <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
              <channel>
                <title>Galsatec</title><description>Updates</description><language>en</language>
                <item><title>Mac</title><enclosure url="http://127.0.0.1/mac.dmg" sparkle:os="macos" sparkle:version="9.0" /></item>
                <item>
                  <title>Galsatec 2.1</title>
                  <sparkle:releaseNotesLink>http://127.0.0.1/notes.html</sparkle:releaseNotesLink>
                  <pubDate>Mon, 01 Jan 2024 00:00:00 +0000</pubDate>
                  <enclosure url="http://127.0.0.1/GalsatecSetup.exe" sparkle:os="{OS}" sparkle:version="2.1.0"
                    sparkle:installerArguments="/quiet" sparkle:rsaSignature="c2ln" length="1234" type="application/octet-stream" />
                </item>
              </channel>
            </rss>
            """);
        // The second argument is matched against each enclosure's sparkle:os.
        Appcast appcast = Appcast.AppcastFromXML(path, OS);
        File.Delete(path);

        Assert.Equal(("Galsatec", "Updates", "en"), (appcast.Title, appcast.Description, appcast.Language));
        AppcastItem item = appcast.UpdateItem;
        Assert.Equal(("Galsatec 2.1", "http://127.0.0.1/notes.html", "Mon, 01 Jan 2024 00:00:00 +0000"),
            (item.Title, item.ReleaseNotesLink, item.PublishDate));
        // The length attribute "1234" comes back as the number 1234, and each sparkle attribute
        // lands on its own item property.
        Assert.Equal(("http://127.0.0.1/GalsatecSetup.exe", OS, "2.1.0", "/quiet", "c2ln", 1234, "application/octet-stream"),
            (item.DownloadUrl, item.OperatingSystem, item.Version, item.InstallerArgs, item.RSASignature, item.Length, item.Type));
    }

    // A program that starts and ends at once stands for the installer.
    static string InstallerSource => OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("ComSpec") : "/bin/true";

    // Serves an installer and an appcast whose one item points at it, signed as the code verifies: SHA256 of the file.
    byte[] Publish(string version, string os = null, string signature = null, long? length = null)
    {
        // These bytes are both served and signed, so the download matches the signature and the
        // length.
        byte[] installer = File.ReadAllBytes(InstallerSource);
        // SignData hashes its input with SHA256 before signing, and here the input is already the
        // file's SHA256 digest. A signature made over the raw file is rejected, as the
        // verification test shows.
        signature ??= Convert.ToBase64String(
            Key.SignData(SHA256.HashData(installer), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The enclosure URL below points at this entry.
        server.Files["GalsatecSetup.exe"] = installer;
        // Without a length argument, the length attribute is the real size of the installer.
        server.Files["appcast.xml"] = Encoding.UTF8.GetBytes($"""
            <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
              <channel><item>
                <enclosure url="{server.Url}GalsatecSetup.exe" sparkle:os="{os ?? OS}" sparkle:version="{version}"
                  sparkle:installerArguments="/c exit" sparkle:rsaSignature="{signature}" length="{length ?? installer.Length}" />
              </item></channel>
            </rss>
            """);
        // Set on every publish, because each test's server listens on a different port.
        Updater.Manager.AppCastUrl = server.Url + "appcast.xml";
        return installer;
    }

    static async Task<Seen> Check(bool skip = false, Func<Appcast, string, bool> onDownloaded = null)
    {
        // Replaced before the check starts, so even the first event lands in this test's record.
        current = new Seen { OnDownloaded = onDownloaded ?? ((_, _) => false) };
        Updater.Manager.CheckForUpdate(skip, true);
        // WaitAsync throws a TimeoutException if no ending event arrives within 30 seconds, which
        // fails the test.
        await current.Done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return current;
    }

    // The events one check raised, in order; done at the event that ends the check.
    sealed class Seen
    {
        /// <summary>
        /// Add writes to this list under a lock, so handlers running on other threads cannot
        /// interleave their writes.
        /// </summary>
        public readonly List<string> Events = new();
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test does not resume inline on the
        /// manager's thread inside TrySetResult.
        /// </summary>
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Func<Appcast, string, bool> OnDownloaded = (_, _) => false;
        public Exception Error;

        public void Add(string name, Exception error = null, bool end = true)
        {
            lock (Events) Events.Add(name);
            // Only the first error is kept. A later error does not replace the one that ended the
            // check.
            Error ??= error;
            // TrySetResult makes a second ending event harmless once Done is already set.
            if (end) Done.TrySetResult();
        }
    }

    // Serves Files by the last part of the request's path, from 127.0.0.1; keeps each request's target.
    sealed class FeedServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, and Url reads it back after Start.
        /// </summary>
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public readonly Dictionary<string, byte[]> Files = new();
        public readonly List<string> Targets = new();
        /// <summary>
        /// The trailing slash lets callers append a file name directly.
        /// </summary>
        public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

        public FeedServer()
        {
            listener.Start();
            // The accept loop runs for the server's whole lifetime without being awaited.
            _ = Serve();
        }

        async Task Serve()
        {
            try
            {
                while (true)
                {
                    using TcpClient client = await listener.AcceptTcpClientAsync();
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new(stream);
                    string target = (await reader.ReadLineAsync()).Split(' ')[1];
                    // Reads past the headers up to the blank line. No request body is read, which
                    // is enough for GET.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    Targets.Add(target);
                    // For ".../GalsatecSetup.exe" the key is "GalsatecSetup.exe". An unknown name
                    // gives null, which becomes a 404.
                    byte[] body = Files.GetValueOrDefault(target[(target.LastIndexOf('/') + 1)..]);
                    string head = body == null ? "404 Not Found" : "200 OK";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {head}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(body ?? []);
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends Serve through its
        /// catch.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}

public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped rather than run it.
        if (!OperatingSystem.IsWindows()) Skip = "SkipVersion is kept in the Windows registry";
    }
}
