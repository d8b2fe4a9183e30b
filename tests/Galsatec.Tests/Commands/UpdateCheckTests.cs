using EllaVia;
using EllaVia.Utilities;
using Galsatec.Managers.Updates;
using Galsatec.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Galsatec.Tests.Commands;

/// <summary>
/// The update check (tray menu "Check for update") through UpdateManager, over EllaVia, against a
/// feed on this machine.
/// </summary>
public class UpdateCheckTests
{
    [Fact]
    public async Task CheckFindsTheNewerVersionOnTheFeed()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var feed = builder.Build();
        feed.MapGet("/appcast.xml", () => Results.Text($"""
            <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
              <channel><item>
                <enclosure url="{feed.Urls.First()}/GalsatecSetup.exe" sparkle:os="{OSUtils.SparkleStringForCurrentOS}" sparkle:version="99.0.0"
                  sparkle:rsaSignature="c2ln" length="4" />
              </item></channel>
            </rss>
            """, "application/xml"));
        await feed.StartAsync();

        // The debug touch file names the feed the updater reads.
        Directory.CreateDirectory(SystemSettings.BaseDirectory);
        File.WriteAllText(SystemSettings.Updates.DebugTouchfile, $"url={feed.Urls.First()}/appcast.xml\n");
        var found = new TaskCompletionSource<(string, bool, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Updater.CheckingForUpdateFoundCallback seen = (appcast, updateRequired, byUserRequest) =>
        {
            found.TrySetResult((appcast.UpdateItem.Version, updateRequired, byUserRequest));
            return false;
        };
        // Seen before UpdateManager's own handler, which goes on to ask the user in UpdateWindow.
        Updater.Manager.CheckingForUpdateFound += seen;
        try
        {
            UpdateManager.Instance.Startup();
            Assert.True(UpdateManager.Instance.IsStarted);

            UpdateManager.CheckForUpdate();

            Assert.Equal(("99.0.0", true, true), await found.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Updater.Manager.CheckingForUpdateFound -= seen;
            UpdateManager.Instance.Shutdown();
            File.Delete(SystemSettings.Updates.DebugTouchfile);
        }
    }
}
