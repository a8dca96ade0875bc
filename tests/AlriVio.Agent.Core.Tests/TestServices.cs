using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Tests;

/// <summary>The control plane for a test: an HTTP listener on 127.0.0.1 that records each request
/// (path with query, Authorization header, body unzipped) and answers it with the test's function.</summary>
public sealed class ControlPlane : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, (int Status, string Body)> _answer;

    public ControlPlane(Func<string, string, (int Status, string Body)> answer)
    {
        // Port 0 picks a free port, and the probe releases it for HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _answer = answer;
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Url { get; }
    public ConcurrentQueue<(string Path, string? Auth, string Body)> Requests { get; } = new();

    private async Task LoopAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // gzip bodies are unzipped so tests can assert on plain JSON.
            var input = ctx.Request.Headers["Content-Encoding"] == "gzip"
                ? new GZipStream(ctx.Request.InputStream, CompressionMode.Decompress)
                : ctx.Request.InputStream;
            var body = await new StreamReader(input).ReadToEndAsync();
            var path = ctx.Request.Url!.PathAndQuery;
            // Recorded before the answer is sent, so a test that got its response already finds
            // the request here.
            Requests.Enqueue((path, ctx.Request.Headers["Authorization"], body));
            // The test's function sees the path with query and the unzipped body. It may block,
            // which stalls every later request.
            var (status, reply) = _answer(path, body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>The platform services a caller hands the library, as a test provides them: fixed
/// readings, an in-memory credential store, a reversible cipher, a file monitor the test raises
/// events on, and an in-memory IPC transport. Services the library does not call are not implemented.</summary>
public sealed class TestPlatform : IPlatformProvider, IPlatformLogger, ICredentialStore, IEncryptionProvider,
    IMetricsSampler, ISystemInfoCollector, IProcessCollector, IDiskHealthCollector, ISoftwareInventory,
    IBatteryCollector, ISecurityCollector, IServicesCollector, IEventLogCollector, IPatchEngine,
    IFileIntegrityMonitorFactory, IFileIntegrityMonitor
{
    public readonly Dictionary<string, string> Secrets = new();
    /// <summary>
    /// 15 sits below the battery threshold of 20 used by the alert tests.
    /// </summary>
    public double BatteryChargePct = 15;
    public IReadOnlyList<string> MonitoredRoots = [];

    public PlatformKind Kind => PlatformKind.Linux;
    public string OsName => "Linux";
    public string OsVersion => "6.1";
    public string Architecture => "x64";
    public IPlatformLogger Logger => this;
    public ICredentialStore CredentialStore => this;
    public IIpcTransportFactory IpcTransportFactory { get; } = new MemoryIpc();
    public IMetricsSampler MetricsSampler => this;
    public ISystemInfoCollector SystemInfoCollector => this;
    public IProcessCollector ProcessCollector => this;
    public IDiskHealthCollector DiskHealthCollector => this;
    public ISoftwareInventory SoftwareInventory => this;
    public IBatteryCollector BatteryCollector => this;
    public ISecurityCollector SecurityCollector => this;
    public IServicesCollector ServicesCollector => this;
    public IEventLogCollector EventLogCollector => this;
    public IPatchEngine PatchEngine => this;
    public IFileIntegrityMonitorFactory FileIntegrityMonitorFactory => this;
    /// <summary>
    /// Services the tests never use throw when fetched, so an unexpected call fails loudly.
    /// </summary>
    public IScriptExecutor ScriptExecutor => throw new PlatformNotYetImplementedException("scripts");
    public ITerminalPtyFactory TerminalPtyFactory => throw new PlatformNotYetImplementedException("terminal");
    public IScreenCaptureEngine ScreenCaptureEngine => throw new PlatformNotYetImplementedException("capture");
    public IScreenRecorder ScreenRecorder => throw new PlatformNotYetImplementedException("recorder");
    public IInputInjector InputInjector => throw new PlatformNotYetImplementedException("input");
    public IProcessWatcher ProcessWatcher => throw new PlatformNotYetImplementedException("process watcher");
    public IVolumeSnapshotProvider VolumeSnapshotProvider => throw new PlatformNotYetImplementedException("snapshots");
    public IWorkstationLock WorkstationLock => throw new PlatformNotYetImplementedException("lock");

    public void Debug(string category, string message, Exception? ex = null) { }
    public void Info(string category, string message, Exception? ex = null) { }
    public void Warning(string category, string message, Exception? ex = null) { }
    public void Error(string category, string message, Exception? ex = null) { }
    public void Critical(string category, string message, Exception? ex = null) { }

    public Task SetAsync(string service, string account, string secret, CancellationToken ct = default)
    { Secrets[service + "/" + account] = secret; return Task.CompletedTask; }
    public Task<string?> GetAsync(string service, string account, CancellationToken ct = default)
        => Task.FromResult(Secrets.GetValueOrDefault(service + "/" + account));
    public Task DeleteAsync(string service, string account, CancellationToken ct = default)
    { Secrets.Remove(service + "/" + account); return Task.CompletedTask; }
    public Task<bool> IsAvailableAsync(CancellationToken ct = default) => Task.FromResult(true);

    /// <summary>
    /// XOR with a single byte undoes itself, so Unprotect is the same as Protect.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> plaintext) => plaintext.ToArray().Select(b => (byte)(b ^ 0x5A)).ToArray();
    public byte[] Unprotect(ReadOnlySpan<byte> envelope) => Protect(envelope);

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    public MetricsAggregate SnapshotWindow() => new(DateTime.UtcNow, 12, 5, 20, 40, 45, [12], 50, 45, 55,
        4_000, 8_000, 0, 60, 1, 2, 3, 4, 5, 6, 7, 8);

    Task<SystemInfo> ISystemInfoCollector.CollectAsync(CancellationToken ct) => Task.FromResult(new SystemInfo(
        "host1", "Linux", "6.1", "1", "cpu", 4, 4, 8_000, "maker", "model", "SN1", "uuid-1", "fw",
        DateTime.UtcNow.AddHours(-1), TimeSpan.FromHours(1),
        [new NetworkInterfaceInfo("eth0", "00:11:22:33:44:55", ["10.0.0.5"], true, 1000)], [], "alice", true));
    public Task<IReadOnlyList<ProcessSample>> CollectTopAsync(int limit, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ProcessSample>>([new ProcessSample(1, "init", "root", 1000, 0.5)]);
    Task<IReadOnlyList<DiskHealth>> IDiskHealthCollector.CollectAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<DiskHealth>>([new DiskHealth("sda", "disk", "S1", 1000, SmartStatus.Healthy, 40, null, null, [])]);
    Task<IReadOnlyList<InstalledApp>> ISoftwareInventory.CollectAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InstalledApp>>([new InstalledApp("app", "1.0", "maker", null, null, null, AppSource.Dpkg)]);
    Task<BatteryState> IBatteryCollector.CollectAsync(CancellationToken ct)
        => Task.FromResult(new BatteryState(BatteryChargePct, 90, 100, false, null, "Normal"));
    Task<SecurityState> ISecurityCollector.CollectAsync(CancellationToken ct) => Task.FromResult(new SecurityState(
        new FirewallState(false, "fw", null, null, "allow"), new AntivirusState(true, true, true, "av", "1", 0, null),
        new EncryptionState(false, "", []), new PlatformIntegrityState(null, null, null, null),
        new OsLicenseState(true, "", ""), new AccountSecurityState(true, true, true)));
    public Task<IReadOnlyList<ServiceEntry>> ListAsync(ServiceStateFilter filter, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ServiceEntry>>([]);
    public Task<IReadOnlyList<OsEvent>> ReadRecentAsync(TimeSpan lookback, int limit, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<OsEvent>>([]);
    public Task<PatchScanResult> ScanAsync(CancellationToken ct) => Task.FromResult(new PatchScanResult(
        DateTime.UtcNow, [new AvailablePatch("KB1", "Fix", PatchSeverity.Critical, 100, false)], false));
    public Task<PatchInstallResult> InstallAsync(IReadOnlyList<string> patchIds, PatchInstallOptions options,
        IProgress<PatchProgress> progress, CancellationToken ct) => throw new PlatformNotYetImplementedException("patch install");
    public Task<bool> IsRebootPendingAsync(CancellationToken ct) => Task.FromResult(false);

    public event EventHandler<FileChangeEvent>? Changed;
    /// <summary>
    /// Records the roots so tests can check what the guard asked to watch. It returns itself, so
    /// Raise reaches the guard's handler.
    /// </summary>
    public IFileIntegrityMonitor Create(IReadOnlyList<string> roots, FimOptions options) { MonitoredRoots = roots; return this; }
    /// <summary>
    /// Fires synchronously on the caller's thread, with null for the event's last field.
    /// </summary>
    public void Raise(string path, FileChangeKind kind) => Changed?.Invoke(this, new FileChangeEvent(DateTime.UtcNow, path, kind, null));
}

/// <summary>A local IPC transport in memory: a connection is a pair of message queues.</summary>
public sealed class MemoryIpc : IIpcTransportFactory
{
    private readonly ConcurrentDictionary<string, Channel<IIpcConnection>> _pending = new();

    /// <summary>
    /// Listener and connector share one queue per name, whichever of them comes first.
    /// </summary>
    private Channel<IIpcConnection> Pending(string name) => _pending.GetOrAdd(name, _ => Channel.CreateUnbounded<IIpcConnection>());

    public IIpcListener CreateListener(string channelName) => new Listener(Pending(channelName));

    public async Task<IIpcConnection> ConnectAsync(string channelName, CancellationToken ct = default)
    {
        var toServer = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        var toClient = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        // The server's end gets the queues swapped: what the client sends on toServer arrives in
        // the server's inbox.
        await Pending(channelName).Writer.WriteAsync(new Connection(toServer, toClient), ct);
        return new Connection(toClient, toServer);
    }

    private sealed class Listener(Channel<IIpcConnection> pending) : IIpcListener
    {
        public Task<IIpcConnection> AcceptAsync(CancellationToken ct) => pending.Reader.ReadAsync(ct).AsTask();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Connection(Channel<ReadOnlyMemory<byte>> inbox, Channel<ReadOnlyMemory<byte>> outbox) : IIpcConnection
    {
        /// <summary>
        /// Every peer reports uid 1000.
        /// </summary>
        public int? PeerUid => 1000;
        /// <summary>
        /// The bytes are copied, so the caller may reuse its buffer after sending.
        /// </summary>
        public Task SendAsync(ReadOnlyMemory<byte> line, CancellationToken ct) => outbox.Writer.WriteAsync(line.ToArray(), ct).AsTask();
        public async Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken ct)
            => await inbox.Reader.WaitToReadAsync(ct) ? await inbox.Reader.ReadAsync(ct) : null;
        /// <summary>
        /// Disposing completes only the outgoing queue. The peer reads what was sent and then gets
        /// null.
        /// </summary>
        public ValueTask DisposeAsync() { outbox.Writer.TryComplete(); return ValueTask.CompletedTask; }
    }
}
