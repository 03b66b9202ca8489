/*
 * Bumps a shared version counter and notifies each subscriber, and judges whether two media
 * snapshots differ enough to count as a change.
 */
using System;
using System.Linq;
using System.Threading;

namespace ZenreNo.Agent;

/// <summary>
/// Non-blocking pulses for presentation state. The HUD may sleep between
/// sensor loops, but the moment anything publishes it checks again.
/// </summary>
public static class StateSignal
{
    static long _version;
    public static event Action? Changed;
    /// <summary>
    /// Readers compare this against a stored value to detect pokes since their last check.
    /// </summary>
    public static long Version => Interlocked.Read(ref _version);

    public static void Poke()
    {
        Interlocked.Increment(ref _version);
        // Copying to a local and iterating the invocation list lets each handler run separately.
        if (Changed is { } handlers)
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                // A throwing handler is ignored so the remaining handlers still run.
                try { handler(); } catch { }
            }
    }

    public static bool MediaChanged(MediaSnapshot? before, MediaSnapshot? after)
    {
        // Both null means unchanged; exactly one null means changed.
        if (before is null || after is null) return before is not null || after is not null;
        // Null or invalid rates compare as 1.0.
        double beforeRate = MediaTimeline.NormalizePlaybackRate(before.PlaybackRate);
        double afterRate = MediaTimeline.NormalizePlaybackRate(after.PlaybackRate);
        if (before.Title != after.Title || before.Artist != after.Artist ||
            before.App != after.App || before.Playing != after.Playing ||
            before.DurMs != after.DurMs || before.ArtId != after.ArtId ||
            Math.Abs(beforeRate - afterRate) > 0.001) return true;
        // Drift allowance is at least 3000 ms and scales with rate, e.g. 2.0 gives 6000 ms.
        long tolerance = Math.Max(
            3000L,
            (long)Math.Ceiling(
                3000d * afterRate));
        return Math.Abs(after.PosMs - before.PosMs) > tolerance;
    }
}
