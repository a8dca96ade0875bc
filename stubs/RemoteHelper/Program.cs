// Stand-in for the remote helper AlriVio.Remote: the host program that captures the screen and
// runs the WebRTC connection in the user's session. It is not part of this repository and is not
// rebuilt here; this plain program lets the service's AlriVioRemoteManager run a session end to end.
// Started with --session <id> --pipe <name> (by the tray's LAUNCH_REMOTE, else by the service), it
// connects to that pipe and speaks its framing, one JSON line {"type","payload"} per message:
//   REMOTE_SESSION_CONFIG  -> REMOTE_AGENT_READY {sessionId}
//   SIGNALING_CONNECTED    -> SIGNALING_SEND {type:"offer", sdp} (no media: the SDP names the session only)
//   SIGNALING_RECV answer  -> REMOTE_SESSION_STARTED {sessionId}
//   SIGNALING_RECV chat_message {from, text} (the operator's line) -> to the tray's chat bridge
//                             (below): CHAT_HELLO {technicianName: from, else the config's
//                             operatorName} when the name is new, then CHAT_MESSAGE {text}
//   REMOTE_STOP_SESSION    -> with recording enabled in the config: writes the recording (the session's
//                             message log, not video) to recordings/<session>.<format> in the agent's
//                             data folder, POSTs it to recording.uploadUrl (Bearer uploadToken) and sends
//                             REMOTE_RECORDING_UPLOAD {filePath, success, error}; then REMOTE_SESSION_ENDED
//                             {reason} and exits. The pipe closing ends it too.
// It also serves the chat pipe AlriVioChat-<its own pid>, the same framing, which the tray connects
// to once the service tells it this pid (REMOTE_PROCESS_SPAWNED); the user's CHAT_REPLY {text} comes
// in there. Each message in and out, chat included, is written to stderr.
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

var session = Arg("--session");
var pipeName = Arg("--pipe");
if (session is null || pipeName is null)
{
    Console.Error.WriteLine("usage: AlriVio.Remote --session <id> --pipe <name>");
    return 1;
}
var transcript = new List<string>();
JsonNode? config = null;
await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(30_000);
using var reader = new StreamReader(pipe);
await using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
var chat = Channel.CreateUnbounded<string>();
string? technician = null;
_ = ServeChat();

while (await reader.ReadLineAsync() is { } line)
{
    Log("in ", line);
    var msg = JsonNode.Parse(line);
    var payload = msg?["payload"];
    switch ((string?)msg?["type"])
    {
        case "REMOTE_SESSION_CONFIG":
            config = payload;
            await Send("REMOTE_AGENT_READY", new { sessionId = session });
            break;
        case "SIGNALING_CONNECTED":
            await Send("SIGNALING_SEND", new { type = "offer", sdp = $"v=0 session {session} via {payload?["transport"]}" });
            break;
        case "SIGNALING_RECV" when (payload?["type"]?.GetValue<string>() is "answer" or "webrtc_answer"):
            await Send("REMOTE_SESSION_STARTED", new { sessionId = session });
            break;
        case "SIGNALING_RECV" when (payload?["type"]?.GetValue<string>() is "chat_message"):
            if (((string?)payload["from"] ?? (string?)config?["operatorName"]) is { } from && from != technician)
                chat.Writer.TryWrite(JsonSerializer.Serialize(new { type = "CHAT_HELLO", payload = new { technicianName = technician = from } }));
            chat.Writer.TryWrite(JsonSerializer.Serialize(new { type = "CHAT_MESSAGE", payload = new { text = (string?)payload["text"] ?? "" } }));
            break;
        case "REMOTE_STOP_SESSION":
            if (config?["recording"]?["enabled"]?.GetValue<bool>() == true) await UploadRecording(config["recording"]!);
            await Send("REMOTE_SESSION_ENDED", new { reason = (string?)payload?["reason"] ?? "stopped" });
            return 0;
    }
}
Log("end", "pipe closed");
return 0;

async Task Send(string type, object payload)
{
    var line = JsonSerializer.Serialize(new { type, payload });
    Log("out", line);
    await writer.WriteLineAsync(line);
}

// Lines queued before the tray connects are handed on once it does.
async Task ServeChat()
{
    try
    {
        await using var server = new NamedPipeServerStream($"AlriVioChat-{Environment.ProcessId}", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        Log("chat", "tray connected");
        _ = Task.Run(async () =>
        {
            using var replies = new StreamReader(server, leaveOpen: true);
            while (await replies.ReadLineAsync() is { } reply) Log("chat in ", reply);
        });
        await using var chatWriter = new StreamWriter(server, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        await foreach (var line in chat.Reader.ReadAllAsync())
        {
            Log("chat out", line);
            await chatWriter.WriteLineAsync(line);
        }
    }
    catch (Exception ex) { Log("chat", ex.Message); }
}

async Task UploadRecording(JsonNode recording)
{
    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlriVio", "recordings");
    Directory.CreateDirectory(dir);
    var format = (string?)recording["format"];
    var file = Path.Combine(dir, $"{session}.{(string.IsNullOrEmpty(format) ? "mp4" : format)}");
    await File.WriteAllLinesAsync(file, transcript);
    string? error = null;
    try
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var req = new HttpRequestMessage(HttpMethod.Post, (string?)recording["uploadUrl"]) { Content = new ByteArrayContent(await File.ReadAllBytesAsync(file)) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string?)recording["uploadToken"] ?? "");
        using var resp = await http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) error = $"HTTP {(int)resp.StatusCode}";
    }
    catch (Exception ex) { error = ex.Message; }
    await Send("REMOTE_RECORDING_UPLOAD", new { filePath = file, success = error is null, error });
}

void Log(string direction, string text)
{
    transcript.Add($"{DateTime.UtcNow:O} {direction} {text}");
    Console.Error.WriteLine($"[AlriVio.Remote {session}] {direction} {text}");
}

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
