/*
 * Builds a generic host that runs UpdaterService in the background, set up to run as the Windows
 * service named AlriVioUpdater.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlriVio.Agent.Updater.Service;

namespace AlriVio.Agent.Updater;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => { o.ServiceName = "AlriVioUpdater"; });
        builder.Services.AddHostedService<UpdaterService>();
        var host = builder.Build();
        // Awaits until the host shuts down.
        await host.RunAsync();
    }
}
