/*
 * Tests pairing, the saved pairing and the file log, all inside the temporary data folder that
 * Agent's module initializer sets. Redeem returns null on success and a message for the user
 * otherwise.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Xunit;
using static EldeRia.Agent.Tests.Agent;

namespace EldeRia.Agent.Tests;

public class PairingTests
{
    [Fact]
    public async Task Redeem_saves_the_pairing_and_shows_why_a_code_is_refused()
    {
        var store = new Store();
        Assert.Null(await Pairing.Redeem(await Code(), store));
        Assert.Equal(Environment.MachineName, store.Name);
        var saved = new Store();
        Assert.Equal((store.Token, store.DeviceId, store.Name), (saved.Token, saved.DeviceId, saved.Name));
        Assert.NotNull(saved.Token);

        Assert.Equal("This code is unknown or was already used.", await Pairing.Redeem("NOSUCH1", new Store()));

        // An error body that is not JSON: the status code.
        var hub = HubUrl;
        // A path the hub does not serve makes it answer 404 without a JSON body; the finally
        // restores the shared setting for the other tests.
        Environment.SetEnvironmentVariable("ELDERIA_SERVER", hub + "/nowhere/");
        try { Assert.Equal("HTTP 404", await Pairing.Redeem("ABCDEFG", new Store())); }
        finally { Environment.SetEnvironmentVariable("ELDERIA_SERVER", hub); }
    }

    [Fact]
    public void Store_reads_a_saved_pairing_back_and_forgets_it()
    {
        Assert.StartsWith(Path.GetTempPath(), Store.Dir);
        new Store { Token = "t0k", DeviceId = 7, Name = "desk" }.Save();
        var store = new Store();
        Assert.Equal(("t0k", 7L, "desk"), (store.Token, store.DeviceId, store.Name));
        store.Forget();
        Assert.Equal((null, null, null), (new Store().Token, new Store().DeviceId, new Store().Name));

        // A saved file that is not JSON reads as no pairing instead of throwing.
        File.WriteAllText(Path.Combine(Store.Dir, "agent.json"), "{not json");
        Assert.Null(new Store().Token);
    }

    [Fact]
    public void Log_writes_info_lines_drops_debug_and_starts_a_big_file_afresh()
    {
        Directory.CreateDirectory(Store.Dir);
        // A 600 KiB log makes the provider start the file afresh, so only the new line remains;
        // the provider is disposed before the file is read.
        File.WriteAllText(Store.LogPath, new string('x', 600 * 1024));
        using (var provider = new FileLogProvider())
        {
            var log = provider.CreateLogger("EldeRia.Agent.Tests");
            log.LogDebug("not kept");
            log.LogInformation("kept {N}", 1);
        }
        var lines = File.ReadAllLines(Store.LogPath);
        Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Info Tests: kept 1$"), Assert.Single(lines));
    }
}
