using MacPad.Core;

namespace MacPad.Host.Session;

/// <summary>A focus target arrives in points; Windows lays windows out in pixels of the monitor.</summary>
internal static class FocusTargetScaling
{
    internal static FocusSize PixelTarget(FocusSize pointTarget, double dpiScale) =>
        new(pointTarget.Width * dpiScale, pointTarget.Height * dpiScale);
}
