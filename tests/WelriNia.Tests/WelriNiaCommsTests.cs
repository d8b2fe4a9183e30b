/*
 * Checks that each ServerMessageId value has an entry in WelriNiaComms.MessageHandlers, and that
 * PathForPid answers the given pid, a tab, then either its program path or an error token.
 */
using WelriNia.Comms;
using Xunit;
using static Galsatec.Settings.SystemSettings.Service;

namespace WelriNia.Tests;

/// <summary>The service's own message handling that runs without Windows.</summary>
public class WelriNiaCommsTests
{
    [Fact]
    public void EveryMessageOfTheAppHasAHandler()
    {
        // A new enum value without a handler fails here, naming that id.
        Assert.All(Enum.GetValues<ServerMessageId>(), id => Assert.True(WelriNiaComms.MessageHandlers.ContainsKey(id), $"{id}"));
    }

    [Fact]
    public void PathForPidAnswersThePidAndItsProgram()
    {
        // The test's own process gives a pid whose program path is known.
        using var process = System.Diagnostics.Process.GetCurrentProcess();

        Assert.Equal($"{process.Id}\t{process.MainModule!.FileName}", WelriNiaComms.PathForPid($"{process.Id}"));
    }

    [Fact]
    public void PathForPidAnswersAnErrorForABadPid()
    {
        // Only the start is compared, so any text after the error token may vary.
        Assert.StartsWith($"not-a-pid\t{Pipe.ErrorToken}", WelriNiaComms.PathForPid("not-a-pid"));
    }
}
