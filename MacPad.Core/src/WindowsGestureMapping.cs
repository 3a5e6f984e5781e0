namespace MacPad.Core;

/// <summary>
/// Mac-to-Windows gesture translation tables. Pure (no Win32 APIs), so unit-testable on any
/// host OS. Two-finger pans become wheel units; a magnification becomes either wheel units
/// or a scaled touch contact radius.
/// </summary>
public static class WindowsGestureMapping
{
    /// <summary>
    /// Two-finger pan scale, finger travel (trackpad points) to wheel units. One wheel
    /// detent is 120 units.
    /// </summary>
    public const double ScrollScale = 6;

    /// <summary>
    /// Wheel units per unit of magnification for the wheel fallback.
    /// </summary>
    public const double FallbackMagnifyWheelScale = 400;

    /// <summary>
    /// Vertical wheel units for a finger's accumulated pan Y.
    /// </summary>
    public static double VerticalWheelFromFingerPan(double fingerDy) => fingerDy * ScrollScale;

    /// <summary>
    /// Horizontal wheel units for a finger's accumulated pan X; the sign is flipped.
    /// </summary>
    public static double HorizontalWheelFromFingerPan(double fingerDx) => -fingerDx * ScrollScale;

    /// <summary>
    /// Wheel units for a signed magnification.
    /// </summary>
    public static double FallbackWheelFromMagnification(double magnification) => magnification * FallbackMagnifyWheelScale;

    public static double TouchRadiusAfterMagnification(double currentRadius, double magnification)
        => currentRadius * Math.Exp(magnification);
}
