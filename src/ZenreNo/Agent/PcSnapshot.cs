/*
 * Immutable record of one machine reading (CPU, memory, GPU, network, disks, uptime), compared by
 * value.
 */
namespace ZenreNo.Agent;

/// <summary>
/// Cpu and CpuTemp may be null; Gpus, CpuPower, Seq and RunId default when omitted.
/// </summary>
public sealed record PcSnapshot(
    double? Cpu,
    double? CpuTemp,
    string CpuName,
    double RamUsedGb,
    double RamTotalGb,
    GpuInfo Gpu,
    double NetDownBps,
    double NetUpBps,
    IReadOnlyList<DiskInfo> Disks,
    long UptimeSec,
    IReadOnlyList<GpuInfo>? Gpus = null,
    double? CpuPower = null,
    long Seq = 0,
    string? RunId = null);
