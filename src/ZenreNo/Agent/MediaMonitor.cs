/*
 * A background service polls the Windows global media session about once a second and stores a
 * MediaSnapshot plus cached album art, so readers get the last result without awaiting WinRT.
 * ExecuteAsync gets the session manager lazily and then loops over Poll, which runs one at a time
 * behind a semaphore. After each poll, Poll calls StateSignal.Poke whenever
 * StateSignal.MediaChanged reports a difference. Session and property events only bump a revision
 * counter, which is handed to the art cache with each read. Control and PauseAsync act on the
 * current session and then poll at once, so the snapshot shows the outcome.
 */
using System.Diagnostics;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace ZenreNo.Agent;

/// <summary>
/// Holds the current media session. Windows only exposes it over a WinRT call, so it is fetched
/// once a second and the rest of the agent reads the cached snapshot.
/// </summary>
public sealed class MediaMonitor : BackgroundService
{
    private ILogger<MediaMonitor> _log;
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private volatile MediaSnapshot? _snap;     // poll thread writes, everyone reads
    private readonly MediaArtworkCache _art = new(null);
    /// <summary>
    /// Allows one poll at a time, so the loop and Control or PauseAsync cannot interleave their
    /// writes to _snap and the art cache.
    /// </summary>
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private GlobalSystemMediaTransportControlsSession? _observed;
    private long _revision; // Timestamps can tie; monotonicity is the actual cache key.

    public MediaMonitor(ILogger<MediaMonitor> log) => _log = log;

    public AlbumArt? Art => _art.Current;
    public MediaSnapshot? Snapshot() => _snap;   // never blocks on the WinRT call
    public MediaSnapshot? Peek() => _snap;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The manager is requested inside the try, so if it cannot be obtained the
                    // error is logged and the next pass tries again instead of ending the service.
                    if (_mgr is null)
                    {
                        _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                        _mgr.CurrentSessionChanged += SessionChanged;
                    }

