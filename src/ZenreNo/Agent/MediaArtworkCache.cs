namespace ZenreNo.Agent;

/// <summary>
/// The cover of the current track. A cover is read again only when the track's key or revision
/// moves on, and a new picture gets the next Id, so the hub is sent each picture once.
/// </summary>
public sealed class MediaArtworkCache(ILogger? log)
{
    private volatile AlbumArt? _current;   // the poll writes, the link reads
    private string? _currentKey;
    private (string Key, long Revision)? _last;
    private int _lastId;

    public AlbumArt? Current => _current;

    public async Task UpdateAsync(string key, long revision,
        Func<CancellationToken, Task<AlbumArt?>>? read, CancellationToken ct)
    {
        if (_last == (key, revision)) return;
        _last = null;
        AlbumArt? art;
        try { art = read is null ? null : await read(ct); }
        catch
        {
            // A failed read leaves no cover of another track behind, and the next update reads again.
            if (_currentKey != key) Clear();
            throw;
        }
        _last = (key, revision);
        _currentKey = art is null ? null : key;
        // The same picture keeps its Id, so it is not uploaded again.
        if (art is not null && _current is { } same && same.Bytes.AsSpan().SequenceEqual(art.Bytes)) return;
        _current = art is null ? null : art with { Id = ++_lastId };
        if (art is not null) log?.LogDebug("cover art {Id}: {Bytes} bytes", _lastId, art.Bytes.Length);
    }

    public void Clear()
    {
        _current = null;
        _currentKey = null;
        _last = null;
    }
}
