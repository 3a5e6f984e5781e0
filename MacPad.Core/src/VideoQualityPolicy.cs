/*
 * Turns the host, link kind, client class and current bitrate into video encode choices: a bitrate
 * budget, a resolution tier, a frame rate and a Windows encode profile. Budget scales a bitrate
 * from pixel count and bounds it by a range picked per host, link and client. ResolutionTier and
 * the link-aware TargetFrameRate take the current tier or rate, so the thresholds for moving up
 * differ from those for moving down. Windows profiles are chosen by link and encoder capability,
 * then shrunk to the capture source's aspect ratio.
 */
namespace MacPad.Core;

public static class VideoQualityPolicy
{
    /// <summary>
    /// A stream already at 60 fps keeps it down to 12000 kbps but needs 16000 to enter it; the exit
    /// value also serves as the Windows non-relay maximum and the GPU-capture profile's cap.
    /// </summary>
    public const int HighFrameRateEntryKbps = 16000;
    public const int HighFrameRateExitKbps = 12000;

    public static VideoBitrateBudget Budget(
        VideoHostKind host,
        VideoLinkKind link,
        VideoClientClass client,
        int pixelCount,
        bool compactDisplay)
    {
        // Scales per megapixel; for example, 2,000,000 pixels on a non-compact display gives 2 ×
        // 3300 = 6600 kbps, and Max(1, …) stops a zero or negative count from giving a negative
        // figure.
        int desired = (int)Math.Round(
            Math.Max(1, pixelCount) / 1_000_000d * (compactDisplay ? 2400d : 3300d));
        bool wired = link == VideoLinkKind.LanWired;
        (int Initial, int Minimum, int Maximum) range = host == VideoHostKind.Windows
            ? (IsRelay(link) ? (4500, 5000, 6500) : (6500, 8000, HighFrameRateExitKbps))
            : MacRange(link, client);
        // Clamps into [Initial, Maximum], then raises to Minimum; for example, a Windows LAN link
        // turns 6600 into 6600 and then into 8000.
        int selected = Math.Clamp(desired, range.Initial, range.Maximum);
        selected = Math.Max(selected, range.Minimum);
        // The last three arguments are fixed except that wired LAN gets the larger pair of values.
        return new VideoBitrateBudget(
            range.Initial, selected, range.Maximum,
            24, wired ? 3000 : 1000, wired ? 1500 : 700);
    }

    public static VideoResolutionTier ResolutionTier(
        int kbps,
        VideoResolutionTier current,
        VideoClientClass client)
    {
        // This client ignores the current tier and has no hysteresis: it is Native below 18000 and
        // Sharp otherwise.
        if (client == VideoClientClass.A12XTablet)
        {
            return kbps < 18000 ? VideoResolutionTier.Native
                                 : VideoResolutionTier.Sharp;
        }

        int upper = client == VideoClientClass.PhysicalPad ? 18_000 : 30_000;
        int constrainedUpper = client == VideoClientClass.PhysicalPad ? 15_000
            : 26_000;
        // Each tier has its own thresholds for leaving it. For a non-pad client, Native rises to
        // Sharp at 30000, but Sharp drops back only below 26000. Native falls to Balanced below
        // 8000, while Balanced returns to Native only at 9500.
        VideoResolutionTier next = current switch
        {
            VideoResolutionTier.Sharp =>
                kbps < constrainedUpper
                    ? VideoResolutionTier.Native
                    : VideoResolutionTier.Sharp,
            VideoResolutionTier.Native =>
                kbps < 4800 ? VideoResolutionTier.Constrained
                : kbps < 8000 ? VideoResolutionTier.Balanced
                : kbps >= upper ? VideoResolutionTier.Sharp
                : VideoResolutionTier.Native,
            VideoResolutionTier.Balanced =>
                kbps < 4800 ? VideoResolutionTier.Constrained
                : kbps >= 9500 ? VideoResolutionTier.Native
                : VideoResolutionTier.Balanced,
            VideoResolutionTier.Constrained =>
                kbps >= 13_000 ? VideoResolutionTier.Native
                : kbps >= 5600 ? VideoResolutionTier.Balanced
                : VideoResolutionTier.Constrained,
            _ => VideoResolutionTier.Constrained,
        };

        // A legacy tablet is capped at Balanced, and because that result is passed back in as
        // current, it stays in Balanced or Constrained.
        return client == VideoClientClass.LegacyTablet &&
               next is VideoResolutionTier.Native or VideoResolutionTier.Sharp
            ? VideoResolutionTier.Balanced
            : next;
    }

    public static int TargetFrameRate(int kbps)
        => kbps >= 8_000 ? 30 : 24;

