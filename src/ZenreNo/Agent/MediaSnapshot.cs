/*
 * Immutable media playback report with position, duration, rate and artwork id, plus an
 * unserialized sampling timestamp used to compute the report's age.
 */
using System;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

public sealed record MediaSnapshot(string App, string Title,
    string Artist, string Album, bool Playing,
    long PosMs, long DurMs, int ArtId, bool CanSeek,
    double PlaybackRate = 1.0)
{
    [JsonIgnore]
    public long SampledAt { get; init; } = 0;
    /// <summary>
    /// Zero means never sampled; Max clamps any negative elapsed value to 0.
    /// </summary>
    public long AgeMs => SampledAt == 0 ? 0 : Math.Max(0,
        (long)System.Diagnostics.Stopwatch.GetElapsedTime(SampledAt).TotalMilliseconds);
}
