namespace MacPad.Host.Video;

/// <summary>The capture backend tried first; stored as "auto", "wgc", "dda" or "gdi".</summary>
public enum CaptureBackendPreference
{
    Auto,
    GraphicsCapture,
    DesktopDuplication,
    Gdi,
}
