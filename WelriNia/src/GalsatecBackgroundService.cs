using WelriNia.Comms;
using WelriNia.IconOverlays;
using WelriNia.Utils;
using Microsoft.Extensions.Hosting;

namespace WelriNia;

public class GalsatecBackgroundService(IHostApplicationLifetime lifetime) : BackgroundService
{
    private static readonly CancellationTokenSource QuitTokenSource = new CancellationTokenSource();

    public static void StopService()
    {
         Logger.Info("BGService", "Stopping service");
        QuitTokenSource.Cancel();      
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Logger.Initialise();
        Logger.Info("BGService", "Starting");

        //
        // WelriNia starting
        //
        
        // Update any icon overlay references to paths before we embed WelriNia in the setup
        WelriNiaIconOverlays.UpdateRegistry();
        
        // Start the comms service
        WelriNiaComms.Start();
        
        //
        // Main loop - Keep service running until stopped
        //
        
        try
        {
            // Linked token source to handle cancellation both from the external stoppingToken and QuitTokenSource
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(QuitTokenSource.Token, stoppingToken))
            {
                // Background service loop. We schedule any background tasks this way
                while (!linkedTokenSource.IsCancellationRequested)
                {
                    Logger.Info("BGService", $"Tick {DateTime.Now}");
                    
                    // Sleep for an arbitrary long time
                    await Task.Delay(TimeSpan.FromDays(1), linkedTokenSource.Token);
                }
            }

            Logger.Info("BGService", "Service is stopping");
        }
        catch (Exception e)
        {
            Logger.Error("BGService", $"Failed to start service. Reason\n{e}");
        }

        // The host (and with it the Windows service) keeps running after this task ends unless told to stop
        lifetime.StopApplication();
    }
}
