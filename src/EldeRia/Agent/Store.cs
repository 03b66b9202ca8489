using System.Runtime.InteropServices;
using System.Text.Json;

namespace EldeRia.Agent;

/// Where the agent keeps its pairing and log, and where the hub is.
public sealed class Store
{
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeRia");
    public static string LogPath => Path.Combine(Dir, "agent.log");
    private static string FilePath => Path.Combine(Dir, "agent.json");

    /// <summary>
    /// The setting ELDERIA_SERVER points the agent at another hub; the trailing '/' is dropped.
    /// </summary>
    public static string Server =>
        (Environment.GetEnvironmentVariable("ELDERIA_SERVER") is { Length: > 0 } s ? s : "https://portal.example").TrimEnd('/');

    public static string WsUrl => "ws" + Server["http".Length..] + "/api/agent/ws";

    /// What pairing and auth tell the hub about this PC.
    public static object Hello() => new
    {
        machine = Environment.MachineName,
        os = RuntimeInformation.OSDescription,
        version = typeof(Store).Assembly.GetName().Version?.ToString(),
    };

    public string? Token { get; set; }
    public long? DeviceId { get; set; }
    public string? Name { get; set; }

    private sealed record Saved(string? Token, long? DeviceId, string? Name);

    public Store()
    {
        // An unreadable file counts as not paired.
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) is { } s)
                (Token, DeviceId, Name) = (s.Token, s.DeviceId, s.Name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Saved(Token, DeviceId, Name)));
    }

    public void Forget()
    {
        (Token, DeviceId, Name) = (null, null, null);
        Save();
    }
}
