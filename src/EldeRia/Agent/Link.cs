/*
 * Keeps a reconnecting websocket session with a hub. ExecuteAsync connects, sends an auth frame
 * with the stored token, and hands the socket to Run. Run reads messages while SendLoop pushes
 * each stream the hub asked for at its own interval. The two share _want under _lock, and they
 * share the dirty flags. Handle replaces _want on "want" messages and runs actions on "act"
 * messages, replying with an ack. Every outgoing frame goes through Send. After a drop the loop
 * waits with exponential backoff; close code 4401 forgets the token and stops the loop.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenreNo.Agent;

namespace EldeRia.Agent;

/// The websocket link to the hub: pushes the streams the hub asks for and runs its actions.
public sealed class Link(
    Store store,
    SystemMonitor sys,
    MediaMonitor media,
    AudioControl audio,
    LinkStatus status,
    ILogger<Link> log) : BackgroundService
{
    /// <summary>
    /// Web defaults write camelCase property names, which covers the snapshots sent as stream
    /// values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly Lock _lock = new();
    /// <summary>
    /// Maps a stream name to its interval in ms. The map is only ever replaced whole, never changed
    /// in place, so SendLoop can take the reference under the lock and read it outside.
    /// </summary>
    private Dictionary<string, int> _want = [];
    /// <summary>
    /// One slot, because only one send may be in flight on the socket at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    // Any change makes the next tick push at once.
    private volatile bool _mediaDirty, _audioDirty;
    /// <summary>
    /// Run resets this to 0 on each connection, so a new session uploads the current art again.
    /// </summary>
    private int _artSent; // last art id uploaded

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        StateSignal.Changed += () => { _mediaDirty = _audioDirty = true; };
        // Reconnect delay in ms. It starts at 1 s and is reset once a connection and its auth send
        // succeed.
        var backoff = 1000;

        while (!ct.IsCancellationRequested)
        {
            // With no token the service ends instead of retrying.
            if (store.Token is null) { status.Set("Not connected — pair this PC again"); return; }

            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            try
            {
                status.Set("Connecting…");
                await ws.ConnectAsync(new Uri(Store.WsUrl), ct);
                await Send(ws, new { t = "auth", token = store.Token, hello = Store.Hello() }, ct);
                backoff = 1000;
                await Run(ws, ct);               // returns when the socket closes
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { log.LogWarning("link: {Message}", e.Message); }

            // Cleared so that a new connection streams nothing until the hub sends a fresh "want".
            lock (_lock) _want = [];

            // 4401 = this PC was revoked. The token is dropped so the loop does not
            // keep reconnecting with a dead credential.
            if (ws.CloseStatus == (WebSocketCloseStatus)4401)
            {
                store.Forget();
                status.Revoked = true;
                status.Set("This PC was removed on portal.example");
                break;
            }

            status.Set("Offline — reconnecting…");
            try { await Task.Delay(backoff, ct); }
            catch (OperationCanceledException) { break; }
            // Doubles and then caps: 1, 2, 4, 8, 16 s, then 32 s is cut to 30 s.
            backoff = Math.Min(backoff * 2, 30_000);
        }
    }

    private async Task Run(ClientWebSocket ws, CancellationToken outer)
    {
        // The linked source lets Run stop SendLoop and pending acks when its receive loop ends,
        // while outer cancellation still stops everything.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        _artSent = 0;
        var sender = Task.Run(() => SendLoop(ws, cts.Token), cts.Token);
        // Messages longer than 64 KB arrive in parts and are joined in the MemoryStream.
        var buf = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, outer);
                    // A close frame ends Run, and the finally block then stops SendLoop.
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                if (ms.Length > 256 * 1024) continue; // nothing legitimate is this big
                // GetBuffer avoids a copy; the length limits decoding to the bytes actually
                // written.
                Handle(ws, System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length), cts.Token);
            }
        }
        finally { cts.Cancel(); try { await sender; } catch { } }
    }

    private void Handle(ClientWebSocket ws, string text, CancellationToken ct)
    {
        JsonElement msg;
        // Text that is not valid JSON is ignored.
        try { msg = JsonDocument.Parse(text).RootElement; }
        catch { return; }
        var t = msg.TryGetProperty("t", out var tp) ? tp.GetString() : null;

        switch (t)
        {
            case "auth":
                if (msg.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                    status.Set("Connected" + (msg.TryGetProperty("name", out var n) ? " as " + n.GetString() : ""));
                break;

            case "want":
                var fresh = new Dictionary<string, int>();
                // Non-numeric values are skipped. Intervals are clamped, so 100 becomes 250 and
                // 120000 becomes 60000.
                if (msg.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Object)
                    foreach (var p in streams.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Number)
                            fresh[p.Name] = Math.Clamp(p.Value.GetInt32(), 250, 60_000);
                // Any stream missing from the new map stops being sent.
                lock (_lock) _want = fresh;
                _mediaDirty = true;
                log.LogInformation("want: {Streams}", string.Join(",", fresh.Keys));
                break;

            case "act":
                // Clone lets the id outlive the parsed document, because it is used later inside
                // the task.
                var id = msg.TryGetProperty("id", out var idEl) ? idEl.Clone() : default;
                var action = msg.TryGetProperty("action", out var ae) ? ae.GetString() ?? "" : "";
                var args = msg.TryGetProperty("args", out var ar) && ar.ValueKind == JsonValueKind.Object
                    ? ar.Clone() : default;
                // Runs on the thread pool so that a slow action does not hold up the receive loop.
                _ = Task.Run(async () =>
                {
                    bool ok;
                    // A throwing action is reported as ok = false.
                    try { ok = await Act(action, args); } catch { ok = false; }
                    _mediaDirty = _audioDirty = true;
                    await Send(ws, new { t = "ack", id, ok }, ct);
                }, ct);
                break;
        }
    }

    /// <summary>
    /// Maps an action name to a call and returns its success; unknown names give false. For
    /// media.play, an already-playing snapshot returns true without toggling. For seek and
    /// volume.set, a missing or non-numeric argument returns false without calling anything.
    /// </summary>
    private async Task<bool> Act(string action, JsonElement args) => action switch
    {
        "media.toggle" => await media.Control("playpause"),
        "media.play" => media.Snapshot() is { Playing: true } || await media.Control("playpause"),
        "media.pause" => await media.PauseAsync(),
        "media.next" => await media.Control("next"),
        "media.prev" => await media.Control("prev"),
        "media.seek" => ArgLong(args, "ms") is { } ms && await media.Control("seek", ms),
        "volume.set" => ArgLong(args, "level") is { } lv && audio.SetVolume((int)lv),
        "volume.mute" => AudioMute(args),
        _ => false,
    };

    private bool AudioMute(JsonElement args)
    {
        // Only a JSON true or false counts as a request. Otherwise want stays null and the call
        // just toggles. For example, muted = true while already muted returns true with no toggle,
        // and muted = false while muted toggles.
        bool? want = args.ValueKind == JsonValueKind.Object
                     && args.TryGetProperty("muted", out var m)
                     && m.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? m.GetBoolean() : null;
        var snap = audio.Snapshot();
        if (snap is null) return false;
        return (want is not null && want == snap.Muted)    // already where the user asked
               || audio.ToggleMute();
    }

    private async Task SendLoop(ClientWebSocket ws, CancellationToken ct)
    {
        // Last send time per stream. A missing entry reads as 0, so a newly wanted stream is sent
        // on the first tick.
        var last = new Dictionary<string, long>();
        var lastPing = Environment.TickCount64;

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // Sends happen only on 200 ms ticks. A 250 ms interval therefore goes out at 0, 400,
            // 800 ms and so on.
            await Task.Delay(200, ct);
            Dictionary<string, int> want;
            lock (_lock) want = _want;
            var now = Environment.TickCount64;

            if (want.TryGetValue("pc", out var pcMs) && now - last.GetValueOrDefault("pc") >= pcMs)
            {
                var pc = sys.Snapshot();
                // The time is recorded only when a snapshot exists, so a null snapshot is tried
                // again on the next tick.
                if (pc is not null) { last["pc"] = now; await Send(ws, new { t = "data", stream = "pc", value = pc }, ct); }
            }

            if (want.TryGetValue("media", out var mdMs) && (_mediaDirty || now - last.GetValueOrDefault("media") >= mdMs))
            {
                // Cleared before the send, so a change that arrives during the send marks the
                // stream again for the next tick.
                _mediaDirty = false;
                last["media"] = now;
                // Awaited first, so a slow upload holds back the media frame by up to the 10 s
                // HTTP timeout.
                await UploadArt(ct);
                await Send(ws, new { t = "data", stream = "media", value = MediaNode() }, ct);
            }

            if (want.TryGetValue("audio", out var auMs) && (_audioDirty || now - last.GetValueOrDefault("audio") >= auMs))
            {
                _audioDirty = false;
                last["audio"] = now;
                // A null snapshot is sent as a null value.
                var au = audio.Snapshot();
                await Send(ws, new
                {
                    t = "data", stream = "audio",
                    value = au is null ? null : new { volume = au.Volume, muted = au.Muted, canControl = au.CanControl },
                }, ct);
            }

            // Ping the hub every 30 s.
            if (now - lastPing > 30_000) { lastPing = now; await Send(ws, new { t = "ping", at = now }, ct); }
        }
    }

    /// Album art goes up over HTTP, once per art id, rather than over the socket.
    private async Task UploadArt(CancellationToken ct)
    {
        // Returns early when the id is 0 or was already uploaded, when there is no art, or when
        // the art is over 1,048,576 bytes.
        var id = media.Snapshot()?.ArtId ?? 0;
        if (id == 0 || id == _artSent || media.Art is not { } art || art.Bytes.Length > 1_048_576) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{Store.Server}/api/agent/art/{id}");
            req.Content = new ByteArrayContent(art.Bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(art.Mime);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", store.Token);
            using var resp = await Http.SendAsync(req, ct);
            // The id is recorded only on success, so a failed upload is tried again on the next
            // media push.
            if (resp.IsSuccessStatusCode) _artSent = id;
            else log.LogWarning("art upload: HTTP {Code}", (int)resp.StatusCode);
        }
        catch (Exception e) when (e is not OperationCanceledException) { log.LogWarning("art upload: {Message}", e.Message); }
    }

    private JsonNode? MediaNode()
    {
        var snap = media.Snapshot();
        return snap is null ? null : JsonSerializer.SerializeToNode(snap, Json)!.AsObject();
    }

    /// Sends are serialized: ClientWebSocket permits one outstanding send.
    private async Task Send(ClientWebSocket ws, object msg, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(msg, Json);
        await _sendGate.WaitAsync(ct);
        // If the socket is not open, the send is skipped with no error.
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { _sendGate.Release(); }
    }

    /// Whole-number args off the wire. Strict: a string is not a number and a NaN is
    /// not a position — an agent that guesses at an argument moves the wrong thing.
    private static long? ArgLong(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object
           && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : null;
}
