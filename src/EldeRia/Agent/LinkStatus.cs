namespace EldeRia.Agent;

/// A one-line connection status; Changed fires whenever it is set.
public sealed class LinkStatus
{
    public string Text { get; private set; } = "Starting…";
    public bool Revoked { get; set; }
    public event Action? Changed;
    /// <summary>
    /// Handlers run synchronously on the thread that calls Set.
    /// </summary>
    public void Set(string text) { Text = text; Changed?.Invoke(); }
}
