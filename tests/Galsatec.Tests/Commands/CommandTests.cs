using System.Text.Json.Nodes;
using System.Web;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Duplicate;
using Galsatec.Managers.FileAssociations;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Startup;
using Galsatec.Managers.VersionControl;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Tests.Client;
using Galsatec.Tests.Drive;
using Galsatec.Utils;

namespace Galsatec.Tests.Commands;

/// <summary>
/// The command-line jobs (Explorer's context menu), each through the manager call App routes its
/// option to, with the path App passes, against the server stand-in.
/// </summary>
[Collection(nameof(DriveSession))]
public class CommandTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the drive letter is chosen before every test.
    /// </summary>
    public CommandTests()
    {
        // As App's start does, before any path on the drive letter is read.
        Configuration.ChooseDefaultDriveLetter();
    }

    [Fact]
    public async Task AddBookmarkThenDeleteBookmark()
    {
        using var session = await DriveSession.SignIn();

        // The new bookmark shows up on the server named a.txt and not marked for offline use.
        await UpToItsNotice(() => BookmarkManager.AddBookmark(DrivePath("a.txt"), false, false));
        var bookmark = Assert.Single(await ServerBookmarks());
        Assert.Equal(("a.txt", false), (bookmark.Name, bookmark.IsOfflineFile));

        // DeleteBookmark(path) looks the path up among the bookmarks whose Explorer shortcut the
        // Windows shell wrote, then deletes the one found, as here.
        await UpToItsNotice(() => BookmarkManager.DeleteBookmark(bookmark));
        Assert.Empty(await ServerBookmarks());
    }

    [Fact]
    public async Task CheckOutThenCheckIn()
    {
        using var session = await DriveSession.SignIn();
        var path = CommandLinePath("a.txt");

        // Checkout and check-in take the drive-letter path, and the result is read from the
        // server's metadata for the file.
        await UpToItsNotice(() => VersionControlManager.CheckoutFile(path, true, null));
        Assert.True(await IsCheckedOutOnServer("a.txt"));

        await UpToItsNotice(() => VersionControlManager.CheckInFile(path, true, null));
        Assert.False(await IsCheckedOutOnServer("a.txt"));
    }

    [Fact]
    public async Task DuplicateCopiesTheFileBesideIt()
    {
        using var session = await DriveSession.SignIn();

        await DuplicateManager.Duplicate(CommandLinePath("a.txt"));

        var copies = Directory.GetFiles(Path.GetDirectoryName(session.ServerFile("a.txt"))!).Where(f => File.ReadAllText(f) == StandInServer.FileText);
        Assert.Equal(2, copies.Count());
    }

    [Fact]
    public async Task RefreshDirectoryListsWhatTheServerAdded()
    {
        using var session = await DriveSession.SignIn();
        Assert.DoesNotContain("new.txt", Listing(session));
        // Written straight into the server's folder, so the client has not seen it yet.
        File.WriteAllText(session.ServerFile("new.txt"), "new");
        // The drive keeps a listing a while.
        Assert.DoesNotContain("new.txt", Listing(session));

        // This policy drops the cached listing, so the next FindFiles asks the server again.
        await DirectoryCache.InvalidateDirectory(DriveSession.Documents, InvalidatePolicy.ForceRefreshExpireRemote, true);

        Assert.Contains("new.txt", Listing(session));
    }

    [Fact]
    public async Task OfflineAddUpdateAllThenRemove()
    {
        using var session = await DriveSession.SignIn();
        // The same file as seen under the offline-files folder, which is the path the offline
        // calls below take.
        var offlinePath = OfflineFilesManager.DirectoryDrivePath + DriveSession.Separator + "a.txt";
        // Looks the file up afresh on each call, so the waits below see each change.
        GalsatecFile? Kept() => OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(offlinePath);

        OfflineFilesManager.Filesystem.MakeAvailableOffline(DrivePath("a.txt"));
        // Making a file available offline shows up on the server as its bookmark being marked
        // offline.
        await DriveSession.WaitUntil(async () => (await ServerBookmarks()).SingleOrDefault()?.IsOfflineFile == true);

        OfflineFilesManager.Filesystem.UpdateAllOfflineFiles(OfflineFilesManager.DirectoryDrivePath);
        // The update pass downloads the local copy. The wait lasts until both the record and its
        // file exist.
        await DriveSession.WaitUntil(() => Kept() is { } kept && File.Exists(kept.ItemFullLocalPath));
        var localCopy = Kept()!.ItemFullLocalPath;
        Assert.Equal(StandInServer.FileText, File.ReadAllText(localCopy));

        OfflineFilesManager.Filesystem.RemoveFromOfflineFiles(offlinePath);
        await DriveSession.WaitUntil(async () => (await ServerBookmarks()).Single().IsOfflineFile == false);

        OfflineFilesManager.Filesystem.UpdateAllOfflineFiles(OfflineFilesManager.DirectoryDrivePath);
        // After removal, a further update pass deletes both the record and the local copy.
        await DriveSession.WaitUntil(() => Kept() == null && !File.Exists(localCopy));
    }

    [Fact]
    public async Task OpeningAnOfficeFileWithNoOfficeAppShowsItsServerPage()
    {
        using var session = await DriveSession.SignIn();
        // A nested folder, so the expected page address has to carry both the folder and the file
        // name.
        Directory.CreateDirectory(session.ServerFile("Reports"));
        File.WriteAllText(session.ServerFile(Path.Combine("Reports", "report.docx")), "report");
        var name = "Reports" + DriveSession.Separator + "report.docx";
        using var browser = new Browser();
        var opened = new TaskCompletionSource<(bool, string?)>();

        await FileAssociationsManager.Open.File(CommandLinePath(name), DrivePath(name), FileSystemCache.GetFile(DrivePath(name)), (success, message) => opened.TrySetResult((success, message)));

        // With no Office app to hand the file to, the open still reports success with no message.
        Assert.Equal((true, null), await opened.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        var url = await browser.Opened();
        Assert.StartsWith($"https://{session.Server.Address}/user/web-token?token=", url);
        // The redirect address is URL-encoded and names the folder with the file as its details
        // parameter.
        Assert.EndsWith("&redirect_uri=" + HttpUtility.UrlEncode($"https://{session.Server.Address}/home/files/Documents/Reports?details=report.docx"), url);
    }

    [Fact]
    public async Task MashletRunsOnTheServerAgainstTheFile()
    {
        using var session = await DriveSession.SignIn();
        // The profile is refreshed so the mashlets list is loaded before asking which ones fit the
        // file.
        Assert.True(await DriveSession.Call<bool>(done => LoginManager.RefreshUserProfile((success, error) => done(success))));

        // What the chooser window (WPF) does for the path: lists the mashlets for the file and
        // runs the one picked with the answers of its input window.
        var file = Assert.IsType<GalsatecFile>(GalsatecUtils.ParseCommandLinePath(CommandLinePath("a.txt"), out _));
        var share = FileSystemManager.ShareForId(file.ShareId);
        var mashlet = Assert.Single(MashletsManager.MashletsForFile(file, share));
        var result = new TaskCompletionSource<MashletResult>();
        // Status text is ignored, and only the final result completes the wait.
        await MashletsManager.ExecuteMashlet(new GalsatecCancelToken(), mashlet, mashlet.Inputs, file, share,
            (text, isStatus) => Task.CompletedTask, done => { result.TrySetResult(done); return Task.CompletedTask; });

        var shown = await result.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(MashletAction.Alert, shown.Action);
        // FileText, "hello world from galsatec", splits into 4 words.
        Assert.Contains("has 4 words", shown.AlertMessageHtml);
    }

    //
    // Helpers
    //

    static string DrivePath(string name) => DriveSession.Documents + DriveSession.Separator + name;

    /// <summary>
    /// The path as Explorer hands it on: on the drive letter.
    /// </summary>
    static string CommandLinePath(string name) => DriveUtils.DrivePathForPath(DrivePath(name));

    /// <summary>
    /// The managers word their notices through LocaliseManager, whose start reads the input
    /// language through WinForms, absent here: there a job ends at its first notice, its work done.
    /// </summary>
    static async Task UpToItsNotice(Func<Task> job)
    {
        try
        {
            // The job's work is done before the first notice, so a start failure there still
            // leaves its effect in place.
            await job();
        }
        catch (TypeInitializationException e) when (e.TypeName == typeof(LocaliseManager).FullName)
        {
        }
    }

    /// <summary>
    /// The "more" flag is ignored, and an error answers null.
    /// </summary>
    static async Task<List<GalsatecBookmark>> ServerBookmarks() =>
        (await DriveSession.Call<List<GalsatecBookmark>?>(done => GalsatecClient.ListBookmarks((bookmarks, more) => done(bookmarks), error => done(null))))!;

    static async Task<bool> IsCheckedOutOnServer(string name)
    {
        var file = (GalsatecFile)FileSystemCache.GetFile(DrivePath(name));
        var metadata = await DriveSession.Call<string?>(done => GalsatecClient.GetFileMetadata(file, m => done(m), error => done(null)));
        // Reads extra.checkout.active from the metadata JSON. A missing node at any level counts
        // as not checked out.
        return JsonNode.Parse(metadata!)!["extra"]?["checkout"]?["active"]?.GetValue<bool>() == true;
    }

    static IEnumerable<string> Listing(DriveSession session)
    {
        // FindFiles fills the list from the drive's cache, which may hold a listing the server has
        // already changed.
        session.Drive.FindFiles(DriveSession.Documents, out var files, new DriveFileInfo());
        return files.Select(f => f.FileName);
    }

    /// <summary>
    /// The browser the shell opens a web address with (xdg-open on Linux), first on the PATH:
    /// it keeps the address.
    /// </summary>
    sealed class Browser : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("galsatec-browser-").FullName;
        /// <summary>
        /// The PATH at construction, put back by Dispose.
        /// </summary>
        readonly string? path = Environment.GetEnvironmentVariable("PATH");

        public Browser()
        {
            var program = Path.Combine(folder, "xdg-open");
            // The script writes to a temporary file and then renames it, so Opened never reads a
            // file that is only half written.
            File.WriteAllText(program, $"#!/bin/sh\necho \"$1\" > \"{folder}/opened.tmp\" && mv \"{folder}/opened.tmp\" \"{folder}/opened\"\n");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Placed first on PATH, so this script is found before any real xdg-open.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        }

        public async Task<string> Opened()
        {
            var opened = Path.Combine(folder, "opened");
            await DriveSession.WaitUntil(() => File.Exists(opened));
            // Trim drops the newline that echo adds.
            return File.ReadAllText(opened).Trim();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // The folder goes only after PATH is restored, so nothing is left pointing at a
            // missing script.
            Directory.Delete(folder, true);
        }
    }
}
