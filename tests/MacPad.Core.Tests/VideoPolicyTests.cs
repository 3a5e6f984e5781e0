/*
 * Table tests for pure video policy functions in VideoQualityPolicy, ExternalDisplayVideoPolicy
 * and WindowsDisplayCapturePolicy. They cover bitrate budgets, frame rate with hysteresis, Windows
 * encode profiles fitted to the source, the Full HD canvas for external displays with its input
 * mapping back to the source, and the choice of capture display. Each row pairs inputs with the
 * exact expected output, so changing a threshold makes a particular row fail.
 */
namespace MacPad.Core.Tests;

using MacPad.Core;

public class VideoPolicyTests
{
    /// <summary>
    /// Preferred kbps lies between minimum and maximum. The 4K RelayUdp row is clamped to its 6500
    /// maximum, and the legacy WebSocket row sits at its 5600 minimum. The climb is 3000 on
    /// LanWired rows and 1000 on the others.
    /// </summary>
    [Theory]
    [InlineData(VideoHostKind.Windows, VideoLinkKind.LanWired, VideoClientClass.ModernTablet, 1920 * 1080, false, 6500, 8000, 12000, 3000)]
    [InlineData(VideoHostKind.Windows, VideoLinkKind.RelayUdp, VideoClientClass.ModernTablet, 3840 * 2160, false, 4500, 6500, 6500, 1000)]
    [InlineData(VideoHostKind.Mac, VideoLinkKind.LanWireless, VideoClientClass.PhysicalPad, 2732 * 2048, false, 8000, 18464, 40000, 1000)]
    [InlineData(VideoHostKind.Mac, VideoLinkKind.LanWired, VideoClientClass.A12XTablet, 2732 * 2048, true, 12000, 32000, 60000, 3000)]
    [InlineData(VideoHostKind.Mac, VideoLinkKind.RelayWebSocket, VideoClientClass.LegacyTablet, 1_000_000, false, 5600, 5600, 8000, 1000)]
    public void BudgetScalesWithPixelsInsideTheLinkRange(VideoHostKind host, VideoLinkKind link, VideoClientClass client, int pixels,
        bool compact, int initial, int preferred, int maximum, int climb)
    {
        var budget = VideoQualityPolicy.Budget(host, link, client, pixels, compact);

        Assert.Equal((initial, preferred, maximum, climb),
            (budget.MinimumKbps, budget.PreferredKbps, budget.MaximumKbps, budget.HealthyClimbKbps));
    }

    /// <summary>Each tier has its own up and down thresholds (hysteresis); legacy tablets are capped
    /// at Balanced and A12X tablets switch on 18 Mbps alone.</summary>
    [Theory]
    [InlineData(8000, VideoResolutionTier.Native, VideoClientClass.ModernTablet, VideoResolutionTier.Native)]
    [InlineData(7999, VideoResolutionTier.Native, VideoClientClass.ModernTablet, VideoResolutionTier.Balanced)]
    [InlineData(9499, VideoResolutionTier.Balanced, VideoClientClass.ModernTablet, VideoResolutionTier.Balanced)]
    [InlineData(9500, VideoResolutionTier.Balanced, VideoClientClass.ModernTablet, VideoResolutionTier.Native)]
    [InlineData(4799, VideoResolutionTier.Balanced, VideoClientClass.ModernTablet, VideoResolutionTier.Constrained)]
    [InlineData(5600, VideoResolutionTier.Constrained, VideoClientClass.ModernTablet, VideoResolutionTier.Balanced)]
    [InlineData(13000, VideoResolutionTier.Constrained, VideoClientClass.ModernTablet, VideoResolutionTier.Native)]
    [InlineData(29999, VideoResolutionTier.Native, VideoClientClass.ModernTablet, VideoResolutionTier.Native)]
    [InlineData(18000, VideoResolutionTier.Native, VideoClientClass.PhysicalPad, VideoResolutionTier.Sharp)]
    [InlineData(26000, VideoResolutionTier.Sharp, VideoClientClass.ModernTablet, VideoResolutionTier.Sharp)]
    [InlineData(25999, VideoResolutionTier.Sharp, VideoClientClass.ModernTablet, VideoResolutionTier.Native)]
    [InlineData(40000, VideoResolutionTier.Native, VideoClientClass.LegacyTablet, VideoResolutionTier.Balanced)]
    [InlineData(17999, VideoResolutionTier.Sharp, VideoClientClass.A12XTablet, VideoResolutionTier.Native)]
    [InlineData(18000, VideoResolutionTier.Constrained, VideoClientClass.A12XTablet, VideoResolutionTier.Sharp)]
    public void ResolutionTierMovesOnlyPastItsThresholds(int kbps, VideoResolutionTier current, VideoClientClass client, VideoResolutionTier expected)
        => Assert.Equal(expected, VideoQualityPolicy.ResolutionTier(kbps, current, client));

