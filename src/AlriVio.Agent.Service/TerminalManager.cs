using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using AlriVio.Agent.Common;
using Microsoft.Win32.SafeHandles;

namespace AlriVio.Agent.Service;

/// <summary>
/// Terminal sessions on this machine: one shell per session id, fed with input, resized and
/// closed on request, its output and exit code handed back to whoever opened it. On Windows the
/// shell (ComSpec) runs in a pseudo console (ConPTY; PtyDllSearchPath adds the os64 folder to the
/// DLL search path first); elsewhere /bin/bash (without rc files) runs with redirected streams.
/// <para>
/// Two ways in: the NATS terminal commands call <see cref="Open"/>, <see cref="Input"/>,
/// <see cref="Resize"/> and <see cref="Close"/>; a TOOLS session the control plane pushes is joined
/// by <see cref="HandlePushedSession"/> over the WebSocket
/// <c>{cp as ws(s)}/relay/terminal/{sessionId}?agentId=…&amp;token=…</c>, whose text frames are
/// {"type", "payload"}: terminal_input {data}, terminal_resize {cols, rows} and terminal_close from
/// the server; terminal_output {sessionId, data} and terminal_exit {sessionId, exitCode} from the agent.
/// </para>
/// </summary>
public sealed class TerminalManager : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<string, ITerminal> _sessions = new();
    private readonly Logger _log = Logger.Instance;

    /// <summary>The sessions reach the control plane over their own WebSocket, not the shared HTTP client.</summary>
    public TerminalManager(ApiClient api) { }

    /// <summary>
    /// Starts a shell for <paramref name="sessionId"/>. Output chunks and the exit code go to the
    /// callbacks (the exit one last). False when the session exists or the shell cannot start.
    /// </summary>
    public bool Open(string sessionId, int cols, int rows, Action<string> onOutput, Action<int> onExit)
    {
        if (_sessions.ContainsKey(sessionId)) return false;
        ITerminal? term = null;
        try
        {
            term = OperatingSystem.IsWindows()
                ? new ConPtyTerminal(Math.Max(cols, 20), Math.Max(rows, 5))
                : new ProcessTerminal();
            if (!_sessions.TryAdd(sessionId, term)) { term.Dispose(); return false; }
            var started = term;
            term.Start(onOutput, code =>
            {
                _sessions.TryRemove(sessionId, out _);
                started.Dispose();
                _log.Agent($"[Terminal] Session {sessionId} exited ({code})");
                onExit(code);
            });
            _log.Agent($"[Terminal] Session {sessionId} opened ({cols}x{rows})");
            return true;
        }
        catch (Exception ex)
        {
            if (term is not null && _sessions.TryRemove(new(sessionId, term))) term.Dispose();
            _log.Error($"[Terminal] Session {sessionId} failed to start: {ex.Message}");
            return false;
        }
    }

    public bool Input(string sessionId, string data)
    {
        if (!_sessions.TryGetValue(sessionId, out var term)) return false;
        try { term.Write(data); return true; }
        catch (Exception ex) { _log.Error($"[Terminal] Input to {sessionId} failed: {ex.Message}"); return false; }
    }

    public bool Resize(string sessionId, int cols, int rows)
    {
        if (!_sessions.TryGetValue(sessionId, out var term)) return false;
        term.Resize(Math.Max(cols, 20), Math.Max(rows, 5));
        return true;
    }

    /// <summary>Ends the shell; its exit callback still runs.</summary>
    public bool Close(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var term)) return false;
        term.Kill();
        return true;
    }

    /// <summary>
    /// Joins a pushed TOOLS session: connects its WebSocket and starts the shell; returns once the
    /// session is running (or could not start). A session already running is left as it is.
    /// </summary>
    public async Task HandlePushedSession(string sessionId, string agentId, string accessToken, string controlPlaneUrl)
    {
        if (_sessions.ContainsKey(sessionId)) return;
        var url = controlPlaneUrl.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://")
            + $"/relay/terminal/{Uri.EscapeDataString(sessionId)}?agentId={Uri.EscapeDataString(agentId)}&token={Uri.EscapeDataString(accessToken)}";
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        await ws.ConnectAsync(new Uri(url), new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
        var sendLock = new SemaphoreSlim(1, 1);
        async Task SendAsync(string type, object payload)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { type, payload }, Json);
            await sendLock.WaitAsync();
            try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) { _log.Debug($"[Terminal] Send to {sessionId} failed: {ex.Message}"); }
            finally { sendLock.Release(); }
        }
        var opened = Open(sessionId, 120, 30,
            data => SendAsync("terminal_output", new { sessionId, data }).Wait(),
            code =>
            {
                SendAsync("terminal_exit", new { sessionId, exitCode = code }).Wait();
                try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "exited", CancellationToken.None).Wait(5000); } catch { }
                ws.Dispose();
            });
        if (!opened)
        {
            await SendAsync("terminal_exit", new { sessionId, exitCode = -1 });
            ws.Dispose();
            return;
        }
        _ = Task.Run(() => PumpAsync(sessionId, ws));
    }

    private async Task PumpAsync(string sessionId, ClientWebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                using var doc = JsonDocument.Parse(message.ToArray());
                message.SetLength(0);
                var root = doc.RootElement;
                var p = root.TryGetProperty("payload", out var pp) ? pp : root;
                switch (root.TryGetProperty("type", out var t) ? t.GetString() : null)
                {
                    case "terminal_input":
                        if (p.TryGetProperty("data", out var d)) Input(sessionId, d.GetString() ?? "");
                        break;
                    case "terminal_resize":
                        Resize(sessionId, p.TryGetProperty("cols", out var c) ? c.GetInt32() : 120, p.TryGetProperty("rows", out var r) ? r.GetInt32() : 30);
                        break;
                    case "terminal_close":
                        Close(sessionId);
                        return;
                }
            }
        }
        catch (Exception ex) { _log.Debug($"[Terminal] Session {sessionId} relay ended: {ex.Message}"); }
        Close(sessionId);
    }

    public void Dispose()
    {
        foreach (var term in _sessions.Values) term.Kill();
    }

    private interface ITerminal : IDisposable
    {
        void Start(Action<string> onOutput, Action<int> onExit);
        void Write(string data);
        void Resize(int cols, int rows);
        void Kill();
    }

    /// <summary>A shell with redirected streams (no pseudo terminal: resize has nothing to do).</summary>
    private sealed class ProcessTerminal : ITerminal
    {
        private Process? _proc;

        public void Start(Action<string> onOutput, Action<int> onExit)
        {
            var shell = File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh";
            var psi = new ProcessStartInfo(shell)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            };
            // No rc files: a command in one that reads stdin would take the first input meant for the shell.
            if (shell == "/bin/bash") { psi.ArgumentList.Add("--noprofile"); psi.ArgumentList.Add("--norc"); }
            psi.ArgumentList.Add("-i");
            psi.Environment["TERM"] = "dumb";
            _proc = Process.Start(psi) ?? throw new InvalidOperationException($"{shell} did not start");
            _proc.StandardInput.AutoFlush = true;
            var proc = _proc;
            _ = Task.Run(async () =>
            {
                await Task.WhenAll(Pump(proc.StandardOutput, onOutput), Pump(proc.StandardError, onOutput));
                await proc.WaitForExitAsync();
                onExit(proc.ExitCode);
            });
        }

        private static async Task Pump(StreamReader reader, Action<string> onOutput)
        {
            var buffer = new char[4096];
            int n;
            try { while ((n = await reader.ReadAsync(buffer)) > 0) onOutput(new string(buffer, 0, n)); }
            catch (Exception) { }
        }

        public void Write(string data) => _proc?.StandardInput.Write(data);
        public void Resize(int cols, int rows) { }
        public void Kill() { try { _proc?.Kill(entireProcessTree: true); } catch { } }
        public void Dispose() => _proc?.Dispose();
    }

    /// <summary>The Windows shell in a pseudo console (CreatePseudoConsole / CreateProcess).</summary>
    private sealed class ConPtyTerminal(int cols, int rows) : ITerminal
    {
        private const uint ExtendedStartupInfoPresent = 0x00080000;
        private static readonly IntPtr PseudoConsoleAttribute = 0x00020016;
        private IntPtr _hpc, _attributes;
        private FileStream? _input;
        private Process? _proc;

        public void Start(Action<string> onOutput, Action<int> onExit)
        {
            if (!CreatePipe(out var inRead, out var inWrite, IntPtr.Zero, 0) || !CreatePipe(out var outRead, out var outWrite, IntPtr.Zero, 0))
                throw new InvalidOperationException($"CreatePipe failed ({Marshal.GetLastWin32Error()})");
            var hr = CreatePseudoConsole(new Coord(cols, rows), inRead, outWrite, 0, out _hpc);
            if (hr != 0) throw new InvalidOperationException($"CreatePseudoConsole failed (0x{hr:X8})");
            var size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            _attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(_attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(_attributes, 0, PseudoConsoleAttribute, _hpc, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new InvalidOperationException($"attribute list failed ({Marshal.GetLastWin32Error()})");
            var si = new StartupInfoEx { lpAttributeList = _attributes };
            si.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
            var shell = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            if (!CreateProcessW(null, new StringBuilder(shell), IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent,
                    IntPtr.Zero, Environment.GetFolderPath(Environment.SpecialFolder.System), ref si, out var pi))
                throw new InvalidOperationException($"CreateProcess failed ({Marshal.GetLastWin32Error()})");
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            // The pseudo console holds its own copies of these ends.
            inRead.Dispose();
            outWrite.Dispose();
            _input = new FileStream(inWrite, FileAccess.Write);
            _proc = Process.GetProcessById(pi.dwProcessId);
            var output = new FileStream(outRead, FileAccess.Read);
            var proc = _proc;
            _ = Task.Run(async () =>
            {
                var reader = new StreamReader(output, Encoding.UTF8);
                var buffer = new char[4096];
                var pump = Task.Run(async () =>
                {
                    int n;
                    try { while ((n = await reader.ReadAsync(buffer)) > 0) onOutput(new string(buffer, 0, n)); }
                    catch (Exception) { }
                });
                await proc.WaitForExitAsync();
                // Closing the pseudo console ends the output pipe, so the pump drains and stops.
                ClosePseudoConsole(_hpc);
                _hpc = IntPtr.Zero;
                await pump;
                onExit(proc.ExitCode);
            });
        }

        public void Write(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            _input?.Write(bytes);
            _input?.Flush();
        }

        public void Resize(int cols, int rows)
        {
            if (_hpc != IntPtr.Zero) ResizePseudoConsole(_hpc, new Coord(cols, rows));
        }

        public void Kill() { try { _proc?.Kill(entireProcessTree: true); } catch { } }

        public void Dispose()
        {
            _input?.Dispose();
            _proc?.Dispose();
            if (_attributes != IntPtr.Zero)
            {
                DeleteProcThreadAttributeList(_attributes);
                Marshal.FreeHGlobal(_attributes);
                _attributes = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private readonly struct Coord(int x, int y)
        {
            public readonly short X = (short)x;
            public readonly short Y = (short)y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string? lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct StartupInfoEx
        {
            public StartupInfo StartupInfo;
            public IntPtr lpAttributeList;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, IntPtr lpPipeAttributes, int nSize);

        [DllImport("kernel32.dll")]
        private static extern int CreatePseudoConsole(Coord size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out IntPtr phPC);

        [DllImport("kernel32.dll")]
        private static extern int ResizePseudoConsole(IntPtr hPC, Coord size);

        [DllImport("kernel32.dll")]
        private static extern void ClosePseudoConsole(IntPtr hPC);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(string? lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory,
            ref StartupInfoEx lpStartupInfo, out ProcessInformation lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
