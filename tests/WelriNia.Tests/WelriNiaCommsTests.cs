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
        Assert.All(Enum.GetValues<ServerMessageId>(), id => Assert.True(WelriNiaComms.MessageHandlers.ContainsKey(id), $"{id}"));
    }

    [Fact]
    public void PathForPidAnswersThePidAndItsProgram()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();

        Assert.Equal($"{process.Id}\t{process.MainModule!.FileName}", WelriNiaComms.PathForPid($"{process.Id}"));
    }

    [Theory]
    [InlineData("not-a-pid")]
    [InlineData("-1")]
    public void PathForPidAnswersAnErrorForABadPid(string pid)
    {
        Assert.StartsWith($"{pid}\t{Pipe.ErrorToken}", WelriNiaComms.PathForPid(pid));
    }
}
