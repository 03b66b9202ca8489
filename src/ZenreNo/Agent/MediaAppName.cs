namespace ZenreNo.Agent;

/// <summary>
/// A short app name for the dashboard from a media session's app id.
/// </summary>
public static class MediaAppName
{
    private static readonly (string Part, string Name)[] Known =
    [
        ("spotify", "Spotify"), ("chrome", "Chrome"), ("msedge", "Edge"),
        ("firefox", "Firefox"), ("zunemusic", "Media Player"), ("vlc", "VLC"),
    ];

    /// <summary>
    /// A packaged id names its app after the '!'; any other keeps the file name before '_',
    /// without a path or ".exe". Never empty.
    /// </summary>
    public static string Friendly(string sourceAppUserModelId)
    {
        var id = sourceAppUserModelId.Trim();
        foreach (var (part, name) in Known)
            if (id.Contains(part, StringComparison.OrdinalIgnoreCase)) return name;
        var bang = id.LastIndexOf('!');
        var own = bang >= 0
            ? id[(bang + 1)..]
            : id[(id.LastIndexOfAny(['\\', '/']) + 1)..].Split('_')[0];
        if (own.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) own = own[..^4];
        return own.Length > 0 ? own : id.Length > 0 ? id : "Media";
    }
}