    /// <summary>
    /// 60 fps is reached only on LAN rows with a ModernTablet and highFrameRate set. From 0,
    /// LanWired needs 16000 kbps; wireless already at 60 holds down to 12000 and drops to 30 at
    /// 11999. Without highFrameRate the rate is 30, or 24 at 7999 kbps.
    /// </summary>
    [Theory]
    [InlineData(VideoLinkKind.LanWired, VideoClientClass.ModernTablet, 16000, true, 0, 60)]
    [InlineData(VideoLinkKind.LanWired, VideoClientClass.ModernTablet, 15999, true, 0, 30)]
    [InlineData(VideoLinkKind.LanWireless, VideoClientClass.ModernTablet, 12000, true, 60, 60)]
    [InlineData(VideoLinkKind.LanWireless, VideoClientClass.ModernTablet, 11999, true, 60, 30)]
    [InlineData(VideoLinkKind.RelayDirect, VideoClientClass.ModernTablet, 40000, true, 60, 30)]
    [InlineData(VideoLinkKind.LanWired, VideoClientClass.LegacyTablet, 40000, true, 0, 30)]
    [InlineData(VideoLinkKind.LanWired, VideoClientClass.ModernTablet, 40000, false, 0, 30)]
    [InlineData(VideoLinkKind.LanWired, VideoClientClass.ModernTablet, 7999, false, 0, 24)]
    public void SixtyFpsNeedsLanACapableClientAndEnoughBitrateWithHysteresis(VideoLinkKind link, VideoClientClass client, int kbps,
        bool highFrameRate, int current, int expected)
        => Assert.Equal(expected, VideoQualityPolicy.TargetFrameRate(link, client, kbps, highFrameRate, current));

    /// <summary>
    /// Hardware encoding with GPU capture on wired LAN gives 1920x1080 at 30 fps, 6500 to 12000
    /// kbps. Without GPU capture on wireless, the rate falls to 24 fps with a 9000 maximum.
    /// Software encoding gives 1600x900, and the relay links shrink the size and bitrate further,
    /// down to 1280x720 at 2500 to 3500 kbps on RelayDirect.
    /// </summary>
    [Theory]
    [InlineData(VideoLinkKind.LanWired, true, true, false, 1920, 1080, 30, 6500, 12000)]
    [InlineData(VideoLinkKind.LanWireless, true, false, false, 1920, 1080, 24, 6500, 9000)]
    [InlineData(VideoLinkKind.LanWired, false, false, false, 1600, 900, 24, 3500, 5000)]
    [InlineData(VideoLinkKind.RelayUdp, true, true, true, 1600, 900, 24, 4500, 6500)]
    [InlineData(VideoLinkKind.RelayWebSocket, true, false, false, 1280, 720, 24, 3500, 5000)]
    [InlineData(VideoLinkKind.RelayDirect, false, false, false, 1280, 720, 24, 2500, 3500)]
    public void WindowsProfileFollowsLinkAndEncoder(VideoLinkKind link, bool hardware, bool gpuCapture, bool hevc,
        int width, int height, int fps, int minimum, int maximum)
        => Assert.Equal(new WindowsEncodeProfile(width, height, fps, minimum, maximum),
            VideoQualityPolicy.WindowsProfile(link, new WindowsEncodeCapabilities(hardware, gpuCapture, hevc)));

    /// <summary>
    /// Scales to fit the profile while keeping the source aspect. 2560x1600 at 16:10 becomes 1080
    /// high and 1728 wide. A smaller 1280x720 source is not upscaled. 1001x701 rounds down to the
    /// even 1000x700. A 0x0 source leaves the profile unchanged.
    /// </summary>
    [Theory]
    [InlineData(2560, 1600, 1728, 1080)]
    [InlineData(3840, 2160, 1920, 1080)]
    [InlineData(1280, 720, 1280, 720)]
    [InlineData(1001, 701, 1000, 700)]
    [InlineData(0, 0, 1920, 1080)]
    public void ProfileFitsTheSourceAspectOnEvenPixelsWithoutUpscaling(int sourceWidth, int sourceHeight, int width, int height)
    {
        var fitted = VideoQualityPolicy.FitWindowsProfileToSource(new WindowsEncodeProfile(1920, 1080, 30, 6500, 12000), sourceWidth, sourceHeight);

        Assert.Equal(new WindowsEncodeProfile(width, height, 30, 6500, 12000), fitted);
    }

