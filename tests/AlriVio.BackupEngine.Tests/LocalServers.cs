using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AlriVio.Stubs.ControlPlane;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace AlriVio.BackupEngine.Tests;

/// <summary>
/// The storage servers the target tests run against, each on a free 127.0.0.1 port, started at its
/// first use and stopped with the test class: moto's S3 server (the machine's Python; its server
/// mode also imports Debian's python3-flask-cors), azurite's blob server (installed by .ci/run into
/// .ci/azurite), and the control-plane stand-in's HTTP API with one enrolled agent.
/// </summary>
public sealed class LocalServers : IDisposable
{
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Each server is Lazy, so only the servers a test actually uses are started.
    /// </summary>
    private readonly Lazy<int> _moto;
    private readonly Lazy<(int Port, string Account, string Key)> _azurite;
    /// <summary>
    /// The Lazy holds a Task, so every caller awaits the same single start.
    /// </summary>
    private readonly Lazy<Task<(string Url, string AgentId, string AccessToken)>> _controlPlane;
    private WebApplication? _app;

    public LocalServers()
    {
        _moto = new(() => Start("python3", port =>
            ["-c", "import sys; sys.path.append('/usr/lib/python3/dist-packages'); from moto.server import main; main(sys.argv[1:])", "-H", "127.0.0.1", "-p", port]));
        _azurite = new(() =>
        {
            // AZURITE_ACCOUNTS takes "name:key" with a base64 key; a fresh random one is made for
            // each fixture.
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            var port = Start(Path.Combine(RepoRoot(), ".ci", "azurite", "node_modules", ".bin", "azurite-blob"), port =>
                ["--blobHost", "127.0.0.1", "--blobPort", port, "--inMemoryPersistence", "--disableTelemetry", "--skipApiVersionCheck", "--silent"],
                ("AZURITE_ACCOUNTS", $"backupacct:{key}"));
            return (port, "backupacct", key);
        });
        _controlPlane = new(StartControlPlaneAsync);
    }

    public string MotoUrl => $"http://127.0.0.1:{_moto.Value}";

    /// <summary>The blob service URL and the account's name and key.</summary>
    public (string Endpoint, string Account, string Key) Azurite =>
        ($"http://127.0.0.1:{_azurite.Value.Port}/{_azurite.Value.Account}", _azurite.Value.Account, _azurite.Value.Key);

    /// <summary>The stand-in's base URL ({cp}, ending in /api/v2), and an agent it enrolled with its access token.</summary>
    public Task<(string Url, string AgentId, string AccessToken)> ControlPlane => _controlPlane.Value;

    private async Task<(string, string, string)> StartControlPlaneAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{FreePort()}");
        _app = builder.Build();
        Api.Map(_app, new Store(Directory.CreateTempSubdirectory("engine-cp-").FullName, "nats://127.0.0.1:1"), TimeSpan.FromDays(90));
        await _app.StartAsync();
        var url = _app.Urls.First() + "/api/v2";
        using var http = new HttpClient();
        // Consuming the enrollment code enrolls one agent and returns its id and access token.
        var enrolled = await (await http.PostAsJsonAsync($"{url}/remote/enrollments/consume-code", new { code = "CODE-ENGINE" })).Content.ReadFromJsonAsync<JsonObject>();
        return (url, (string)enrolled!["agentId"]!, (string)enrolled["accessToken"]!);
    }

    private int Start(string file, Func<string, string[]> args, (string Name, string Value)? env = null)
    {
        var port = FreePort();
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args(port.ToString())) start.ArgumentList.Add(arg);
        if (env is { } e) start.Environment[e.Name] = e.Value;
        var process = Process.Start(start)!;
        _processes.Add(process);
        // Output is redirected and drained with empty handlers so a full pipe buffer can never
        // block the server.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Polls up to 300 times, 100 ms apart, which is about 30 seconds. If the process has
        // exited, the SocketException is not caught and fails the start at once.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return port;
            }
            catch (SocketException) when (!process.HasExited) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"{file} is not listening on 127.0.0.1:{port}");
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AlriVio.Agent.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Kill throws InvalidOperationException when the process has already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        _app?.StopAsync().GetAwaiter().GetResult();
    }
}
