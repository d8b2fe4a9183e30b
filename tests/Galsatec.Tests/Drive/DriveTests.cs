/*
 * Each test signs in to a fresh StandInServer and exercises one job of GalsatecFileSystem. The
 * jobs are listing, pattern matching, reading through the cache, writing, truncating, writing with
 * sparse files on, deleting into the trash and keeping a file offline. Changes on the server are
 * checked by reading its folder on disk. Background work is awaited with WaitUntil, and an upload
 * counts as done once the database's upload queue no longer holds the drive path.
 */
using DokanNet;
using Galsatec.Database;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Trash;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Tests.Client;
using FileAccess = DokanNet.FileAccess;

namespace Galsatec.Tests.Drive;

/// <summary>
/// The drive's jobs, each through GalsatecFileSystem as Dokan calls it, against the server stand-in.
/// </summary>
[Collection(nameof(DriveSession))]
public class DriveTests
{
    [Fact]
    public async Task ListsTheRootMyFilesAndAShare()
    {
        using var session = await DriveSession.SignIn();
        var drive = session.Drive;

        // The root is listed by passing the separator alone as the path.
        Assert.Equal(NtStatus.Success, drive.FindFiles(DriveSession.Separator, out var root, new DriveFileInfo()));
        // My Files is the parent folder of the Documents share.
        var myFiles = Path.GetDirectoryName(DriveSession.Documents)!;
        Assert.Contains(Path.GetFileName(myFiles), root.Select(f => f.FileName));

        Assert.Equal(NtStatus.Success, drive.FindFiles(myFiles, out var shares, new DriveFileInfo()));
        Assert.Contains("Documents", shares.Select(f => f.FileName));

        Assert.Equal(NtStatus.Success, drive.FindFiles(DriveSession.Documents, out var files, new DriveFileInfo()));
        var file = Assert.Single(files, f => f.FileName == "a.txt");
        Assert.Equal(StandInServer.FileText.Length, file.Length);
    }

    [Fact]
    public async Task ListsOnlyTheFilesMatchingAPatternWhateverTheirCase()
    {
        using var session = await DriveSession.SignIn();
        // b.doc is added on the server before listing, so the pattern must leave it out.
        File.WriteAllText(session.ServerFile("b.doc"), "doc");

        // An upper-case pattern must still match a.txt, which shows matching ignores case.
        Assert.Equal(NtStatus.Success, session.Drive.FindFilesWithPattern(DriveSession.Documents, "*.TXT", out var files, new DriveFileInfo()));
        Assert.Equal(["a.txt"], files.Select(f => f.FileName));
    }

    [Fact]
    public async Task ReadsAFileIntoTheCacheThenFromIt()
    {
        using var session = await DriveSession.SignIn();
        var path = DriveSession.Documents + DriveSession.Separator + "a.txt";

        // The first read downloads the file into the cache.
        Assert.Equal(StandInServer.FileText, await session.ReadIntoCache(path));

        // The server's copy changes but the listing still shows the cached one, which is read.
        File.WriteAllText(session.ServerFile("a.txt"), StandInServer.FileText.ToUpperInvariant());
        // The listing is not refreshed, so the cached copy still serves the read after the
        // server's copy changes.
        Assert.Equal(StandInServer.FileText, session.Read(path));
    }

    [Fact]
    public async Task QueuesAWrittenFileAndUploadsIt()
    {
        using var session = await DriveSession.SignIn();
        var path = DriveSession.Documents + DriveSession.Separator + "written.txt";

        session.Write(path, "written on the drive");

        // The file must be on the server and also gone from the upload queue, so the upload is
        // finished.
        await DriveSession.WaitUntil(() => File.Exists(session.ServerFile("written.txt")) && !GalsatecDatabase.Uploads.ContainsFileName(path));
        Assert.Equal("written on the drive", File.ReadAllText(session.ServerFile("written.txt")));
    }

    [Fact]
    public async Task TruncatesACachedFileAndUploadsWhatIsWritten()
    {
        using var session = await DriveSession.SignIn();
        var path = DriveSession.Documents + DriveSession.Separator + "a.txt";
        Assert.Equal(StandInServer.FileText, await session.ReadIntoCache(path));

        // Truncate opens the cached file and empties it before "short" is written at offset 0.
        session.Write(path, "short", FileMode.Truncate);

        await DriveSession.WaitUntil(() => File.ReadAllText(session.ServerFile("a.txt")) == "short" && !GalsatecDatabase.Uploads.ContainsFileName(path));
    }

