using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Service;
using AlriVio.Agent.Common.Guards;
using Microsoft.Extensions.Hosting;

// Install FirstChance / UnobservedTaskException / ProcessExit
// handlers up front. Even a crash before the host even builds will
// be captured into the local log buffer.
Logger.Instance.InstallCrashHandlers();

// Install the P/Invoke DLL-search path before any other agent code runs.
AlriVio.Agent.Service.PtyDllSearchPath.Configure();

// No-arg invocation runs the normal service-host path. Any
// argument other than `--diagnostics` or `--cleanup-guard-key` falls
// through to the host builder for compatibility with parameters
// Windows Service Control Manager / Task Scheduler may pass at start.
if (args.Length > 0 && args[0] == "--diagnostics")
{
    // Only the first argument is checked, and the process returns before any host or worker is
    // built.
    var bundlePath = DiagnosticBundle.Generate();
    Console.WriteLine($"Diagnostic bundle: {bundlePath}");
    return;
}

// This one-shot path also returns early, so AgentWorker never runs for this invocation.
if (args.Length > 0 && args[0] == "--cleanup-guard-key")
{
    GuardKeyCleaner.ForceRemove();
    return;
}

var builder = Host.CreateDefaultBuilder(args)
    .UseWindowsService(options =>
    {
        // When not started by the service manager, UseWindowsService leaves normal console hosting
        // in place.
        options.ServiceName = "AlriVioAgent";
    })
    .ConfigureServices(services => { services.AddHostedService<AgentWorker>(); });

var host = builder.Build();
// Blocks until the host stops, such as on a service stop or Ctrl+C.
await host.RunAsync();
