// Stand-in for the portal's hub server, which can't be had here: it does only what the agent's
// calls need and what a person testing needs to drive an agent. All state is in memory, and every
// event is printed on the console. It listens where --urls says.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

Hub.Build(args).Run();

public static class Hub
{
    private sealed class Device(long id, string name, string token)
    {
        public long Id => id;
        public string Name => name;
        public string Token => token;
        public WebSocket? Socket { get; set; }
        public SemaphoreSlim SendGate { get; } = new(1, 1);
        public ConcurrentDictionary<string, JsonNode?> Streams { get; } = new();
        public ConcurrentDictionary<long, TaskCompletionSource<bool>> Acks { get; } = new();
        public ConcurrentDictionary<int, bool> ArtIds { get; } = new();
    }

    /// The hub's app, built here so that tests can start it in-process on their own address.
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var codes = new ConcurrentDictionary<string, bool>();
        var devices = new ConcurrentDictionary<long, Device>();
        var art = new ConcurrentDictionary<int, (byte[] Bytes, string Type)>();
        long lastDevice = 0, lastAct = 0;

        // What the website's "Get a PC code" does: seven characters, each good once.
        string NewCode()
        {
            var code = new string(Random.Shared.GetItems("ABCDEFGHJKLMNPQRSTUVWXYZ23456789".AsSpan(), 7));
            codes[code] = true;
            Console.WriteLine($"pairing code: {code}");
            return code;
        }
        Device? ByToken(string? token) => devices.Values.FirstOrDefault(d => d.Token == token);
        NewCode();

        app.MapPost("/api/pair/code", () => new { code = NewCode() });

        app.MapPost("/api/pair/agent/redeem", (JsonElement body) =>
        {
            var code = body.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            if (!codes.TryRemove(code, out _))
            {
                Console.WriteLine($"refused code {code}");
                return Results.BadRequest(new { detail = "This code is unknown or was already used." });
            }
            var name = body.GetProperty("hello").GetProperty("machine").GetString() ?? "PC";
            var device = new Device(Interlocked.Increment(ref lastDevice), name, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            devices[device.Id] = device;
            Console.WriteLine($"device {device.Id} paired: {name}");
            return Results.Ok(new { token = device.Token, deviceId = device.Id, name });
        });

        app.Map("/api/agent/ws", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            using var ws = await http.WebSockets.AcceptWebSocketAsync();
            var auth = await Receive(ws);
            if (auth?["t"]?.GetValue<string>() != "auth" || ByToken(auth["token"]?.GetValue<string>()) is not { } device)
            {
                Console.WriteLine("socket refused: unknown token");
                await ws.CloseOutputAsync((WebSocketCloseStatus)4401, "unknown token", default);
                return;
            }
            device.Socket = ws;
            Console.WriteLine($"device {device.Id} connected");
            await Send(device, new { t = "auth", ok = true, name = device.Name });
            while (await Receive(ws) is { } msg)
            {
                Console.WriteLine($"device {device.Id}: {msg.ToJsonString()}");
                if (msg["t"]?.GetValue<string>() == "data")
                    device.Streams[msg["stream"]!.GetValue<string>()] = msg["value"]?.DeepClone();
                else if (msg["t"]?.GetValue<string>() == "ack" && device.Acks.TryRemove(msg["id"]!.GetValue<long>(), out var ack))
                    ack.TrySetResult(msg["ok"]?.GetValue<bool>() == true);
            }
            if (device.Socket == ws) device.Socket = null;
            Console.WriteLine($"device {device.Id} disconnected");
        });

        // For the person testing: ask for streams, run an action, look, and revoke.
        app.MapPost("/api/devices/{id:long}/want", async (long id, JsonElement body) =>
            devices.TryGetValue(id, out var d) && await Send(d, new { t = "want", streams = body.GetProperty("streams") })
                ? Results.Ok() : Results.NotFound(new { detail = "no such device connected" }));

        app.MapPost("/api/devices/{id:long}/act", async (long id, JsonElement body) =>
        {
            if (!devices.TryGetValue(id, out var d)) return Results.NotFound(new { detail = "no such device" });
            var actId = Interlocked.Increment(ref lastAct);
            var ack = d.Acks[actId] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var args = body.TryGetProperty("args", out var a) ? a : (JsonElement?)null;
            try
            {
                if (!await Send(d, new { t = "act", id = actId, action = body.GetProperty("action").GetString(), args }))
                    return Results.NotFound(new { detail = "not connected" });
                return Results.Ok(new { id = actId, ok = await ack.Task.WaitAsync(TimeSpan.FromSeconds(10)) });
            }
            catch (TimeoutException) { return Results.StatusCode(504); }
            finally { d.Acks.TryRemove(actId, out _); }
        });

        app.MapGet("/api/devices/{id:long}", (long id) => devices.TryGetValue(id, out var d)
            ? Results.Ok(new { id, name = d.Name, connected = d.Socket is not null, streams = d.Streams, artIds = d.ArtIds.Keys.Order() })
            : Results.NotFound());

        app.MapDelete("/api/devices/{id:long}", async (long id) =>
        {
            if (!devices.TryRemove(id, out var d)) return Results.NotFound();
            Console.WriteLine($"device {id} revoked");
            if (d.Socket is { } ws)
            {
                await d.SendGate.WaitAsync();
                try { await ws.CloseOutputAsync((WebSocketCloseStatus)4401, "revoked", default); }
                catch (WebSocketException) { }
                finally { d.SendGate.Release(); }
            }
            return Results.NoContent();
        });

        app.MapPost("/api/agent/art/{artId:int}", async (int artId, HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || ByToken(auth["Bearer ".Length..]) is not { } d) return Results.Unauthorized();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            art[artId] = (ms.ToArray(), req.ContentType ?? "application/octet-stream");
            d.ArtIds[artId] = true;
            Console.WriteLine($"device {d.Id}: art {artId}, {ms.Length} bytes of {req.ContentType}");
            return Results.Ok();
        });

        app.MapGet("/api/agent/art/{artId:int}", (int artId) =>
            art.TryGetValue(artId, out var a) ? Results.File(a.Bytes, a.Type) : Results.NotFound());

        return app;
    }

    /// One whole message, or null once the socket closes.
    private static async Task<JsonNode?> Receive(WebSocket ws)
    {
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        try
        {
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
        }
        catch (WebSocketException) { return null; }
        return JsonNode.Parse(ms.ToArray());
    }

    private static async Task<bool> Send(Device d, object msg)
    {
        if (d.Socket is not { State: WebSocketState.Open } ws) return false;
        await d.SendGate.WaitAsync();
        try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg, JsonSerializerOptions.Web), WebSocketMessageType.Text, true, default); return true; }
        catch (WebSocketException) { return false; }
        finally { d.SendGate.Release(); }
    }
}
