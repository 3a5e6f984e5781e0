#if WINDOWS

namespace MacPad.Host.Native;

/// <summary>One fully specified display mode as exposed by Windows.</summary>
internal sealed record DisplayResolutionMode(int Width, int Height, int Frequency,
    int BitsPerPixel, int Orientation, uint DisplayFlags = 0);

/// <summary>
/// A monitor's current mode plus the modes available for it.
/// <see cref="RestrictionReason"/>, when set, explains why the mode cannot be changed.
/// </summary>
internal sealed record DisplayResolutionDisplay(string DeviceName, string DisplayName,
    DisplayResolutionMode CurrentMode, IReadOnlyList<DisplayResolutionMode> Modes,
    string? RestrictionReason = null);

internal sealed record DisplayResolutionCatalog(
    IReadOnlyList<DisplayResolutionDisplay> Displays, string? Error = null);

/// <summary>A resolution change applied to one monitor, keeping its original mode.</summary>
internal sealed class DisplayResolutionChange
{
    internal DisplayResolutionChange(DisplayResolutionSnapshot original, DisplayResolutionMode appliedMode)
    {
        Original = original;
        AppliedMode = appliedMode;
    }

    public string DeviceName => Original.DeviceName;
    public string DisplayName => Original.DisplayName;
    public DisplayResolutionMode OriginalMode => Original.CurrentMode;
    public DisplayResolutionMode AppliedMode { get; }
    internal DisplayResolutionSnapshot Original { get; }
    internal bool Completed { get; set; }
}
#endif
