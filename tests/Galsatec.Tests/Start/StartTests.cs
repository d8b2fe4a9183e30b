using System.Collections.Concurrent;
using System.Reflection;
using Galsatec.Database;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Tests.Start;

/// <summary>
/// What App's start rests on: the database it opens, the options it routes, the single instance.
/// The database shares the drive tests' collection: both use the one database of the process.
/// </summary>
[Collection("DriveSession")]
public class StartTests
{
    [Fact]
    public void DatabaseIsCreatedWithItsTablesAndKeepsWhatIsStored()
    {
        GalsatecDatabase.CloseDatabase();
        GalsatecDatabase.DeleteDatabase();

        Assert.True(GalsatecDatabase.OpenDatabase());
        Assert.True(File.Exists(SystemSettings.Database.Filename));
        Assert.Equal(GalsatecDatabase.LatestVersion, GalsatecDatabase.SchemaVersion);

        Assert.True(GalsatecDatabase.OfflineFiles.Save("{\"parents\":1}", new() { [@"\Documents\a.txt"] = "{\"id\":7}" }));
        Assert.True(GalsatecDatabase.SparseFiles.AddWrittenRangeForFileName(@"\Documents\b.bin", new DBSparseFileRange(10, 20)));
        Assert.Equal(0, GalsatecDatabase.Uploads.Count());

        GalsatecDatabase.CloseDatabase();
        Assert.True(GalsatecDatabase.OpenDatabase());

        Assert.Equal("{\"parents\":1}", GalsatecDatabase.OfflineFiles.LoadParentJSON());
        Assert.Equal("{\"id\":7}", GalsatecDatabase.OfflineFiles.LoadOfflineFilesJSON()[@"\Documents\a.txt"]);
        var range = Assert.Single(GalsatecDatabase.SparseFiles.GetWrittenRangesForFileName(@"\Documents\b.bin"));
        Assert.Equal((10, 30), (range.Offset, range.Extent));
        Assert.Equal(20, GalsatecDatabase.SparseFiles.GetSizeWrittenToDiskForFileName(@"\Documents\b.bin"));

        Assert.True(GalsatecDatabase.SparseFiles.DeleteRangesForFileName(@"\Documents\b.bin"));
        Assert.True(GalsatecDatabase.OfflineFiles.Clear());
    }

    [Fact]
    public void EveryOptionIsKnownAndReachesItsOwnBranch()
    {
        var options = typeof(SystemSettings.CommandLine).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(string)).Select(field => (string)field.GetValue(null)!).ToList();
        Assert.Equal(options.OrderBy(o => o), SystemSettings.CommandLine.AllOptions.OrderBy(o => o));

        // App tests the options in AllOptions' order with StartsWith: each option followed by its
        // path must be taken by its own branch, not by an earlier, shorter one.
        foreach (var option in options)
        {
            string arg = option + @" X:\My Files\Documents\a.docx";
            Assert.Equal(option, SystemSettings.CommandLine.AllOptions.First(arg.StartsWith));
        }
        Assert.True(Array.IndexOf(SystemSettings.CommandLine.AllOptions, SystemSettings.CommandLine.DuplicateIn)
                  < Array.IndexOf(SystemSettings.CommandLine.AllOptions, SystemSettings.CommandLine.Duplicate));
    }

    [Fact]
    public void SecondInstanceForwardsItsArgumentsAndPokesToTheFirst()
    {
        var received = new BlockingCollection<string>();
        using var first = new SingleInstance();
        using var second = new SingleInstance();
        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
        first.PokedListener += (sender, e) => received.Add(e.CommandLineArg);
        first.ListenForPokes();

        second.SendArgToFirstInstance(@"-checkout X:\My Files\Documents\a.docx");
        second.PokeFirstInstance();

        Assert.True(received.TryTake(out var arg, 5000));
        Assert.Equal(@"-checkout X:\My Files\Documents\a.docx", arg);
        Assert.True(received.TryTake(out var poke, 5000));
        Assert.Equal("", poke);
    }

    [Theory]
    [InlineData("A.TXT", "*.txt", true)]
    [InlineData("abc", "a?", false)]
    [InlineData("noext", "*.*", false)]
    [InlineData("a.doc", "<.doc", true)]
    public void DrivePatternsMatchAsWindowsDoes(string name, string pattern, bool match)
        => Assert.Equal(match, NativeMethods.IsDOSWildcardMatch(name, pattern, true));

    [Fact]
    public void ServerErrorBodyGivesItsCodeAndExtra()
    {
        const string body = "{\"code\":\"DEVICE_NOT_APPROVED\",\"extra\":{\"id_string\":\"abc\"}}";
        Assert.Equal("DEVICE_NOT_APPROVED", JSONUtils.ExtractError(body));
        Assert.Equal("abc", Convert.ToString(JSONUtils.ExtractExtra(body)["id_string"]));
        Assert.Null(JSONUtils.ExtractError("<html>"));
    }

    [Theory]
    [InlineData("2.10", "2.9", true)]
    [InlineData("2", "2.0", true)]
    [InlineData("1.9.9", "2.0", false)]
    [InlineData(null, "2.0", false)]
    public void ServerVersionMeetsTheRequiredOne(string? version, string required, bool met)
        => Assert.Equal(met, StringUtils.VersionIsGreaterOrEqualToRequiredVersion(version, required));
}
