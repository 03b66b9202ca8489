/*
 * Immutable record of one disk's name with used and total gigabytes.
 */
namespace ZenreNo.Agent;

public sealed record DiskInfo(string Name, double UsedGb, double TotalGb);
