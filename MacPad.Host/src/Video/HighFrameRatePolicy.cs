using MacPad.Core;

namespace MacPad.Host.Video;

/// <summary>
/// Decides when the encoder may run at the high frame rate: both sides must
/// negotiate it, capture and encode must be hardware-backed, the display must
/// refresh fast enough, and the bitrate must support it.
/// </summary>
internal static class HighFrameRatePolicy
{
    public const int HighFps = 60;
    public const int MinimumDisplayRefreshHz = 59;

    /// <summary>
    /// True when both client and host advertise the high-frame-rate capability.
    /// </summary>
    public static bool Negotiated(uint clientCapabilities, uint hostCapabilities)
    {
        return (clientCapabilities & ClientCapabilities.HighFrameRate) != 0
            && (hostCapabilities & HostCapabilities.HighFrameRate) != 0;
    }

    public static bool Eligible(VideoLinkKind link, WindowsEncodeCapabilities capabilities, int displayRefreshHz, bool negotiated)
    {
        if (!negotiated || !capabilities.HardwareEncoder || !capabilities.GpuCapture)
            return false;
        if (displayRefreshHz > 0 && displayRefreshHz < MinimumDisplayRefreshHz)
            return false;
        return VideoQualityPolicy.TargetFrameRate(link, default(VideoClientClass), VideoQualityPolicy.HighFrameRateEntryKbps, true, 0) >= HighFps;
    }

    public static int TargetFrameRate(VideoLinkKind link, WindowsEncodeCapabilities capabilities, int displayRefreshHz,
        bool negotiated, int kbps, int ceilingKbps, int profileFps, int current)
    {
        if (!Eligible(link, capabilities, displayRefreshHz, negotiated))
            return profileFps;
        if (VideoQualityPolicy.TargetFrameRate(link, default(VideoClientClass), ScaleToSharedBand(kbps, ceilingKbps), true, current) < HighFps)
            return profileFps;
        return HighFps;
    }

    /// <summary>
    /// Scales a bitrate measured under a ceiling below 16000 kbps into the
    /// 16000 kbps band; other bitrates pass through unchanged.
    /// </summary>
    internal static int ScaleToSharedBand(int kbps, int ceilingKbps)
    {
        if (ceilingKbps <= 0 || ceilingKbps >= 16000)
            return kbps;
        var scaled = (long)Math.Max(0, kbps) * 16000 / ceilingKbps;
        return (int)Math.Min(int.MaxValue, scaled);
    }
}
