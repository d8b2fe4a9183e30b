/*
 * Run invokes the CustomAction assembly's entry point by reflection, captures everything Main
 * writes to Console.Out, and returns Main's exit code with that text. The static constructor
 * points CommonProgramW6432 and LOCALAPPDATA below Root before any test calls Run. NewFile gives
 * each file its own folder under Root. Each test then checks the exit code, the log text or the
 * files an option left behind.
 */
using System.Diagnostics;
using CustomAction.Utils;
using Xunit;

namespace CustomAction.Tests;

/// <summary>
/// Runs the program's own Main in this process, with the arguments the installer gives it.
/// Main's AttachConsole finds no kernel32 here and Main goes on, as it does without a console.
/// The message boxes need WinForms, which this machine lacks: only jobs that show none run here.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// There is one folder per test process, so two runs at once don't share files; nothing here
    /// deletes it.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "CustomActionTests-" + Environment.ProcessId);

    static ProgramTests()
    {
        // Read once by the program's substitutions (${COMMONPROGRAMFILES}) and by -backup-settings.
        Environment.SetEnvironmentVariable("CommonProgramW6432", Path.Combine(Root, "common"));
        // LOCALAPPDATA is where BackupSettingsMovesDatabaseAndCache builds its Galsatec folders,
        // and CommonProgramW6432 is where PendingRebootWritesTheTouchFile looks.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "local"));
    }

    static (int exit, string output) Run(params string[] args)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The args array is wrapped in an object[] so that Invoke passes it as Main's one
            // string[] parameter. The cast needs Main to return int, and an exception escaping
            // Main arrives wrapped in TargetInvocationException.
            var exit = (int)typeof(Helpers).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
            return (exit, output.ToString());
        }
        finally
        {
            // This is restored even when Main throws, so later output doesn't land in this writer.
            Console.SetOut(previous);
        }
    }

    static string NewFile(string name, string text = "data")
    {
        // A new GUID folder on each call keeps the files of different tests, and of reruns, apart.
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void CopyCreatesTheDestinationFolderAndFile()
    {
        var src = NewFile("src.txt", "copied");
        var dst = Path.Combine(Root, Guid.NewGuid().ToString("N"), "sub", "dst.txt");

        // The sub folder doesn't exist yet, so exit 0 with the copied text shows that -copy makes
        // the missing folders.
        Assert.Equal(0, Run("-copy", src, dst).exit);
        Assert.Equal("copied", File.ReadAllText(dst));
    }

    [Fact]
    public void CopyRefusesAnExistingFileWhichOverwriteReplaces()
    {
        var src = NewFile("src.txt", "new");
        var dst = NewFile("dst.txt", "old");

        // The refusal's message box needs WinForms: here Main logs that it is missing.
        Assert.Contains("Refusing to overwrite", Run("-copy", src, dst).output);
        Assert.Equal("old", File.ReadAllText(dst));

        Assert.Equal(0, Run("-overwrite", src, dst).exit);
        Assert.Equal("new", File.ReadAllText(dst));
    }

    [Fact]
    public void DeleteFileAndDeleteFolder()
    {
        var file = NewFile("a.txt");
        var folder = Path.GetDirectoryName(NewFile("b.txt"))!;

        Assert.Equal(0, Run("-delete-file", file, "-delete-folder", folder).exit);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void KillEndsTheNamedProcess()
    {
        // The process id in the name lets -kill, which is given a name, match only this copy of
        // sleep.
        var name = "cakill" + Environment.ProcessId;
        var exe = Path.Combine(Root, name);
        Directory.CreateDirectory(Root);
        File.Copy("/bin/sleep", exe, true);
        // A 600-second sleep keeps the process alive until -kill ends it; WaitForExit then allows
        // it 5000 ms to go.
        using var process = Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false })!;

        Assert.Equal(0, Run("-kill", name).exit);
        Assert.True(process.WaitForExit(5000));
    }

    [Fact]
    public void ExecRunsTheProgramWithItsArguments()
    {
        var made = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);

        // Each word after the program path reaches it as an argument, so touch creates the file
        // named by made.
        Assert.Equal(0, Run("-exec", "/usr/bin/touch", made).exit);
        Assert.True(File.Exists(made));
    }

    [Fact]
    public void ExecReadsWhatTheProgramWrites()
    {
        var made = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);

        // More output than a pipe holds, then the file.
        Assert.Equal(0, Run("-exec", "/bin/sh", $"-c \"head -c 200000 /dev/zero; touch {made}\"").exit);
        // Had the output been left unread, sh would block on the full pipe before running touch,
        // and the file would not appear.
        Assert.True(File.Exists(made));
    }

    [Fact]
    public void UILevelIsStoredForLaterRuns()
    {
        Assert.Equal(0, Run("-uilevel", "3").exit);

        // What every later run reads to decide whether it is silent.
        var uiLevelAction = typeof(Helpers).Assembly.GetType("CustomAction.Models.GalsatecUILevelAction")!;
        // The type is reached by name through reflection; GetCurrentGlobalUILevel is static, so
        // Invoke gets no target and no arguments.
        Assert.Equal(CustomAction.Models.UILevelMode.BasicSilent, uiLevelAction.GetMethod("GetCurrentGlobalUILevel")!.Invoke(null, null));
    }

    [Fact]
    public void BackupSettingsMovesDatabaseAndCache()
    {
        var local = Path.Combine(Root, "local");
        // Root/local is LOCALAPPDATA here, set in the static constructor; one file each goes into
        // Galsatec/database and Galsatec/cache.
        File.WriteAllText(NewFolderFile(Path.Combine(local, "Galsatec", "database"), "db"), "1");
        File.WriteAllText(NewFolderFile(Path.Combine(local, "Galsatec", "cache"), "c"), "2");

        Assert.Equal(0, Run("-backup-settings").exit);
        Assert.False(Directory.Exists(Path.Combine(local, "Galsatec", "database")));
        Assert.False(Directory.Exists(Path.Combine(local, "Galsatec", "cache")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(local, "GalsatecBackup", "database", "db")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(local, "GalsatecBackup", "cache", "c")));

        static string NewFolderFile(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }

    [Fact]
    public void PendingRebootWritesTheTouchFile()
    {
        var common = Path.Combine(Root, "common");
        Directory.CreateDirectory(common);

        Assert.Equal(0, Run("-pendingreboot").exit);
        Assert.True(File.Exists(common + "\\galsatec.reboot"));
    }

    [Fact]
    public void HelpNamesTheOptionsAsTheParserReadsThem()
    {
        var usage = Helpers.ShowUsage(null);
        Assert.Contains("-dokan-registry-fix", usage);
        Assert.DoesNotContain("-dokany-registry-fix", usage);
        Assert.Contains("-backup-settings", usage);
    }

    [Fact]
    public void ConditionsGateTheActions()
    {
        var src = NewFile("src.txt");
        var dir = Path.GetDirectoryName(src)!;

        // -x86 and -os win7 don't hold for this process, so those copies are skipped, yet each run
        // still ends with 0.
        Assert.Equal(0, Run("-x86", "-copy", src, Path.Combine(dir, "x86")).exit);
        Assert.Equal(0, Run("-os", "win7", "-copy", src, Path.Combine(dir, "win7")).exit);
        Assert.Equal(0, Run("-x64", "-copy", src, Path.Combine(dir, "x64")).exit);

        Assert.False(File.Exists(Path.Combine(dir, "x86")));
        Assert.False(File.Exists(Path.Combine(dir, "win7")));
        Assert.True(File.Exists(Path.Combine(dir, "x64")));
    }

    [Fact]
    public void AFailingActionStopsTheRest()
    {
        var src = NewFile("src.txt");
        var dst = Path.Combine(Path.GetDirectoryName(src)!, "dst.txt");

        // "loud" is no level -uilevel takes, so the run ends with -1 and the copy never happens.
        Assert.Equal(-1, Run("-uilevel", "loud", "-copy", src, dst).exit);
        Assert.False(File.Exists(dst));

        // An action that throws (here the refused copy's box, which needs WinForms) fails the run too.
        Assert.Equal(-1, Run("-copy", src, src, "-copy", src, dst).exit);
        Assert.False(File.Exists(dst));
    }

    [Fact]
    public void AnOptionMissingItsParameterIsIgnored()
    {
        var src = NewFile("src.txt");

        // -copy given one path instead of two is dropped with a logged notice; nothing runs, and
        // the exit code is still 0.
        var (exit, output) = Run("-copy", src);
        Assert.Equal(0, exit);
        Assert.Contains("Ignoring Unknown argument: -copy", output);
        Assert.DoesNotContain("Executing", output);
    }
}