                    await Poll(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    _log.LogDebug("media: {Msg}", e.Message);
                }
                // This delay sits outside the inner try, so cancellation during the wait ends
                // ExecuteAsync through the finally block.
                await Task.Delay(1000, ct);
            }
        }
        finally
        {
            // Teardown unhooks the manager event, unhooks the session event via Observe(null) and
            // drops the cached art.
            if (_mgr is not null) _mgr.CurrentSessionChanged -= SessionChanged;
            Observe(null);
            _art.Clear();
        }
    }

    /// <summary>
    /// Handlers do no WinRT work; they only advance the revision, which the next poll reads.
    /// </summary>
    private void SessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args)
        => Interlocked.Increment(ref _revision);

    private void PropertiesChanged(
        GlobalSystemMediaTransportControlsSession sender,
        MediaPropertiesChangedEventArgs args)
        => Interlocked.Increment(ref _revision);

    private void Observe(GlobalSystemMediaTransportControlsSession? session)
    {
        // Returning early for the same session avoids a second subscription, which would count
        // each property change twice.
        if (ReferenceEquals(session, _observed)) return;

        if (_observed is not null)
            _observed.MediaPropertiesChanged -= PropertiesChanged;

        _observed = session;

        if (_observed is not null)
            _observed.MediaPropertiesChanged += PropertiesChanged;
    }

    private async Task Poll(CancellationToken ct = default)
    {
        await _pollGate.WaitAsync(ct);

        // The snapshot from before the poll is kept so the finally block can compare old and new.
        var before = _snap;

        try
        {
            await PollCore(ct);
        }
        catch when (!ct.IsCancellationRequested)
        {
            // On a non-cancellation failure the snapshot is cleared so readers never see a stale
            // track, and the exception goes back to the caller to be logged; on cancellation the
            // last snapshot stays.
            _snap = null;
            throw;
        }
        finally
        {
            // The gate is released before the change check, so a Poke handler that polls again
            // cannot block on it.
            _pollGate.Release();

            if (StateSignal.MediaChanged(before, _snap))
                StateSignal.Poke();
        }
    }

    private async Task PollCore(CancellationToken ct)
    {
        var session = _mgr?.GetCurrentSession();
        Observe(session);
        if (session is null) { _snap = null; _art.Clear(); return; }

        // The revision is read before the properties await, so a change event that arrives
        // mid-read leaves _revision ahead of the value given to the art cache.
        var observedRevision = Interlocked.Read(ref _revision);
        var props = await session.TryGetMediaPropertiesAsync();

        var playback = session.GetPlaybackInfo();
        var timeline = session.GetTimelineProperties();

        var playing = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

        // Identity that changes with each track: source app, title and artist.
        var key = $"{session.SourceAppUserModelId}|{props.Title}|{props.Artist}";

        var observedAt = Stopwatch.GetTimestamp();

        var playbackRate = MediaTimeline.NormalizePlaybackRate(playback.PlaybackRate);

        // A year of 2000 or earlier is taken as never updated and gives 0 ms elapsed; a real
        // update 1500 ms ago gives 1500.
        var elapsedSinceTimelineUpdateMs = timeline.LastUpdatedTime.Year > 2000
            ? (DateTimeOffset.Now - timeline.LastUpdatedTime).TotalMilliseconds
            : 0;

        // A negative span, such as an end time left at zero with a nonzero start, is clamped to a
        // duration of 0.
        var trackDurationMs = (long)Math.Max(
            0,
            (timeline.EndTime - timeline.StartTime).TotalMilliseconds);

        var sourcePositionMs = MediaTimeline.AdvancePositionMs(
            (long)timeline.Position.TotalMilliseconds,
            elapsedSinceTimelineUpdateMs,
            playing,
            playbackRate,
            trackDurationMs);

        try
        {
            var thumb = props.Thumbnail;

            await _art.UpdateAsync(
                key,
                observedRevision,
                thumb is null ? null : token => ReadThumbnail(thumb, token),
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            _log.LogDebug("cover art: {Msg}", e.Message);
        }

        _snap = new MediaSnapshot(
            App: MediaAppName.Friendly(session.SourceAppUserModelId),
            Title: props.Title ?? "", Artist: props.Artist ?? "", Album: props.AlbumTitle ?? "",
            Playing: playing,
            PosMs: sourcePositionMs,
            DurMs: trackDurationMs,
            ArtId: Art?.Id ?? 0,
            CanSeek: playback.Controls.IsPlaybackPositionEnabled,
            PlaybackRate: playbackRate
        )
        { SampledAt = observedAt };
    }

    /// <summary>Play/pause/skip/seek, wired to the phone.</summary>
    public async Task<bool> Control(string action, long? ms = null)
    {
        if (_mgr?.GetCurrentSession() is { } s)
        {
            // Unknown actions and a seek without ms give false but still trigger a poll; a seek to
            // 90000 ms becomes 900000000 ticks.
            bool ok = action switch
            {
                "playpause" => await s.TryTogglePlayPauseAsync(),
                "next" => await s.TrySkipNextAsync(),
                "prev" => await s.TrySkipPreviousAsync(),
                "seek" when ms is { } v => await s.TryChangePlaybackPositionAsync(TimeSpan.FromMilliseconds(v).Ticks),
                _ => false,
            };
            // Poll errors are swallowed so the caller always gets the control result.
            try { await Poll(); } catch { }
            return ok;
        }
        return false;
    }

    /// <summary>
    /// Pauses whatever is playing, for when somebody takes the desk back.
    /// </summary>
    public async Task<bool> PauseAsync()
    {
        if (_mgr?.GetCurrentSession() is not { } s) return false;

        // Only pause what is actually playing.
        if (s.GetPlaybackInfo().PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) return false;

        var ok = await s.TryPauseAsync();
        try { await Poll(); } catch { }
        return ok;
    }

    // ---- helpers ------------------------------------------------------------

    private static async Task<AlbumArt?> ReadThumbnail(
    IRandomAccessStreamReference thumb,
    CancellationToken token)
    {
        const ulong MaxCoverBytes = 8UL * 1024 * 1024;

        using var ras = await thumb.OpenReadAsync();

        // The size is checked before copying, so a cover over 8 MiB is never read into memory and
        // gives null.
        if (ras.Size > MaxCoverBytes)
            return null;

        using var ms = new MemoryStream();
        var input = ras.AsStreamForRead();

        await input.CopyToAsync(ms, token);

        // An empty stream gives null, and a missing content type falls back to image/png.
        return ms.Length > 0
            ? new AlbumArt(
                ms.ToArray(),
                string.IsNullOrEmpty(ras.ContentType)
                    ? "image/png"
                    : ras.ContentType)
            : null;
    }
}
