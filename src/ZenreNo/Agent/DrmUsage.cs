using System.Globalization;

namespace ZenreNo.Agent;

/// <summary>
/// Busy % of Intel cards by PCI address. i915 and xe export no gpu_busy_percent, only each DRM
/// client's engine counters in its fdinfo, so a card's load is its busiest engine class summed
/// over its clients since the previous reading.
/// </summary>
public sealed class DrmUsage(TimeProvider? time, int minIntervalMs)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    // (card, client, engine class) to busy ns (i915) or cycles with their total cycles (xe)
    private Dictionary<(string Pci, string Client, string Engine), (double Busy, double? Total)> _counters = [];
    private HashSet<string> _cards = [];
    private long? _at;
    private Dictionary<string, double> _result = [];

    public Dictionary<string, double> Sample(string procRoot, IReadOnlyList<string> pciAddresses)
    {
        lock (_lock)
        {
            var now = _time.GetTimestamp();
            if (_at is { } at && _time.GetElapsedTime(at, now).TotalMilliseconds < minIntervalMs) return _result;
            var counters = Read(procRoot, pciAddresses);
            var wallNs = _at is { } before ? _time.GetElapsedTime(before, now).TotalMilliseconds * 1e6 : 0;
            var load = new Dictionary<(string Pci, string Engine), double>();
            foreach (var ((pci, client, engine), (busy, total)) in counters)
            {
                // A client new since the previous reading has no delta yet.
                if (!_counters.TryGetValue((pci, client, engine), out var last)) continue;
                var span = total is { } t && last.Total is { } t0 ? t - t0 : wallNs;
                if (span > 0) load[(pci, engine)] = load.GetValueOrDefault((pci, engine)) + (busy - last.Busy) / span * 100;
            }
            // A card with no earlier reading gets no value yet.
            _result = pciAddresses.Where(_cards.Contains).ToDictionary(p => p, p => Math.Round(Math.Clamp(
                load.Where(l => l.Key.Pci == p).Select(l => l.Value).DefaultIfEmpty(0).Max(), 0, 100), 1));
            (_counters, _cards, _at) = (counters, pciAddresses.ToHashSet(), now);
            return _result;
        }
    }

    /// <summary>
    /// The engine counters of every DRM client on the cards, keyed by client, so a client seen
    /// through several fds or processes counts once. Processes that vanish or can't be read are
    /// skipped.
    /// </summary>
    private static Dictionary<(string, string, string), (double, double?)> Read(string procRoot, IReadOnlyList<string> cards)
    {
        var counters = new Dictionary<(string, string, string), (double, double?)>();
        foreach (var pid in Directory.EnumerateDirectories(procRoot).Where(d => int.TryParse(Path.GetFileName(d), out _)))
        {
            try
            {
                foreach (var fd in Directory.EnumerateFiles(Path.Combine(pid, "fdinfo")))
                {
                    var fields = new Dictionary<string, string>();
                    foreach (var line in File.ReadLines(fd))
                        if (line.IndexOf(':') is > 0 and var colon) fields[line[..colon]] = line[(colon + 1)..].Trim();
                    if (!fields.TryGetValue("drm-pdev", out var pdev) || !fields.TryGetValue("drm-client-id", out var client)) continue;
                    pdev = pdev.ToLowerInvariant();
                    if (!cards.Contains(pdev)) continue;
                    foreach (var (name, value) in fields)
                    {
                        // i915: "drm-engine-render: 1255347484 ns"; xe: "drm-cycles-rcs" beside "drm-total-cycles-rcs"
                        if (name.StartsWith("drm-engine-", StringComparison.Ordinal) && value.EndsWith(" ns", StringComparison.Ordinal) && Num(value[..^3]) is { } ns)
                            counters[(pdev, client, name["drm-engine-".Length..])] = (ns, null);
                        else if (name.StartsWith("drm-cycles-", StringComparison.Ordinal) && Num(value) is { } cycles
                                 && fields.TryGetValue("drm-total-" + name["drm-".Length..], out var total) && Num(total) is { } all)
                            counters[(pdev, client, name["drm-cycles-".Length..])] = (cycles, all);
                    }
                }
            }
            catch (IOException) { }                    // the process ended mid-scan
            catch (UnauthorizedAccessException) { }    // another user's process
        }
        return counters;
    }

    private static double? Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
