using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlriVio.Agent.Common;
using Xunit;

// The tests read and write the agent's own state files (control-plane URL, retry and backup
// state) and the one AlriVioBackup pipe, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriVio.Agent.Service.Tests;

/// <summary>Puts a file back as it was (or removes it) when disposed.</summary>
internal sealed class PreservedFile : IDisposable
{
    private readonly string _path;
    private readonly byte[]? _saved;

    public PreservedFile(string path)
    {
        _path = path;
        _saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Dispose()
    {
        if (_saved is null) { if (File.Exists(_path)) File.Delete(_path); }
        else File.WriteAllBytes(_path, _saved);
    }
}

/// <summary>
/// A control plane on 127.0.0.1 for one test: records each request, answers it through
/// <see cref="Answer"/>, and points the agent's control-plane-url.txt at itself while it lives.
/// </summary>
internal sealed class TestControlPlane : IDisposable
{
    public sealed record Request(string Method, string Path, string? Authorization, byte[] Body);

    private readonly HttpListener _listener = new();
    private readonly PreservedFile _urlFile;

    public ConcurrentQueue<Request> Requests { get; } = new();
    public Func<Request, (int Status, string Body)> Answer { get; set; } = _ => (200, "{}");

    public TestControlPlane()
    {
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Directory.CreateDirectory(Constants.StateDir);
        _urlFile = new PreservedFile(Constants.ControlPlaneUrlPath);
        File.WriteAllText(Constants.ControlPlaneUrlPath, $"http://127.0.0.1:{port}/api/v2");
        _ = Task.Run(ServeAsync);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            var req = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"], body.ToArray());
            Requests.Enqueue(req);
            var (status, text) = Answer(req);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            ctx.Response.Close();
        }
    }

    public async Task<Request> WaitFor(string path)
    {
        for (var i = 0; i < 300; i++)
        {
            if (Requests.FirstOrDefault(r => r.Path == path) is { } found) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException($"no request for {path}");
    }

    public void Dispose()
    {
        _listener.Close();
        _urlFile.Dispose();
    }
}

/// <summary>Debian's nats-server on a free 127.0.0.1 port for one test; null when it is not installed.</summary>
internal sealed class TestNatsServer : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    private TestNatsServer(string exe)
    {
        var port = TestControlPlane.FreePort();
        Url = $"nats://127.0.0.1:{port}";
        _process = Process.Start(exe, $"-a 127.0.0.1 -p {port} -l /dev/null");
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public static TestNatsServer? Start() =>
        new[] { "/usr/sbin/nats-server", "/usr/bin/nats-server" }.FirstOrDefault(File.Exists) is { } exe ? new TestNatsServer(exe) : null;

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
