using System;

namespace ZenreNo.Agent;

/// <summary>
/// Projects a compact playback report to the instant it is presented.
/// Between playback changes only an elapsed-time/rate projection updates
/// the position, which keeps the Now Playing timebar accurate.
/// </summary>
public static class MediaTimeline
{
    /// <summary>
    /// Null, zero, negative, NaN or infinite rates all fall back to 1.0, so a bad report still
    /// advances at normal speed.
    /// </summary>
    public static double NormalizePlaybackRate(double? rate)
        => rate is > 0 and var value && double.IsFinite(value) ? value : 1.0;

    /// <summary>
    /// Position only moves while playing and for positive finite elapsed time, e.g. 10000 ms plus
    /// 2000 ms at rate 1.5 gives 13000 ms.
    /// </summary>
    public static long AdvancePositionMs(long positionMs, double elapsedMs,
        bool playing, double? playbackRate, long durationMs)
    {
        double advanced = positionMs;
        if (playing && double.IsFinite(elapsedMs) && elapsedMs > 0)
            advanced += elapsedMs * NormalizePlaybackRate(playbackRate);
        // Results are clamped to 0..durationMs when a duration is known, and the cast is guarded
        // against long overflow.
        if (double.IsNaN(advanced) || advanced <= 0) return 0;
        if (durationMs > 0 && advanced >= durationMs) return durationMs;
        if (advanced >= long.MaxValue) return long.MaxValue;
        return (long)Math.Round(advanced);
    }
}
