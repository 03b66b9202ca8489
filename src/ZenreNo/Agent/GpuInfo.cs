/*
 * Immutable record holding one GPU's name and readings.
 */
namespace ZenreNo.Agent;

/// <summary>
/// Nullable readings let an absent value stay null; the later parameters are optional and default
/// to null or false.
/// </summary>
public sealed record GpuInfo(string Name,
    double? Util, double? Temp, double? Power, double? PowerLimit,
    double? VramUsed, double? VramTotal, double? Fan, double? Clock,
    string? Vendor = null, string? Source = null, bool Integrated = false,
    double? HotSpot = null, double? MemTemp = null, double? MemClock = null,
    double? SharedUsed = null, double? SharedTotal = null, double? PowerPct = null,
    double? FanRpm = null, double? TempMax = null, string? Driver = null);