    [Fact]
    public async Task OpensAFileNotYetCachedForWritingOnAVolumeWithSparseFiles()
    {
        using var session = await DriveSession.SignIn();
        File.WriteAllText(session.ServerFile("draft.txt"), "draft");
        var path = DriveSession.Documents + DriveSession.Separator + "draft.txt";
        // NTFS supports sparse files, as the mount finds on Windows.
        var sparseFiles = typeof(MountManager).GetProperty(nameof(MountManager.FilesystemSupportsSparseFiles))!;
        sparseFiles.SetValue(null, true);
        try
        {
            session.Write(path, "final", FileMode.Open);
            // An upload that starts before the closing handle lets go of the file is tried again
            // after UploadManager's 30 s retry delay.
            await DriveSession.WaitUntil(() => File.ReadAllText(session.ServerFile("draft.txt")) == "final" && !GalsatecDatabase.Uploads.ContainsFileName(path), 45);
        }
        finally
        {
            // Set back in finally so later tests see the default of false.
            sparseFiles.SetValue(null, false);
        }
    }

    [Fact]
    public async Task DeletesIntoTheTrashWhereACopyIsKept()
    {
        using var session = await DriveSession.SignIn();
        File.WriteAllText(session.ServerFile("kept.txt"), "worth keeping");
        var path = DriveSession.Documents + DriveSession.Separator + "kept.txt";
        Assert.Equal("worth keeping", await session.ReadIntoCache(path));

        var info = new DriveFileInfo();
        Assert.Equal(NtStatus.Success, session.Drive.CreateFile(path, FileAccess.Delete | FileAccess.Synchronize, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        // In Dokan, DeleteFile only approves the delete; the file is removed at Cleanup when
        // DeletePending is set.
        Assert.Equal(NtStatus.Success, session.Drive.DeleteFile(path, info));
        info.DeletePending = true;
        session.Drive.Cleanup(path, info);

        Assert.False(File.Exists(session.ServerFile("kept.txt")));
        // The trash entry is matched by its human-readable name, not its raw file name.
        var item = Assert.Single(TrashManager.TrashItemsSortedByAge, i => i.HumanisedName == "kept.txt");
        // Restoring saves a copy of the kept file, as the trash browser's Save does.
        var restored = Path.Combine(session.Server.Root, "restored.txt");
        // RawFilePath is the kept copy on local disk, so it can be copied after the server's file
        // is gone.
        File.Copy(item.RawFilePath, restored);
        Assert.Equal("worth keeping", File.ReadAllText(restored));
    }

    [Fact]
    public async Task KeepsAFileOfflineAndUpdatesIt()
    {
        using var session = await DriveSession.SignIn();
        File.WriteAllText(session.ServerFile("offline.txt"), "first version");
        // The offline copy is reached by its path under the offline folder on the drive, not by
        // its share path.
        var offlinePath = OfflineFilesManager.DirectoryDrivePath + DriveSession.Separator + "offline.txt";

        // What BookmarkManager.AddBookmark does for "+ Offline" (its notices need WinForms): the
        // server bookmarks the file as available offline, and the offline files are refreshed.
        var file = (GalsatecFile)FileSystemCache.GetFile(DriveSession.Documents + DriveSession.Separator + "offline.txt");
        // The cache lookup supplies the GalsatecFile and its ShareId that the bookmark call needs.
        await DriveSession.Call<GalsatecBookmark?>(done => GalsatecClient.CreateBookmark(FileSystemManager.ShareForId(file.ShareId), file, true, b => done(b), e => done(null)));
        OfflineFilesManager.Invalidate("Created Bookmark offline.txt");

        // The refresh runs in the background; the file counts as kept once it is listed and its
        // local copy exists.
        await DriveSession.WaitUntil(() => OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(offlinePath) is GalsatecFile kept && File.Exists(kept.ItemFullLocalPath));
        Assert.Equal("first version", session.Read(offlinePath));

        File.WriteAllText(session.ServerFile("offline.txt"), "second, longer version");
        // Refreshes only this file from the server.
        OfflineFilesManager.Filesystem.UpdateOfflineFile(offlinePath);

        // Waits until the local copy holds the new text, not just until it exists.
        await DriveSession.WaitUntil(() => OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(offlinePath) is GalsatecFile kept
                                           && File.Exists(kept.ItemFullLocalPath) && File.ReadAllText(kept.ItemFullLocalPath) == "second, longer version");
        Assert.Equal("second, longer version", session.Read(offlinePath));
    }
}
