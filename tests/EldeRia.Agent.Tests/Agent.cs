using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EldeRia.Agent;
using Microsoft.Extensions.Hosting;
using Xunit;

// The tests share the process's settings, the hub stand-in and the agent's folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeRia.Agent.Tests;

/// The agent as the program joins it, linked to the hub stand-in, which runs in this process.
static class Agent
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    public static string HubUrl => Environment.GetEnvironmentVariable("ELDERIA_SERVER")!;

    /// The agent's files go to a temporary folder, never the real LocalApplicationData.
    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        var hub = global::Hub.Build(["--urls", "http://127.0.0.1:0"]);
        hub.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("ELDERIA_SERVER", hub.Urls.First());
    }

    public static async Task<string> Code()
        => (await (await Http.PostAsync(HubUrl + "/api/pair/code", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;

    /// A freshly paired agent, started and connected.
    public static async Task<(Store Store, LinkStatus Status, IHost Host)> Linked(params (string Stream, int Ms)[] want)
    {
        var store = new Store();
        Assert.Null(await Pairing.Redeem(await Code(), store));
        var status = new LinkStatus();
        var host = Program.Build([], store, status);
        await host.StartAsync();
        await Until(() => status.Text.StartsWith("Connected"));
        if (want.Length > 0)
            (await Http.PostAsJsonAsync($"{HubUrl}/api/devices/{store.DeviceId}/want",
                new { streams = want.ToDictionary(w => w.Stream, w => w.Ms) })).EnsureSuccessStatusCode();
        return (store, status, host);
    }

    public static async Task<bool> Act(Store store, string action, object? args = null)
    {
        var resp = await Http.PostAsJsonAsync($"{HubUrl}/api/devices/{store.DeviceId}/act", new { action, args });
        return (await resp.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean();
    }

    /// The hub's latest value of a stream once it satisfies the test.
    public static async Task<JsonElement> Stream(Store store, string name, Func<JsonElement, bool> test)
    {
        JsonElement value = default;
        await Until(async () =>
        {
            var device = await Http.GetFromJsonAsync<JsonElement>($"{HubUrl}/api/devices/{store.DeviceId}");
            return device.GetProperty("streams").TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Object && test(value);
        });
        return value;
    }

    public static Task Until(Func<bool> test) => Until(() => Task.FromResult(test()));

    public static async Task Until(Func<Task<bool>> test)
    {
        for (var end = DateTime.UtcNow.AddSeconds(15); !await test(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }
}
