/*
 * Checks two things App's start needs: the database, from deletion through creation, storage and
 * reopening, and SingleInstance forwarding between two instances in one process. The collection is
 * named by string to match DriveSession, so these tests never run alongside the drive tests.
 */
using System.Collections.Concurrent;
using Galsatec.Database;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Tests.Start;

/// <summary>
/// What App's start rests on: the database it opens and the single instance.
/// The database shares the drive tests' collection: both use the one database of the process.
/// </summary>
[Collection("DriveSession")]
public class StartTests
{
    [Fact]
    public void DatabaseIsCreatedWithItsTablesAndKeepsWhatIsStored()
    {
        // Closing before deleting frees the file, and the test then starts with no database at
        // all.
        GalsatecDatabase.CloseDatabase();
        GalsatecDatabase.DeleteDatabase();

        Assert.True(GalsatecDatabase.OpenDatabase());
        Assert.True(File.Exists(SystemSettings.Database.Filename));
        // A new database is created at the latest schema version.
        Assert.Equal(GalsatecDatabase.LatestVersion, GalsatecDatabase.SchemaVersion);

        Assert.True(GalsatecDatabase.OfflineFiles.Save("{\"parents\":1}", new() { [@"\Documents\a.txt"] = "{\"id\":7}" }));
        Assert.True(GalsatecDatabase.SparseFiles.AddWrittenRangeForFileName(@"\Documents\b.bin", new DBSparseFileRange(10, 20)));
        Assert.Equal(0, GalsatecDatabase.Uploads.Count());

        GalsatecDatabase.CloseDatabase();
        Assert.True(GalsatecDatabase.OpenDatabase());

        Assert.Equal("{\"parents\":1}", GalsatecDatabase.OfflineFiles.LoadParentJSON());
        Assert.Equal("{\"id\":7}", GalsatecDatabase.OfflineFiles.LoadOfflineFilesJSON()[@"\Documents\a.txt"]);
        var range = Assert.Single(GalsatecDatabase.SparseFiles.GetWrittenRangesForFileName(@"\Documents\b.bin"));
        // The range was stored as offset 10 and length 20; Extent comes back as 30, the offset
        // plus the length.
        Assert.Equal((10, 30), (range.Offset, range.Extent));
        // The written size is the length, 20, not the extent.
        Assert.Equal(20, GalsatecDatabase.SparseFiles.GetSizeWrittenToDiskForFileName(@"\Documents\b.bin"));

        // These rows are removed so later tests find no leftovers.
        Assert.True(GalsatecDatabase.SparseFiles.DeleteRangesForFileName(@"\Documents\b.bin"));
        Assert.True(GalsatecDatabase.OfflineFiles.Clear());
    }

    [Fact]
    public void SecondInstanceForwardsItsArgumentsAndPokesToTheFirst()
    {
        var received = new BlockingCollection<string>();
        using var first = new SingleInstance();
        // The first object created holds the instance, so the second reports that it is not first.
        using var second = new SingleInstance();
        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
        // The handler is attached before listening starts, so no message can arrive unhandled.
        first.PokedListener += (sender, e) => received.Add(e.CommandLineArg);
        first.ListenForPokes();

        second.SendArgToFirstInstance(@"-checkout X:\My Files\Documents\a.docx");
        second.PokeFirstInstance();

        // Each message is awaited for up to 5 s; the argument arrives before the poke.
        Assert.True(received.TryTake(out var arg, 5000));
        Assert.Equal(@"-checkout X:\My Files\Documents\a.docx", arg);
        Assert.True(received.TryTake(out var poke, 5000));
        // A poke carries an empty argument.
        Assert.Equal("", poke);
    }
}