    /// <summary>External displays go out on a Full HD canvas with the source centred on even pixels;
    /// the input mapping sends a point on that canvas back to the same spot of the source.</summary>
    [Theory]
    [InlineData(2560, 1600, 96, 0, 1728, 1080)]
    [InlineData(1024, 768, 240, 0, 1440, 1080)]
    [InlineData(2560, 1080, 0, 134, 1920, 810)]
    [InlineData(1920, 1080, 0, 0, 1920, 1080)]
    [InlineData(0, 0, 0, 0, 1920, 1080)]
    public void ExternalDisplayContentIsFittedAndPointsMapBack(double sourceWidth, double sourceHeight, double x, double y, double width, double height)
    {
        // Worked rows: 2560x1600 fits as 1728x1080, centred at x = (1920 - 1728) / 2 = 96.
        // 2560x1080 fits as 1920x810, whose centred y of 135 is rounded down to the even 134. A
        // 0x0 source fills the canvas and is not usable, so the mapping check is skipped.
        var source = new FocusSize(sourceWidth, sourceHeight);
        Assert.Equal(new FocusRect(x, y, width, height), ExternalDisplayVideoPolicy.ContentRect(source));
        if (!source.IsUsable) return;

        var content = ExternalDisplayVideoPolicy.ContentViewport(source);
        // The source rectangle sits at (100, 50) on the desktop. A point a quarter across and
        // three quarters down the content viewport must map to the same fractions of that
        // rectangle, within 0.5.
        var mapping = ExternalDisplayVideoPolicy.InputMappingRect(new FocusRect(100, 50, sourceWidth, sourceHeight), content);
        double canvasX = content.X + 0.25 * content.Width, canvasY = content.Y + 0.75 * content.Height;
        Assert.Equal(100 + 0.25 * sourceWidth, mapping.X + canvasX * mapping.Width, 0.5);
        Assert.Equal(50 + 0.75 * sourceHeight, mapping.Y + canvasY * mapping.Height, 0.5);
    }

    /// <summary>
    /// Index 1 is the pick when nothing is remembered and virtual displays are not preferred.
    /// Indices 2 and 4 are the MACPAD virtual displays. PARTIAL and MACPAD-VD2 lack one or both
    /// trailing numbers.
    /// </summary>
    static readonly WindowsDisplayDescriptor[] Displays =
    [
        new(@"\\.\DISPLAY2", false, false, false, 0, 1),
        new(@"\\.\DISPLAY1", true, false, false, 0, 0),
        new("MACPAD-VD1", false, true, true, 1, 0),
        new("PARTIAL", false, false, false, 1, null),
        new("MACPAD-VD2", false, true, true, null, null),
    ];

    /// <summary>Preferred MacPad virtual display (remembered one first), then the remembered display,
    /// then the primary; virtual or incompletely enumerated displays capture through GDI (-1).</summary>
    [Theory]
    [InlineData(null, false, 1, 0, 0)]
    [InlineData(@" \\.\display2 ", false, 0, 0, 1)]
    [InlineData("unplugged", false, 1, 0, 0)]
    [InlineData("PARTIAL", false, 3, -1, -1)]
    [InlineData(null, true, 2, -1, -1)]
    [InlineData(@"\\.\DISPLAY2", true, 2, -1, -1)]
    [InlineData("macpad-vd2", true, 4, -1, -1)]
    public void CaptureDisplaySelectionFollowsItsPriority(string? previous, bool preferVirtual, int index, int adapter, int output)
    {
        // A remembered name matches after trimming and ignoring case (" \\.\display2 " picks index
        // 0 with output 1), and an unknown name falls back to index 1. With virtual displays
        // preferred, the first virtual display beats a remembered physical one, but a remembered
        // virtual display wins. Virtual or partly enumerated picks report -1 for adapter and
        // output.
        var selection = WindowsDisplayCapturePolicy.Select(Displays, previous, preferVirtual);

        // The expected selection also carries the StableKey of the chosen descriptor.
        Assert.Equal(new WindowsDisplaySelection(index, Displays[index].StableKey, adapter, output), selection);
    }

    [Fact]
    public void NoDisplaysSelectsNoneAndStableIdsIgnoreCaseAndSpacing()
    {
        // An empty display list gives WindowsDisplaySelection.None. StableDisplayId is nonzero,
        // ignores case and surrounding spaces, and differs between two display names.
        Assert.Equal(WindowsDisplaySelection.None, WindowsDisplayCapturePolicy.Select([]));
        uint id = WindowsDisplayCapturePolicy.StableDisplayId(@"\\.\DISPLAY1");
        Assert.NotEqual(0u, id);
        Assert.Equal(id, WindowsDisplayCapturePolicy.StableDisplayId(@"  \\.\display1 "));
        Assert.NotEqual(id, WindowsDisplayCapturePolicy.StableDisplayId(@"\\.\DISPLAY2"));
    }
}