    // 60 fps is only offered off relay links and to capable clients; the
    // separate entry and exit thresholds give hysteresis.
    public static int TargetFrameRate(
        VideoLinkKind link,
        VideoClientClass client,
        int kbps,
        bool highFrameRate,
        int current = 0)
    {
        if (!highFrameRate || IsRelay(link) || client == VideoClientClass.LegacyTablet)
        {
            return TargetFrameRate(kbps);
        }

        // Example: at 14000 kbps a stream at 30 fps stays at 30, because the threshold is 16000,
        // while a stream already at 60 stays at 60, because the threshold is 12000.
        int threshold = current >= 60
            ? HighFrameRateExitKbps
            : HighFrameRateEntryKbps;
        return kbps >= threshold ? 60 : TargetFrameRate(kbps);
    }

    public static WindowsEncodeProfile WindowsProfile(
        VideoLinkKind link, WindowsEncodeCapabilities capabilities)
    {
        if (!IsRelay(link))
        {
            if (capabilities.HardwareEncoder && capabilities.GpuCapture)
            {
                return new WindowsEncodeProfile(1920, 1080, 30, 6500, HighFrameRateExitKbps);
            }
            return capabilities.HardwareEncoder
                ? new WindowsEncodeProfile(1920, 1080, 24, 6500, 9000)
                : new WindowsEncodeProfile(1600, 900, 24, 3500, 5000);
        }

        // Over a relay link, an HEVC encoder gets a larger frame and higher rates than an encoder
        // without HEVC.
        if (capabilities.HevcEncoder)
        {
            return new WindowsEncodeProfile(1600, 900, 24, 4500, 6500);
        }

        return capabilities.HardwareEncoder
            ? new WindowsEncodeProfile(1280, 720, 24, 3500, 5000)
            : new WindowsEncodeProfile(1280, 720, 24, 2500, 3500);
    }

    public static WindowsEncodeProfile FitWindowsProfileToSource(
        WindowsEncodeProfile bounds,
        int sourceWidth,
        int sourceHeight)
    {
        // A degenerate source size leaves the bounds unchanged.
        if (sourceWidth <= 1 || sourceHeight <= 1)
        {
            return bounds;
        }

        // The ratio is capped at 1, so the frame only shrinks and keeps the source aspect;
        // 2560×1600 into 1920×1080 gives 0.675, which yields 1728×1080, and the frame rate and
        // bitrates carry over.
        double ratio = Math.Min(1.0,
            Math.Min(
                bounds.Width / (double)sourceWidth,
                bounds.Height / (double)sourceHeight));
        return bounds with
        {
            Width = EvenFloor(sourceWidth * ratio),
            Height = EvenFloor(sourceHeight * ratio),
        };
    }

    private static bool IsRelay(VideoLinkKind link)
    {
        return link is VideoLinkKind.RelayDirect
            or VideoLinkKind.RelayUdp
            or VideoLinkKind.RelayWebSocket;
    }

    /// <summary>
    /// Rounds down to an even size of at least 2; for example, 1079.4 becomes 1078.
    /// </summary>
    private static int EvenFloor(double value)
        => Math.Max(2, (int)Math.Floor(value / 2) * 2);

    private static (int Initial, int Minimum, int Maximum) MacRange(
        VideoLinkKind link, VideoClientClass client)
    {
        // Arm order matters: client-specific arms must come before the wildcards, so a PhysicalPad
        // on LanWireless gets a 40000 maximum rather than 24000. The final discard covers
        // RelayWebSocket and any other link value.
        return (client, link) switch
        {
            (VideoClientClass.A12XTablet, VideoLinkKind.LanWired) =>
                (12000, 32000, 60000),
            (VideoClientClass.A12XTablet, VideoLinkKind.LanWireless) =>
                (12000, 24000, 24000),
            (VideoClientClass.A12XTablet, VideoLinkKind.RelayDirect) =>
                (12000, 18000, 24000),
            (VideoClientClass.A12XTablet, VideoLinkKind.RelayUdp) =>
                (12000, 12000, 16000),
            (VideoClientClass.A12XTablet, VideoLinkKind.RelayWebSocket) =>
                (8000, 8000, 8000),
            (VideoClientClass.LegacyTablet, VideoLinkKind.LanWired) => (8000, 14000, 16000),
            (VideoClientClass.LegacyTablet, VideoLinkKind.LanWireless) => (8000, 8000, 16000),
            (VideoClientClass.LegacyTablet, VideoLinkKind.RelayDirect) => (5600, 8000, 16000),
            (VideoClientClass.LegacyTablet, VideoLinkKind.RelayUdp) => (5600, 8000, 16000),
            (VideoClientClass.LegacyTablet, VideoLinkKind.RelayWebSocket) => (5600, 5600, 8000),
            (_, VideoLinkKind.LanWired) => (8000, 32000, 60000),
            (VideoClientClass.PhysicalPad, VideoLinkKind.LanWireless) => (8000, 8000, 40000),
            (_, VideoLinkKind.LanWireless) => (8000, 8000, 24000),
            (_, VideoLinkKind.RelayDirect) => (5600, 8000, 24000),
            (_, VideoLinkKind.RelayUdp) => (5600, 8000, 16000),
            _ => (5600, 5600, 8000),
        };
    }
}
