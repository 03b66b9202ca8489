/*
 * Unit tests for the media logic that needs no live session: MediaArtworkCache, which skips the
 * read when key and revision match the last update and numbers each new picture,
 * MediaAppName.Friendly for short app names, MediaTimeline for moving a reported position on by
 * elapsed time, and StateSignal.MediaChanged, which decides whether a new snapshot differs enough
 * from the last one to count as a change.
 */
using Xunit;
using ZenreNo.Agent;

namespace EldeRia.Agent.Tests;

public class MediaTests
{
    /// <summary>
    /// Each loader returns a one-byte PNG whose byte marks the picture, so equal bytes mean the
    /// same picture.
    /// </summary>
    private static Func<CancellationToken, Task<AlbumArt?>> Picture(byte b) => _ => Task.FromResult<AlbumArt?>(new AlbumArt([b], "image/png"));

    [Fact]
    public async Task Artwork_cache_reads_a_cover_once_and_numbers_new_pictures()
    {
        var cache = new MediaArtworkCache(null);
        await cache.UpdateAsync("a", 1, Picture(1), default);
        Assert.Equal(1, cache.Current!.Id);
        // The same key and revision reads nothing.
        await cache.UpdateAsync("a", 1, _ => throw new InvalidOperationException(), default);
        Assert.Equal(1, cache.Current!.Id);
        // The same picture keeps its Id; another gets the next.
        await cache.UpdateAsync("a", 2, Picture(1), default);
        Assert.Equal(1, cache.Current!.Id);
        await cache.UpdateAsync("b", 2, Picture(2), default);
        Assert.Equal((2, (byte)2), (cache.Current!.Id, cache.Current.Bytes[0]));
        // A failing read of the same track keeps its cover; of another track, leaves none.
        await Assert.ThrowsAsync<IOException>(() => cache.UpdateAsync("b", 3, _ => throw new IOException(), default));
        Assert.Equal(2, cache.Current!.Id);
        await Assert.ThrowsAsync<IOException>(() => cache.UpdateAsync("c", 3, _ => throw new IOException(), default));
        Assert.Null(cache.Current);
        // After a failed read the same key and revision are read again, and the new picture gets
        // Id 3.
        await cache.UpdateAsync("c", 3, Picture(3), default);
        Assert.Equal(3, cache.Current!.Id);
        // A null loader, or one that yields null, leaves no cover.
        await cache.UpdateAsync("d", 4, null, default);
        Assert.Null(cache.Current);
        await cache.UpdateAsync("e", 5, _ => Task.FromResult<AlbumArt?>(null), default);
        Assert.Null(cache.Current);
        // Clear forgets the last update, so the same key and revision reads again.
        await cache.UpdateAsync("f", 6, Picture(4), default);
        cache.Clear();
        Assert.Null(cache.Current);
        await cache.UpdateAsync("f", 6, Picture(4), default);
        // Numbering goes on after Clear, so the same bytes count as a new picture and get Id 5
        // rather than 4.
        Assert.Equal(5, cache.Current!.Id);
    }

    [Fact]
    public void App_names_are_short_and_never_empty()
    {
        // Known package ids and short names map to fixed names, an unknown package gives the part
        // after the exclamation mark, a path gives its file name without .exe, and an underscore
        // suffix is cut.
        Assert.Equal("Media Player", MediaAppName.Friendly("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic"));
        Assert.Equal("Edge", MediaAppName.Friendly("MSEdge"));
        Assert.Equal("App", MediaAppName.Friendly("Acme.Tunes_1a2b3c!App"));
        Assert.Equal("foobar2000", MediaAppName.Friendly(@"C:\Program Files\foobar2000\foobar2000.exe"));
        Assert.Equal("Winamp", MediaAppName.Friendly("Winamp_5.9"));
        // An empty id falls back to Media.
        Assert.Equal("Media", MediaAppName.Friendly(""));
    }

    [Fact]
    public void Timeline_advances_playing_positions_within_the_track()
    {
        // 10000 ms plus 2000 ms at rate 1.5 gives 13000, and a duration of 0 sets no upper limit.
        Assert.Equal(13000, MediaTimeline.AdvancePositionMs(10000, 2000, true, 1.5, 0));
        // A rate that is missing, zero, negative or not finite counts as 1.
        foreach (var rate in new double?[] { null, 0, -2, double.NaN, double.PositiveInfinity })
            Assert.Equal(12000, MediaTimeline.AdvancePositionMs(10000, 2000, true, rate, 60000));
        // A paused track, or elapsed time that is not a number, leaves the position as it was.
        Assert.Equal(10000, MediaTimeline.AdvancePositionMs(10000, 2000, false, 1, 60000));
        Assert.Equal(10000, MediaTimeline.AdvancePositionMs(10000, double.NaN, true, 1, 60000));
        // 59000 plus 5000 is capped at the 60000 ms duration, and a negative position is raised to
        // 0.
        Assert.Equal(60000, MediaTimeline.AdvancePositionMs(59000, 5000, true, 1, 60000));
        Assert.Equal(0, MediaTimeline.AdvancePositionMs(-500, 0, true, 1, 60000));
    }

    [Fact]
    public void Media_changes_are_what_the_dashboard_sees_not_position_drift()
    {
        var a = new MediaSnapshot("Spotify", "One", "Ann", "First", true, 10000, 200000, 1, true);
        Assert.False(StateSignal.MediaChanged(null, null));
        Assert.True(StateSignal.MediaChanged(null, a));
        Assert.True(StateSignal.MediaChanged(a, null));
        Assert.True(StateSignal.MediaChanged(a, a with { Playing = false }));
        Assert.True(StateSignal.MediaChanged(a, a with { ArtId = 2 }));
        Assert.True(StateSignal.MediaChanged(a, a with { PlaybackRate = 1.5 }));
        // A NaN rate is not reported as a change from rate 1.
        Assert.False(StateSignal.MediaChanged(a, a with { PlaybackRate = double.NaN }));
        // At rate 1 a shift of up to 3000 ms is drift rather than a change, so 13000 is not a
        // change and 13001 is.
        Assert.False(StateSignal.MediaChanged(a, a with { PosMs = 13000 }));
        Assert.True(StateSignal.MediaChanged(a, a with { PosMs = 13001 }));
        // At rate 2 the tolerance is 6000 ms.
        var fast = a with { PlaybackRate = 2 };
        Assert.False(StateSignal.MediaChanged(fast, fast with { PosMs = 16000 }));
        Assert.True(StateSignal.MediaChanged(fast, fast with { PosMs = 16001 }));
    }
}
