/*
 * Declares plain value records with built-in value equality: an encode size, frame rate and kbps
 * range, capability flags, and a bitrate budget.
 */
namespace MacPad.Core;

public readonly record struct WindowsEncodeProfile(int Width, int Height, int Fps, int MinimumKbps, int MaximumKbps);

/// <summary>
/// Not readonly, so these positional flags are settable properties that can change after
/// construction.
/// </summary>
public record struct WindowsEncodeCapabilities(bool HardwareEncoder, bool GpuCapture, bool HevcEncoder);

public readonly record struct VideoBitrateBudget(int MinimumKbps, int PreferredKbps, int MaximumKbps, int MinimumFps,
                                                 int HealthyClimbKbps, int ModerateCongestionCutKbps);
