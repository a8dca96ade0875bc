// Stand-in for the control plane. The control plane is the server that enrolls and commands the
// agents; it is not part of this project and is not rebuilt here. This small ASP.NET Core app lets
// the agent's own code run on this machine against 127.0.0.1:
//   serve: answers each HTTP endpoint the agent, its service and the updater call (Api.cs), keeping
//          its state as plain JSON files in --data, and prints one line per HTTP request and per
//          NATS event or request an agent sends (the AgentEvent decoded as protobuf JSON). As the
//          operator's side of a remote session it answers each signaling offer a session publishes
//          (tenant.{tid}.session.{sid}.signaling.offer) on its signaling.answer subject, and ends a
//          session the user closed from the tray (a remote_session END event with "user":true)
//          with a session_terminate command.
//   send:  sends one CommandEnvelope to an agent as a NATS request on tenant.{tid}.agent.{aid}.cmd
//          and prints the CommandReply as protobuf JSON (exit code 2 when no reply comes).
//   chat:  the operator writes a line into a running remote session: publishes a chat_message
//          envelope {from, text} on tenant.{tid}.session.{sid}.coordination.chat, which the service
//          hands to the session's helper (SIGNALING_RECV) and the helper to the tray's chat window.
//
//   dotnet run --project stubs/ControlPlane -- serve [--urls http://127.0.0.1:5080]
//       [--nats nats://127.0.0.1:4222] [--data /tmp/alrivio-control-plane] [--bootstrap-days 90]
//   dotnet run --project stubs/ControlPlane -- send [--nats nats://127.0.0.1:4222] --tenant <tid>
//       --agent <aid> --case <CaseName> [--json '<payload fields as protobuf JSON>']
//       [--expires-in <seconds, may be negative>] [--timeout <seconds>]
//   dotnet run --project stubs/ControlPlane -- chat [--nats nats://127.0.0.1:4222] --tenant <tid>
//       --session <sid> --text "<line>" [--from <operator name, else the session's operatorName>]
using System.Text;
using Alrivio.Agent.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using NATS.Client.Core;

namespace AlriVio.Stubs.ControlPlane;

public static class Program
{
    private const string DefaultNats = "nats://127.0.0.1:4222";

    public static async Task<int> Main(string[] args)
    {
        var options = args.Skip(1).ToArray();
        switch (args.FirstOrDefault())
        {
            case "serve": await Serve(options); return 0;
            case "send": return await Send(new ConfigurationBuilder().AddCommandLine(options).Build());
            case "chat": return await Chat(new ConfigurationBuilder().AddCommandLine(options).Build());
            default:
                Console.Error.WriteLine("usage: serve [--urls URL] [--nats URL] [--data DIR] | send --tenant TID --agent AID --case NAME [--json JSON] [--expires-in S] [--timeout S] [--nats URL] | chat --tenant TID --session SID --text TEXT [--from NAME] [--nats URL]");
                return 1;
        }
    }

    public static void Out(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

    private static async Task Serve(string[] options)
    {
        var builder = WebApplication.CreateBuilder(options);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var store = new Store(Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "alrivio-control-plane")), builder.Configuration["nats"] ?? DefaultNats);
        var app = builder.Build();
        app.Use(async (c, next) =>
        {
            c.Request.EnableBuffering();
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            c.Request.Body.Position = 0;
            await next();
            var text = body.Length == 0 ? "" : c.Request.ContentType?.Contains("json") == true
                ? " " + Clip(Encoding.UTF8.GetString(body.ToArray())) : $" [{body.Length} bytes]";
            Out($"HTTP {c.Request.Method} {c.Request.Path}{c.Request.QueryString} -> {c.Response.StatusCode}{text}");
        });
        Api.Map(app, store, TimeSpan.FromDays(int.Parse(builder.Configuration["bootstrap-days"] ?? "90")));

