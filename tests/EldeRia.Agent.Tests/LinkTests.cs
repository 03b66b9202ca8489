/*
 * End-to-end tests that pair a fresh agent with the in-process hub through Agent.Linked, ask for
 * streams at intervals in milliseconds, then read the device's streams back over HTTP or run
 * actions through the hub. Volume runs against the stubbed default output, which starts at 50 %
 * unmuted, and media against the session file the media stub reads. Each test holds its host in a
 * using and stops it at the end.
 */
using System.Net.Http.Json;
using Xunit;
using static EldeRia.Agent.Tests.Agent;

namespace EldeRia.Agent.Tests;

public class LinkTests
{
    [Fact]
    public async Task Link_connects_and_a_revoked_pc_forgets_its_token()
    {
        var (store, status, host) = await Linked();
        using var running = host;
        // The status names the device by the name Redeem saved, which is the machine name.
        Assert.Equal("Connected as " + Environment.MachineName, status.Text);

        (await Http.DeleteAsync($"{HubUrl}/api/devices/{store.DeviceId}")).EnsureSuccessStatusCode();
        // Deleting the device on the hub revokes the agent, which then drops its token both in
        // memory and in the saved file, as a new Store reading that file shows.
        await Until(() => status.Revoked);
        Assert.Null(store.Token);
        Assert.Null(new Store().Token);
        await host.StopAsync();
    }

    [Fact]
    public async Task Pc_stream_reports_samples()
    {
        var (store, _, host) = await Linked(("pc", 250));
        using var running = host;
        var first = await Stream(store, "pc", _ => true);
        Assert.NotEmpty(first.GetProperty("cpuName").GetString()!);
        Assert.True(first.GetProperty("ramTotalGb").GetDouble() > 0);
        Assert.NotEmpty(first.GetProperty("disks").EnumerateArray());
        Assert.True(first.GetProperty("uptimeSec").GetInt64() > 0);
        var seq = first.GetProperty("seq").GetInt64();
        // Waiting for a larger seq shows that sampling goes on after the first report; cpu is
        // checked on that later sample.
        var later = await Stream(store, "pc", v => v.GetProperty("seq").GetInt64() > seq);
        Assert.Equal(System.Text.Json.JsonValueKind.Number, later.GetProperty("cpu").ValueKind);
        await host.StopAsync();
    }

    [Fact]
    public async Task Volume_actions_set_and_mute_the_default_output()
    {
        var (store, _, host) = await Linked(("audio", 500));
        using var running = host;
        Assert.True(await Act(store, "volume.set", new { level = 30 }));
        await Stream(store, "audio", v => v.GetProperty("volume").GetInt32() == 30);

        Assert.True(await Act(store, "volume.mute", new { muted = true }));
        // Muting an output that is already muted still answers true.
        Assert.True(await Act(store, "volume.mute", new { muted = true }));
        await Stream(store, "audio", v => v.GetProperty("muted").GetBoolean());
        // Waiting longer than the 500 ms stream interval checks that later reports keep the mute.
        await Task.Delay(600);
        Assert.True((await Stream(store, "audio", _ => true)).GetProperty("muted").GetBoolean());

        // A level of 150, or a level sent as a string, is refused.
        Assert.False(await Act(store, "volume.set", new { level = 150 }));
        Assert.False(await Act(store, "volume.set", new { level = "30" }));
        await host.StopAsync();
    }

    [Fact]
    public async Task Media_stream_reports_the_track_and_its_cover_and_runs_actions()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, "a.png"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(dir, "b.png"), [4, 5]);
        File.WriteAllText(Path.Combine(dir, "session.json"), """
            {"app": "Spotify.exe", "playing": false, "tracks": [
              {"title": "One", "artist": "Ann", "album": "First", "seconds": 200, "cover": "a.png"},
              {"title": "Two", "artist": "Bob", "album": "Second", "seconds": 90, "cover": "b.png"}]}
            """);
        // This process-wide setting points the media stub at the file and is not reset after the
        // test.
        Environment.SetEnvironmentVariable("ELDERIA_MEDIA", Path.Combine(dir, "session.json"));
        var (store, _, host) = await Linked(("media", 500));
        using var running = host;

        var one = await Stream(store, "media", v => v.GetProperty("title").GetString() == "One");
        // The app id Spotify.exe is reported as Spotify, and the track's 200 seconds as 200000 ms.
        Assert.Equal(("Spotify", "Ann", "First", 200_000L), (one.GetProperty("app").GetString(), one.GetProperty("artist").GetString(),
            one.GetProperty("album").GetString(), one.GetProperty("durMs").GetInt64()));
        var artId = one.GetProperty("artId").GetInt32();
        Assert.True(artId > 0);
        // The artId in the stream fetches the cover's bytes from the hub.
        Assert.Equal(new byte[] { 1, 2, 3 }, await Http.GetByteArrayAsync($"{HubUrl}/api/agent/art/{artId}"));

        Assert.True(await Act(store, "media.next"));
        var two = await Stream(store, "media", v => v.GetProperty("title").GetString() == "Two");
        // The next track's cover is another picture, so it gets another artId.
        Assert.NotEqual(artId, two.GetProperty("artId").GetInt32());
        Assert.Equal(new byte[] { 4, 5 }, await Http.GetByteArrayAsync($"{HubUrl}/api/agent/art/{two.GetProperty("artId").GetInt32()}"));

        // Pause is expected to be refused here; the session file starts this app paused.
        Assert.False(await Act(store, "media.pause"));
        await host.StopAsync();
    }
}
