namespace MacPad.Core.Tests;

using MacPad.Core;

public class FocusAndPointerTests
{
    /// <summary>Fit inside the layout's maximum at the preview's (clamped) aspect, then grow to the
    /// layout's minimum (width for phone portrait, height otherwise) within the largest target, on
    /// even points; an unusable preview gets the default.</summary>
    [Theory]
    [InlineData(800, 600, FocusClientLayout.Pad, 1334, 1000)]
    [InlineData(600, 800, FocusClientLayout.PadPortrait, 1200, 1600)]
    [InlineData(400, 800, FocusClientLayout.PhonePortrait, 480, 960)]
    [InlineData(1000, 500, FocusClientLayout.PhoneLandscape, 1200, 600)]
    [InlineData(3000, 100, FocusClientLayout.Pad, 2560, 416)]
    [InlineData(0, 0, FocusClientLayout.Pad, 1280, 720)]
    public void FocusTargetSizeFollowsTheLayoutBounds(double previewWidth, double previewHeight, FocusClientLayout layout, double width, double height)
        => Assert.Equal(new FocusSize(width, height), FocusGeometry.TargetSize(new FocusSize(previewWidth, previewHeight), layout));

    [Theory]
    [InlineData(1000, 600, 1021, 600, false)]
    [InlineData(1000, 600, 1030, 600, true)]
    [InlineData(400, 300, 419, 300, false)]
    [InlineData(400, 300, 400, 322, true)]
    [InlineData(0, 0, 0, 0, false)]
    [InlineData(0, 0, 400, 300, true)]
    public void TargetUpdatesOnlyPastBothTolerances(double width, double height, double newWidth, double newHeight, bool update)
        => Assert.Equal(update, FocusGeometry.TargetSizeRequiresUpdate(new FocusSize(width, height), new FocusSize(newWidth, newHeight)));

    [Theory]
    [InlineData(720, 1000, WindowFocusClientOrientation.Unspecified, true)]
    [InlineData(1000, 720, WindowFocusClientOrientation.Unspecified, true)]
    [InlineData(1000, 700, WindowFocusClientOrientation.Unspecified, false)]
    [InlineData(1000, 700, WindowFocusClientOrientation.Portrait, true)]
    [InlineData(720, 1000, WindowFocusClientOrientation.Landscape, false)]
    public void PortraitRecoveryFollowsOrientationElseAspect(double width, double height, WindowFocusClientOrientation orientation, bool portrait)
        => Assert.Equal(portrait, FocusGeometry.TargetNeedsPortraitRecovery(new FocusSize(width, height), orientation));

    [Theory]
    [InlineData(1600, 900, 1920, 1080, 1200, 675)]
    [InlineData(800, 1200, 1920, 1000, 666.6666666666666, 1000)]
    public void ConstrainedWindowUsesPreferredWidthForLandscapeAndFitsTheDisplay(double width, double height,
        double availableWidth, double availableHeight, double expectedWidth, double expectedHeight)
    {
        var target = FocusGeometry.ConstrainedWindowTarget(new FocusSize(width, height), new FocusSize(availableWidth, availableHeight));

        Assert.Equal(expectedWidth, target.Width, 6);
        Assert.Equal(expectedHeight, target.Height, 6);
    }

    /// <summary>The viewport is the window's visible part, normalised to the display it is on; a
    /// sliver under 40 points falls back to the full screen.</summary>
    [Theory]
    [InlineData(-100, 100, 600, 400, 0, 0, 0.125f, 0.5f, 0.5f)]
    [InlineData(1500, 400, 1000, 800, 1000, 0.5f, 0.5f, 0.5f, 0.5f)]
    [InlineData(970, 100, 600, 400, 0, 0, 0, 1, 1)]
    public void ViewportIsTheVisibleWindowOnItsDisplay(double x, double y, double width, double height, double displayX,
        float vx, float vy, float vw, float vh)
    {
        var viewport = FocusGeometry.Viewport(new FocusRect(x, y, width, height), new FocusRect(displayX, 0, 1000, 800));

        Assert.Equal((vx, vy, vw, vh), (viewport.X, viewport.Y, viewport.Width, viewport.Height));
    }

    [Theory]
    [InlineData(1100, 0.05, 1050)]
    [InlineData(1100, 0.5, 1100)]
    [InlineData(900, 0.2, 1000)]
    public void PreviewGetsAMarginOnlyTowardsARecentLargerSize(double recentWidth, double fraction, double width)
        => Assert.Equal(new FocusSize(width, 600),
            FocusGeometry.VolatilityBufferedPreview(new FocusSize(1000, 600), new FocusSize(recentWidth, 600), fraction));

    [Fact]
    public void AbsoluteBarrierAcceptsOnlyMovesNewerThanTheLastAbsoluteAcrossWrap()
    {
        var barrier = new PointerAbsoluteSequenceBarrier();
        Assert.True(barrier.AcceptsMove(5));

        barrier.NoteAbsolute(10);
        Assert.False(barrier.AcceptsMove(10));
        Assert.False(barrier.AcceptsMove(9));
        Assert.True(barrier.AcceptsMove(11));

        barrier.NoteAbsolute(uint.MaxValue);
        Assert.True(barrier.AcceptsMove(0));
        barrier.Reset();
        Assert.True(barrier.AcceptsMove(uint.MaxValue - 5));
    }

    [Fact]
    public void PositionGateRejectsAbsolutesNotNewerThanTheLastPositionalSequence()
    {
        var gate = new PointerPositionSequenceGate();
        Assert.True(gate.AcceptAbsolute(5));
        Assert.False(gate.AcceptAbsolute(5));
        Assert.False(gate.AcceptAbsolute(4));

        gate.NoteRelative(8);
        gate.NoteRelative(3);
        Assert.False(gate.AcceptAbsolute(7));
        Assert.True(gate.AcceptAbsolute(9));

        gate.Reset();
        Assert.True(gate.AcceptAbsolute(uint.MaxValue));
        Assert.True(gate.AcceptAbsolute(0));
    }

    [Fact]
    public void MotionTrackerTurnsCumulativeTotalsIntoDeltasOncePerSequence()
    {
        var tracker = new PointerMotionTracker();
        Assert.True(tracker.TryConsume(new PointerMotion(1, 512, -256), true, out var dx, out var dy));
        Assert.Equal((2.0, -1.0), (dx, dy));

        Assert.False(tracker.TryConsume(new PointerMotion(1, 9999, 9999), true, out _, out _));
        Assert.False(tracker.TryConsume(new PointerMotion(0, 9999, 9999), true, out _, out _));
        Assert.False(tracker.TryConsume(new PointerMotion(2, 640, -256), false, out _, out _));
        Assert.True(tracker.TryConsume(new PointerMotion(3, 704, -320), true, out dx, out dy));
        Assert.Equal((0.25, -0.25), (dx, dy));

        tracker.Reset();
        Assert.True(tracker.TryConsume(new PointerMotion(1, 128, 0), true, out dx, out _));
        Assert.Equal(0.5, dx);
    }
}
