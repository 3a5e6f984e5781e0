/*
 * Immutable record of window placement flags, show command, minimized and maximized positions, and
 * normal-bounds edges.
 */
namespace MacPad.Host.Native;

public sealed record WindowPlacementSnapshot(uint Flags, uint ShowCommand, int MinX, int MinY, int MaxX, int MaxY, int NormalLeft, int NormalTop, int NormalRight, int NormalBottom);