        await using var nats = new NatsConnection(NatsOpts.Default with { Url = store.NatsUrl, Name = "control-plane stand-in" });
        var stopping = app.Lifetime.ApplicationStopping;
        await app.StartAsync();
        Out($"control-plane stand-in: HTTP {string.Join(", ", app.Urls)} (agent URL {app.Urls.First()}/api/v2), NATS {store.NatsUrl}, data {store.Dir}");
        var listening = ListenAsync(nats, store, stopping);
        await app.WaitForShutdownAsync();
        try { await listening; } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Prints each event agents publish (tenant.*.agent.*.event.>) and each request they make
    /// (tenant.*.agent.*.request.{verb}); a request is answered with replies/{verb}.json from the
    /// data folder when there is one, else with an empty reply, which the agent takes as no answer.
    /// </summary>
    private static async Task ListenAsync(NatsConnection nats, Store store, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { await nats.ConnectAsync(); break; }
            catch (NatsException e)
            {
                if (attempt == 0) Out($"NATS {store.NatsUrl} not reachable ({e.Message}); retrying every 3 s");
                await Task.Delay(3000, ct);
            }
        }
        Out($"NATS connected to {store.NatsUrl}");
        var requests = Task.Run(async () =>
        {
            await foreach (var msg in nats.SubscribeAsync<byte[]>("tenant.*.agent.*.request.>", cancellationToken: ct))
            {
                Out($"NATS {msg.Subject} {Encoding.UTF8.GetString(msg.Data ?? [])}");
                var file = Path.Combine(store.Dir, "replies", msg.Subject.Split('.')[^1] + ".json");
                await msg.ReplyAsync(File.Exists(file) ? await File.ReadAllBytesAsync(file, ct) : [], cancellationToken: ct);
            }
        }, ct);
        var offers = Task.Run(async () =>
        {
            await foreach (var msg in nats.SubscribeAsync<byte[]>("tenant.*.session.*.signaling.offer", cancellationToken: ct))
            {
                Out($"NATS {msg.Subject} {Clip(Encoding.UTF8.GetString(msg.Data ?? []))}");
                var sdp = System.Text.Json.Nodes.JsonNode.Parse(msg.Data ?? [])?["envelope"]?["sdp"]?.GetValue<string>() ?? "";
                var answer = System.Text.Json.JsonSerializer.Serialize(new { envelope = new { type = "answer", sdp = $"answer to: {sdp}" }, originType = "operator", messageId = Guid.NewGuid().ToString() });
                await nats.PublishAsync(msg.Subject[..^"offer".Length] + "answer", Encoding.UTF8.GetBytes(answer), cancellationToken: ct);
            }
        }, ct);
        await foreach (var msg in nats.SubscribeAsync<byte[]>("tenant.*.agent.*.event.>", cancellationToken: ct))
        {
            string text;
            AgentEvent? evt = null;
            try { text = JsonFormatter.Default.Format(evt = AgentEvent.Parser.ParseFrom(msg.Data ?? [])); }
            catch (InvalidProtocolBufferException e) { text = $"[{msg.Data?.Length ?? 0} bytes, not an AgentEvent: {e.Message}]"; }
            Out($"NATS {msg.Subject} {text}");
            // The user ended a session from the tray: the server's policy lets the user end it, so it terminates the session.
            if (evt?.RemoteSession is { EventType: RemoteSessionEventType.RemoteSessionEvtEnd } end && end.PayloadJson.Contains("\"user\":true"))
                _ = Task.Run(async () =>
                {
                    var envelope = Envelope(evt.TenantId, evt.AgentId);
                    envelope.SessionTerminate = new SessionTerminateCommand { SessionId = end.SessionId, Reason = "user_ended" };
                    var reply = await nats.RequestAsync<byte[], byte[]>($"tenant.{evt.TenantId}.agent.{evt.AgentId}.cmd", envelope.ToByteArray(),
                        replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(30) }, cancellationToken: ct);
                    Out($"NATS session_terminate {end.SessionId} -> {JsonFormatter.Default.Format(CommandReply.Parser.ParseFrom(reply.Data ?? []))}");
                }, ct);
        }
        await Task.WhenAll(requests, offers);
    }

    private static async Task<int> Send(IConfiguration o)
    {
        if (o["tenant"] is not { } tenant || o["agent"] is not { } agent || o["case"] is not { } caseName)
        {
            Console.Error.WriteLine("send needs --tenant, --agent and --case");
            return 1;
        }
        static string Key(string name) => name.Replace("_", "").ToLowerInvariant();
        var cases = CommandEnvelope.Descriptor.Oneofs.SelectMany(x => x.Fields).ToList();
        var field = cases.FirstOrDefault(f => Key(f.Name) == Key(caseName));
        if (field is null)
        {
            Console.Error.WriteLine($"unknown case '{caseName}'; cases: {string.Join(", ", cases.Select(f => char.ToUpperInvariant(f.JsonName[0]) + f.JsonName[1..]))}");
            return 1;
        }
        var envelope = Envelope(tenant, agent);
        if (o["expires-in"] is { } seconds) envelope.ExpiresAt = Timestamp.FromDateTime(DateTime.UtcNow.AddSeconds(double.Parse(seconds)));
        field.Accessor.SetValue(envelope, JsonParser.Default.Parse(o["json"] ?? "{}", field.MessageType));

        var subject = $"tenant.{tenant}.agent.{agent}.cmd";
        Out($"NATS request {subject} {JsonFormatter.Default.Format(envelope)}");
        await using var nats = new NatsConnection(NatsOpts.Default with { Url = o["nats"] ?? DefaultNats, Name = "control-plane stand-in" });
        try
        {
            var reply = await nats.RequestAsync<byte[], byte[]>(subject, envelope.ToByteArray(),
                replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(double.Parse(o["timeout"] ?? "30")) });
            var formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true));
            Console.WriteLine(formatter.Format(CommandReply.Parser.ParseFrom(reply.Data ?? [])));
            return 0;
        }
        catch (Exception e) when (e is NatsNoReplyException or NatsNoRespondersException)
        {
            Console.Error.WriteLine($"no reply on {subject}: {e.Message}");
            return 2;
        }
    }

    private static async Task<int> Chat(IConfiguration o)
    {
        if (o["tenant"] is not { } tenant || o["session"] is not { } session || o["text"] is not { } text)
        {
            Console.Error.WriteLine("chat needs --tenant, --session and --text");
            return 1;
        }
        var subject = $"tenant.{tenant}.session.{session}.coordination.chat";
        var message = System.Text.Json.JsonSerializer.Serialize(new { envelope = new { type = "chat_message", from = o["from"], text }, originType = "operator", messageId = Guid.NewGuid().ToString() });
        await using var nats = new NatsConnection(NatsOpts.Default with { Url = o["nats"] ?? DefaultNats, Name = "control-plane stand-in" });
        await nats.PublishAsync(subject, Encoding.UTF8.GetBytes(message));
        await nats.PingAsync();
        Out($"NATS {subject} {message}");
        return 0;
    }

    private static CommandEnvelope Envelope(string tenant, string agent) => new()
    {
        Id = Guid.NewGuid().ToString(), CorrelationId = Guid.NewGuid().ToString(), SchemaVersion = 1,
        IssuedAt = Timestamp.FromDateTime(DateTime.UtcNow), IssuedBy = "control-plane stand-in",
        TenantId = tenant, AgentId = agent,
    };

    private static string Clip(string text) => text.Length <= 300 ? text : text[..300] + $"… ({text.Length} chars)";
}
