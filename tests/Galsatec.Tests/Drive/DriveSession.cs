/*
 * Sets up the shared fixture for the drive tests. SignIn starts a StandInServer, logs in and
 * fetches shares through GalsatecClient's callback calls, then opens the database, clears the file
 * system cache and mounts the shares. Read, ReadIntoCache and Write drive GalsatecFileSystem
 * through Dokan's sequence of CreateFile, ReadFile or WriteFile, Cleanup and CloseFile, with a
 * DriveFileInfo for each handle. WaitUntil polls for work the app does in the background, and Call
 * turns a callback call into an awaitable value.
 */
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using DokanNet;
using Galsatec.Database;
using Galsatec.FileSystem;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Trash;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Tests.Client;
using FileAccess = DokanNet.FileAccess;

namespace Galsatec.Tests.Drive;

/// <summary>
/// DisableParallelization stops this collection from running alongside any other; the classes in it
/// already run one after another.
/// </summary>
[CollectionDefinition(nameof(DriveSession), DisableParallelization = true)]
public class DriveCollection;

/// <summary>
/// The app signed in to a fresh server stand-in ("Documents" holding a.txt), its shares mounted
/// and its database open, as the sign-in leaves it; the drive is its file system, called as Dokan
/// calls it.
/// </summary>
sealed class DriveSession : IDisposable
{
    /// <summary>
    /// The app keeps its cache, database and offline copies under the local application data
    /// folder, here one for the test run.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnAppData()
    {
        // A module initializer runs before any test code, and on Linux .NET resolves the local
        // application data folder from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("galsatec-appdata-").FullName);
    }

    /// <summary>
    /// Makes TrashManager.Start run once per process, however many sessions sign in.
    /// </summary>
    private static bool started;

    /// <summary>
    /// Each session makes its own server, so each test starts from a fresh Documents.
    /// </summary>
    public StandInServer Server { get; } = new();
    public GalsatecFileSystem Drive { get; } = new();
    public static string Separator => SystemSettings.FileSystem.LocalPathSeparatorString;

    /// <summary>
    /// The Documents share on the drive ("\My Files\Documents").
    /// </summary>
    public static string Documents => FileSystemManager.PathForShareName("Documents", true);

    /// <summary>
    /// Tests change the server's copy of a file by writing to this folder directly.
    /// </summary>
    public string ServerFile(string name) => Path.Combine(Server.Root, "Documents", name);

    public static async Task<DriveSession> SignIn()
    {
        var session = new DriveSession();
        LoginManager.AllowInsecureForSession = true;
        GalsatecClient.SetLoginDetails(new GalsatecLogin(session.Server.Address, StandInServer.User, StandInServer.Password));
        // The error callbacks complete with null, so a failed login or share fetch ends the wait
        // instead of hanging until the timeout.
        await Call<GalsatecLogin?>(done => GalsatecClient.Login(false, true, login => done(login), error => done(null)));
        var shares = await Call<List<GalsatecShare>?>(done => GalsatecClient.GetShares(false, s => done(s), error => done(null)));

        // The database is opened and stale cache entries cleared before the new shares are mounted
        // and the session marked reconnected.
        GalsatecDatabase.OpenDatabase();
        FileSystemCache.ClearAll();
        FileSystemManager.MountedShares = shares;
        LoginManager.Reconnected();
        if (!started)
        {
            started = true;
            TrashManager.Start();
        }
        return session;
    }

    public void Dispose()
    {
        // Goes offline before the server is disposed, so the app stops talking to it first.
        LoginManager.Offline();
        Server.Dispose();
    }

    public string Read(string path)
    {
        var info = new DriveFileInfo();
        Assert.Equal(NtStatus.Success, Drive.CreateFile(path, FileAccess.ReadData, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        // One read of at most 4096 bytes from offset 0, so only a file's first 4096 bytes are
        // returned.
        var buffer = new byte[4096];
        Assert.Equal(NtStatus.Success, Drive.ReadFile(path, buffer, out int read, 0, info));
        // Cleanup comes before CloseFile, the order Dokan uses.
        Drive.Cleanup(path, info);
        Drive.CloseFile(path, info);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>
    /// Reads the file, then waits until its download to the cache is over.
    /// </summary>
    public async Task<string> ReadIntoCache(string path)
    {
        var text = Read(path);
        var cachePath = FileSystemCache.GetCachePathForFilename(path);
        // The read starts the download; the text comes back at once, but the cache file is only
        // complete once no download is in progress for it.
        await WaitUntil(() => File.Exists(cachePath) && !DownloadManager.IsDownloadInProgress(cachePath));
        return text;
    }

    public void Write(string path, string text, FileMode mode = FileMode.CreateNew)
    {
        var info = new DriveFileInfo();
        // The default mode, CreateNew, needs the file not to exist yet; the callers pass Open or
        // Truncate for files that already exist.
        Assert.Equal(NtStatus.Success, Drive.CreateFile(path, FileAccess.GenericWrite, FileShare.None, mode, FileOptions.None, FileAttributes.Normal, info));
        var bytes = Encoding.UTF8.GetBytes(text);
        Assert.Equal(NtStatus.Success, Drive.WriteFile(path, bytes, out int written, 0, info));
        // The whole text must be written in a single call at offset 0.
        Assert.Equal(bytes.Length, written);
        Drive.Cleanup(path, info);
        Drive.CloseFile(path, info);
    }

    /// <summary>
    /// Wraps a plain condition so both overloads share one polling loop.
    /// </summary>
    public static Task WaitUntil(Func<bool> condition, int seconds = 30) => WaitUntil(() => Task.FromResult(condition()), seconds);

    public static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!await condition())
        {
            // Checked after a failed poll: with the default 30 s, about 300 polls 100 ms apart run
            // before the assertion throws.
            Assert.True(DateTime.Now < deadline, "Timed out");
            await Task.Delay(100);
        }
    }

    public static async Task<T> Call<T>(Func<Action<T>, Task> call)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from running on the client's
        // callback thread.
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call's own task is awaited first, then the callback's result, which fails after 30
        // s.
        await call(result => answer.TrySetResult(result));
        return await answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}

/// <summary>
/// What Dokan hands each call about the handle.
/// </summary>
sealed class DriveFileInfo : IDokanFileInfo
{
    public object? Context { get; set; }
    public bool DeletePending { get; set; }
    public bool IsDirectory { get; set; }
    /// <summary>
    /// Fixed answers: no paging or synchronous I/O, no append, and the test process as the
    /// requester.
    /// </summary>
    public bool NoCache => false;
    public bool PagingIo => false;
    public int ProcessId => Environment.ProcessId;
    public bool SynchronousIo => false;
    public bool WriteToEndOfFile => false;
    public WindowsIdentity GetRequestor() => null!;
    public bool TryResetTimeout(int milliseconds) => true;
}
