using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace WelriNia;

class Program
{
    public static async Task Main(string[] args)
    {
        await CreateHostBuilder(args).Build().RunAsync();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<GalsatecBackgroundService>();
            });
}
