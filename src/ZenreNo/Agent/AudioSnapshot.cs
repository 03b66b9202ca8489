/*
 * Immutable audio state: volume, mute flag, and whether control is allowed (default true).
 */
namespace ZenreNo.Agent;

public sealed record AudioSnapshot(int Volume, bool Muted,
    bool CanControl = true);
