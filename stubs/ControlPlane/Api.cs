using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace AlriVio.Stubs.ControlPlane;

/// <summary>
/// The HTTP endpoints the agent, its service and the updater call, under /api/v2 (the agent's
/// control-plane URL ends in /api/v2). Each answer is computed from the request and the state in
/// the data folder. Enrollment codes (upper-cased by the agent):
///   REVIEW-…  PENDING_REVIEW; the first status poll answers PENDING_REVIEW, the next APPROVED.
///   REJECT-…  PENDING_REVIEW; the first status poll answers PENDING_REVIEW, the next REJECTED.
///   other codes of 4+ letters, digits and '-'  ENROLLED at once; anything else INVALID_CODE (400).
/// The tenant id is derived from the code, so agents enrolled with one code share a tenant.
/// </summary>
public static class Api
{
    public static void Map(WebApplication app, Store store, TimeSpan bootstrapLifetime)
    {
        var api = app.MapGroup("/api/v2/remote");

        api.MapPost("/enrollments/consume-code", async (HttpContext c) =>
        {
            var body = await Body(c);
            var code = ((string?)body["code"] ?? "").Trim().ToUpperInvariant();
            if (code.Length < 4 || !code.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-'))
                return Json(new JsonObject { ["status"] = "INVALID_CODE", ["message"] = "Unknown enrollment code" }, 400);
            var tenantId = "t-" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code)))[..8];
            var device = body["deviceProfile"];
            var request = new JsonObject
            {
                ["code"] = code, ["tenantId"] = tenantId, ["hostname"] = (string?)device?["hostname"] ?? "",
                ["agentVersion"] = (string?)body["agentVersion"] ?? "", ["status"] = "PENDING_REVIEW", ["polls"] = 0,
                ["createdAt"] = Store.Now(),
            };
            if (!code.StartsWith("REVIEW-") && !code.StartsWith("REJECT-"))
            {
                return Json(WithStatus("ENROLLED", Enroll(store, request, bootstrapLifetime)));
            }
            var enrollmentId = Guid.NewGuid().ToString();
            store.Update("enrollments", e => e[enrollmentId] = request);
            return Json(new JsonObject { ["status"] = "PENDING_REVIEW", ["enrollmentId"] = enrollmentId, ["message"] = "Waiting for an administrator's review" });
        });

        api.MapGet("/enrollments/code/{enrollmentId}/status", (string enrollmentId) =>
        {
            var request = store.Update("enrollments", e =>
            {
                if (e[enrollmentId] is not JsonObject r) return null;
                r["polls"] = (int)r["polls"]! + 1;
                if ((string)r["status"]! == "PENDING_REVIEW" && (int)r["polls"]! > 1)
                    r["status"] = ((string)r["code"]!).StartsWith("REJECT-") ? "REJECTED" : "APPROVED";
                return r.DeepClone().AsObject();
            });
            if (request is null) return Json(new JsonObject { ["status"] = "NOT_FOUND" }, 404);
            if ((string)request["status"]! != "APPROVED") return Json(new JsonObject { ["status"] = request["status"]!.DeepClone() });
            // The credentials are made at the first APPROVED answer and repeated on later polls.
            var answer = request["credentials"]?.AsObject() ?? Enroll(store, request, bootstrapLifetime);
            store.Update("enrollments", e => e[enrollmentId]!["credentials"] ??= answer.DeepClone());
            return Json(WithStatus("APPROVED", answer));
        });

        api.MapPost("/agents/{id}/access-token", (string id, HttpContext c) =>
        {
            if (store.Agent(id) is not { } agent) return Error(404, "AGENT_NOT_FOUND");
            if (!agent["bootstrapTokens"]!.AsArray().Any(t => (string?)t == Bearer(c))) return Error(401, "INVALID_BOOTSTRAP");
            var (jwt, expiresAt) = store.AccessToken(id, (string)agent["tenantId"]!);
            return Json(new JsonObject { ["jwt"] = jwt, ["expiresAt"] = expiresAt });
        });

        // Rotation: the new token joins the old one until the agent confirms with it.
        api.MapPost("/agents/{id}/bootstrap-rotate", (string id, HttpContext c) =>
        {
            if (store.Agent(id) is not { } agent) return Error(404, "AGENT_NOT_FOUND");
            if (!agent["bootstrapTokens"]!.AsArray().Any(t => (string?)t == Bearer(c))) return Error(401, "INVALID_BOOTSTRAP");
            var token = Store.RandomToken("bt_");
            var expiresAt = Store.Now(bootstrapLifetime);
            store.Update("agents", a =>
            {
                a[id]!["bootstrapTokens"] = new JsonArray(Bearer(c), token);
                a[id]!["pendingBootstrap"] = token;
                return a[id]!["bootstrapExpiresAt"] = expiresAt;
            });
            return Json(new JsonObject { ["bootstrapToken"] = token, ["expiresAt"] = expiresAt });
        });

        api.MapPost("/agents/{id}/bootstrap-rotate-confirm", (string id, HttpContext c) =>
        {
            if (store.Agent(id) is not { } agent) return Error(404, "AGENT_NOT_FOUND");
            if ((string?)agent["pendingBootstrap"] != Bearer(c) || Bearer(c) == "") return Error(401, "INVALID_BOOTSTRAP");
            store.Update("agents", a =>
            {
                a[id]!["bootstrapTokens"] = new JsonArray(Bearer(c));
                return a[id]!.AsObject().Remove("pendingBootstrap");
            });
            return Json(new JsonObject { ["confirmed"] = true });
        });

        api.MapPost("/agents/{id}/nats-credentials", (string id, HttpContext c) =>
        {
            if (store.Agent(id) is not { } agent) return Error(404, "AGENT_NOT_FOUND");
            var claims = store.Verify(Bearer(c));
            if ((string?)claims?["sub"] != id || (string?)claims?["typ"] != "agent_access") return Error(401, "INVALID_ACCESS_TOKEN");
            return Json(store.NatsCredentials(id, (string)agent["tenantId"]!));
        });

        api.MapGet("/agents/{id}/branding", (string id) =>
            store.Agent(id) is { } agent ? Json(Branding(store, (string)agent["tenantId"]!)) : Error(404, "AGENT_NOT_FOUND"));

        api.MapPost("/agents/{id}/portal-token", (string id, HttpContext c) =>
        {
            if (store.Agent(id) is not { } agent) return Error(404, "AGENT_NOT_FOUND");
            var tenantId = (string)agent["tenantId"]!;
            var email = (string?)Branding(store, tenantId)["portalUserEmail"] ?? "";
            if (email == "") return Error(404, "NO_PORTAL_USER");
            var token = store.Sign(new JsonObject { ["sub"] = email, ["tid"] = tenantId, ["agentId"] = id, ["typ"] = "portal_login" }, TimeSpan.FromMinutes(5));
            return Json(new JsonObject { ["token"] = token, ["email"] = email, ["portalUrl"] = $"{c.Request.Scheme}://{c.Request.Host}/portal/login?token={token}" });
        });

        api.MapPost("/agents/{id}/sessions/{sessionId}/consent", async (string id, string sessionId, HttpContext c) =>
        {
            if (store.Agent(id) is null) return Error(404, "AGENT_NOT_FOUND");
            var decision = (string?)(await Body(c))["decision"];
            if (decision is not ("ALLOWED" or "DENIED")) return Error(400, "INVALID_DECISION");
            var entry = new JsonObject { ["sessionId"] = sessionId, ["decision"] = decision, ["createdAt"] = Store.Now() };
            store.Update("consents", all => { (all[id] ??= new JsonArray()).AsArray().Add(entry); return entry; });
            return Json(new JsonObject { ["sessionId"] = sessionId, ["decision"] = decision });
        });

        api.MapGet("/agents/{id}/consent-history", (string id, int? limit) =>
        {
            if (store.Agent(id) is null) return Error(404, "AGENT_NOT_FOUND");
            var items = store.Update("consents", all => (all[id]?.AsArray() ?? []).Reverse().Take(Math.Clamp(limit ?? 20, 1, 50))
                .Select(e => (JsonNode)new JsonObject
                {
                    ["sessionId"] = e!["sessionId"]!.DeepClone(), ["operatorName"] = "", ["sessionType"] = "",
                    ["approved"] = (string?)e["decision"] == "ALLOWED", ["createdAt"] = e["createdAt"]!.DeepClone(),
                    ["endedAt"] = null, ["status"] = e["decision"]!.DeepClone(),
                }).ToArray());
            return Json(new JsonObject { ["items"] = new JsonArray(items) });
        });

        api.MapPost("/agents/{id}/support-requests", async (string id, HttpContext c) =>
        {
            if (store.Agent(id) is not { } agent) return Error(404, "AGENT_NOT_FOUND");
            var body = await Body(c);
            var requestId = Guid.NewGuid().ToString();
            var ticket = store.Update("tickets", all =>
            {
                var ticket = new JsonObject
                {
                    ["agentId"] = id, ["tenantId"] = agent["tenantId"]!.DeepClone(), ["ticketId"] = Guid.NewGuid().ToString(),
                    ["ticketSeq"] = all.Count(t => (string?)t.Value!["tenantId"] == (string?)agent["tenantId"]) + 1,
                    ["message"] = body["message"]?.DeepClone(), ["impact"] = body["impact"]?.DeepClone(),
                    ["urgency"] = body["urgency"]?.DeepClone(), ["status"] = "new", ["createdAt"] = Store.Now(),
                };
                all[requestId] = ticket;
                return ticket.DeepClone();
            });
            return Json(new JsonObject { ["requestId"] = requestId, ["ticketId"] = ticket["ticketId"]!.DeepClone(), ["ticketSeq"] = ticket["ticketSeq"]!.DeepClone() });
        });

        api.MapPost("/support-requests/{requestId}/cancel", (string requestId) =>
            store.Update("tickets", all => all[requestId] is JsonObject t ? t["status"] = "cancelled" : null) is null
                ? Error(404, "REQUEST_NOT_FOUND")
                : Json(new JsonObject { ["requestId"] = requestId, ["status"] = "cancelled" }));

        // The agent's tickets but cancelled ones; a ticket counts as active until it is resolved
        // (edit its status in tickets.json to new, on_hold, resolved or another value).
        api.MapGet("/agents/{id}/support-state", (string id) =>
        {
            if (store.Agent(id) is null) return Error(404, "AGENT_NOT_FOUND");
            var tickets = store.Update("tickets", all => all
                .Where(t => (string?)t.Value!["agentId"] == id && (string?)t.Value["status"] != "cancelled")
                .Select(t => (JsonNode)new JsonObject
                {
                    ["ticketId"] = t.Value!["ticketId"]!.DeepClone(), ["ticketSeq"] = t.Value["ticketSeq"]!.DeepClone(),
                    ["status"] = t.Value["status"]!.DeepClone(), ["assigneeName"] = t.Value["assigneeName"]?.DeepClone(),
                    ["holdReasonName"] = t.Value["holdReasonName"]?.DeepClone(), ["requestId"] = t.Key,
                    ["createdAt"] = t.Value["createdAt"]!.DeepClone(),
                }).ToArray());
            return Json(new JsonObject
            {
                ["tickets"] = new JsonArray(tickets),
                ["totalActive"] = tickets.Count(t => (string?)t["status"] != "resolved"),
            });
        });

        // Scripts a person queued for the agent in scripts.json ({"<agentId>": [{name, interpreter,
        // content, timeoutSeconds}]}); each is handed out once, with an executionId. Results arrive
        // at scripts/{executionId}/result and are kept under received/.
        api.MapGet("/agents/{id}/scripts/pending", (string id) =>
        {
            if (store.Agent(id) is null) return Error(404, "AGENT_NOT_FOUND");
            var scripts = store.Update("scripts", all => all.Remove(id, out var queued) ? queued!.AsArray() : []);
            foreach (var script in scripts.OfType<JsonObject>()) script["executionId"] ??= Guid.NewGuid().ToString();
            return Json(new JsonObject { ["scripts"] = scripts });
        });

        // The updater's manifest: manifest.json from the data folder when there is one, else one
        // offering this build's version. The stand-in holds no pinned signing key, so it signs
        // nothing and the updater refuses what it serves.
        api.MapGet("/agent/manifest/windows", (HttpContext c) =>
        {
            var file = Path.Combine(store.Dir, "manifest.json");
            if (File.Exists(file)) return Results.Text(File.ReadAllText(file), "application/json");
            return Json(new JsonObject
            {
                ["schemaVersion"] = 1, ["variant"] = "windows", ["channel"] = "stable",
                ["version"] = typeof(Api).Assembly.GetName().Version!.ToString(3), ["minDowngradeVersion"] = "",
                ["installerUrl"] = $"{c.Request.Scheme}://{c.Request.Host}/api/v2/remote/agent/installer/windows",
                ["installerSha256"] = "", ["installerSize"] = 0, ["minUpdaterVersion"] = "", ["rolloutPct"] = 100,
                ["maxJitterSeconds"] = 0, ["publishedAt"] = Store.Now(), ["validUntil"] = Store.Now(TimeSpan.FromDays(7)),
                ["signingKeyId"] = "", ["signature"] = "",
            });
        });

        // The installer that manifest names (and an update command may name): installer.exe from the
        // data folder, any file a person puts there; the stand-in signs nothing.
        api.MapGet("/agent/installer/windows", () => Path.Combine(store.Dir, "installer.exe") is var file && File.Exists(file)
            ? Results.File(file, "application/octet-stream") : Error(404, "NOT_FOUND"));

        // Hosted backup storage (the backup engine's msp_hosted target), for the agent's own access
        // token: objects kept as files under storage/{agentId}/{poolId or "default"}/{key}.
        var storage = api.MapGroup("/agents/{id}/storage").AddEndpointFilter(async (ctx, next) =>
        {
            var c = ctx.HttpContext;
            var id = (string)c.Request.RouteValues["id"]!;
            if (store.Agent(id) is null) return Error(404, "AGENT_NOT_FOUND");
            var claims = store.Verify(Bearer(c));
            if ((string?)claims?["sub"] != id || (string?)claims?["typ"] != "agent_access") return Error(401, "INVALID_ACCESS_TOKEN");
            return await next(ctx);
        });
        string PoolDir(string id, HttpContext c)
        {
            var pool = c.Request.Query["poolId"].ToString();
            return Path.Combine(store.Dir, "storage", id, pool.Length == 0 ? "default" : string.Concat(pool.Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_')));
        }
        string? ObjectPath(string id, string key, HttpContext c) =>
            key.Split('/').Any(s => s is "" or "." or ".." || s.Contains('\\')) ? null : Path.Combine(PoolDir(id, c), key);
        storage.MapGet("", (string id, HttpContext c) =>
        {
            var dir = PoolDir(id, c);
            Directory.CreateDirectory(dir);
            return Json(new JsonObject { ["poolId"] = c.Request.Query["poolId"].ToString(), ["availableBytes"] = new DriveInfo(dir).AvailableFreeSpace });
        });
        storage.MapGet("/objects", (string id, string? prefix, HttpContext c) =>
        {
            var dir = PoolDir(id, c);
            var keys = Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
                    .Where(k => k.StartsWith(prefix ?? "", StringComparison.Ordinal)).Order(StringComparer.Ordinal).Select(k => (JsonNode?)k).ToArray()
                : [];
            return Json(new JsonObject { ["keys"] = new JsonArray(keys) });
        });
        storage.MapPut("/objects/{**key}", async (string id, string key, HttpContext c) =>
        {
            if (ObjectPath(id, key, c) is not { } path) return Error(400, "INVALID_KEY");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path)) await c.Request.Body.CopyToAsync(file);
            return Json(new JsonObject { ["key"] = key, ["bytes"] = new FileInfo(path).Length });
        });
        storage.MapMethods("/objects/{**key}", ["GET", "HEAD"], (string id, string key, HttpContext c) =>
            ObjectPath(id, key, c) is { } path && File.Exists(path) ? Results.File(path, "application/octet-stream") : Error(404, "OBJECT_NOT_FOUND"));

        // Reports and uploads (patch scan and install results, guard forensics, script results,
        // diagnostic bundles, recordings): any other POST or PUT is kept as sent under received/ and
        // acknowledged; a ?sha256= that does not match the body is refused.
        api.MapMethods("/{**path}", ["POST", "PUT"], async (string path, HttpContext c) =>
        {
            var segments = path.Split('/');
            if (segments is ["agents", var id, ..] && store.Agent(id) is null) return Error(404, "AGENT_NOT_FOUND");
            using var buffer = new MemoryStream();
            await c.Request.Body.CopyToAsync(buffer);
            var sha256 = Convert.ToHexStringLower(SHA256.HashData(buffer.ToArray()));
            if (c.Request.Query["sha256"] is [{ } claimed] && !claimed.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                return Error(422, "SHA256_MISMATCH");
            var dir = Path.Combine(store.Dir, "received");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{string.Join('_', segments)}");
            await File.WriteAllBytesAsync(file, buffer.ToArray());
            return Json(new JsonObject
            {
                ["received"] = path, ["bytes"] = buffer.Length,
                ["sha256"] = sha256, ["storedAs"] = file,
            });
        });

        app.MapFallback(() => Error(404, "NOT_FOUND"));
    }

    /// <summary>Makes the agent: its record in agents.json, and the credentials answer.</summary>
    private static JsonObject Enroll(Store store, JsonObject request, TimeSpan bootstrapLifetime)
    {
        var agentId = Guid.NewGuid().ToString();
        var tenantId = (string)request["tenantId"]!;
        var bootstrap = Store.RandomToken("bt_");
        var bootstrapExpiresAt = Store.Now(bootstrapLifetime);
        var credentialId = Guid.NewGuid().ToString();
        store.Update("agents", a => a[agentId] = new JsonObject
        {
            ["tenantId"] = tenantId, ["hostname"] = request["hostname"]!.DeepClone(), ["agentVersion"] = request["agentVersion"]!.DeepClone(),
            ["enrolledAt"] = Store.Now(), ["credentialId"] = credentialId,
            ["bootstrapTokens"] = new JsonArray(bootstrap), ["bootstrapExpiresAt"] = bootstrapExpiresAt,
        });
        var (accessToken, accessExpiresAt) = store.AccessToken(agentId, tenantId);
        var answer = new JsonObject
        {
            ["agentId"] = agentId, ["credentialId"] = credentialId, ["accessToken"] = accessToken,
            ["accessTokenExpiresAt"] = accessExpiresAt, ["agentBootstrapToken"] = bootstrap,
            ["agentBootstrapTokenExpiresAt"] = bootstrapExpiresAt,
        };
        foreach (var (key, value) in store.NatsCredentials(agentId, tenantId)) answer[key] = value!.DeepClone();
        Program.Out($"enrolled agent {agentId} in tenant {tenantId} ({request["hostname"]})");
        return answer;
    }

    private static JsonObject WithStatus(string status, JsonObject credentials)
    {
        var answer = new JsonObject { ["status"] = status };
        foreach (var (key, value) in credentials) answer[key] = value!.DeepClone();
        return answer;
    }

    /// <summary>The tenant's branding from branding.json, written there on first use for a person to edit.</summary>
    private static JsonObject Branding(Store store, string tenantId) => store.Update("branding", all =>
        (all[tenantId] ??= new JsonObject
        {
            ["displayName"] = $"Support ({tenantId})", ["phone"] = "", ["email"] = $"support@{tenantId}.invalid",
            ["hours"] = "", ["logoUrl"] = "", ["portalUserEmail"] = $"user@{tenantId}.invalid",
        }).DeepClone().AsObject());

    private static async Task<JsonObject> Body(HttpContext c)
    {
        try { return await c.Request.ReadFromJsonAsync<JsonObject>() ?? []; }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException) { return []; }
    }

    private static string Bearer(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    }

    private static IResult Json(JsonNode body, int status = 200) => Results.Json(body, statusCode: status);

    private static IResult Error(int status, string code) => Json(new JsonObject { ["code"] = code }, status);
}
